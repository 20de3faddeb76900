/*
 * Wraps the WordPress REST API users endpoints, plus some custom `integration-cds` endpoints, so
 * that WordPress users can be read and written as virtual entity records. Each public method
 * builds a URL from the cached site config, sends it with the config's login and password through
 * `WebUtilities`, and maps the JSON to or from `UserModel`. Record ids are pseudo GUIDs made from
 * the site id and the WordPress user id, and `FromPseudoGuid` turns them back into the numeric id.
 * Every public method except `GetUsersWithFilters` catches a failure, traces the exception chain
 * and rethrows it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Security;
using QuaviLix.WordPressPlugins.CachingProvider;
using QuaviLix.WordPressPlugins.Extensions;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace QuaviLix.WordPressPlugins
{
	public class WordPressUtilities
	{
		/// <summary>
		/// Not readonly, and may come from the shared cache; all URLs and credentials in the class
		/// are read from it.
		/// </summary>
		private UserVirtualEntitySecureConfig _config;
		private readonly ITracingService _tracingService;
		private readonly IOrganizationService _service;

		/// <summary>
		/// Tracing service calls are all made with `?.`, so a null tracing service only turns off
		/// tracing.
		/// </summary>
		public WordPressUtilities(
			UserVirtualEntitySecureConfig config,
			ITracingService tracingService,
			IOrganizationService service)
		{
			_config = config;
			_tracingService = tracingService;
			_service = service;

			// The config is cached under a key derived from SiteId, and under the fixed key
			// "UserVirtualEntitySecureConfig" that the service-only constructor reads.
			CachingWrapper.Set(config.SiteId.GetPartOfGuid(), config);
			CachingWrapper.Set("UserVirtualEntitySecureConfig", config);

		}
		/// <summary>
		/// Takes its config from the cache entry the other constructor writes, so one instance must
		/// have been built with a config first in the same cache scope. Tracing is always off here
		/// because `_tracingService` stays null.
		/// </summary>
		public WordPressUtilities(IOrganizationService service)
		{
			_config = (UserVirtualEntitySecureConfig)CachingWrapper.Get("UserVirtualEntitySecureConfig");
			_service = service;
		}

		/// <summary>
		/// A plain pass-through to `GetUsers`; it adds no filtering of its own.
		/// </summary>
		public EntityCollection GetUsersWithFilters(
			int page,
			int countPerPage,
			FilterModel filter,
			QueryExpression query)
		{
			return GetUsers(page, countPerPage, filter, query);
		}


		/// <summary>
		/// Builds one page of a users query and returns it as an `EntityCollection` of virtual
		/// entities. Filters travel in two ways: `DefaultFilter` is appended to the query string as
		/// given, while custom filters and select fields go in the `X-Icds-Filter` and
		/// `X-Icds-Select` request headers.
		/// </summary>
		public EntityCollection GetUsers(
			int page,
			int countPerPage,
			FilterModel filter,
			QueryExpression query)
		{
			try
			{
				var baseUrl = $"{_config.SiteUrl}/wp-json/wp/v2/users?context=edit&timestamp={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}";
				var headers = new Dictionary<string, string>();

				// A page of 0 or below sends no page parameter, so the server's first page is
				// returned.
				if (page > 0)
				{
					baseUrl += $"&page={page}";
				}
				// `per_page` is capped at 100; for example, 250 becomes `per_page=100`, while 30
				// is sent as 30. Zero or negative values send nothing and leave the server
				// default.
				if (countPerPage > 0)
				{
					baseUrl += $"&per_page={(countPerPage > 100 ? 100 : countPerPage)}";
				}
				// `DefaultFilter` is appended raw, so it must already start with `&` and be URL
				// encoded.
				if (!string.IsNullOrEmpty(filter.DefaultFilter))
				{
					baseUrl += filter.DefaultFilter;
				}
				if (filter.CustomFilters.Any())
				{
					headers.Add("X-Icds-Filter", HttpUtility.UrlEncode(Helper.ToJson(filter.CustomFilters)));
				}
				if (filter.SelectFields.Any())
				{
					headers.Add("X-Icds-Select", string.Join(",", filter.SelectFields));
				}
				// Only the first order returned by `OrderExpressionToWpOrder` is sent, since
				// `order` and `orderby` each take one value here.
				if (query.Orders.Any())
				{
					var orders = QueryBuilderExtensions.OrderExpressionToWpOrder(query);
					if (orders.Any())
					{
						baseUrl += "&order=" + orders.FirstOrDefault()?.Dir;
						baseUrl += "&orderby=" + orders.FirstOrDefault()?.Field;
					}
				}

				_tracingService?.Trace("GetUsers;url: " + baseUrl);
				_tracingService?.Trace("GetUsers;headers: " + Helper.ToJson(headers));
				using var response = WebUtilities.GetWithHeaders(baseUrl, _config.Login, _config.Password, headers, _tracingService);
				var users = Helper.FromJson<List<UserModel>>(response.Content.ReadAsStringAsync().Result);
				// The total counts are read from the `X-WP-Total` and `X-WP-TotalPages` response
				// headers.
				var totalRecordsValue = response.Headers.GetValues("X-WP-Total").FirstOrDefault();
				var totalPagesValue = response.Headers.GetValues("X-WP-TotalPages").FirstOrDefault();

				// An unparsable count becomes -1, which the collection reports as
				// `TotalRecordCount` and which turns `MoreRecords` off below.
				if (!int.TryParse(totalRecordsValue, out int totalRecords))
				{
					totalRecords = -1;
				}
				if (!int.TryParse(totalPagesValue, out int totalPages))
				{
					totalPages = -1;
				}

				_tracingService?.Trace($"GetUsers;data:{users.Count};totalRecordCount:{totalRecordsValue};totalPages:{totalPagesValue}");

				var entityCollectionRes = new EntityCollection();

				foreach (var wpUser in users)
				{
					// Each entity's id is the pseudo GUID of the site id and the WordPress id, the
					// same id that `GetUser`, `UpdateUser` and `DeleteUser` decode again.
					var userEntity = wpUser.ToVirtualEntityUser(_config.SiteId.PseudoGuid(wpUser.Id), _config.SiteId, _service);

					entityCollectionRes.Entities.Add(userEntity);
				}

				if (users.Any())
				{
					_tracingService?.Trace("GetUsers;First(data): " + Helper.ToJson(users.FirstOrDefault()));
				}

				// MoreRecords is true while the requested page is before the reported last page,
				// and false when the count header is missing or unparsable. Page 0 (no page
				// parameter sent) is the first page.
				entityCollectionRes.MoreRecords = totalPages != -1 ? Math.Max(page, 1) < totalPages : false;
				// Worked example: page 2 with `X-WP-TotalPages` of 3 gives `MoreRecords` true,
				// since 2 < 3; page 3 gives false.
				entityCollectionRes.TotalRecordCount = totalRecords;
				entityCollectionRes.EntityName = "quavilix_wordpressuser";

				return entityCollectionRes;
			}
			catch (Exception ex)
			{
				LogHttpRequestException(ex);

				throw;
			}


		}

		/// <summary>
		/// Improved exception logging for HttpRequestException.
		/// Handles nested exceptions such as AggregateException and inner WebException.
		/// </summary>
		/// <param name="ex">The exception to log.</param>
		/// <param name="level">Indentation level for nested exceptions (optional).</param>
		private void LogHttpRequestException(Exception ex, int level = 0)
		{
			// Each nesting level indents by four spaces, so the traced lines show the shape of the
			// exception chain.
			var indent = new string(' ', level * 4);
			_tracingService?.Trace($"{indent}Exception Type: {ex.GetType()}");
			_tracingService?.Trace($"{indent}Message: {ex.Message}");
			_tracingService?.Trace($"{indent}StackTrace: {ex.StackTrace}");

			// Handle AggregateException by logging each inner exception.
			if (ex is AggregateException aggEx)
			{
				foreach (var innerEx in aggEx.InnerExceptions)
				{
					LogHttpRequestException(innerEx, level + 1);
				}
			}
			// Handle HttpRequestException specifically.
			else if (ex is HttpRequestException httpEx)
			{
				// A `WebException` inside an `HttpRequestException` may carry the server's
				// response; its status and body are traced for diagnosis.
				_tracingService?.Trace($"{indent}HttpRequestException: {httpEx.Message}");
				// Check for an inner WebException which often holds response details.
				if (httpEx.InnerException is WebException webEx && webEx.Response is HttpWebResponse httpResponse)
				{
					_tracingService?.Trace($"{indent}HTTP Status Code: {httpResponse.StatusCode}");
					// The response stream is read to its end, so it can be consumed only once.
					using (var stream = httpResponse.GetResponseStream())
					using (var reader = new StreamReader(stream))
					{
						var errorBody = reader.ReadToEnd();
						_tracingService?.Trace($"{indent}Response Body: {errorBody}");
					}
				}
			}
			// Handle directly thrown WebException.
			else if (ex is WebException directWebEx)
			{
				_tracingService?.Trace($"{indent}WebException Status: {directWebEx.Status}");
				if (directWebEx.Response is HttpWebResponse httpResponse)
				{
					_tracingService?.Trace($"{indent}HTTP Status Code: {httpResponse.StatusCode}");
					using (var stream = httpResponse.GetResponseStream())
					using (var reader = new StreamReader(stream))
					{
						var errorBody = reader.ReadToEnd();
						_tracingService?.Trace($"{indent}Response Body: {errorBody}");
					}
				}
				else
				{
					_tracingService?.Trace($"{indent}(unexpected) Response type: {directWebEx.Response?.GetType()}");
				}
			}

			// Recursively log inner exceptions, increasing indentation.
			if (ex.InnerException != null)
			{
				_tracingService?.Trace($"{indent}Inner Exception:");
				LogHttpRequestException(ex.InnerException, level + 1);
			}
		}

		/// <summary>
		/// Search user with filter by value in site location.
		/// </summary>
		/// <param name="value">Value for search users with filter.</param>
		/// <returns>Returns a list of filtered users.</returns>
		public List<Entity> GetUsersByDefaultFilter(string value)
		{
			try {
				// The search hits the standard users endpoint with `context=edit`; only the first
				// page of results that the server returns is mapped.
				var target = $"{_config.SiteUrl}/wp-json/wp/v2/users?context=edit&timestamp={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}";
				// The value is URL encoded, so characters such as "&" or spaces stay in the search.
				target = $"{target}&search={HttpUtility.UrlEncode(value)}";

				_tracingService?.Trace("GetUsersByDefaultFilter.url: " + target);
				var responseUsers = Helper.FromJson<List<UserModel>>(WebUtilities.Get(target, _config.Login, _config.Password));
				return responseUsers.Select(item => item.ToVirtualEntityUser(_config.SiteId.PseudoGuid(item.Id), _config.SiteId, _service)).ToList();
			}
			catch (Exception ex)
			{
				LogHttpRequestException(ex);
				throw;
			}
		}
		private void ControlUserNameForContacts(Entity currentRecord, Entity previousEntity)
		{
			if (currentRecord.Contains("quavilix_contact"))
			{
				if (previousEntity.Contains("quavilix_contact")
					&& previousEntity.TryGetAttributeValue<EntityReference>("quavilix_contact", out var erContactPrevious))
				{
					var previousContact = new Entity(erContactPrevious.LogicalName, erContactPrevious.Id);
					previousContact["quavilix_wordpress_username"] = null;
					_service.Update(previousContact);
				}

				if (currentRecord.TryGetAttributeValue<EntityReference>("quavilix_contact", out var erContact))
				{
					var currentContact = new Entity(erContact.LogicalName, erContact.Id);
					currentContact["quavilix_wordpress_username"] = previousEntity.GetAttributeValue<string>("quavilix_username");
					_service.Update(currentContact);
				}
			}
		}
		public Entity GetUser(Guid recordId)
		{
			try
			{
				// The pseudo GUID is decoded to the numeric WordPress id for the path.
				var target = $"{_config.SiteUrl}/wp-json/wp/v2/users/{recordId.FromPseudoGuid()}?context=edit&timestamp={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}";

				_tracingService?.Trace($"GetUser;url: {target}, usePost: {_config.UsePostInRetrieveRequest}");
				// The config decides whether the retrieve is sent as POST or GET; both go to the
				// same URL.
				var response = WebUtilities.Send(_config.UsePostInRetrieveRequest ? HttpMethod.Post : HttpMethod.Get, target, _config.Login, _config.Password, tracingService: _tracingService);
				_tracingService?.Trace("GetUser;response: " + response);
				// The returned entity keeps the caller's `recordId` rather than re-deriving it
				// from the response.
				return Helper.FromJson<UserModel>(response).ToVirtualEntityUser(recordId, _config.SiteId, _service);
			}
			catch (Exception ex)
			{
				LogHttpRequestException(ex);
				throw;
			}
		}

		/// <summary>
		/// With `sendEmail` true, POST goes to `reset_password`; otherwise GET goes to
		/// `reset_password_link`. Either way, the `Link` field of the JSON reply is returned, and
		/// that may be null if the reply carries none.
		/// </summary>
		public string GeneratePasswordResetUrl(Guid recordId, bool sendEmail)
		{
			try
			{
				var userId = recordId.FromPseudoGuid();
				var endpoint = sendEmail ? "reset_password" : "reset_password_link";
				var method = sendEmail ? HttpMethod.Post : HttpMethod.Get;
				var url = $"{_config.SiteUrl}/wp-json/integration-cds/v1/{endpoint}?id={userId}";

				_tracingService?.Trace("GeneratePasswordResetUrl;url: " + url);
				var response = WebUtilities.Send(method, url, _config.Login, _config.Password, tracingService: _tracingService);
				_tracingService?.Trace("GeneratePasswordResetUrl;response: " + response);

				var info = Helper.FromJson<ResetPasswordModel>(response);

				return info.Link;
			}
			catch (Exception ex)
			{
				LogHttpRequestException(ex);
				throw;
			}
		}

		/// <summary>
		/// Creates the new user instance.
		/// </summary>
		/// <param name="userEntity"></param>
		/// <returns></returns>
		public Guid CreateUser(Entity userEntity)
		{
			try
			{
				// The `icdsForceAddNewUsers=1` flag goes to the WordPress side on every create.
				var url = $"{_config.SiteUrl}/wp-json/wp/v2/users?timestamp={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&icdsForceAddNewUsers=1";
				_tracingService?.Trace(url);

				var userData = userEntity.ToWordPressUserModel(_service);
				// Only a null password is replaced. The generated one has 21 characters, with at
				// least one non-alphanumeric, so the user can be created without a password
				// supplied.
				if (userData.Password == null)
				{
					userData.Password = Membership.GeneratePassword(21, 1);
				}

				// `ToLoggableJson` hides the password in the trace while the request body below
				// still carries it.
				_tracingService?.Trace(ToLoggableJson(userData));

				var response = WebUtilities.Post(
					url,
					_config.Login,
					_config.Password,
					Helper.ToJson(userData));

				_tracingService?.Trace(response);

				var user = Helper.FromJson<UserModel>(response);

				// The new record's id comes from the id WordPress assigns, encoded with the site
				// id.
				return _config.SiteId.PseudoGuid(user.Id);
			}
			catch (Exception ex)
			{
				LogHttpRequestException(ex);
				throw;
			}
		}

		/// <summary>
		/// Update the user into the wordPress site by id
		/// </summary>
		/// <param name="userEntity"></param>
		public void UpdateUser(Entity userEntity)
		{
			try
			{
				// The cast throws if the attribute is absent, so updates must carry
				// quavilix_wordpressuserid.
				var id = ((Guid)userEntity["quavilix_wordpressuserid"]).FromPseudoGuid();

				var url = $"{_config.SiteUrl}/wp-json/wp/v2/users/{id}?timestamp={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}";
				_tracingService?.Trace("WP API Endpoint (POST): " + url);
				// The password is left out of the traced entity, as it is from the traced model.
				var loggableEntity = new Entity(userEntity.LogicalName, userEntity.Id);
				loggableEntity.Attributes.AddRange(userEntity.Attributes.Where(a => a.Key != "quavilix_password"));
				_tracingService?.Trace("User update entity: " + Helper.ToJson(loggableEntity));

				// The model is built from the update attributes only; the current record is
				// fetched next to fill the binding fields that the update does not carry.
				var wpUserData = userEntity.ToWordPressUserModel(_service);
				_tracingService?.Trace("WordPress User model (wpUserData): " + ToLoggableJson(wpUserData));

				// don't attempt to update the username, it's immutable and only used as an identifier
				wpUserData.UserName = null;

				// This extra retrieve goes through `GetUser`, so it follows the same POST or GET
				// setting and does its own tracing and logging.
				var userRecord = GetUser(userEntity.GetAttributeValue<Guid>("quavilix_wordpressuserid"));
				_tracingService?.Trace($"Preimage User data: {Helper.ToJson(userRecord)}.");

				// New metadata is created only when the update has neither `quavilix_contact` nor
				// `quavilix_binding` and the model has no metadata; otherwise the model's own
				// metadata is filled in.
				if (!userEntity.Contains("quavilix_contact")
					&& !userEntity.Contains("quavilix_binding")
					&& wpUserData.UserMetadata is null)
				{
					// Metadata used to be initialized when Contact and Binding were null and assigned null on the fly.
					// Below implementation preserves the old functionality, as early initialization interferes with field mapping check.

					_tracingService?.Trace("Creating new metadata");
					wpUserData.UserMetadata = new UserMetadata();
				}

				_tracingService?.Trace("Processing contact binding ref");
				// When the update leaves the contact out, the current contact is sent again, so
				// the WordPress binding is kept rather than cleared.
				if (!userEntity.Contains("quavilix_contact"))
				{
					// Use the existing value.
					var existingContact = userRecord.GetAttributeValue<EntityReference>("quavilix_contact");

					_tracingService?.Trace($"No contact in update data, using preimage: {Helper.ToJson(existingContact)}.");
					wpUserData.UserMetadata.BindingRef = existingContact; // Works with empty entity reference.
				}

				_tracingService?.Trace("Processing contact binding value");
				// The binding option is kept in the same way; a missing current value sends null.
				if (!userEntity.Contains("quavilix_binding"))
				{
					// Use the existing value.
					var existingBinding = userRecord.GetAttributeValue<OptionSetValue>("quavilix_binding")?.Value;

					_tracingService?.Trace($"No binding set in update data, using preimage: {existingBinding}.");
					wpUserData.UserMetadata.Binding = existingBinding;
				}

				_tracingService?.Trace("WordPress User model to send (wpUserData): " + ToLoggableJson(wpUserData));
				// WordPress updates users through POST to the user's own URL.
				var response = WebUtilities.Post(
					url,
					_config.Login,
					_config.Password,
					Helper.ToJson(wpUserData));
				_tracingService?.Trace("UpdateUser;response: " + response);
			}
			catch (Exception ex)
			{
				LogHttpRequestException(ex);
				throw;
			}
		}

		public void DeleteUser(Guid userId)
		{
			try
			{
				var id = userId.FromPseudoGuid();

				// `force=true` is needed because the WordPress users endpoint does not move users
				// to trash. `reassign` is sent with no value.
				var url = $"{_config.SiteUrl}/wp-json/wp/v2/users/{id}?force=true&reassign&timestamp={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}";
				_tracingService?.Trace("DeleteUser; url: " + url);
				// The delete reply is only traced; nothing from it is returned or checked here.
				var response = WebUtilities.Delete(
					url,
					_config.Login,
					_config.Password);

				_tracingService?.Trace("DeleteUser;response: " + response);
			}
			catch (Exception ex)
			{
				LogHttpRequestException(ex);
				throw;
			}
		}

		public List<UserRole> GetRoleList()
		{
			try
			{
				// Roles come from the custom `integration-cds` endpoint and are deserialized
				// straight into `UserRole` items.
				return Helper.FromJson<List<UserRole>>(
					WebUtilities.Get(
						$"{_config.SiteUrl}/wp-json/integration-cds/v1/roles?timestamp={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}",
						_config.Login,
						_config.Password));
			}
			catch (Exception ex)
			{
				LogHttpRequestException(ex);
				throw;
			}
		}

		/// <summary>
		/// Mutates the model it is given: the password is nulled for serialization and put back in
		/// `finally`, even if serialization throws. The same model must therefore not be serialized
		/// elsewhere at the same moment.
		/// </summary>
		private static string ToLoggableJson(UserModel model)
		{
			var password = model.Password;
			model.Password = null;
			try
			{
				return Helper.ToJson(model);
			}
			finally
			{
				model.Password = password;
			}
		}
	}
}
