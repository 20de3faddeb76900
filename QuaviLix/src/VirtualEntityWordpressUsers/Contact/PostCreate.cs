/*
 * When a contact is created with a WordPress username, this plugin links the matching WordPress
 * user record to that contact. It reads the username from the Target entity and loads the default
 * site configuration. It then asks WordPressUtilities for users matching the username and writes a
 * reference to the contact into quavilix_contact before updating that user. A missing or empty
 * username, or no default site, ends the run quietly.
 */
using QuaviLix.WordPressPlugins;
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Xrm.Sdk;

namespace QuaviLix.VirtualEntityWordpressUsers.Contact {
	public class PostCreate : IPlugin {
		public void Execute(IServiceProvider serviceProvider) {
			var tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
			var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

			var service = factory.CreateOrganizationService(context.UserId);

			// A depth above 1 means this run was set off by another operation, for example the
			// user update below, so such nested runs stop here.
			if (context.Depth > 1) {
				return;
			}

			try {
				var entity = (Entity)context.InputParameters["Target"];

				if (entity.Contains("quavilix_wordpress_username")) {
					var username = entity.GetAttributeValue<string>("quavilix_wordpress_username");

					if (string.IsNullOrEmpty(username)) {
						return;
					}

					var siteConfig = Helper.GetDefaultSiteConfig(service);

					if (siteConfig == null) {
						return;
					}

					var utilities = new WordPressUtilities(siteConfig, tracing, service);
					List<Entity> userList = utilities.GetUsersByDefaultFilter(username);

					// Exactly one match is required; zero matches or several both go to the else
					// branch and raise "not found".
					if (userList != null && userList.Any() && userList.Count == 1) {
						var user = userList.FirstOrDefault();

						user["quavilix_contact"] = entity.ToEntityReference();

						utilities.UpdateUser(user);
					}
					else {
						tracing.Trace($"UserList: count = {userList?.Count}");
						throw new KeyNotFoundException($"WordPress user '{username}' not found");
					}
				}
			} catch (Exception e) {
				// Every failure, including the not-found case, reaches the caller as an
				// InvalidPluginExecutionException carrying the original message.
				tracing.Trace("Contact.PostCreate;e.StackTrace: " + e.StackTrace);
				throw new InvalidPluginExecutionException(e.Message, e);
			}
		}
	}
}
