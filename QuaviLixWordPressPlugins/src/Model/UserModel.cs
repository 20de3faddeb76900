using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Plugin meta fields for the site user. The icds_ names must match the meta keys that the
    /// query mapping produces.
    /// </summary>
    [DataContract]
    [KnownType(typeof(UserMetadata))]
    public class UserMetadata
    {
        /// <summary>
        /// The QuaviLix.WordPressPlugins Integration Source.
        /// </summary>
        [DataMember(Name = "icds_binding", EmitDefaultValue = true)]
        public int? Binding { get; set; }

        /// <summary>
        /// Associated Contact Id.
        /// </summary>
        [DataMember(Name = "icds_binding_ref", EmitDefaultValue = true)]
        public EntityReference BindingRef { get; set; }


        /// <summary>
        /// User's timezone.
        /// </summary>
        /// <returns>[GMT] Greenwich Mean Time</returns>
        /// <returns>[UTC] Universal Time Code</returns>
        /// <returns>[Europe/Amsterdam] Amsterdam, Berlin, Rome, Vienna</returns>
        [DataMember(Name = "icds_timezone", EmitDefaultValue = false)]
        public string TimeZone { get; set; }

        /// <summary>
        /// User's locale.
        /// </summary>
        /// <returns>Default locale is "en_US"</returns>
        [DataMember(Name = "icds_locale", EmitDefaultValue = false)]
        public string Locale { get; set; }

        /// <summary>
        /// Indicates if login is disabled.
        /// 0 - enabled
        /// 1 - disabled
        /// </summary>
        [DataMember(Name = "icds_disabled", EmitDefaultValue = false)]
        public int? IsDisabled { get; set; }

        /// <summary>
        /// Contains metadata for user entity.
        /// Some solution can add some useful functionality
        /// through this field I.E.
        /// </summary>
        [DataMember(Name = "icds_meta", EmitDefaultValue = false)]
        public string Metadata { get; set; }

        /// <summary>
        /// Last login date
        /// </summary>
        [DataMember(Name = "icds_last_login", EmitDefaultValue = false)]
        public string LastLoginDate { get; set; }
    }

    /// <summary>
    /// Serializable copy of an SDK EntityReference, holding only name, id and logical name.
    /// </summary>
    [DataContract]
    [KnownType(typeof(WordPressEntityReference))]
    public class WordPressEntityReference
    {
        public WordPressEntityReference()
        {
        }

        /// <summary>
        /// A null reference gives an empty object with every property null.
        /// </summary>
        public WordPressEntityReference(EntityReference entityReference)
        {
            Name = entityReference?.Name;
            Id = entityReference?.Id;
            LogicalName = entityReference?.LogicalName;
        }

        /// <summary>
        /// Referenced record name.
        /// </summary>
        [DataMember(Name = "Name", EmitDefaultValue = false)]
        public string Name { get; set; }

        /// <summary>
        /// Referenced record id.
        /// </summary>
        [DataMember(Name = "Id", EmitDefaultValue = false)]
        public Guid? Id { get; set; }

        /// <summary>
        /// Referenced entity logical name.
        /// </summary>
        [DataMember(Name = "LogicalName", EmitDefaultValue = false)]
        public string LogicalName { get; set; }
    }


    /// <summary>
    /// Site user as exchanged with the site's REST API. Fields that are null are not written.
    /// </summary>
    [DataContract]
    public class UserModel
    {
        /// <summary>
        /// Unique user's identifier.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int Id { get; set; }

        /// <summary>
        /// User's username.
        /// </summary>
        [DataMember(Name = "username", EmitDefaultValue = false)]
        public string UserName { get; set; }

        /// <summary>
        /// User's display name.
        /// </summary>
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        /// <summary>
        /// User's first name.
        /// </summary>
        [DataMember(Name = "first_name", EmitDefaultValue = false)]
        public string FirstName { get; set; }

        /// <summary>
        /// User's last name.
        /// </summary>
        [DataMember(Name = "last_name", EmitDefaultValue = false)]
        public string LastName { get; set; }

        /// <summary>
        /// User's email address.
        /// </summary>
        [DataMember(Name = "email", EmitDefaultValue = false)]
        public string Email { get; set; }

        /// <summary>
        /// User's URL.
        /// </summary>
        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url { get; set; }

        /// <summary>
        /// User's description.
        /// </summary>
        [DataMember(Name = "description", EmitDefaultValue = false)]
        public string Description { get; set; }

        /// <summary>
        /// User's Post/Page URL.
        /// </summary>
        [DataMember(Name = "link", EmitDefaultValue = false)]
        public string Link { get; set; }

        /// <summary>
        /// User's locale.
        /// </summary>
        [DataMember(Name = "locale", EmitDefaultValue = false)]
        public string Locale { get; set; }

        /// <summary>
        /// User's nickname.
        /// </summary>
        [DataMember(Name = "nickname", EmitDefaultValue = false)]
        public string Nickname { get; set; }

        /// <summary>
        /// User's slug.
        /// </summary>
        [DataMember(Name = "slug", EmitDefaultValue = false)]
        public string Slug { get; set; }

        /// <summary>
        /// User's password.
        /// </summary>
        [DataMember(Name = "password", EmitDefaultValue = false)]
        public string Password { get; set; }

        /// <summary>
        /// User's roles.
        /// </summary>
        [DataMember(Name = "roles", EmitDefaultValue = false)]
        public List<string> Roles { get; set; }

        /// <summary>
        /// User's metadata.
        /// </summary>
        [DataMember(Name = "meta", EmitDefaultValue = false)]
        public UserMetadata UserMetadata { get; set; }
    }
}
