using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins
{
	/// <summary>
	/// Form retrieval request
	/// </summary>
	[DataContract]
	public class RetrieveFormRequest
	{
		/// <summary>
		/// All fields are nullable or optional, so an incomplete JSON request still deserializes
		/// and the callers decide which ones are required.
		/// </summary>
		[DataMember]
		public Guid? id;

		[DataMember]
		public string logicalName;

		[DataMember]
		public string name;

		[DataMember]
		public int? lcid;
	}

	/// <summary>
	/// Form retrieval request
	/// </summary>
	[DataContract]
	public class RetrieveFormsRequest
	{
		[DataMember]
		public string logicalName;

		[DataMember]
		public int? lcid;
	}

	/// <summary>
	/// Form retrieval response.
	/// </summary>
	[DataContract]
	public class RetrieveFormResponse
	{
		public RetrieveFormResponse(Entity form)
		{
			// The entity name attributes are not systemform columns; they are filled in on the
			// entity beforehand by ResolveObjectTypeCodes, and stay null if that step is skipped.
			this.id = form.Id.ToString();
			this.name = form.GetAttributeValue<string>("name");
			this.logicalName = form.GetAttributeValue<string>("entityLogicalName");
			this.displayName = form.GetAttributeValue<string>("entityDisplayName");
			// Throws if "type" is missing from the retrieved columns; form queries here always
			// include it.
			this.type = form.GetAttributeValue<OptionSetValue>("type").Value;
			this.formXml = form.GetAttributeValue<string>("formxml");
			// Left null so that, with EmitDefaultValue false, formJson is left out of the
			// serialized output.
			this.formJson = null;
		}


		/// <summary>
		/// GUID of the form.
		/// </summary>
		[DataMember]
		public string id;

		/// <summary>
		/// Logical name of the target entity.
		/// </summary>
		[DataMember]
		public string logicalName;

		/// <summary>
		/// Display name of the target entity.
		/// </summary>
		[DataMember]
		public string displayName;

		/// <summary>
		/// Name of the form.
		/// </summary>
		[DataMember]
		public string name;

		/// <summary>
		/// Type of the form.
		/// </summary>
		[DataMember]
		public int type;

		/// <summary>
		/// Contains FormXml of the form.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string formXml;

		/// <summary>
		/// Contains Json serialized FormXml of the form.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string formJson;

	}

	/// <summary>
	/// Forms retrieval response.
	/// </summary>
	[DataContract]
	public class RetrieveFormsResponse
	{
		public RetrieveFormsResponse()
		{
		}

		public RetrieveFormsResponse(IEnumerable<Entity> entities)
		{
			// AddForms keeps input order; callers sort before passing entities in.
			AddForms(entities);
		}

		/// <summary>
		/// Append multiple Forms to the list
		/// </summary>
		/// <param name="entities">Form entities</param>
		public void AddForms(IEnumerable<Entity> entities)
		{
			// A null sequence throws here; an empty one gives an empty "forms" list.
			foreach (Entity item in entities)
			{
				list.Add(new RetrieveFormResponse(item));
			}
		}

		/// <summary>
		/// List of Forms.
		/// </summary>
		[DataMember(Name = "forms")]
		public List<RetrieveFormResponse> list = new List<RetrieveFormResponse>();


	}
}
