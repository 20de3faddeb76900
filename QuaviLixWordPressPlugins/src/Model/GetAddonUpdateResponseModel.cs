/*
 * Add-on update response, with the version, package URL, changelog and description bound as public
 * fields to camel-case keys.
 */
using System;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    [DataContract]
    public class GetAddonUpdateResponseModel
    {
        [DataMember(Name = "version")]
        public string Version;

        [DataMember(Name = "packageUrl")]
        public string PackageUrl;

        [DataMember(Name = "changelog")]
        public string ChangeLog;

        [DataMember(Name = "description")]
        public string Description;
    }
}
