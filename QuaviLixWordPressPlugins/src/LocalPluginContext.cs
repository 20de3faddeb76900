using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Organization;

public partial class Plugin
{
	/// <summary>
	/// Helper object that stores the services available in this plugin.
	/// </summary>
	protected class LocalPluginContext
	{
		internal IServiceProvider ServiceProvider { get; private set; }
		internal IOrganizationService OrganizationService { get; private set; }
		internal IPluginExecutionContext PluginExecutionContext { get; private set; }
		internal ITracingService TracingService { get; private set; }


		/// <summary>
		/// Initializes a new instance of the <see cref="LocalPluginContext"/> class.
		/// </summary>
		private LocalPluginContext()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LocalPluginContext"/> class.
		/// </summary>
		/// <param name="serviceProvider">Service Provider provided on IPlugin.Execute.</param>
		internal LocalPluginContext(IServiceProvider serviceProvider)
		{
			// Every instance is built through this constructor; the private parameterless one only
			// keeps the type from being created empty.
			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			// Retrieve the execution context service from the service provider.
			PluginExecutionContext = (IPluginExecutionContext)
				serviceProvider.GetService(typeof(IPluginExecutionContext));

			// Retrieve the tracing service from the service provider.
			TracingService = (ITracingService)
				serviceProvider.GetService(typeof(ITracingService));

			// Retrieve the organization factory service from the service provider.
			var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

			// Use the factory to generate the Organization Service.
			OrganizationService = factory.CreateOrganizationService(PluginExecutionContext.UserId);
		}

		/// <summary>
		/// Writes a trace message to the trace log.
		/// </summary>
		/// <param name="message">Message name to trace.</param>
		internal void Trace(string message)
		{
			// Tracing is best effort: an empty message or a missing tracing service is ignored
			// rather than thrown.
			if (string.IsNullOrWhiteSpace(message) || TracingService == null)
			{
				return;
			}

			// With no execution context the message is written bare; otherwise the correlation and
			// initiating user are appended so traces from concurrent calls can be told apart.
			if (PluginExecutionContext == null)
			{
				TracingService.Trace(message);
			}
			else
			{
				TracingService.Trace(
					"{0}, Correlation Id: {1}, Initiating User: {2}",
					message,
					PluginExecutionContext.CorrelationId,
					PluginExecutionContext.InitiatingUserId);
			}
		}
	}
}
