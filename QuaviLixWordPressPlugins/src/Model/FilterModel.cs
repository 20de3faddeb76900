/*
 * Data contracts for a filter request. It holds a default filter string, a list of field, operator
 * and value conditions kept as strings, and the fields to select.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    [DataContract]
    public class CustomFilterModel
    {
        [DataMember]
        public string Field { get; set; }

        [DataMember]
        public string Operator { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    [DataContract]
    public class FilterModel
    {
        [DataMember]
        public string DefaultFilter { get; set; }

        [DataMember]
        public List<CustomFilterModel> CustomFilters { get; set; }

        [DataMember]
        public List<string> SelectFields { get; set; }

    }
}
