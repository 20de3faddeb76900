// Stand-in for Microsoft Dataverse: the services that the host hands to a plug-in's Execute.
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace QuaviLix.Stubs.Dataverse
{
	public class PluginContext : IPluginExecutionContext
	{
		public int Mode { get; set; }
		public int IsolationMode { get; set; } = 2;
		public int Depth { get; set; }
		public string MessageName { get; set; }
		public string PrimaryEntityName { get; set; }
		public Guid? RequestId { get; set; }
		public string SecondaryEntityName { get; set; } = "none";
		public ParameterCollection InputParameters { get; } = new ParameterCollection();
		public ParameterCollection OutputParameters { get; } = new ParameterCollection();
		public ParameterCollection SharedVariables { get; } = new ParameterCollection();
		public Guid UserId { get; set; }
		public Guid InitiatingUserId { get; set; }
		public Guid BusinessUnitId { get; set; }
		public Guid OrganizationId { get; set; }
		public string OrganizationName { get; set; }
		public Guid PrimaryEntityId { get; set; }
		public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
		public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
		public EntityReference OwningExtension { get; set; }
		public Guid CorrelationId { get; set; }
		public bool IsExecutingOffline => false;
		public bool IsOfflinePlayback => false;
		/// <summary>
		/// This stub reports true at every stage, including stage 10. In Dataverse, a
		/// pre-validation step of a request that is not already inside a transaction sees false.
		/// </summary>
		public bool IsInTransaction => true;
		public Guid OperationId { get; set; }
		public DateTime OperationCreatedOn { get; set; }
		public int Stage { get; set; }
		public IPluginExecutionContext ParentContext { get; set; }
	}

	/// <summary>
	/// Writes each trace line to the host's trace output and keeps it.
	/// </summary>
	public class TracingService : ITracingService
	{
		readonly Dataverse host;

		public TracingService(Dataverse host) => this.host = host;

		public void Trace(string format, params object[] args)
		{
			var line = args == null || args.Length == 0 ? format : string.Format(format, args);
			lock (host.Traces) host.Traces.Add(line);
			host.TraceOutput?.WriteLine(line);
		}
	}

	/// <summary>
	/// What a plug-in gets from its IServiceProvider: the context, the tracing service and the service factory.
	/// </summary>
	class ServiceProvider : IServiceProvider, IOrganizationServiceFactory
	{
		readonly Dataverse host;
		readonly PluginContext context;

		public ServiceProvider(Dataverse host, PluginContext context)
		{
			this.host = host;
			this.context = context;
		}

		public object GetService(Type serviceType)
		{
			if (serviceType == typeof(IPluginExecutionContext)) return context;
			if (serviceType == typeof(ITracingService)) return new TracingService(host);
			if (serviceType == typeof(IOrganizationServiceFactory)) return this;
			// This stub gives only these three services. Dataverse's provider also gives others,
			// such as IServiceEndpointNotificationService.
			return null;
		}

		// A service made for a plug-in runs its requests one depth deeper than the plug-in's own.
		public IOrganizationService CreateOrganizationService(Guid? userId) => new OrganizationService(host, context.Depth + 1, userId ?? host.SystemUserId);
	}

	/// <summary>
	/// The organization service: each call is a request that runs through the host's pipeline.
	/// </summary>
	public class OrganizationService : IOrganizationService
	{
		readonly Dataverse host;
		readonly int depth;
		readonly Guid userId;

		public OrganizationService(Dataverse host, int depth, Guid userId)
		{
			this.host = host;
			this.depth = depth;
			this.userId = userId;
		}

		public Guid Create(Entity entity) => (Guid)Execute(new CreateRequest { Target = entity })["id"];

		public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) =>
			(Entity)Execute(new RetrieveRequest { Target = new EntityReference(entityName, id), ColumnSet = columnSet })["Entity"];

		public void Update(Entity entity) => Execute(new UpdateRequest { Target = entity });

		public void Delete(string entityName, Guid id) => Execute(new DeleteRequest { Target = new EntityReference(entityName, id) });

		public EntityCollection RetrieveMultiple(QueryBase query) => (EntityCollection)Execute(new RetrieveMultipleRequest { Query = query })["EntityCollection"];

		public OrganizationResponse Execute(OrganizationRequest request) => host.Execute(request, depth, userId);

		/// <summary>
		/// Associate and Disassociate throw in this stub, unlike Dataverse, which links and unlinks
		/// the records.
		/// </summary>
		public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException("Associate");

		public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException("Disassociate");
	}
}
