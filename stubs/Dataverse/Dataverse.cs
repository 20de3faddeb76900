// Stand-in for Microsoft Dataverse, the host of the plug-ins: an in-memory organization that is made from the
// project's solution.xml and the plug-in assembly, and runs the registered plug-in steps as Dataverse's pipeline does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Xrm.Sdk.Query;

namespace QuaviLix.Stubs.Dataverse
{
	public partial class Dataverse
	{
		public const int RecordNotFoundErrorCode = -2147088239;
		const int PluginFailedErrorCode = -2147220891;

		Dictionary<string, Dictionary<Guid, Entity>> tables = new Dictionary<string, Dictionary<Guid, Entity>>(StringComparer.OrdinalIgnoreCase);
		readonly Assembly plugins;
		readonly object sync = new object();
		DateTime lastCreatedOn;

		public Solution Solution { get; }
		public Guid SystemUserId { get; }
		public Guid OrganizationId { get; } = Guid.NewGuid();
		public List<string> Traces { get; } = new List<string>();
		public TextWriter TraceOutput { get; set; }

		public Dataverse(string solutionXmlPath, Assembly pluginAssembly)
		{
			Solution = new Solution(solutionXmlPath);
			if (pluginAssembly.GetName().Name != Solution.PluginAssembly) throw new ArgumentException($"The solution registers the plug-in assembly {Solution.PluginAssembly}.");
			plugins = pluginAssembly;

			// Platform data that a new organization holds.
			SystemUserId = Store(new Entity("systemuser") { ["fullname"] = "System Administrator", ["accessmode"] = new OptionSetValue(0), ["domainname"] = "admin@quavilix.test" });
			// This stub holds only six time zone definitions, while Dataverse holds its whole
			// list.
			foreach (var (name, code) in new[] { ("GMT Standard Time", 85), ("W. Europe Standard Time", 110), ("Romance Standard Time", 105), ("Eastern Standard Time", 35), ("Pacific Standard Time", 4), ("UTC", 92) })
				Store(new Entity("timezonedefinition") { ["standardname"] = name, ["timezonecode"] = code });
			foreach (var (schemaName, displayName, defaultValue) in Solution.Variables)
				Store(new Entity("environmentvariabledefinition") { ["schemaname"] = schemaName, ["displayname"] = displayName, ["defaultvalue"] = defaultValue });
		}

		public IOrganizationService CreateService(Guid? userId = null) => new OrganizationService(this, 1, userId ?? SystemUserId);

		/// <summary>
		/// Gives an environment variable of the solution its current value, as an administrator does.
		/// </summary>
		public void SetEnvironmentVariable(string schemaName, string value)
		{
			var definition = Table("environmentvariabledefinition").Values.Single(d => (string)d["schemaname"] == schemaName);
			CreateService().Create(new Entity("environmentvariablevalue") { ["value"] = value, ["environmentvariabledefinitionid"] = definition.ToEntityReference() });
		}

		internal IEnumerable<EntityDefinition> Metadata() =>
			new[] { new EntityDefinition { Name = "contact", DisplayName = "Contact", ObjectTypeCode = 2 }, new EntityDefinition { Name = "systemuser", DisplayName = "User", ObjectTypeCode = 8 } }
				.Concat(Solution.Entities);

		Dictionary<Guid, Entity> Table(string name)
		{
			if (!tables.TryGetValue(name, out var table)) tables[name] = table = new Dictionary<Guid, Entity>();
			return table;
		}

		/// <summary>
		/// Runs one request; a request that throws leaves the records as they were before it.
		/// </summary>
		internal OrganizationResponse Execute(OrganizationRequest request, int depth, Guid userId)
		{
			// Every request, nested ones included, runs under one lock, so this stub handles
			// requests one at a time, whereas Dataverse runs them concurrently.
			lock (sync)
			{
				var before = tables.ToDictionary(t => t.Key, t => t.Value.ToDictionary(r => r.Key, r => Clone(r.Value)), StringComparer.OrdinalIgnoreCase);
				try
				{
					return Run(request, depth, userId);
				}
				catch (Exception e)
				{
					tables = before;
					if (e is FaultException<OrganizationServiceFault>) throw;
					throw Fault(PluginFailedErrorCode, e.Message);
				}
			}
		}

		static FaultException<OrganizationServiceFault> Fault(int code, string message) =>
			new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { ErrorCode = code, Message = message }, new FaultReason(message));

		static string PrimaryKey(string entityName) => entityName + "id";

		/// <summary>
		/// This stub only passes the depth on and checks no maximum, unlike Dataverse, which stops
		/// a chain of nested calls that goes too deep.
		/// </summary>
		OrganizationResponse Run(OrganizationRequest request, int depth, Guid userId)
		{
			var message = request.RequestName;
			// InitiatingUserId is set to the service's own user, so a plug-in that calls as
			// another user sees that user in both fields. Dataverse keeps the user who started the
			// operation as the initiating user.
			var context = new PluginContext
			{
				MessageName = message,
				Depth = depth,
				UserId = userId,
				InitiatingUserId = userId,
				CorrelationId = Guid.NewGuid(),
				OperationId = Guid.NewGuid(),
				OperationCreatedOn = DateTime.UtcNow,
				OrganizationId = OrganizationId,
				OrganizationName = Solution.UniqueName
			};
			if (Solution.MessageInputs.TryGetValue(message, out var inputs))
				foreach (var input in inputs) context.InputParameters[input] = null;
			foreach (var parameter in request.Parameters)
				context.InputParameters[parameter.Key] = parameter.Value is Entity entity ? Clone(entity) : parameter.Value;

			var target = context.InputParameters.Contains("Target") ? context.InputParameters["Target"] : null;
			var reference = target is Entity t ? t.ToEntityReference() : target as EntityReference;
			var query = context.InputParameters.Contains("Query") ? context.InputParameters["Query"] as QueryBase : null;
			var entityName = reference?.LogicalName ?? (query == null ? null : ToQueryExpression(query).EntityName);
			context.PrimaryEntityName = entityName ?? "none";
			var isVirtual = Solution.Entities.Any(e => e.Name == entityName && e.IsVirtual);

			if (target is Entity record && (message == "Create" && !isVirtual || message == "Update"))
			{
				// A create gets its id before stage 20, unless its data provider gives it; an update's target carries its id attribute.
				if (record.Id == Guid.Empty) record.Id = record.GetAttributeValue<Guid?>(PrimaryKey(record.LogicalName)) ?? (message == "Create" ? Guid.NewGuid() : Guid.Empty);
				record[PrimaryKey(record.LogicalName)] = record.Id;
			}
			context.PrimaryEntityId = (target as Entity)?.Id ?? reference?.Id ?? Guid.Empty;

			var steps = Solution.Steps.Where(s => string.Equals(s.Message, message, StringComparison.OrdinalIgnoreCase)
				&& (s.Entity == null || string.Equals(s.Entity, entityName, StringComparison.OrdinalIgnoreCase))).ToList();
			var binding = steps.FirstOrDefault(s => s.BoundEntity != null && reference != null && s.BoundEntity != reference.LogicalName);
			if (binding != null) throw Fault(-2147220989, $"The Target of {message} must be a {binding.BoundEntity} record.");
			var stored = reference != null && (message == "Update" || message == "Delete") && Table(reference.LogicalName).TryGetValue(reference.Id, out var found) ? Clone(found) : null;

			RunStage(steps, 10, context, stored, null);
			RunStage(steps, 20, context, stored, null);
			if (steps.Any(s => s.Stage == 30))
				RunStage(steps, 30, context, stored, null);
			else if (!CoreOperation(message, context) && !steps.Any())
				throw Fault(-2147220970, $"The request {message} is not known.");
			// Only an update gets a post-image in this stub, while Dataverse also gives one to a
			// post-operation step of Create.
			var after = reference != null && message == "Update" && Table(reference.LogicalName).TryGetValue(reference.Id, out var updated) ? updated : null;
			RunStage(steps, 40, context, stored, after);

			return Response(request, context, entityName);
		}

		void RunStage(List<Step> steps, int stage, PluginContext context, Entity preImage, Entity postImage)
		{
			foreach (var step in steps.Where(s => s.Stage == stage))
			{
				context.Stage = stage;
				context.PreEntityImages.Clear();
				context.PostEntityImages.Clear();
				if (step.PreImage != null && preImage != null) context.PreEntityImages[step.PreImage] = Clone(preImage);
				if (step.PostImage != null && postImage != null) context.PostEntityImages[step.PostImage] = Clone(postImage);
				var type = plugins.GetType(step.PluginType, true);
				var plugin = (IPlugin)Activator.CreateInstance(type);
				plugin.Execute(new ServiceProvider(this, context));
			}
		}

		OrganizationResponse Response(OrganizationRequest request, PluginContext context, string entityName)
		{
			var typeName = request.GetType().FullName;
			var type = request.GetType() == typeof(OrganizationRequest) ? typeof(OrganizationResponse)
				: request.GetType().Assembly.GetType(typeName.Substring(0, typeName.Length - "Request".Length) + "Response") ?? typeof(OrganizationResponse);
			var response = (OrganizationResponse)Activator.CreateInstance(type);
			response.ResponseName = request.RequestName;
			foreach (var output in context.OutputParameters)
			{
				// The data provider's records take their id from their id attribute where they have none.
				var records = output.Value is Entity one ? new[] { one } : (output.Value as EntityCollection)?.Entities.ToArray() ?? new Entity[0];
				foreach (var record in records.Where(r => r.Id == Guid.Empty))
					if (record.GetAttributeValue<Guid?>(PrimaryKey(record.LogicalName)) is Guid id) record.Id = id;
				response.Results[output.Key == "BusinessEntity" ? "Entity" : output.Key == "BusinessEntityCollection" ? "EntityCollection" : output.Key] = output.Value;
			}
			// A data provider that gives no collection leaves the platform's empty one.
			if (request.RequestName == "RetrieveMultiple" && !response.Results.Contains("EntityCollection"))
				response.Results["EntityCollection"] = new EntityCollection { EntityName = entityName };
			return response;
		}

		/// <summary>
		/// The platform's own operation of a message; false when the message has none.
		/// </summary>
		bool CoreOperation(string message, PluginContext context)
		{
			var input = context.InputParameters;
			var output = context.OutputParameters;
			switch (message)
			{
				case "Create":
					output["id"] = Store((Entity)input["Target"]);
					return true;
				case "Retrieve":
					output["BusinessEntity"] = Project(Find((EntityReference)input["Target"]), (ColumnSet)input["ColumnSet"]);
					return true;
				case "RetrieveMultiple":
					output["BusinessEntityCollection"] = RunQuery((QueryBase)input["Query"]);
					return true;
				case "Update":
					var changes = (Entity)input["Target"];
					var record = Find(changes.ToEntityReference());
					foreach (var attribute in changes.Attributes) record[attribute.Key] = attribute.Value;
					record["modifiedon"] = DateTime.UtcNow;
					return true;
				case "Delete":
					var target = (EntityReference)input["Target"];
					Find(target);
					Table(target.LogicalName).Remove(target.Id);
					return true;
				case "RetrieveMetadataChanges":
					output["EntityMetadata"] = RetrieveMetadata(((EntityQueryExpression)input["Query"]).Criteria);
					return true;
				case "RetrieveAttribute":
					output["AttributeMetadata"] = RetrieveOptionSet((string)input["EntityLogicalName"], (string)input["LogicalName"]);
					return true;
				case "FetchXmlToQueryExpression":
					output["Query"] = FetchToQuery((string)input["FetchXml"]);
					return true;
				case "RetrieveTotalRecordCount":
					var counts = new EntityRecordCountCollection();
					foreach (var name in (string[])input["EntityNames"]) counts.Add(name, Table(name).Count);
					output["EntityRecordCountCollection"] = counts;
					return true;
				case "RetrieveOrganizationInfo":
					output["organizationInfo"] = new OrganizationInfo
					{
						InstanceType = OrganizationType.Developer,
						Solutions = new List<Microsoft.Xrm.Sdk.Organization.Solution>
						{
							new Microsoft.Xrm.Sdk.Organization.Solution { FriendlyName = Solution.FriendlyName, VersionNumber = Solution.Version, PublisherIdName = Solution.Publisher }
						}
					};
					return true;
				case "RetrieveCurrentOrganization":
					// This stub returns fixed names, URL and version, unlike Dataverse, which
					// gives the organization's own.
					var endpoints = new EndpointCollection { { EndpointType.WebApplication, "https://quavilix.crm.test/" } };
					output["Detail"] = new OrganizationDetail
					{
						FriendlyName = "QuaviLix Test",
						EnvironmentId = OrganizationId.ToString(),
						TenantId = "00000000-0000-0000-0000-000000000001",
						OrganizationVersion = "9.2.0.0",
						State = OrganizationState.Enabled,
						UniqueName = Solution.UniqueName.ToLowerInvariant(),
						UrlName = "quavilix",
						Geo = "EUR",
						Endpoints = endpoints
					};
					return true;
				default:
					return false;
			}
		}

		Guid Store(Entity entity)
		{
			var record = Clone(entity);
			if (record.Id == Guid.Empty) record.Id = Guid.NewGuid();
			record[PrimaryKey(record.LogicalName)] = record.Id;
			// Records keep the order they were made in, even when made within one clock tick.
			var now = DateTime.UtcNow;
			lastCreatedOn = now > lastCreatedOn ? now : lastCreatedOn.AddTicks(1);
			// This stub sets only createdon, while Dataverse also fills modifiedon, createdby and
			// modifiedby on create.
			record["createdon"] = lastCreatedOn;
			if (!record.Contains("statecode")) record["statecode"] = new OptionSetValue(0);
			if (!record.Contains("statuscode")) record["statuscode"] = new OptionSetValue(1);
			Table(record.LogicalName)[record.Id] = record;
			return record.Id;
		}

		/// <summary>
		/// Finds a record by id or by the attributes of an alternate key.
		/// </summary>
		Entity Find(EntityReference reference)
		{
			var table = Table(reference.LogicalName);
			var record = reference.KeyAttributes.Count > 0
				? table.Values.FirstOrDefault(r => reference.KeyAttributes.All(k => r.Contains(k.Key) && Equal(Normalize(r[k.Key], null), Normalize(k.Value, null))))
				: table.TryGetValue(reference.Id, out var byId) ? byId : null;
			if (record == null)
				throw Fault(RecordNotFoundErrorCode, $"{reference.LogicalName} With Ids = {(reference.KeyAttributes.Count > 0 ? string.Join(",", reference.KeyAttributes.Select(k => k.Key + "=" + k.Value)) : reference.Id.ToString())} Does Not Exist");
			return record;
		}

		static Entity Project(Entity record, ColumnSet columns)
		{
			if (columns == null || columns.AllColumns) return Clone(record);
			var copy = new Entity(record.LogicalName, record.Id);
			// A requested column that the record lacks is left out, whether or not the table
			// defines it. Dataverse throws for a column the table does not define.
			foreach (var column in columns.Columns.Where(record.Contains)) copy[column] = Clone(record[column]);
			return copy;
		}

		static Entity Clone(Entity entity)
		{
			var copy = new Entity(entity.LogicalName, entity.Id);
			foreach (var attribute in entity.Attributes) copy[attribute.Key] = Clone(attribute.Value);
			return copy;
		}

		static object Clone(object value)
		{
			switch (value)
			{
				case EntityReference reference: return new EntityReference(reference.LogicalName, reference.Id) { Name = reference.Name };
				case OptionSetValue option: return new OptionSetValue(option.Value);
				case Entity entity: return Clone(entity);
				default: return value;
			}
		}

		EntityMetadataCollection RetrieveMetadata(MetadataFilterExpression criteria)
		{
			var result = new EntityMetadataCollection();
			foreach (var definition in Metadata())
			{
				// Only Equals conditions on LogicalName or ObjectTypeCode can match here, and any
				// other condition leaves the entity out. Dataverse also filters on other
				// properties and operators.
				var matches = criteria == null || criteria.Conditions.All(c => c.ConditionOperator == MetadataConditionOperator.Equals
					&& (c.PropertyName == "LogicalName" ? Equal(definition.Name, c.Value) : c.PropertyName == "ObjectTypeCode" && Equal(definition.ObjectTypeCode, c.Value)));
				if (!matches) continue;
				var metadata = new EntityMetadata { LogicalName = definition.Name, DisplayName = Label(definition.DisplayName) };
				typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(metadata, (int?)definition.ObjectTypeCode);
				result.Add(metadata);
			}
			return result;
		}

		AttributeMetadata RetrieveOptionSet(string entityName, string attributeName)
		{
			if (!Solution.OptionSets.TryGetValue(entityName + "." + attributeName, out var options))
				throw Fault(-2147204303, $"Could not find attribute {attributeName} of entity {entityName}");
			var optionSet = new OptionSetMetadata(new OptionMetadataCollection(options.Select(o => new OptionMetadata(Label(o.Label), o.Value) { ExternalValue = o.ExternalValue }).ToList()));
			return new PicklistAttributeMetadata(attributeName) { OptionSet = optionSet };
		}

		static Label Label(string text) => new Label(new LocalizedLabel(text, 1033), new[] { new LocalizedLabel(text, 1033) });
	}
}
