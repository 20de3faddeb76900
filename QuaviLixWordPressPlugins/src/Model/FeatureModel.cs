/*
 * Serializable feature flag: a feature name and whether it is enabled.
 */
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    [DataContract]
    public class FeatureModel
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }
    }
}
