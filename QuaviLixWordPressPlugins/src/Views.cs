/*
 * Answers JSON requests for saved views. RetrieveView finds one view by id, or by entity logical
 * name and view name. RetrieveViews lists every matching view. Each string overload parses the
 * request with Helper.FromJson, runs the typed overload and serializes the result with
 * Helper.ToJson. Both searches try system views (savedquery) before personal views (userquery),
 * using BuildViewQuery for the shared filters. Each found Entity is copied into a
 * RetrieveViewResponse, and RetrieveViewsResponse holds the list under the JSON name "views".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace QuaviLix.WordPressPlugins
{
	[DataContract]
	public class RetrieveViewResponse
	{
		/// <summary>
		/// Copies a savedquery or userquery record into the contract fields. type is System only
		/// when the record's logical name equals "savedquery" ignoring case, otherwise User.
		/// Attributes absent from the entity come back as null from GetAttributeValue.
		/// </summary>
		public RetrieveViewResponse(Entity view)
		{
			id = view.Id.ToString();
			name = view.GetAttributeValue<string>("name");
			type = string.Compare(view.LogicalName, "savedquery", true) == 0 ? (int)ViewType.System : (int)ViewType.User;
			// entityLogicalName and entityDisplayName are not in any column set requested in this
			// file, so they are filled only if the entity already carries them when it reaches
			// this constructor.
			logicalName = view.GetAttributeValue<string>("entityLogicalName");
			displayName = view.GetAttributeValue<string>("entityDisplayName");
			fetchXml = view.GetAttributeValue<string>("fetchxml");
			layoutXml = view.GetAttributeValue<string>("layoutxml");
			layoutJson = null;
		}

		[DataMember]
		public string id;

		[DataMember]
		public int type;

		[DataMember]
		public string logicalName;

		[DataMember]
		public string displayName;

		[DataMember]
		public string name;

		/// <summary>
		/// With EmitDefaultValue off, a null here drops the member from the JSON. List results
		/// never request fetchxml or layoutxml, so those views serialize without them. layoutJson
		/// is always null from the constructor and is never emitted.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string fetchXml;

		[DataMember(EmitDefaultValue = false)]
		public string layoutXml;

		[DataMember(EmitDefaultValue = false)]
		public string layoutJson;
	}

	[DataContract]
	public class RetrieveViewsResponse
	{
		public RetrieveViewsResponse()
		{

		}

		public RetrieveViewsResponse(IEnumerable<Entity> entities)
		{
			AddViews(entities);
		}

		/// <summary>
		/// Appends rather than replaces, so repeated calls grow the same list. The list is created
		/// at field initialization, so the parameterless constructor serializes as an empty "views"
		/// array.
		/// </summary>
		public void AddViews(IEnumerable<Entity> entities)
		{
			foreach (var e in entities)
				list.Add(new RetrieveViewResponse(e));
		}

		[DataMember(Name = "views")]
		public List<RetrieveViewResponse> list = new List<RetrieveViewResponse>();
	}

	internal static class Views
	{
		internal static string RetrieveView(IOrganizationService crmService, string request)
		{
			var rvr = Helper.FromJson<RetrieveViewRequest>(request);
			var response = RetrieveView(crmService, rvr);
			return Helper.ToJson(response);
		}

		/// <summary>
		/// An id takes precedence, and logicalName and name are only validated when id is null.
		/// </summary>
		internal static RetrieveViewResponse RetrieveView(IOrganizationService crmService, RetrieveViewRequest rvr)
		{
			if (rvr.id != null)
			{
				var view = RetrieveViewById(crmService, rvr.id.Value);
				// Wrapping the single view in an EntityCollection lets it go through the same
				// ResolveObjectTypeCodes call used for lists, keyed by the view's own
				// returnedtypecode.
				Helper.ResolveObjectTypeCodes(crmService, new EntityCollection(new List<Entity> { view }), view.GetAttributeValue<string>("returnedtypecode"));
				return new RetrieveViewResponse(view);
			}

			if (string.IsNullOrWhiteSpace(rvr.logicalName))
			{
				throw Helper.PluginException(
					OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.MissingParameter,
                    "Entity logical name"
				);
			}

			if (string.IsNullOrWhiteSpace(rvr.name))
			{
				throw Helper.PluginException(
					OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.MissingParameter,
					"View name"
				);
			}

			// Views store their target entity as returnedtypecode, so the name is turned into a
			// type code first; an unknown name fails here before any view query runs.
			var entityTypeCode = Helper.GetEntityTypeCode(crmService, rvr.logicalName);
			if (entityTypeCode == null)
			{
				throw Helper.PluginException(
					OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound,
					"Entity " + rvr.logicalName
				);
			}

			// System views are searched first with TopCount 1, so when a system view and a user
			// view share the name, the system view is returned.
			var queryViews = BuildViewQuery(ViewType.System, entityTypeCode);
			queryViews.TopCount = 1;
			queryViews.AddAttributeValue("name", rvr.name);
			queryViews.ColumnSet.AddColumns("fetchxml", "layoutxml");

			var views = crmService.RetrieveMultiple(queryViews);
			if (views.Entities.Count >= 1)
				return new RetrieveViewResponse(views[0]);

			// Reached only when no system view matched; user views get no TopCount, and the first
			// record returned is used.
			queryViews = BuildViewQuery(ViewType.User, entityTypeCode);
			queryViews.AddAttributeValue("name", rvr.name);
			queryViews.ColumnSet.AddColumns("fetchxml", "layoutxml");

			views = crmService.RetrieveMultiple(queryViews);
			if (views.Entities.Count >= 1)
				return new RetrieveViewResponse(views[0]);

			throw Helper.PluginException(
				OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound,
				"View " + rvr.name
			);
		}

		/// <summary>
		/// Builds the shared filter: querytype 0 always, returnedtypecode only when a type code is
		/// given (null matches every entity), and componentstate 0 only for savedquery. Callers add
		/// the name filter and extra columns afterwards.
		/// </summary>
		private static QueryByAttribute BuildViewQuery(ViewType type, int? entityTypeCode)
		{
			var queryViews = new QueryByAttribute(type == ViewType.System ? "savedquery" : "userquery")
			{
				ColumnSet = new ColumnSet("name", "returnedtypecode")
			};
			queryViews.AddAttributeValue("querytype", 0);
			if (entityTypeCode != null)
				queryViews.AddAttributeValue("returnedtypecode", entityTypeCode);
			if (type == ViewType.System)
				queryViews.AddAttributeValue("componentstate", 0);
			return queryViews;
		}

		/// <summary>
		/// Tries savedquery first and then userquery with the same id, treating a null from
		/// Helper.SafeRetrieve as not found; it throws only when both lookups return null.
		/// </summary>
		private static Entity RetrieveViewById(IOrganizationService crmService, Guid id)
		{
			var columns = new[] { "name", "returnedtypecode", "fetchxml", "layoutxml" };
			var view = Helper.SafeRetrieve(crmService, "savedquery", id, new ColumnSet(columns));
			if (view == null)
			{
				view = Helper.SafeRetrieve(crmService, "userquery", id, new ColumnSet(columns));
				if (view == null)
				{
					throw Helper.PluginException(
						OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound,
						$"View {id}"
					);
				}
				
			}
			return view;
		}

		internal static string RetrieveViews(IOrganizationService crmService, string request)
		{
			var rvr = Helper.FromJson<RetrieveViewsRequest>(request);
			var response = RetrieveViews(crmService, rvr);
			return Helper.ToJson(response);
		}

		/// <summary>
		/// logicalName is optional here. A blank name means no type-code filter, so views for all
		/// entities are listed, while a name that resolves to no type code throws.
		/// </summary>
		internal static RetrieveViewsResponse RetrieveViews(IOrganizationService crmService, RetrieveViewsRequest rvr)
		{
			int? entityTypeCode = null;
			if (!string.IsNullOrWhiteSpace(rvr.logicalName))
				{
				entityTypeCode = Helper.GetEntityTypeCode(crmService, rvr.logicalName);
				if (entityTypeCode == null)
				{
					throw Helper.PluginException(
						OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound,
						"Entity " + rvr.logicalName
					);
				}
			}

			var queryViews = BuildViewQuery(ViewType.System, entityTypeCode);
			var systemViews = crmService.RetrieveMultiple(queryViews);
			queryViews = BuildViewQuery(ViewType.User, entityTypeCode);
			var userViews = crmService.RetrieveMultiple(queryViews);

			// User views are appended into the system result, so one ResolveObjectTypeCodes call
			// and one sort cover both sets.
			systemViews.Entities.AddRange(userViews.Entities);
			Helper.ResolveObjectTypeCodes(crmService, systemViews, entityTypeCode);

			// Sorts by the string attributes entityLogicalName, then logicalName, then name; a
			// record missing an attribute reads null for that key.
			return new RetrieveViewsResponse(
				from e in systemViews.Entities
				orderby e.GetAttributeValue<string>("entityLogicalName"), e.GetAttributeValue<string>("logicalName"), e.GetAttributeValue<string>("name")
				select e
			);
		}
    }
}
