/*
 * Request contract for a single view; DataMember without Name keeps the JSON keys equal to the
 * field names: id, logicalName, name, lcid.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using QuaviLix.WordPressPlugins;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins
{
	[DataContract]
	public class RetrieveViewRequest
	{
		[DataMember]
		public System.Guid? id;
		[DataMember]
		public System.String logicalName;
		[DataMember]
		public System.String name;
		[DataMember]
		public int? lcid;
	}
}
