using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Represents order model.
    /// </summary>
    [DataContract]
    public class OrderModel
    {
        /// <summary>
        /// Field name.
        /// </summary>
        [DataMember]
        public string Field { get; set; }

        /// <summary>
        /// Sort order.
        /// </summary>
        [DataMember]
        public string Dir { get; set; }
    }
}
