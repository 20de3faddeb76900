using System;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// CRM record shape for a site user, with Web API attribute names. Locale and timezone are
    /// option values here, while on the site side they are strings.
    /// </summary>
    [DataContract]
    public class WordPressUserApiModel
    {
        /// <summary>
        /// WordPress User Id.
        /// </summary>
        [DataMember(Name = "quavilix_wordpressuserid")]
        public Guid Id { get; set; }

        /// <summary>
        /// The QuaviLix.WordPress Source ( external or some solution name.)
        /// </summary>
        [DataMember(Name = "quavilix_binding")]
        public int? Binding { get; set; }

        /// <summary>
        /// OData bind reference to a contact, such as contacts(guid). It is left out when null, so
        /// a null value leaves the link unchanged and does not clear it.
        /// </summary>
        [DataMember(Name = "quavilix_Contact@odata.bind", EmitDefaultValue = false)]
        public string Contact { get; set; }

        /// <summary>
        /// User's email address.
        /// </summary>
        [DataMember(Name = "quavilix_email")]
        public string Email { get; set; }

        /// <summary>
        /// User's first name.
        /// </summary>
        [DataMember(Name = "quavilix_firstname")]
        public string FirstName { get; set; }

        /// <summary>
        /// User's last name.
        /// </summary>
        [DataMember(Name = "quavilix_lastname")]
        public string LastName { get; set; }

        /// <summary>
        /// User's locale. Option value. Default Set is "en_US"
        /// </summary>
        [DataMember(Name = "quavilix_locale")]
        public int? Locale { get; set; }

        /// <summary>
        /// User's roles. Comma separated Roles.
        /// Role1, Role2, Role3
        /// </summary>
        [DataMember(Name = "quavilix_roles")]
        public string Roles { get; set; }

        /// <summary>
        /// Site Url to which this user belongs.
        /// Example: /quavilix_wordpresssites(10ab806e-e399-6861-8f1a-8361e99b1b0d)
        /// </summary>
        [DataMember(Name = "quavilix_Site@odata.bind")]
        public string Site { get; set; }


        /// <summary>
        /// User's timezone option value.
        /// </summary>
        [DataMember(Name = "quavilix_timezone")]
        public int? TimeZone { get; set; }

        /// <summary>
        /// WordPress User Id.
        /// </summary>
        [DataMember(Name = "quavilix_userid")]
        public string UserId { get; set; }

        /// <summary>
        /// User's username.
        /// </summary>
        [DataMember(Name = "quavilix_username")]
        public string UserName { get; set; }

        /// <summary>
        /// User's display name.
        /// </summary>
        [DataMember(Name = "quavilix_name")]
        public string Name { get; set; }

        /// <summary>
        /// User's last login date.
        /// </summary>
        [DataMember(Name = "quavilix_lastlogindate")]
        public string LastLoginDate { get; set; }

        /// <summary>
        /// Odata Type.
        /// </summary>
        [DataMember(Name = "@odata.type")]
        public string OdataType { get; set; } = "Microsoft.Dynamics.CRM.quavilix_wordpressuser";
    }
}
