/*
 * Talks to an external licensing service, and to an update manifest address, over HTTP on behalf
 * of the current environment. GetLicense builds an environment description with
 * BuildLicenseRequestData and posts it to the status endpoint. It then caches the parsed result
 * under the key "License" when it is valid or in grace, and otherwise clears that key and throws.
 * TryGetLicenseData reads that cache first and calls GetLicense only on a miss, so the cache entry
 * is the state the two share. ApplyLicense and RemoveLicense post to their own endpoints and
 * return the raw reply text, while GetAddonUpdate downloads a manifest whose address comes from a
 * setting.
 */
using QuaviLix.WordPressPlugins.CachingProvider;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;


namespace QuaviLix.WordPressPlugins
{
    internal static class Licensing
    {
        /// <summary>
        /// Base address used when no setting overrides it; method names are appended directly, so
        /// this and any override must end with '/'.
        /// </summary>
        private const string ApiUrl = "https://api.licensing.example/";
        private const string GetLicenseStatusMethod = "GetLicenseStatus";
        private const string ApplyLicenseMethod = "ApplyLicense";
        private const string RemoveLicenseMethod = "RemoveLicense";

        /// <summary>
        /// The quavilix_LicensingApiUrl setting, read like quavilix_WPUpdateUrl, points the calls at another address.
        /// </summary>
        private static string GetApiUrl(IOrganizationService crmService) =>
            Helper.GetCurrentVariable(crmService, "quavilix_LicensingApiUrl") ?? Helper.GetDefaultVariable(crmService, "quavilix_LicensingApiUrl") ?? ApiUrl;

        /// <summary>
        /// An empty request string leaves a default model with no Identifier, which fetches the
        /// manifest address unchanged.
        /// </summary>
        internal static string GetAddonUpdate(IOrganizationService crmService, string requestString)
        {
            GetAddonUpdateRequestModel updateData = new GetAddonUpdateRequestModel();
            if (!String.IsNullOrEmpty(requestString))
            {
                updateData = Helper.FromJson<GetAddonUpdateRequestModel>(requestString);
            }

            // The current value wins over the default, and if both are null or empty the method
            // throws before any request is made.
            string url = Helper.GetCurrentVariable(crmService, "quavilix_WPUpdateUrl") ?? Helper.GetDefaultVariable(crmService, "quavilix_WPUpdateUrl");

            if (String.IsNullOrEmpty(url))
            {
                throw new InvalidPluginExecutionException("Manifest File Url is not available in the environment");
            }

            if (!String.IsNullOrEmpty(updateData.Identifier))
            {
                // The identifier compared here keeps the base manifest as is, while any other
                // identifier prefixes the file name.
                if(updateData.Identifier != "integration-cds-premium")
                {
                    // Example: for an address ending in /manifest.json and Identifier addon, the
                    // last segment is manifest.json and the address becomes one ending in
                    // /addon.manifest.json; Replace rewrites every occurrence of that segment in
                    // the string.
                    string currentName = url.Split('/').LastOrDefault();
                    url = url.Replace(currentName ?? "", updateData.Identifier + "." + currentName);
                }
            }

            try
            {
                // The response body is returned as raw text, and any failure, including an error
                // status raised by GetResponse, is rethrown as InvalidPluginExecutionException
                // naming the address.
                var request = WebRequest.Create(url);
                var response = request.GetResponse();
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }

            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error when get file from Url: " + url + Environment.NewLine + ex.Message);
            }

        }

        /// <summary>
        /// Calls the service on every invocation; TryGetLicenseData is the path that consults the
        /// cache first.
        /// </summary>
        internal static LicenseProcessResponse GetLicense(IOrganizationService crmService, ITracingService traceService)
        {
            if (traceService != null) traceService.Trace("GetLicense start");

            var licenseRequestModel = BuildLicenseRequestData(crmService, traceService);

            try
            {
                if (traceService != null) traceService.Trace("Converting license to json for post");
                var json = Helper.ToJson(licenseRequestModel);
                if (traceService != null) traceService.Trace("POSTing GetLicenseStatus with " + json);
                var postResponse = WebUtilities.Post(GetApiUrl(crmService) + GetLicenseStatusMethod, json, traceService);
                if (traceService != null) traceService.Trace("POSTed GetLicenseStatus. Response: " + postResponse);
                var result = Helper.FromJson<LicenseProcessResponse>(postResponse);

                if (traceService != null) traceService.Trace("GetLicense response: " + postResponse + ". Calling caching set");

                // Valid and grace-period results are cached with an expiry argument of 21600,
                // while the five refusal codes delete the cached entry and throw, so a later
                // TryGetLicenseData asks the service again. Any other code returns the result
                // without touching the cache.
                switch (result.ResponseCode)
                {
                    case LicenseResponseCode.ValidLicense:
                    case LicenseResponseCode.IsInGracePeriod:
                        if (traceService != null) traceService.Trace($"License is valid");
                        CachingWrapper.Set("License", result, 21600);
                        if (traceService != null) traceService.Trace($"CachingWrapper.Set('License') called");
                        break;

                    case LicenseResponseCode.LicenseExpired:
                        if (traceService != null) traceService.Trace($"License ResponseCode");
                        CachingWrapper.Delete("License");

                        // The expiry date text comes from LicenseResponse, and the purchase link
                        // travels with the exception.
                        throw Helper.PluginExceptionWitPurchaseLink(OperationStatus.Failed, ExceptionCode.LicenseExpired, "The license has expired on " + result.LicenseResponse.ExpiresOn, result.LinkForPurchase);

                    case LicenseResponseCode.EnvironmentNotLicensed:
                        if (traceService != null) traceService.Trace($"License ResponseCode");
                        CachingWrapper.Delete("License");

                        throw Helper.PluginExceptionWitPurchaseLink(OperationStatus.Failed, ExceptionCode.EnvironmentNotLicensed, "The license is not enabled for environment " + licenseRequestModel.EnvironmentFriendlyName, result.LinkForPurchase);

                    case LicenseResponseCode.NoActiveLicense:
                        if (traceService != null) traceService.Trace($"License ResponseCode");
                        CachingWrapper.Delete("License");

                        // Unlike the other refusals, this one passes no purchase link.
                        throw Helper.PluginExceptionWitPurchaseLink(OperationStatus.Failed, ExceptionCode.NoActiveLicense, "The license is not enabled for tenant " + licenseRequestModel.TenantId, null);

                    case LicenseResponseCode.NumberOfInstancesExceeded:
                        if (traceService != null) traceService.Trace($"License ResponseCode");
                        CachingWrapper.Delete("License");

                        throw Helper.PluginExceptionWitPurchaseLink(OperationStatus.Failed, ExceptionCode.NumberOfInstancesExceeded, "Number of instances exceeded", result.LinkForPurchase);

                    case LicenseResponseCode.NumberOfProductionInstancesExceeded:
                        if (traceService != null) traceService.Trace($"License ResponseCode");
                        CachingWrapper.Delete("License");

                        throw Helper.PluginExceptionWitPurchaseLink(OperationStatus.Failed, ExceptionCode.NumberOfProductionInstancesExceeded, "Number of productions instances exceeded", result.LinkForPurchase);
                };

                if (traceService != null) traceService.Trace("GetLicenseStatus exit, returning " + Helper.ToJson(result));

                // Copies the top-level purchase link onto LicenseResponse so holders of only that
                // object still see it; this runs only for codes that reach here without throwing.
                result.LicenseResponse.LinkForPurchase = result.LinkForPurchase;

                return result;
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original exception and its stack, including the refusal
                // exceptions built above.
                if (traceService != null) traceService.Trace("GetLicenseStatus Exception: " + ex.Message + ". Stack: " + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Collects environment details plus solutions from publishers whose name contains
        /// "quavilix" in any case; these details identify the environment to the licensing service.
        /// </summary>
        private static LicenseRequestModel BuildLicenseRequestData(IOrganizationService crmService, ITracingService traceService)

        {
            // Two requests are needed: organization info supplies the solutions list and instance
            // type, and current organization supplies names, ids, tenant and endpoints.
            var orgResponse = (RetrieveOrganizationInfoResponse)crmService.Execute(new RetrieveOrganizationInfoRequest());
            traceService?.Trace($"Executed RetrieveOrganizationInfoRequest. Instance type: {orgResponse?.organizationInfo?.InstanceType}");

            var solutions = orgResponse.organizationInfo.Solutions.Where(x =>
                    x.PublisherIdName.ToLower().Contains("quavilix")
                ).Select(x => new LicenseSolutionModel()
                {
                    Publisher = x.PublisherIdName,
                    SolutionName = x.FriendlyName,
                    Version = x.VersionNumber
                }).ToList();

            solutions.ForEach(solution => traceService?
                .Trace("Retrieved solution: "
                       + solution.SolutionName
                       + " " + solution.Version
                       + " from "
                       + solution.Publisher));

            var orgReq = new RetrieveCurrentOrganizationRequest();
            var orgResp = (RetrieveCurrentOrganizationResponse)crmService.Execute(orgReq);

            traceService?.Trace($"Executed RetrieveCurrentOrganizationRequest. Friendly name: {orgResp?.Detail?.FriendlyName}");

            var licenseRequestModel = new LicenseRequestModel
            {
                EnvironmentFriendlyName = orgResp?.Detail?.FriendlyName,
                EnvironmentId = orgResp?.Detail?.EnvironmentId,
                Geo = orgResp?.Detail?.Geo,
                InstanceType = orgResponse.organizationInfo.InstanceType.ToString(),
                OrgVersion = orgResp?.Detail?.OrganizationVersion,
                State = orgResp?.Detail?.State.ToString(),
                TenantId = orgResp?.Detail?.TenantId,
                UniqueName = orgResp?.Detail?.UniqueName,
                UrlName = orgResp?.Detail?.UrlName,
                WebApplication = orgResp.Detail.Endpoints.FirstOrDefault(x => x.Key == EndpointType.WebApplication).Value,
                Solutions = solutions,
                ActiveUsers = Helper.GetUsersCount(crmService),
                ActiveWpSites = Helper.GetWpSitesCount(crmService)

            };

            return licenseRequestModel;
        }

        /// <summary>
        /// Returns a cached object as is, without rechecking its response code; GetLicense stores
        /// only valid and grace-period results.
        /// </summary>
        public static LicenseProcessResponse TryGetLicenseData(IOrganizationService service, ITracingService traceService)
        {
            var cachedData = CachingWrapper.Get("License");
            if (cachedData != null)
            {
                var helper = (LicenseProcessResponse)cachedData;
                traceService?.Trace("Licensing caching data: " + Helper.ToJson(helper));

                return helper;
            }

            traceService?.Trace("Licensing caching is null");

            return GetLicense(service, traceService);
        }

        /// <summary>
        /// Combines the caller's key and contact details with a fresh environment description and
        /// returns the service's reply unparsed; the license cache is not updated here.
        /// </summary>
        public static string ApplyLicense(IOrganizationService crmService, ITracingService traceService, string requestString)
        {
            if (traceService != null) traceService.Trace("ApplyLicense start");

            var applyLicenseModel = Helper.FromJson<ApplyLicenseModel>(requestString);

            // get license request data of environment
            var licenseRequestModelData = BuildLicenseRequestData(crmService, traceService);

            var applyLicenseRequestModel = new ApplyLicenseRequestModel
            {
                LicenseRequest = licenseRequestModelData,
                LicenseKey = applyLicenseModel.LicenseKey,
                Company = applyLicenseModel.Company,
                FirstName = applyLicenseModel.FirstName,
                LastName = applyLicenseModel.LastName,
                Email = applyLicenseModel.Email
            };

            try
            {
                var json = Helper.ToJson(applyLicenseRequestModel);
                var result = WebUtilities.Post(GetApiUrl(crmService) + ApplyLicenseMethod, json, traceService);

                if (traceService != null) traceService.Trace($"ApplyLicense, returning {result}");

                return result;
            }
            catch (Exception ex)
            {
                if (traceService != null) traceService.Trace($"ApplyLicense Exception {ex.Message}. Stack: {ex.StackTrace}");
                throw;
            }
        }
        /// <summary>
        /// Sends only the environment id, instance type and tenant id rather than the full
        /// description, and leaves the cached license untouched.
        /// </summary>
        public static string RemoveLicense(IOrganizationService crmService, ITracingService traceService)
        {
            // Get the organization info
            var orgInfoReq = new RetrieveOrganizationInfoRequest();
            RetrieveOrganizationInfoResponse orgInfo = (RetrieveOrganizationInfoResponse)crmService.Execute(orgInfoReq);

            var req = new RetrieveCurrentOrganizationRequest();
            var res = (RetrieveCurrentOrganizationResponse)crmService.Execute(req);

            if (traceService != null) traceService.Trace($"Executed RetrieveCurrentOrganizationRequest. Friendly name: {res?.Detail?.FriendlyName}");

            var removeLicenseRequestModel = new RemoveLicenseRequestModel
            {
                EnvironmentId = res?.Detail?.EnvironmentId,
                InstanceType = orgInfo.organizationInfo.InstanceType.ToString(),
                TenantId = res?.Detail?.TenantId,
            };

            try
            {
                var json = Helper.ToJson(removeLicenseRequestModel);

                var result = WebUtilities.Post(GetApiUrl(crmService) + RemoveLicenseMethod, json, traceService);

                if (traceService != null) traceService.Trace($"RemoveLicense, returning {result}");

                return result;
            }
            catch (Exception ex)
            {
                if (traceService != null) traceService.Trace($"RemoveLicense Exception {ex.Message}. Stack: {ex.StackTrace}");
                throw;
            }
        }

    }
}
