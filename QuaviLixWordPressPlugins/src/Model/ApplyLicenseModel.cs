using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Represents apply license request model
    /// </summary>
    [DataContract]
    public class ApplyLicenseModel
    {
        /// <summary>
        /// License key.
        /// </summary>
        [DataMember(Name = "licenseKey")]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Company name
        /// </summary>
        [DataMember(Name = "companyName")]
        public string Company { get; set; }

        /// <summary>
        /// First Name.
        /// </summary>
        [DataMember(Name = "firstName")]
        public string FirstName { get; set; }

        /// <summary>
        /// Last Name.
        /// </summary>
        [DataMember(Name = "lastName")]
        public string LastName { get; set; }

        /// <summary>
        /// User's email address.
        /// </summary>
        [DataMember(Name = "email")]
        public string Email { get; set; }
    }
}
