using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json.Linq;
using QuaviLix.Stubs.Dataverse;
using QuaviLix.Stubs.Licensing;
using QuaviLix.Stubs.WordPressSite;
using QuaviLix.WordPressPlugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaviLix.WordPressPlugins.Tests
{
	/// <summary>
	/// The Dataverse stand-in made from solution.xml and the plug-in assembly, with a WordPress site and the licensing
	/// service standing in on loopback.
	/// </summary>
	public sealed class TestHost : IDisposable
	{
		public const string Login = "admin";
		public const string Password = "secret";

		public Dataverse Dataverse { get; }
		public IOrganizationService Service { get; }
		public WordPressSite Site { get; }
		public LicensingService Licensing { get; }

		public TestHost()
		{
			var root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "solution.xml"))) root = Path.GetDirectoryName(root);
			Dataverse = new Dataverse(Path.Combine(root, "solution.xml"), typeof(WordPressRequestsPlugin).Assembly);
			Service = Dataverse.CreateService();
			Site = new WordPressSite(Login, Password);
			Licensing = new LicensingService();
			Dataverse.SetEnvironmentVariable("quavilix_LicensingApiUrl", Licensing.Url + "/");
		}

		/// <summary>
		/// Creates a site record that points at the WordPress stand-in (or at the given URL).
		/// </summary>
		public Guid CreateSite(string name = "Main site", bool? isDefault = null, string url = null)
		{
			var site = new Entity("quavilix_wordpresssite")
			{
				["quavilix_name"] = name,
				["quavilix_siteurl"] = url ?? Site.Url,
				["quavilix_login"] = Login,
				["quavilix_password"] = Password
			};
			if (isDefault.HasValue) site["quavilix_isdefault"] = isDefault.Value;
			return Service.Create(site);
		}

		public int AddUser(string username, string email = null, JObject meta = null) =>
			Site.AddUser(new JObject { ["username"] = username, ["name"] = username, ["email"] = email ?? username + "@example.test", ["roles"] = new JArray("subscriber"), ["meta"] = meta ?? new JObject() });

		public OrganizationResponse Execute(string message, params (string Key, object Value)[] parameters)
		{
			var request = new OrganizationRequest(message);
			foreach (var (key, value) in parameters) request[key] = value;
			return Service.Execute(request);
		}

		/// <summary>
		/// The fault that Dataverse answers a failed request with.
		/// </summary>
		public static FaultException<OrganizationServiceFault> Fails(Action action) => Assert.Throws<FaultException<OrganizationServiceFault>>(action);

		/// <summary>
		/// The code of the JSON error that code behind the licence check fails with.
		/// </summary>
		public static int Code(Action action) => (int)JObject.Parse(Assert.Throws<InvalidPluginExecutionException>(action).Message)["code"];

		public void Dispose()
		{
			Site.Dispose();
			Licensing.Dispose();
		}
	}
}
