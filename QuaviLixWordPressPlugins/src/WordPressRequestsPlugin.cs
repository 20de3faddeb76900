/*
 * Answers the custom message quavilix_wordpressrequest and writes the result as a string to the
 * Response output parameter. ExecuteRequest checks the version, then the site, then stops if a
 * Response is already set. It then loads licence data, tries a stored virtual response, and
 * finally hands the request to ProcessKnownRequests. That method dispatches by request name to the
 * licensing, view, form and authentication handlers. CheckFeatures gates the licensed names
 * against the licence's feature list.
 */
using QuaviLix.WordPressPlugins.CachingProvider;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.ServiceModel;
using static QuaviLix.WordPressPlugins.Helper;

namespace QuaviLix.WordPressPlugins
{
	public class WordPressRequestsPlugin : Plugin
	{
		public WordPressRequestsPlugin() : base(typeof(WordPressRequestsPlugin))
		{
			// Both registrations leave the entity empty, so the base Execute matches them for any
			// primary entity, and ExecuteRequest runs at stage 30 and again at stage 40 of the
			// same message.
			RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(30, "quavilix_wordpressrequest", null, new Action<LocalPluginContext>(ExecuteRequest)));
			RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "quavilix_wordpressrequest", null, new Action<LocalPluginContext>(ExecuteRequest)));
		}

		protected void ExecuteRequest(LocalPluginContext localContext)
		{
			if (localContext == null)
			{
				throw new ArgumentNullException(nameof(localContext));
			}

			// Obtain the execution context service from the service provider
			IOrganizationService crmService = localContext.OrganizationService;

			string version = localContext.PluginExecutionContext.InputParameters["Version"] as string;
			string caller = localContext.PluginExecutionContext.InputParameters["Caller"] as string;
			string name = localContext.PluginExecutionContext.InputParameters["Name"] as string;
			string request = localContext.PluginExecutionContext.InputParameters["Request"] as string;
			string site = localContext.PluginExecutionContext.InputParameters["Site"] as string;

			// Only the request length is traced, not its body; a null request is reported as
			// length 0.
			localContext.Trace($"Calling version {version} of {name} from {caller}, site {site}. Request length: {request?.Length ?? 0}");

			if (version != "1.0.0.0")
			{
				throw PluginException(OperationStatus.Failed, ExceptionCode.InvalidRequestException, Messages.InvalidRequestVersion, version, localContext.PluginExecutionContext.CorrelationId);
			}

			// An empty or whitespace Site falls back to Caller before the connected-site check.
			site = !string.IsNullOrWhiteSpace(site) ? site : caller;
			if (!Helper.CheckConnectedSite(site, crmService))
			{
				throw PluginException(OperationStatus.Failed, ExceptionCode.UnknownSiteException, Messages.SiteNotConnected, site, localContext.PluginExecutionContext.CorrelationId);
			}

			// If something has already added a response value for the request, return that.
			if (localContext.PluginExecutionContext.OutputParameters.TryGetValue<object>("Response", out var outResponse) && !string.IsNullOrWhiteSpace((string)outResponse))
			{
				// When stage 30 has already produced a non-blank Response, the stage 40 pass ends
				// here and does not process the request twice.
				localContext.Trace($"Response is already provided. {outResponse}");
				return;
			}

			LicenseProcessResponse licenseInfo;
			try
			{
				// Licence data is read before any dispatch because both the virtual lookup and
				// CheckFeatures depend on it.
				licenseInfo = Licensing.TryGetLicenseData(crmService, localContext.TracingService);
			}
			catch (Exception ex)
			{
				//ApplyLicense should be allowed to work with invalid license keys.
				//ApplyLicense is one of the QuaviLix.xrm functions, not a WordPress server function.
				if (name.ToLower() == "applylicense")
				{
					//If licenseInfo is null, virtual and certain real functions won't be available.
					licenseInfo = null;
				}
				else
				{
					// Names other than ApplyLicense rethrow the original licence exception
					// unchanged. ApplyLicense continues with null licence data, which is safe
					// because ProcessKnownRequests matches it before CheckFeatures reads
					// licenseInfo.
					localContext.TracingService.Trace("ExecuteRequest unexpected exception in license processing: " + ex.Message);
					throw;
				}
			}

			#region Virtual processors
			// Stored responses are consulted only with a valid licence that enables them; the
			// record is looked up by its quavilix_name alternate key.
			if (licenseInfo != null && licenseInfo.LicenseResponse?.IsEnabledVirtualRequest == true)
			{
				try
				{
					// The record is addressed by its quavilix_name alternate key equal to the
					// request name. A missing record surfaces as a fault with the record-not-found
					// code, which is caught below.
					RetrieveRequest retrieveReq = new RetrieveRequest()
					{
						ColumnSet = new ColumnSet(true),
						Target = new EntityReference("quavilix_wordpressrequest", "quavilix_name", name)
					};
					var response = crmService.Execute(retrieveReq);
					var requestRecord = ((RetrieveResponse)response).Entity;

					string outputMessage = requestRecord.GetAttributeValue<string>("quavilix_response");
					// If quavilix_exception is unset, reading Value throws, and that error is
					// wrapped by the general handler below as UnexpectedErrorException.
					int exceptionOption = requestRecord.GetAttributeValue<OptionSetValue>("quavilix_exception").Value;

					if (exceptionOption == (int)ExceptionCode.NoException)
					{
						localContext.TracingService.Trace("Returning manual response " + outputMessage);
						// A null stored response is written as an empty string. The stage 40 pass
						// treats that as blank, so it repeats the lookup and writes the same empty
						// value again.
						localContext.PluginExecutionContext.OutputParameters["Response"] = outputMessage ?? "";
						return;
					}

					localContext.TracingService.Trace($"Throwing manual Exception, code {(ExceptionCode)exceptionOption}");
					// This throw passes the general handler below, so the caller gets the
					// configured code.
					throw PluginException(OperationStatus.Failed, (ExceptionCode)exceptionOption, $"Manual exception {(ExceptionCode)exceptionOption} ({exceptionOption})");
				}
				catch (FaultException<OrganizationServiceFault> e) when (e.Detail.ErrorCode == RecordNotFoundErrorCode)
				{
					// A missing virtual record is not an error; control falls through to normal
					// processing.
					localContext.TracingService.Trace($"Virtual request {name} not found. Continue to normal processing.");
					//indicates that virtual request doesn't exist yet
				}
				catch (Exception ex) when (!(ex is InvalidPluginExecutionException))
				{
					// Any other error except a plugin exception, including a failed retrieve, is
					// reported as UnexpectedError with the correlation id and the full exception
					// text.
					localContext.TracingService.Trace("ExecuteRequest unexpected exception in virtual processing: " + ex.Message);
					localContext.TracingService.Trace("Stack:\n" + ex.StackTrace);
					throw PluginException(OperationStatus.Failed, ExceptionCode.UnexpectedErrorException, Messages.UnexpectedError, localContext.PluginExecutionContext.CorrelationId, ex.ToString());
				}
			}
			#endregion

			// Try to process the request
			try
			{
				// A false result means the name was not recognised, which leads to the
				// InvalidRequestException at the end.
				if (ProcessKnownRequests(name, crmService, request, licenseInfo, localContext, out var output))
				{
					localContext.PluginExecutionContext.OutputParameters["Response"] = output;
					return;
				}
			}
			catch (InvalidPluginExecutionException ex)
			{
				// Plugin exceptions, such as the forbidden-action error from the licence check,
				// are rethrown as they are so the caller keeps their codes.
				localContext.TracingService.Trace("ExecuteRequest unexpected exception: " + ex.Message);
				localContext.TracingService.Trace("Stack:\n" + ex.StackTrace);
				throw;
			}
			catch (Exception ex)
			{
				localContext.TracingService.Trace("ExecuteRequest unexpected exception: " + ex.Message);
				localContext.TracingService.Trace("Stack:\n" + ex.StackTrace);
				throw PluginException(OperationStatus.Failed, ExceptionCode.UnexpectedErrorException, Messages.UnexpectedError, localContext.PluginExecutionContext.CorrelationId, ex.ToString());
			}

			localContext.TracingService.Trace("ProcessKnownRequest returned false, throwing InvalidRequestException.");

			// The error carries the version rather than the unknown name.
			throw PluginException(OperationStatus.Failed, ExceptionCode.InvalidRequestException, Messages.InvalidRequest, version, localContext.PluginExecutionContext.CorrelationId);
		}

		/// <summary>
		/// Processes a request with a known name.
		/// </summary>
		/// <returns>
		/// True if the request was processed, false if the name is unknown.
		/// </returns>
		private bool ProcessKnownRequests(string name, IOrganizationService crmService, string request, LicenseProcessResponse licenseInfo, LocalPluginContext localContext, out string response)
		{
			//Functions that remain in the free forever version:
			if (string.Equals(name, "GetAddonUpdate", StringComparison.InvariantCultureIgnoreCase))
			{
				// The four licensing names are matched before CheckFeatures, so they work whatever
				// the licence's feature list says.
				response = Licensing.GetAddonUpdate(crmService, request);
				return true;
			}

			if (string.Equals(name, "GetLicense", StringComparison.InvariantCultureIgnoreCase))
			{
				LicenseProcessResponse result = Licensing.GetLicense(crmService, localContext.TracingService);
				response = Helper.ToJson(result.LicenseResponse);
				return true;
			}

			if (string.Equals(name, "ApplyLicense", StringComparison.InvariantCultureIgnoreCase))
			{
				response = Licensing.ApplyLicense(crmService, localContext.TracingService, request);
				return true;
			}

			if (string.Equals(name, "RemoveLicense", StringComparison.InvariantCultureIgnoreCase))
			{
				response = Licensing.RemoveLicense(crmService, localContext.TracingService);
				return true;
			}

			// Every remaining name, known or not, must pass the feature check first; a name
			// blocked there gets ForbiddenActionException rather than InvalidRequestException.
			if (CheckFeatures(name, licenseInfo))
			{
				if (string.Equals(name, "RetrieveView", StringComparison.InvariantCultureIgnoreCase))
				{
					response = Views.RetrieveView(crmService, request);
					return true;
				}

				if (string.Equals(name, "RetrieveViews", StringComparison.InvariantCultureIgnoreCase))
				{
					response = Views.RetrieveViews(crmService, request);
					return true;
				}

				if (string.Equals(name, "RetrieveForm", StringComparison.InvariantCultureIgnoreCase))
				{
					response = Forms.RetrieveForm(crmService, request);
					return true;
				}

				if (string.Equals(name, "RetrieveForms", StringComparison.InvariantCultureIgnoreCase))
				{
					response = Forms.RetrieveForms(crmService, request);
					return true;
				}

				if (string.Equals(name, "AuthorizeUser", StringComparison.InvariantCultureIgnoreCase))
				{
					response = Authentication.AuthorizeUser(crmService, request, localContext.TracingService);
					return true;
				}

				if (string.Equals(name, "AuthorizeUserRef", StringComparison.InvariantCultureIgnoreCase))
				{
					response = Authentication.AuthorizeUserRef(crmService, request, localContext.TracingService);
					return true;
				}

				if (string.Equals(name, "AssociateUser", StringComparison.InvariantCultureIgnoreCase))
				{
					response = Authentication.AssociateUser(crmService, request);
					return true;
				}

				if (string.Equals(name, "RetrieveUser", StringComparison.InvariantCultureIgnoreCase))
				{
					response = Authentication.RetrieveUser(crmService, request, localContext.TracingService);
					return true;
				}
			}
			else
			{
				//license may have been added but the cached license hasn't reverted to the unlicensed state
				CachingWrapper.Delete("License");
				// The cached "License" entry is deleted before throwing, so the next request
				// reloads the licence instead of reusing a stale denial.
				throw PluginException(OperationStatus.Failed, ExceptionCode.ForbiddenActionException, Messages.InvalidPermissions, name, localContext.PluginExecutionContext.CorrelationId);
			}
			// Reached when the feature check passes but the name is none of the eight handled
			// here.
			response = null;
			return false;
		}

		/// <summary>
		/// Requires licenseInfo and its LicenseResponse to be non-null. A null or empty feature
		/// list allows every action, and so does a name missing from the list. Only a matching
		/// feature, compared case-insensitively, can deny. For example, with Features holding only
		/// RetrieveForms with IsEnabled false, RetrieveForms is refused while RetrieveForm is
		/// allowed.
		/// </summary>
		private bool CheckFeatures(string actionName, LicenseProcessResponse licenseInfo)
		{
			if (licenseInfo.LicenseResponse.Features == null || !licenseInfo.LicenseResponse.Features.Any())
			{
				return true;
			}

			FeatureModel feature = licenseInfo.LicenseResponse.Features
				.FirstOrDefault(x => string.Equals(x.Name, actionName, StringComparison.InvariantCultureIgnoreCase));

			return feature == null || feature.IsEnabled;
		}
	}
}
