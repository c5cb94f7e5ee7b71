namespace PicasaPhone.Storage
{
    /// <summary>
    /// Manages LoginInfo storage
    /// </summary>
    class LoginInfoStorage
    {
        /// <summary>
        /// File name for storage
        /// </summary>
        const string LoginInfoFile = "loginInfo.bin";
        /// <summary>
        /// Gets loginInfo from storage
        /// </summary>
        public bool TryGet(out LoginInfo loginInfo)
        {
            // Returns false if nothing has been stored under this file name yet.
            return StorageHelper.TryGet(LoginInfoFile, out loginInfo);
        }
        /// <summary>
        /// Updates login info in the store
        /// </summary>
        /// <param name="loginInfo">LoginInfo to store</param>
        public void Update(LoginInfo loginInfo)
        {
            StorageHelper.Update(LoginInfoFile, loginInfo);
        }
    }
}
