/*
 * Custom API handler that returns the user roles of one WordPress site as JSON. The site is chosen
 * from the SiteId input, and its roles come from WordPressUtilities.GetRoleList. The result is
 * written to the Response output.
 */
using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.Model;
using System;
using System.Collections.Generic;
using QuaviLix.WordPressPlugins.Extensions;
using Microsoft.Xrm.Sdk;

namespace QuaviLix.VirtualEntityWordpressUsers.CustomApi {
	public class GetRoleList : IPlugin {
		public void Execute(IServiceProvider serviceProvider) {
			var tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
			var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

			// A null user id runs the service as the system user.
			var serviceProxy = factory.CreateOrganizationService(null);
			try {
				// SiteId arrives as a string; a value that is not a valid Guid throws
				// FormatException, which is wrapped below.
				var configResponse = Helper.GetSiteConfigById(new Guid((string) context.InputParameters["SiteId"]).GetPartOfGuid(),
					serviceProxy);

				var utilities = new WordPressUtilities(configResponse, tracing, serviceProxy);
				List<UserRole> list = utilities.GetRoleList();

				// The output is a JSON string, not a typed collection.
				context.OutputParameters["Response"] = Helper.ToJson(list);
			}
			catch (Exception e) {
				throw new InvalidPluginExecutionException(e.Message, e);
			}
		}
	}
}
