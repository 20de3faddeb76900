/*
 * Drives the quavilix_wordpressrequest message through TestHost.Execute and checks, in order, its
 * version check, its caller-site check and the licence refusal. A refused request surfaces as a
 * Dataverse fault whose message is a JSON object with code, message and purchaseLink fields. The
 * licensing service records every call it receives, so tests can read the last body sent and check
 * how request fields were renamed. Some tests call the static Licensing and WordpressClient
 * members directly, which skips the message and its checks.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuaviLix.WordPressPlugins.Tests
{
	/// <summary>
	/// Jobs 19 to 23, 32 and 33: the quavilix_wordpressrequest message with the licence that stays refused, the
	/// add-on manifest behind the licence check, the test plug-in and the deprecated client.
	/// </summary>
	public class RequestTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own host and its own
		/// recorded licensing calls.
		/// </summary>
		readonly TestHost host = new TestHost();

		/// <summary>
		/// The default site gives Request a caller URL the message recognises.
		/// </summary>
		public RequestTests() => host.CreateSite(isDefault: true);

		public void Dispose() => host.Dispose();

		/// <summary>
		/// The caller is the site URL with a trailing slash. Version defaults to one the message
		/// accepts, and the request body defaults to an empty JSON object. The answer is the
		/// Response output parameter as a string.
		/// </summary>
		string Request(string name, string request = "{}", string version = "1.0.0.0", string site = null) =>
			(string)host.Execute("quavilix_wordpressrequest", ("Version", version), ("Caller", site ?? host.Site.Url + "/"), ("Name", name), ("Request", request))["Response"];

		/// <summary>
		/// Fails asserts the fault type, and the fault message itself is parsed as the JSON error.
		/// </summary>
		static JObject Error(Action action) => JObject.Parse(TestHost.Fails(action).Message);

		[Fact]
		public void ARequestIsCheckedForItsVersionItsSiteAndTheLicence()
		{
			// An unsupported version fails with its own code before the licence is looked at.
			Assert.Equal(763010004, (int)Error(() => Request("RetrieveViews", version: "2.0.0.0"))["code"]);
			// A caller URL that matches no site record fails with a separate code.
			Assert.Equal(763010010, (int)Error(() => Request("RetrieveViews", site: "http://unknown.test"))["code"]);

			// Each of these request names meets the same refusal, and the refusal carries the
			// licensing service's purchase link.
			foreach (var name in new[] { "RetrieveViews", "AuthorizeUser", "GetAddonUpdate", "RemoveLicense" })
			{
				var refusal = Error(() => Request(name));
				Assert.Equal(763010100, (int)refusal["code"]);
				Assert.Equal(host.Licensing.PurchaseLink, (string)refusal["purchaseLink"]);
			}
		}

		[Fact]
		public void GetLicenseFailsWithTheRefusalAndReportsTheEnvironment()
		{
			var refusal = Error(() => Request("GetLicense"));
			Assert.Equal(763010100, (int)refusal["code"]);
			Assert.Contains("not enabled for environment QuaviLix Test", (string)refusal["message"]);
			Assert.Equal(host.Licensing.PurchaseLink, (string)refusal["purchaseLink"]);

			// ActiveWpSites is 1 because the constructor created the only site. Last takes the
			// most recent GetLicenseStatus call, since other calls may also be recorded.
			var sent = JObject.Parse(host.Licensing.Requests.Last(r => r.Path == "GetLicenseStatus").Body);
			Assert.Equal(1, (int)sent["ActiveWpSites"]);
			Assert.Equal(1, (int)sent["ActiveUsers"]);
			Assert.Equal("https://quavilix.crm.test/", (string)sent["WebApplication"]);
			Assert.Equal("QuaviLix", (string)sent["Solutions"].Single()["Publisher"]);
		}

		[Fact]
		public void ApplyLicenseReturnsTheServiceAnswer()
		{
			// The answer is the licensing service's own JSON, including its responseCode. The
			// request's licenseKey and companyName are sent on as LicenseKey and Company.
			var answer = JObject.Parse(Request("ApplyLicense", "{\"licenseKey\":\"ABC-123\",\"companyName\":\"Acme\",\"email\":\"it@acme.test\"}"));
			Assert.Equal(441, (int)answer["responseCode"]);

			var sent = JObject.Parse(host.Licensing.Requests.Last().Body);
			Assert.Equal("ApplyLicense", host.Licensing.Requests.Last().Path);
			Assert.Equal("ABC-123", (string)sent["LicenseKey"]);
			Assert.Equal("Acme", (string)sent["Company"]);
			Assert.Equal("QuaviLix Test", (string)sent["LicenseRequest"]["EnvironmentFriendlyName"]);
		}

		[Fact]
		public void RemoveLicenseReturnsTheServiceAnswerBehindTheCheck()
		{
			// Called directly with a null request. The body sent carries the organization id as
			// its EnvironmentId.
			var answer = JObject.Parse(Licensing.RemoveLicense(host.Service, null));
			Assert.Equal(442, (int)answer["responseCode"]);
			var sent = JObject.Parse(host.Licensing.Requests.Single(r => r.Path == "RemoveLicense").Body);
			Assert.Equal(host.Dataverse.OrganizationId.ToString(), (string)sent["EnvironmentId"]);
		}

		[Fact]
		public void GetAddonUpdateReadsTheManifestNamedByTheSetting()
		{
			// Before the quavilix_WPUpdateUrl environment variable is set, the call fails with
			// this message.
			Assert.Contains("Manifest File Url is not available", Assert.Throws<InvalidPluginExecutionException>(() => Licensing.GetAddonUpdate(host.Service, null)).Message);

			// Two manifests are written to a fresh temporary folder, and the variable is set to
			// the file URI of manifest.json.
			var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "manifest.json"), "{\"version\":\"2.1.0\"}");
			File.WriteAllText(Path.Combine(folder, "forms.manifest.json"), "{\"version\":\"1.4.0\"}");
			host.Dataverse.SetEnvironmentVariable("quavilix_WPUpdateUrl", new Uri(Path.Combine(folder, "manifest.json")).AbsoluteUri);

			// A null request and the integration-cds-premium identifier both read manifest.json.
			// The forms identifier reads forms.manifest.json from the same folder, and an
			// identifier with no file there fails.
			Assert.Equal("{\"version\":\"2.1.0\"}", Licensing.GetAddonUpdate(host.Service, null));
			Assert.Equal("{\"version\":\"2.1.0\"}", Licensing.GetAddonUpdate(host.Service, "{\"identifier\":\"integration-cds-premium\"}"));
			Assert.Equal("{\"version\":\"1.4.0\"}", Licensing.GetAddonUpdate(host.Service, "{\"identifier\":\"forms\"}"));
			Assert.Contains("Error when get file from Url", Assert.Throws<InvalidPluginExecutionException>(() => Licensing.GetAddonUpdate(host.Service, "{\"identifier\":\"missing\"}")).Message);
		}

		[Fact]
		public void TheTestPluginAlwaysFailsWithItsJsonError()
		{
			// The message takes no parameters and faults with a fixed code and message prefix.
			var error = Error(() => host.Execute("quavilix_TestPlugin"));
			Assert.Equal(763010003, (int)error["code"]);
			Assert.StartsWith("Dignity on", (string)error["message"]);
		}

#pragma warning disable CS0618
		/// <summary>
		/// CS0618 is the obsolete-member warning; it is switched off only around this test because
		/// it uses WordpressClient.
		/// </summary>
		[Fact]
		public void TheDeprecatedClientReadsTheUsersOfEachInstance()
		{
			var guids = new[] { Guid.NewGuid(), Guid.NewGuid() };
			// Each user's icds_guid meta value is the id the client reports for that user.
			foreach (var guid in guids) host.AddUser("user" + guid.ToString("N").Substring(0, 6), meta: new JObject { ["icds_guid"] = guid.ToString(), ["icds_binding"] = 0 });
			// The instance record holds the base URL and the credentials the client logs in with.
			var instance = host.Service.Create(new Entity("quavilix_wordpressinstance") { ["quavilix_name"] = "Blog", ["quavilix_baseurl"] = host.Site.Url, ["quavilix_user"] = TestHost.Login, ["quavilix_password"] = TestHost.Password });

			var client = WordpressClient.GetClients(host.Service, instance).Single();
			var users = client.GetUsers();
			// The ids are compared sorted, so the order the site returns users in does not matter.
			Assert.Equal(guids.OrderBy(g => g), users.Select(u => u.Id).OrderBy(g => g));
			// Each returned user carries the instance name as a formatted value.
			Assert.Equal("Blog", users[0].FormattedValues["quavilix_wordpressinstanceid"]);

			host.Service.Create(new Entity("quavilix_wordpressinstance") { ["quavilix_name"] = "No password", ["quavilix_baseurl"] = host.Site.Url, ["quavilix_user"] = TestHost.Login });
			// A null instance id throws ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => WordpressClient.GetClients(host.Service, null));
		}
#pragma warning restore CS0618
	}
}
