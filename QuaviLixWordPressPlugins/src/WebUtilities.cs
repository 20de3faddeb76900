/*
 * Sends HTTP requests synchronously through one shared static HttpClient. The public Get, Post,
 * Delete and GetWithHeaders helpers hand their arguments to SendImpl. SendImpl builds the request
 * with optional Basic credentials, no-cache and user-agent headers, a JSON body and extra headers,
 * then blocks on SendAsync. Send reads the body as a string and disposes the response, while
 * GetWithHeaders returns the live HttpResponseMessage for the caller to own and dispose. A status
 * outside 200–299 ends in an HttpRequestException from EnsureSuccessStatusCode.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace QuaviLix.WordPressPlugins
{
	public static class WebUtilities
	{
		/// <summary>
		/// Shared across all calls, so per-request data goes on each HttpRequestMessage rather than
		/// on the client's default headers.
		/// </summary>
		static readonly HttpClient _httpClient = new HttpClient();
		public static string Post(string url, string body, ITracingService traceService)
		{
			return Send(HttpMethod.Post, url, null, null, body, null, traceService);
		}
		public static HttpResponseMessage GetWithHeaders(string url, string login, string password, Dictionary<string, string> headers, ITracingService traceService)
		{
			return SendImpl(HttpMethod.Get, url, login, password, null, headers, traceService);
		}
		public static string Get(string url, string login, string password)
		{
			return Send(HttpMethod.Get, url, login, password);
		}
		public static string Post(string url, string login, string password, string body)
		{
			return Send(HttpMethod.Post, url, login, password, body);
		}
		public static string Delete(string url, string login, string password)
		{
			return Send(HttpMethod.Delete, url, login, password);
		}
		internal static string Send(HttpMethod method, string url, string login, string password, string body = null, Dictionary<string, string> headers = null, ITracingService tracingService = null)
		{
			// The response is disposed as soon as its content has been read into a string.
			using var response = SendImpl(method, url, login, password, body, headers, tracingService);
			return response.Content.ReadAsStringAsync().Result;
		}
		private static HttpResponseMessage SendImpl(HttpMethod method, string url, string login, string password, string body = null, Dictionary<string, string> headers = null, ITracingService traceService = null)
		{
			var message = new HttpRequestMessage(method, url);
			if(traceService != null)
			{
				traceService.Trace($"SendImpl: URL: {url}, method: {method}");
			}
			// Credentials are added when either part is non-null. A null part concatenates as
			// empty, so login "a" with a null password encodes "a:".
			if (login != null || password != null)
			{
				message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
					Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password))
				);
				if (traceService != null)
				{
					traceService.Trace($"SendImpl: basic authorization: {login}:****");
				}
			}
			message.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
			message.Headers.UserAgent.ParseAdd("QuaviLix.WordPressPlugins");

			if (body != null)
			{
				message.Content = new StringContent(body, Encoding.UTF8, "application/json");
				if (traceService != null)
				{
					traceService.Trace($"SendImpl: body: {body}");
				}
			}

			// These go on the request headers, so content headers such as Content-Type cannot be
			// added this way; HttpRequestHeaders.Add throws for them.
			if (headers != null)
				foreach (var kvp in headers)
				{
					message.Headers.Add(kvp.Key, kvp.Value);
					if (traceService != null)
					{
						traceService.Trace($"SendImpl: header: {kvp.Key}: {kvp.Value}");
					}
				}
			//This will return response
			HttpResponseMessage response = _httpClient.SendAsync(message).Result;

			//This will check status code
			if (response.StatusCode != HttpStatusCode.OK)
			{
				// Any status other than 200 is traced, including successful ones such as 201 or
				// 204. EnsureSuccessStatusCode below throws only outside 200–299, so a 201 is
				// traced and then returned normally.
				if (traceService != null)
				{
					traceService.Trace($"SendImpl: response status code: {response.StatusCode}");
				}
				if (traceService != null)
				{
					traceService.Trace($"SendImpl: response reason phrase: {response.ReasonPhrase}");
				}
				foreach (var kvp in response.Headers)
				{
					if (traceService != null)
					{
						traceService.Trace($"SendImpl: response header: {kvp.Key}: {String.Join(", ", kvp.Value)}");
					}
				}
				// The body is read before EnsureSuccessStatusCode throws, so the error text
				// reaches the trace.
				var responseContent = response.Content.ReadAsStringAsync().Result;
				if (traceService != null)
				{
					traceService.Trace($"SendImpl: response content: {responseContent}");
				}
			}
			response.EnsureSuccessStatusCode();
			return response;
		}
	}
}
