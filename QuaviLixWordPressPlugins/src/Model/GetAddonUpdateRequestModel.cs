using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Represents get addon update request model.
    /// </summary>
    [DataContract]
    public class GetAddonUpdateRequestModel
    {
        /// <summary>
        /// Add-on GUID.
        /// </summary>
        [DataMember(Name = "identifier")]
        public string Identifier;
    }
}
