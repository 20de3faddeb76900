// Stand-in for a WordPress site with the integration plug-in: the part of its REST API that the project calls
// (users, roles and password resets), with users kept in memory and Basic authentication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaviLix.Stubs.WordPressSite
{
	public class WordPressSite : LoopbackServer
	{
		static readonly string[] UserFields = { "id", "username", "name", "first_name", "last_name", "email", "roles" };

		readonly string login;
		readonly string password;
		readonly List<JObject> users = new List<JObject>();
		int nextId = 1;

		public List<JObject> Roles { get; } = new[] { "Administrator", "Editor", "Author", "Contributor", "Subscriber" }
			.Select(label => new JObject { ["name"] = label.ToLowerInvariant(), ["label"] = label }).ToList();

		/// <summary>
		/// The ids of the users that the site sent a password reset e-mail to.
		/// </summary>
		public List<int> ResetEmailsSent { get; } = new List<int>();

		public WordPressSite(string login, string password, int port = 0, string usersFile = null) : base(port)
		{
			this.login = login;
			this.password = password;
			if (usersFile != null)
				foreach (JObject user in JArray.Parse(File.ReadAllText(usersFile))) AddUser(user);
		}

		/// <summary>
		/// Adds a user with the next id, unless it brings its own; returns the id.
		/// </summary>
		public int AddUser(JObject user)
		{
			lock (users)
			{
				var id = user.Value<int?>("id") ?? nextId;
				nextId = Math.Max(nextId, id + 1);
				user["id"] = id;
				if (!(user["meta"] is JObject)) user["meta"] = new JObject();
				users.Add(user);
				return id;
			}
		}

		/// <summary>
		/// The stored user as the site holds it, or null.
		/// </summary>
		public JObject User(int id)
		{
			lock (users) return users.FirstOrDefault(u => (int)u["id"] == id);
		}

		protected override (int Status, string Body) Handle(HttpListenerRequest request, string body, WebHeaderCollection responseHeaders)
		{
			var authorization = request.Headers["Authorization"];
			if (authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)))
				return Error(401, "rest_not_logged_in", "You are not currently logged in.");

			lock (users)
			{
				var path = request.Url.AbsolutePath.TrimEnd('/');
				var query = request.QueryString;
				var method = request.HttpMethod;
				var userMatch = Regex.Match(path, @"^/wp-json/wp/v2/users/(\d+)$");

				if (path == "/wp-json/wp/v2/users" && method == "GET")
					return (200, List(query, request.Headers, responseHeaders));
				if (path == "/wp-json/wp/v2/users" && method == "POST")
					return Create(JObject.Parse(body));
				if (userMatch.Success)
				{
					var user = User(int.Parse(userMatch.Groups[1].Value));
					if (user == null) return Error(404, "rest_user_invalid_id", "Invalid user ID.");
					if (method == "GET" || method == "POST" && string.IsNullOrWhiteSpace(body))
						return (200, Public(user).ToString(Formatting.None));
					if (method == "POST")
						return Update(user, JObject.Parse(body));
					if (method == "DELETE")
					{
						// WordPress also requires a reassign parameter to delete a user and
						// answers 400 without it; this stub checks only force=true.
						if (query["force"] != "true") return Error(501, "rest_trash_not_supported", "Users do not support trashing. Set force=true to delete.");
						users.Remove(user);
						return (200, new JObject { ["deleted"] = true, ["previous"] = Public(user) }.ToString(Formatting.None));
					}
				}
				if (path == "/wp-json/integration-cds/v1/roles" && method == "GET")
					return (200, new JArray(Roles).ToString(Formatting.None));
				if (path == "/wp-json/integration-cds/v1/reset_password_link" && method == "GET" || path == "/wp-json/integration-cds/v1/reset_password" && method == "POST")
				{
					var user = int.TryParse(query["id"], out var id) ? User(id) : null;
					if (user == null) return Error(404, "rest_user_invalid_id", "Invalid user ID.");
					if (method == "POST") ResetEmailsSent.Add(id);
					var link = $"{Url}/wp-login.php?action=rp&key={Guid.NewGuid():N}&login={HttpUtility.UrlEncode((string)user["username"])}";
					return (200, new JObject { ["link"] = link }.ToString(Formatting.None));
				}
				return Error(404, "rest_no_route", "No route was found matching the URL and request method.");
			}
		}

		string List(System.Collections.Specialized.NameValueCollection query, System.Collections.Specialized.NameValueCollection headers, WebHeaderCollection responseHeaders)
		{
			IEnumerable<JObject> rows = users;
			var search = query["search"];
			if (!string.IsNullOrEmpty(search))
				rows = rows.Where(u => new[] { "username", "name", "email" }.Any(f => ((string)u[f] ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));
			if (!string.IsNullOrEmpty(query["include"]))
			{
				var ids = query["include"].Split(',').Select(int.Parse).ToList();
				rows = rows.Where(u => ids.Contains((int)u["id"]));
			}
			if (!string.IsNullOrEmpty(query["exclude"]))
			{
				var ids = query["exclude"].Split(',').Select(int.Parse).ToList();
				rows = rows.Where(u => !ids.Contains((int)u["id"]));
			}
			var filter = headers["X-Icds-Filter"];
			if (!string.IsNullOrEmpty(filter))
				foreach (var condition in JArray.Parse(HttpUtility.UrlDecode(filter)))
					rows = rows.Where(u => Matches(Field(u, (string)condition["Field"]), (string)condition["Operator"], (string)condition["Value"])).ToList();

			var orderBy = query["orderby"] ?? "name";
			var comparer = Comparer<string>.Create(CompareValues);
			rows = query["order"] == "desc" ? rows.OrderByDescending(u => Text(Field(u, orderBy)), comparer) : rows.OrderBy(u => Text(Field(u, orderBy)), comparer);

			var all = rows.ToList();
			// Out-of-range per_page values are clamped here, so 0 or less gives 10 and over 100
			// gives 100, where WordPress rejects such a value with a 400 error.
			var perPage = Math.Min(int.TryParse(query["per_page"], out var size) && size > 0 ? size : 10, 100);
			var page = int.TryParse(query["page"], out var number) && number > 0 ? number : 1;
			responseHeaders["X-WP-Total"] = all.Count.ToString();
			responseHeaders["X-WP-TotalPages"] = ((all.Count + perPage - 1) / perPage).ToString();

			var select = headers["X-Icds-Select"]?.Split(',').Select(f => f.Trim()).ToList();
			// A page past the last one gives an empty array here, while WordPress answers 400 with
			// rest_user_invalid_page_number when users exist.
			return new JArray(all.Skip((page - 1) * perPage).Take(perPage).Select(u => Select(Public(u), select))).ToString(Formatting.None);
		}

		(int, string) Create(JObject data)
		{
			// Only username and email are required here; WordPress also requires a password to
			// create a user.
			if (string.IsNullOrEmpty((string)data["username"]) || string.IsNullOrEmpty((string)data["email"]))
				return Error(400, "rest_missing_callback_param", "Missing parameter(s): username, email");
			if (users.Any(u => string.Equals((string)u["username"], (string)data["username"], StringComparison.OrdinalIgnoreCase)))
				return Error(500, "existing_user_login", "Sorry, that username already exists!");
			data.Remove("id");
			var user = new JObject();
			Update(user, data);
			// The display name is the username unless one is given.
			if (user["name"] == null) user["name"] = user["username"];
			AddUser(user);
			return (201, Public(user).ToString(Formatting.None));
		}

		(int, string) Update(JObject user, JObject data)
		{
			foreach (var property in data.Properties())
			{
				if (property.Name == "meta" && property.Value is JObject meta)
				{
					if (!(user["meta"] is JObject stored)) user["meta"] = stored = new JObject();
					foreach (var key in meta.Properties()) stored[key.Name] = key.Value.DeepClone();
				}
				else if (property.Name != "id" && property.Value.Type != JTokenType.Null)
					user[property.Name] = property.Value.DeepClone();
			}
			return (200, Public(user).ToString(Formatting.None));
		}

		/// <summary>
		/// A user as the site answers with it: never with its password.
		/// </summary>
		static JObject Public(JObject user)
		{
			var copy = (JObject)user.DeepClone();
			copy.Remove("password");
			return copy;
		}

		static JObject Select(JObject user, List<string> fields)
		{
			if (fields == null || fields.Count == 0) return user;
			var selected = new JObject { ["id"] = user["id"] };
			var meta = new JObject();
			foreach (var field in fields)
			{
				if (UserFields.Contains(field)) selected[field] = user[field];
				else if (user["meta"]?[field] != null) meta[field] = user["meta"][field];
			}
			selected["meta"] = meta;
			return selected;
		}

		/// <summary>
		/// A user field, or else a meta key; the contact binding is read by its id.
		/// </summary>
		static JToken Field(JObject user, string field)
		{
			var value = UserFields.Contains(field) ? user[field] : user["meta"]?[field];
			return field == "icds_binding_ref" && value is JObject reference ? reference["Id"] : value;
		}

		static string Text(JToken value) => value == null || value.Type == JTokenType.Null ? null : value.Type == JTokenType.Array ? string.Join(",", value.Select(v => (string)v)) : (string)value;

		static bool Matches(JToken field, string op, string value)
		{
			var text = Text(field);
			var values = (value ?? "").Split(',').Select(v => v.Trim());
			switch (op)
			{
				case "EXISTS": return text != null;
				case "NOT EXISTS": return text == null;
				case "IN": return text != null && values.Any(v => CompareValues(text, v) == 0);
				case "NOT IN": return text == null || !values.Any(v => CompareValues(text, v) == 0);
				case "LIKE": return text != null && text.IndexOf(value ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
				case "NOT LIKE": return text == null || text.IndexOf(value ?? "", StringComparison.OrdinalIgnoreCase) < 0;
				case "=": return text != null && CompareValues(text, value) == 0;
				case ">": return text != null && CompareValues(text, value) > 0;
				case ">=": return text != null && CompareValues(text, value) >= 0;
				case "<": return text != null && CompareValues(text, value) < 0;
				case "<=": return text != null && CompareValues(text, value) <= 0;
				default: throw new ArgumentException("Unknown operator " + op);
			}
		}

		/// <summary>
		/// Numbers compare as numbers, everything else as text without case.
		/// </summary>
		static int CompareValues(string a, string b)
		{
			if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
			return decimal.TryParse(a, out var x) && decimal.TryParse(b, out var y) ? x.CompareTo(y) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
		}

		static (int, string) Error(int status, string code, string message) =>
			(status, new JObject { ["code"] = code, ["message"] = message, ["data"] = new JObject { ["status"] = status } }.ToString(Formatting.None));
	}
}
