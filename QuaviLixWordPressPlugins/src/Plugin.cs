using Microsoft.Xrm.Sdk;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.ServiceModel;

/// <summary>
/// A base class for all CRM add-ins. Provides a basic infrastructure for logging and retrieving
/// the Organization Web Service proxy.
/// </summary>
public partial class Plugin : IPlugin
{
	/// <summary>
	/// Collection of events that the plugin should fire for. Collection contains the stage of execution
	/// and method of invocation for each event.
	/// </summary>
	private Collection<Tuple<int, string, string, Action<LocalPluginContext>>> registeredEvents;

	/// <summary>
	/// Gets the List of events that the plugin should fire for. Each List
	/// Item is a <see cref="System.Tuple"/> containing the Pipeline Stage, Message
	/// and (optionally) the Primary Entity. 
	/// In addition, the fourth parameter provided
	/// is a delegate to invoke when the registered event fires.
	/// </summary>
	protected Collection<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents
	{
		// Created lazily so derived constructors can add registrations before anything else
		// touches the collection.
		get
		{
			return this.registeredEvents ?? (this.registeredEvents = new Collection<Tuple<int, string, string, Action<LocalPluginContext>>>());
		}
	}

	/// <summary>
	/// Gets or sets the name of the child class.
	/// </summary>
	/// <value>The name of the child class.</value>
	protected string ChildClassName
	{
		get;
		private set;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="Plugin"/> class.
	/// </summary>
	/// <param name="childClassName">The <see cref=" Type"/> of the derived class.</param>
	internal Plugin(Type childClassName)
	{
		// Kept only as a display string for the entry, firing and exit traces.
		ChildClassName = childClassName.ToString();
	}

	/// <summary>
	/// Executes the plug-in.
	/// </summary>
	/// <param name="serviceProvider">The service provider.</param>
	/// <remarks>
	/// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
	/// The plug-in's Execute method should be written to be stateless as the constructor
	/// is not called for every invocation of the plug-in. Also, multiple system threads
	/// could execute the plug-in at the same time. All per invocation state information
	/// is stored in the context. This means that you should not use global variables in plug-ins.
	/// </remarks>
	public void Execute(IServiceProvider serviceProvider)
	{
		if (serviceProvider == null)
		{
			throw new ArgumentNullException("serviceProvider");
		}

		// Construct the Local plug-in context.
		LocalPluginContext localcontext = new LocalPluginContext(serviceProvider);

		localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Entered {0}.Execute()", this.ChildClassName));

		try
		{
			// An event matches on stage and message name (case-insensitive); an empty third item
			// matches any primary entity, otherwise the entity name must match too. Only the first
			// match runs.
			Action<LocalPluginContext> action = this.RegisteredEvents
				.Where(a => a.Item1 == localcontext.PluginExecutionContext.Stage
					&& string.Equals(a.Item2, localcontext.PluginExecutionContext.MessageName, StringComparison.InvariantCultureIgnoreCase)
					&& (string.IsNullOrWhiteSpace(a.Item3) || string.Equals(a.Item3, localcontext.PluginExecutionContext.PrimaryEntityName, StringComparison.InvariantCultureIgnoreCase)))
				.Select(a => a.Item4)
				.FirstOrDefault();

			// When nothing matches, the call falls through and does nothing beyond the entry and
			// exit traces.
			if (action != null)
			{
				localcontext.Trace(string.Format(
					CultureInfo.InvariantCulture,
					"{0} is firing for Entity: {1}, Message: {2}",
					this.ChildClassName,
					localcontext.PluginExecutionContext.PrimaryEntityName,
					localcontext.PluginExecutionContext.MessageName));
				action(localcontext);

				// now exit - if the derived plug-in has incorrectly registered overlapping event registrations,
				// guard against multiple executions.
				return;
			}
		}
		catch (FaultException<OrganizationServiceFault> e)
		{
			// Only organization service faults are traced here; they are rethrown unchanged, and
			// any other exception passes through untraced.
			localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Exception: {0}", e.ToString()));

			// Handle the exception.
			throw;
		}
		finally
		{
			// Runs on every path, including the early return after the action and on exceptions.
			localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Exiting {0}.Execute()", this.ChildClassName));
		}
	}
}
