// The start: does the host's part and no more. It starts the WordPress site, licensing and Dataverse stand-ins, then
// runs each request that it reads from standard input through Dataverse, as the plug-ins' host would.
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaviLix.Stubs.Dataverse;
using QuaviLix.Stubs.Licensing;
using QuaviLix.Stubs.WordPressSite;
using QuaviLix.WordPressPlugins;

namespace QuaviLix.Example
{
	public static class Program
	{
		/// <summary>
		/// Arguments: --login, --password, --port and --users (the site users' JSON file); --solution names solution.xml.
		/// </summary>
		public static int Main(string[] args)
		{
			// An option's value is the argument right after it. Without one, the QUAVILIX_
			// environment variable with the upper-cased name is used, and then the fallback.
			// Example: --port 8080 gives 8080, while a --port that ends the arguments falls
			// through to QUAVILIX_PORT.
			string Setting(string name, string fallback)
			{
				var at = Array.IndexOf(args, "--" + name);
				return at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable("QUAVILIX_" + name.ToUpperInvariant()) ?? fallback;
			}

			using (var site = new WordPressSite(Setting("login", "admin"), Setting("password", "secret"), int.Parse(Setting("port", "0")), Setting("users", "users.json")))
			using (var licensing = new LicensingService())
			{
				var dataverse = new Dataverse(Setting("solution", "../solution.xml"), typeof(WordPressRequestsPlugin).Assembly) { TraceOutput = Console.Error };
				var service = dataverse.CreateService();
				// The value is stored as an environmentvariablevalue record before the loop
				// starts, so every request read below can see it.
				dataverse.SetEnvironmentVariable("quavilix_LicensingApiUrl", licensing.Url + "/");
				Console.Error.WriteLine($"WordPress site stand-in on {site.Url}, licensing stand-in on {licensing.Url}");

				string line;
				// Each non-blank input line yields exactly one JSON line on standard output,
				// either the results or an error. Diagnostics go to standard error.
				while ((line = Console.In.ReadLine()) != null)
				{
					if (string.IsNullOrWhiteSpace(line)) continue;
					try
					{
						// %SITE_URL% is replaced in the raw text before parsing, so it may appear
						// in any string of the request.
						var input = JObject.Parse(line.Replace("%SITE_URL%", site.Url));
						var request = new OrganizationRequest((string)input["message"]);
						foreach (var parameter in (JObject)input["parameters"] ?? new JObject())
							request[parameter.Key] = ToValue(parameter.Key, parameter.Value);
						// A Retrieve line that names no ColumnSet asks for all columns.
						if (request.RequestName == "Retrieve" && !request.Parameters.Contains("ColumnSet"))
							request["ColumnSet"] = new ColumnSet(true);
						var response = service.Execute(request);
						Console.WriteLine(new JObject(response.Results.Select(r => new JProperty(r.Key, FromValue(r.Value)))).ToString(Formatting.None));
					}
					catch (Exception e)
					{
						// Parse errors and Dataverse faults alike become an error line, and the
						// loop goes on with the next request.
						Console.WriteLine(new JObject { ["error"] = e.Message }.ToString(Formatting.None));
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Picks the SDK type by the object's shape. An object holding only value gives an option
		/// set value. An object with logicalName but no attributes gives an entity reference, and
		/// one with attributes gives an entity whose values are converted in turn.
		/// </summary>
		static object ToValue(string name, JToken token)
		{
			if (token is JObject o)
			{
				if (o["value"] != null && o.Count == 1) return new OptionSetValue((int)o["value"]);
				var id = o["id"] == null ? Guid.Empty : (Guid)o["id"];
				if (o["attributes"] == null) return new EntityReference((string)o["logicalName"], id);
				var entity = new Entity((string)o["logicalName"], id);
				foreach (var attribute in (JObject)o["attributes"]) entity[attribute.Key] = ToValue(attribute.Key, attribute.Value);
				return entity;
			}
			// Only a string parameter named Query that starts with <fetch becomes a
			// FetchExpression; other strings stay strings.
			if (name == "Query" && token.Type == JTokenType.String && ((string)token).StartsWith("<fetch")) return new FetchExpression((string)token);
			// Json.NET reads whole numbers as long, and those within int range become int. So 5
			// gives int 5, while 3000000000 stays long.
			return ((JValue)token).Value is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : ((JValue)token).Value;
		}

		/// <summary>
		/// Writes entities, references and option set values in the shapes that ToValue reads, so
		/// they can be sent back in a later request. A collection becomes an array of its entities.
		/// </summary>
		static JToken FromValue(object value)
		{
			switch (value)
			{
				case Entity entity:
					return new JObject { ["logicalName"] = entity.LogicalName, ["id"] = entity.Id, ["attributes"] = new JObject(entity.Attributes.Select(a => new JProperty(a.Key, FromValue(a.Value)))) };
				case EntityCollection collection:
					return new JArray(collection.Entities.Select(FromValue));
				case EntityReference reference:
					return new JObject { ["logicalName"] = reference.LogicalName, ["id"] = reference.Id, ["name"] = reference.Name };
				case OptionSetValue option:
					return new JObject { ["value"] = option.Value };
				default:
					return value == null ? JValue.CreateNull() : JToken.FromObject(value);
			}
		}
	}
}
