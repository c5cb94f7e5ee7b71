using System.Collections.Generic;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// A grouping of ViewModels based on their category.
    /// </summary> 
    public class ContactViewModelGroup : List<ContactViewModel>
    {

        /// <summary>
        /// Key holds the category this group is listed under.
        /// </summary>
        public ContactViewModelGroup(string category)
        {
            this.Key = category;
        }

        public string Key { get; set; }

        public bool HasItems { get { return this.Count > 0; } }
    }
}
