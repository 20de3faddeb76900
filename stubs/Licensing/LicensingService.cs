// Stand-in for the licensing service that the licence requests call: it always refuses. GetLicenseStatus answers
// that the environment is not licensed, with a purchase link; ApplyLicense and RemoveLicense answer with a refusal.
using System.Collections.Generic;
using System.Net;

namespace QuaviLix.Stubs.Licensing
{
	public class LicensingService : LoopbackServer
	{
		/// <summary>
		/// Each request that reached the service: its path and its body.
		/// </summary>
		public List<(string Path, string Body)> Requests { get; } = new List<(string, string)>();

		public string PurchaseLink => Url + "/purchase";

		public LicensingService(int port = 0) : base(port)
		{
		}

		protected override (int Status, string Body) Handle(HttpListenerRequest request, string body, WebHeaderCollection responseHeaders)
		{
			var path = request.Url.AbsolutePath.Trim('/');
			lock (Requests) Requests.Add((path, body));
			if (request.HttpMethod != "POST") return (405, "{\"message\":\"Method not allowed\"}");
			switch (path)
			{
				case "GetLicenseStatus":
					return (200, $"{{\"responseCode\":441,\"licenseResponse\":null,\"linkForPurchase\":\"{PurchaseLink}\"}}");
				case "ApplyLicense":
					return (200, $"{{\"responseCode\":441,\"message\":\"The licence key is not valid for this environment.\",\"linkForPurchase\":\"{PurchaseLink}\"}}");
				case "RemoveLicense":
					return (200, "{\"responseCode\":442,\"message\":\"There is no active licence to remove.\"}");
				default:
					return (404, "{\"message\":\"Not found\"}");
			}
		}
	}
}
