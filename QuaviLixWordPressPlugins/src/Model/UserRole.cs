using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Role machine name and its display label.
    /// </summary>
    [DataContract]
    public class UserRole
    {
        /// <summary>
        /// User Role.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// User Role label.
        /// </summary>
        [DataMember(Name = "label")]
        public string Label { get; set; }
    }
}
