/*
 * Request contract for listing views of one logicalName, with an optional lcid; keys match the
 * field names.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins
{
	[DataContract]
	public class RetrieveViewsRequest
	{
		[DataMember]
		public string logicalName;
		[DataMember]
		public int? lcid;
	}
}
