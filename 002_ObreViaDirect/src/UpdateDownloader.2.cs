using System.Net;

namespace ObreVia.Direct;

/// <summary>
/// Takes the installer off belsarel.com.
///
/// <para>The installer must be the size the manifest promised, and it must be signed with the
/// update key. A file that fails either check is thrown away at once.</para>
/// </summary>
public sealed class UpdateDownloader
{
	private readonly HttpClient http;
	private readonly byte[]? publicKey;

	public UpdateDownloader(HttpClient http, byte[]? publicKey = null)
	{
		this.http = http;
		this.publicKey = publicKey;
	}

	/// <summary>Longest the transfer may sit still.</summary>
	public static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

	/// <summary>
	/// The installer, saved in the given folder. Progress is reported from 0 to 1.
	/// </summary>
	public async Task<string> DownloadAsync(UpdateInstaller installer, string folder,
		IProgress<double>? progress = null, CancellationToken cancel = default)
	{
		using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
		stalled.CancelAfter(Stall);

		byte[] data;
		using (var response = await http.GetAsync(installer.File, HttpCompletionOption.ResponseHeadersRead,
			stalled.Token).ConfigureAwait(false))
		{
			if (response.StatusCode != HttpStatusCode.OK)
				throw new HttpRequestException($"{installer.File} answered {(int)response.StatusCode}.");

			var length = response.Content.Headers.ContentLength;
			// A server that declares a length is checked first. Where it is not declared, the bytes
			// sent are checked against the size the manifest promised instead.
			if (length is not null && length.Value != installer.Length)
				throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");

			data = new byte[installer.Length];

			await using var stream = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false);
			var received = 0;
			while (received < data.Length)
			{
				var n = await stream.ReadAsync(data.AsMemory(received), stalled.Token).ConfigureAwait(false);
				if (n == 0) break;
				received += n;
				stalled.CancelAfter(Stall);
				progress?.Report((double)received / data.Length);
			}

			// Fewer bytes than the manifest promised, or more, and the file is not the one described.
			if (received != data.Length
				|| (await stream.ReadAsync(new byte[1], stalled.Token).ConfigureAwait(false)) != 0)
				throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");
		}

		if (!UpdateSignature.Verify(data, installer, publicKey))
			throw new InvalidDataException("The installer is not signed with the BelsaRel update key.");

		Directory.CreateDirectory(folder);
		var name = Path.GetFileName(installer.File.AbsolutePath);
		var path = Path.Combine(folder, name is { Length: > 0 } && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
			? name : "ObreVia-Setup.exe");
		await File.WriteAllBytesAsync(path, data, cancel).ConfigureAwait(false);
		return path;
	}
}
