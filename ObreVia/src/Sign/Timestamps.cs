/*
 * Keeps the timestamp switch and server choice in shared preferences and fetches RFC 3161
 * timestamp replies. The URL comes from ServerUrl and the host from ServerHost, which names the
 * server in every error message. Answer posts the request synchronously. It turns network
 * failures, timeouts and error statuses into InvalidOperationException, and returns the raw reply
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ObreVia.Foundation;
using ObreVia.Resources;
namespace ObreVia.Sign;

public static class Timestamps
{
	public static bool IsEnabled
	{
		get => Preferences.Shared.TimestampsEnabled;
		set => Preferences.Shared.TimestampsEnabled = value;
	}

    public sealed record Server(string Name, string Url);

	public static readonly Server[] Servers =
	[
		new ("Sectigo", "https://timestamp.sectigo.com"),
		new ("DigiCert", "http://timestamp.digicert.com"),
		new ("GlobalSign", "http://timestamp.globalsign.com/tsa/r6advanced1"),
		new ("SSL.com", "http://ts.ssl.com"),
    ];

	public static string ServerUrl
	{
		// OBREVIA_TSA names a stand-in authority on this machine (stubs/tsa).
		get => Environment.GetEnvironmentVariable("OBREVIA_TSA") ?? Servers.FirstOrDefault(s => s.Url == Preferences.Shared.TimestampServer)?.Url ?? Servers[0].Url;
		set => Preferences.Shared.TimestampServer = value;
	}

	public static string ServerHost
	{
		// Falls back to the whole string when it is not an absolute URI.
		get => Uri.TryCreate(ServerUrl, UriKind.Absolute, out var u) ? u.Host : ServerUrl;
	}

	/// <summary>
	/// One shared client; hitting the 20-second timeout raises TaskCanceledException, caught in
	/// Answer.
	/// </summary>
	static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

	// sends a timestamp request to the configured TSA and returns the reply. When the reply
	// did not arrive over HTTPS, its token is decoded against the request and the TSA's
	// certificates are checked for trust instead of relying on the transport
	public static byte[] Answer(byte[] request)
	{
		var url = ServerUrl;
		var host = ServerHost;

		using var req = new HttpRequestMessage(HttpMethod.Post, url)
		{
			Content = new ByteArrayContent(request)
		};
		req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
		req.Headers.Accept.ParseAdd("application/timestamp-reply");

		HttpResponseMessage resp;
		try
		{
			// Send blocks the calling thread until the reply or the timeout.
			resp = Client.Send(req);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
		{
			throw new InvalidOperationException(string.Format(Strings.Timestamp_Unreachable, host, ex.Message));
		}

		using (resp)
		{
			if (!resp.IsSuccessStatusCode)
			{
				throw new InvalidOperationException(string.Format(Strings.Timestamp_NoAnswer, host));
			}

			using var stream = resp.Content.ReadAsStream();
			using var buffer = new MemoryStream();
			stream.CopyTo(buffer);
			var answer = buffer.ToArray();

			if (resp.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
			{
				Rfc3161TimestampRequest parsed;
				// An undecodable request is reported like a missing answer.
				if (!Rfc3161TimestampRequest.TryDecode(request, out parsed, out var _))
				{
					throw new InvalidOperationException(string.Format(Strings.Timestamp_NoAnswer, host));
				}

				// ProcessResponse throws CryptographicException when the reply does not match the
				// request; it is not caught here.
				var token = parsed.ProcessResponse(answer, out var _);
				var message = token.AsSignedCms();

				var certificates = new List<X509Certificate2>();
				// The signer's certificate goes first, and the filter below skips its thumbprint
				// so it is not listed twice.
				if (message.SignerInfos.Count > 0)
				{
					var signer = message.SignerInfos[0].Certificate;
					if (signer is not null)
					{
						certificates.Add(signer);
					}
				}
				certificates.AddRange(message.Certificates.Cast<X509Certificate2>().Where(c =>
					certificates.Count == 0 || c.Thumbprint != certificates[0].Thumbprint));

				if (!SignatureTrust.TrustsTimestampAuthority(certificates, true))
				{
					throw new InvalidOperationException(string.Format(Strings.Timestamp_NotTrusted, host));
				}
			}

			// The whole reply is returned, not just the token.
			return answer;
		}
	}
}
