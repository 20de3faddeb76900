using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviLix.WordPressPlugins
{
	internal class Forms
	{

		#region RetrieveForm
		/// <summary>
		/// Wrapper for RetrieveForm
		/// </summary>
		/// <param name="crmService">System organization service.</param>
		/// <param name="request">Json serialized <see cref="RetrieveFormRequest"/></param>
		/// <returns>Json serialized <see cref="RetrieveFormResponse"/></returns>
		internal static string RetrieveForm(IOrganizationService crmService, string request)
		{
			RetrieveFormRequest r = Helper.FromJson<RetrieveFormRequest>(request);
			return Helper.ToJson(RetrieveForm(crmService, r));
		}


		/// <summary>
		/// Searches the entity form provided in the request.
		/// </summary>
		/// <param name="crmService">System organization service.</param>
		/// <param name="rfr"></param>
		/// <returns></returns>
		internal static RetrieveFormResponse RetrieveForm(IOrganizationService crmService, RetrieveFormRequest rfr)
		{
			// Simple ID lookup is easy
			if (rfr.id.HasValue)
			{
				// An ID takes precedence over logical name and name, which are then ignored.
				Entity form = RetrieveFormById(crmService, rfr.id.Value);

				// The type code is read from the form itself, since no logical name is needed on
				// this path.
				Helper.ResolveObjectTypeCodes(crmService, new EntityCollection(new List<Entity>() { form }), form.GetAttributeValue<string>("objecttypecode"));

				return new RetrieveFormResponse(form);
			}

			// Lookup by type and logical name requires some additional searches. Entity type code is used as entity
			// search criteria, instead of the logical name, which is only present in the response.
			if (string.IsNullOrWhiteSpace(rfr.logicalName))
			{
				// Both the logical name and the form name are required when no ID is given.
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.MissingParameter, "Entity logical name");
			}

			if (string.IsNullOrWhiteSpace(rfr.name))
			{
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.MissingParameter, "Form name");
			}

			int? objectTypeCode = Helper.GetEntityTypeCode(crmService, rfr.logicalName);

			if (objectTypeCode == null)
			{
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound, $"Entity {rfr.logicalName}");
			}

			// The name condition goes into the AND filter BuildFormQuery adds as Filters[0], so it
			// combines with the state and type conditions.
			QueryExpression query = BuildFormQuery(objectTypeCode);
			// Only the first form with that name is returned when several share it.
			query.TopCount = 1;
			query.Criteria.Filters[0].AddCondition("name", ConditionOperator.Equal, rfr.name);
			// Form XML is added only for single-form retrieval; the list query leaves it out to
			// keep responses small.
			query.ColumnSet.AddColumn("formxml");

			EntityCollection collection = crmService.RetrieveMultiple(query);

			if (collection.Entities.Count >= 1)
			{
				Helper.ResolveObjectTypeCodes(crmService, collection, objectTypeCode);
				return new RetrieveFormResponse(collection[0]);
			}

			throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound, $"Form {rfr.name}");
		}

		private static Entity RetrieveFormById(IOrganizationService crmService, Guid id)
		{
			Entity form = Helper.SafeRetrieve(crmService, "systemform", id, new ColumnSet(true));

			if (form == null)
			{
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound, $"Form {id}");
			}

			return form;
		}
		#endregion

		#region RetrieveForms
		/// <summary>
		/// Wrapper for RetrieveForms
		/// </summary>
		/// <param name="crmService">System organization service.</param>
		/// <param name="request">Json serialized <see cref="RetrieveFormsRequest"/></param>
		/// <returns>Json serialized <see cref="RetrieveFormsResponse"/></returns>
		internal static string RetrieveForms(IOrganizationService crmService, string request)
		{
			RetrieveFormsRequest r = Helper.FromJson<RetrieveFormsRequest>(request);
			return Helper.ToJson(RetrieveForms(crmService, r));
		}


		/// <summary>
		/// Searches entity forms provided in the request.
		/// </summary>
		/// <param name="crmService">System organization service.</param>
		/// <param name="rfr"></param>
		/// <returns></returns>
		internal static RetrieveFormsResponse RetrieveForms(IOrganizationService crmService, RetrieveFormsRequest rfr)
		{
			// A blank logical name leaves this null, so forms of every entity are returned.
			int? objectTypeCode = null;

			// Lookup by desired type will only return forms for that type
			if (!string.IsNullOrWhiteSpace(rfr.logicalName))
			{
				objectTypeCode = Helper.GetEntityTypeCode(crmService, rfr.logicalName);

				if (objectTypeCode == null)
				{
					throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound, $"Entity {rfr.logicalName}");
				}
			}

			QueryExpression query = BuildFormQuery(objectTypeCode);

			EntityCollection collection = crmService.RetrieveMultiple(query);

			// Type codes must be resolved before sorting, because the sort uses the entity names
			// this step fills in.
			Helper.ResolveObjectTypeCodes(crmService, collection, objectTypeCode);

			// Results are ordered: first alphabetically by logical name, then by name
			return new RetrieveFormsResponse(
				collection.Entities
					.OrderBy(e => e.GetAttributeValue<string>("entityLogicalName"))
					.ThenBy(e => e.GetAttributeValue<string>("name"))
			);
		}

		private static QueryExpression BuildFormQuery(int? entityTypeCode)
		{
			QueryExpression query = new QueryExpression("systemform")
			{
				ColumnSet = new ColumnSet
				(
					"formid",
					"name",
					"objecttypecode",
					"type"
				)
			};

			FilterExpression criteriaFilter = query.Criteria.AddFilter(LogicalOperator.And);

			if (entityTypeCode.HasValue)
			{
				criteriaFilter.AddCondition("objecttypecode", ConditionOperator.Equal, entityTypeCode);
			}

			// Component state 0 limits results to published forms.
			criteriaFilter.AddCondition("componentstate", ConditionOperator.Equal, 0);
			// Only these form types are returned; others are filtered out.
			criteriaFilter.AddCondition("type", ConditionOperator.In,
				(int)FormType.Main,
				(int)FormType.QuickViewForm,
				(int)FormType.QuickCreate,
				(int)FormType.Card);

			return query;
		}

		#endregion
	}
}
