using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Represents license solution model
    /// </summary>
    [DataContract]
    public class LicenseSolutionModel
    {
        /// <summary>
        /// Solution name.
        /// </summary>
        [DataMember]
        public string SolutionName { get; set; }

        /// <summary>
        /// Solution version.
        /// </summary>
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Publisher name.
        /// </summary>
        [DataMember]
        public string Publisher { get; set; }
    }
}
