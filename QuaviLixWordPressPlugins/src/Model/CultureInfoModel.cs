/*
 * Data contract holding a culture's display name, code and culture type, serialized under the
 * property names.
 */
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    [DataContract]
    public class CultureInfoModel
    {
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public string CultureType { get; set; }
    }
}
