namespace Google.DataAPI.Photo.Atom
{
    /// <summary>
    /// Public is first and therefore the default of an unset AccessType.
    /// </summary>
    public enum AccessType
    {
        /// <summary>
        /// The photo is public to all users.
        /// </summary>
        Public,

        /// <summary>
        /// The photo is private, accessible only to authenticated
        /// users.
        /// </summary>
        Private,

        /// <summary>
        /// The photo is protected with a password known only to the owner.
        /// </summary>
        Protected,
    }

    /// <summary>
    /// Image is first, so an uninitialized ContentMedium reads as Image, which matches its
    /// documented default.
    /// </summary>
    public enum ContentMedium
    {
        /// <summary>
        /// The entry's content is an image, the default.
        /// </summary>
        Image,

        /// <summary>
        /// The entry's content is a video.
        /// </summary>
        Video,
    }
}
