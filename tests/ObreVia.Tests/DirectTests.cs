/*
 * Tests the client side of the program's web features: the daily install count and install id,
 * review rules and sending, language folders in site addresses, update checks, installer downloads
 * checked by status, size, hash and signature, and when an update is announced. StandInSite is a
 * class fixture that starts a Site and puts its address in the OBREVIA_SITE environment variable.
 * Tests whose HttpClient keeps its default handler talk to that Site. The others use Answering for
 * counted, canned replies, a settable Clock and an in-memory Settings that shows what the code
 * stored.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ObreVia.Direct;
using ObreVia.Stubs;

namespace ObreVia.Tests;

/// <summary>Starts the stand-in site on a free port and points the program at it, before any
/// test of the class reads the site's address.</summary>
public sealed class StandInSite : IDisposable
{
    public Site Site { get; } = new();

    public StandInSite() => Environment.SetEnvironmentVariable("OBREVIA_SITE", Site.Address.AbsoluteUri);

    public void Dispose() => Site.Dispose();
}

public sealed class DirectTests(StandInSite standIn) : IClassFixture<StandInSite>
{
    private static readonly Version Windows = new(10, 0, 19045, 0);

    /// <summary>
    /// Holds both settings interfaces in plain properties, so a test can preset values and read
    /// back what the counter or reviewer recorded.
    /// </summary>
    private sealed class Settings : IInstallCountSettings, IReviewSettings
    {
        public bool Enabled { get; set; }
        public string? LastSentDay { get; set; }
        public string? Install { get; set; }
        public bool ReviewSent { get; set; }
        public ReviewDraft? Draft { get; set; }
    }

    private sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Requests++;
            // An exception thrown by answer leaves SendAsync directly rather than inside the task,
            // and HttpClient passes it on to the caller. SiteAnswersMapToOutcomes uses this to act
            // out a network failure.
            return Task.FromResult(answer(request));
        }
    }

    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private static HttpResponseMessage Answer(HttpStatusCode status, string body = "") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Only builds a unique path and does not create the folder, which lets the download tests
    /// check that a failed download never created it.
    /// </summary>
    internal static string TempFolder() => Path.Combine(Path.GetTempPath(), "obrevia-" + Guid.NewGuid().ToString("N"));

    // --- install count and id (002) ---

    [Fact]
    public async Task InstallCountIsSentAtMostOnceAUtcDayAndOnlyWhenEnabled()
    {
        var handler = new Answering(_ => Answer(HttpStatusCode.Created));
        var settings = new Settings();
        // 23:30 in New York is already the next day in UTC.
        var clock = new Clock(new DateTimeOffset(2026, 3, 1, 23, 30, 0, TimeSpan.FromHours(-5)));
        var counter = new InstallCounter(new HttpClient(handler), settings, () => "machine", clock);

        Assert.False(await counter.SendIfDueAsync(new Version(1, 0), Windows));
        settings.Enabled = true;
        Assert.True(await counter.SendIfDueAsync(new Version(1, 0), Windows));
        // A second call in the same UTC day returns false. The stored day is the UTC date, which
        // at this local time is one day after the local date.
        Assert.False(await counter.SendIfDueAsync(new Version(1, 0), Windows));
        Assert.Equal("2026-03-02", settings.LastSentDay);
        clock.Now = clock.Now.AddDays(1);
        Assert.True(await counter.SendIfDueAsync(new Version(1, 0), Windows));
        Assert.Equal(2, handler.Requests);
    }

    [Fact]
    public async Task RefusedInstallCountIsNotRecordedAsSent()
    {
        var settings = new Settings { Enabled = true };
        var counter = new InstallCounter(new HttpClient(new Answering(_ => Answer(HttpStatusCode.InternalServerError))),
            settings, () => "machine");

        Assert.False(await counter.SendIfDueAsync(new Version(1, 0), Windows));
        // A 500 answer leaves LastSentDay unset, so the next call is still due.
        Assert.Null(settings.LastSentDay);
    }

    [Fact]
    public void InstallIdComesFromTheMachineElseARandomOneIsStoredOnce()
    {
        var settings = new Settings();
        var id = Installation.IdFor("pdf", () => "6F1D2C3B-0000-4A5B-9C8D-112233445566", settings);
        Assert.True(Installation.IsId(id));
        // Upper case, lower case and surrounding spaces in the machine id lead to the same install
        // id, and an id taken from the machine is not stored.
        Assert.Equal(id, Installation.IdFor("pdf", () => " 6f1d2c3b-0000-4a5b-9c8d-112233445566 ", settings));
        Assert.Null(settings.Install);

        // With no machine id a random id is made, kept in Install and returned again on later
        // calls instead of a new one.
        var random = Installation.IdFor("pdf", () => null!, settings);
        Assert.True(Installation.IsId(random));
        Assert.Equal(random, settings.Install);
        Assert.Equal(random, Installation.IdFor("pdf", () => null!, settings));
    }

    // --- review rules (002) ---

    [Fact]
    public void ReviewRulesReportTheFirstProblem()
    {
        var text = "Opens large files fast.";
        // Every field is wrong here, yet Rating is named, so the rating is checked first, then the
        // name, then the text.
        Assert.Equal(ReviewField.Rating, ReviewRules.Problem(new(0, "", "")));
        Assert.Equal(ReviewField.Rating, ReviewRules.Problem(new(6, "Ada", text)));
        Assert.Equal(ReviewField.Name, ReviewRules.Problem(new(5, "  A  ", "")));
        // The checks show these limits: names up to 60 characters, text from 20 to 800 and ratings
        // from 1 to 5. Names of 61, text of 19 or 801, and a name holding a control character
        // fail.
        Assert.Equal(ReviewField.Name, ReviewRules.Problem(new(5, new string('n', 61), text)));
        Assert.Equal(ReviewField.Name, ReviewRules.Problem(new(5, "Ada\u0007", text)));
        Assert.Equal(ReviewField.Text, ReviewRules.Problem(new(5, "Ada", new string('t', 19))));
        Assert.Equal(ReviewField.Text, ReviewRules.Problem(new(5, "Ada", new string('t', 801))));
        // Twenty emoji are forty UTF-16 units but twenty characters.
        Assert.Null(ReviewRules.Problem(new(5, "Ada", string.Concat(Enumerable.Repeat("\U0001F600", 20)))));
        Assert.Null(ReviewRules.Problem(new(1, new string('n', 60), new string('t', 800))));
    }

    // --- site addresses (002) ---

    [Fact]
    public void SiteAddressesTakeTheLanguageFolderWhenThereIsOne()
    {
        var home = BelsarelSite.Home;
        var id = "6f1d2c3b-0000-4a5b-9c8d-112233445566";
        // A known language adds its folder, de-DE giving de/, while English and an unknown culture
        // add none. The install id goes in the fragment after #, which browsers keep out of the
        // request they send.
        Assert.Equal(new Uri(home, $"de/pdf/review#install={id}"), WebReview.Address("pdf", "de-DE", id));
        Assert.Equal(new Uri(home, $"pdf/review#install={id}"), WebReview.Address("pdf", "en-US", id));
        Assert.Equal(new Uri(home, $"pdf/review#install={id}"), WebReview.Address("pdf", "no-such-language-x", id));
        Assert.Equal(new Uri(home, $"zh-hant/ideas/new?app=pdf#install={id}"), WebIdea.Address("pdf", "zh-Hant-TW", id));
        Assert.Equal(new Uri(home, $"ideas/new?app=pdf#install={id}"), WebIdea.Address("pdf", "en", id));
        Assert.Equal(new Uri(home, "pt-br/pdf/privacy"), BelsarelSite.Page(BelsarelSite.Privacy, new CultureInfo("pt-BR")));
        Assert.Equal(new Uri(home, "pdf/privacy"), BelsarelSite.Page(BelsarelSite.Privacy, new CultureInfo("en-GB")));
    }

    // --- installer download (002) ---

    [Fact]
    public async Task GoodInstallerIsSavedUnderItsExeName()
    {
        // A fresh P-256 key pair signs the test installer, and the downloader receives only the
        // public key in SubjectPublicKeyInfo form.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (installer, data) = Signed(key, "https://belsarel.example/pdf/Setup-2.0.exe");
        var folder = TempFolder();
        var downloader = new UpdateDownloader(
            new HttpClient(new Answering(_ => new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) })),
            key.ExportSubjectPublicKeyInfo());

        var path = await downloader.DownloadAsync(installer, folder);

        Assert.Equal(Path.Combine(folder, "Setup-2.0.exe"), path);
        Assert.Equal(data, File.ReadAllBytes(path));
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("status")]
    [InlineData("declared length")]
    [InlineData("actual length")]
    [InlineData("signature")]
    public async Task BadInstallerThrowsAndWritesNothing(string fault)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (installer, data) = Signed(key, "https://belsarel.example/pdf/Setup.exe");
        // Each case spoils one thing the downloader checks: the HTTP status, a body one byte
        // longer than the recorded length, a body one byte short, or the bytes themselves.
        var sent = fault switch
        {
            "declared length" => data.Concat(new byte[1]).ToArray(),
            "actual length" => data[..^1],
            "signature" => data.Select(b => (byte)~b).ToArray(),
            _ => data,
        };
        var content = new ByteArrayContent(sent);
        if (fault == "actual length")
            content.Headers.ContentLength = data.Length;
        if (fault == "signature")
            installer = installer with { Sha256 = Convert.ToHexString(SHA256.HashData(sent)) };
        var status = fault == "status" ? HttpStatusCode.NotFound : HttpStatusCode.OK;
        var folder = TempFolder();
        var downloader = new UpdateDownloader(new HttpClient(new Answering(_ => new(status) { Content = content })),
            key.ExportSubjectPublicKeyInfo());

        var thrown = await Record.ExceptionAsync(() => downloader.DownloadAsync(installer, folder));

        // A bad status surfaces as HttpRequestException and every content fault as
        // InvalidDataException. In each case the target folder does not exist afterwards.
        Assert.IsType(fault == "status" ? typeof(HttpRequestException) : typeof(InvalidDataException), thrown);
        Assert.False(Directory.Exists(folder));
    }

    private static (UpdateInstaller, byte[]) Signed(ECDsa key, string file)
    {
        var data = Encoding.UTF8.GetBytes("an installer, as far as this test goes");
        var signature = key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return (new UpdateInstaller(new Uri(file), data.Length, Convert.ToHexString(SHA256.HashData(data)), signature), data);
    }

    // --- update checks (issue 16) ---

    [Fact]
    public async Task NewerVersionOnTheSiteIsAvailableWithLinksAndInstaller()
    {
        // This HttpClient keeps its default handler, so the check goes to the fixture's Site,
        // whose version the test expects to be newer than 1.0.0.0.
        var check = await new UpdateChecker(new HttpClient()).CheckAsync(new Version(1, 0, 0, 0), Windows, default);

        Assert.Equal(UpdateStatus.Available, check.Status);
        var update = check.Update!;
        Assert.Equal(UpdateManifest.ParseVersion(standIn.Site.Version), update.Version);
        Assert.Equal(new Uri(BelsarelSite.Home, BelsarelSite.Download), update.Download);
        Assert.Equal(new Uri(BelsarelSite.Home, BelsarelSite.WhatsNew), update.Notes);
        Assert.False(update.Critical);
        Assert.True(BelsarelSite.Home.IsBaseOf(update.Installer!.File));
        Assert.True(update.Installer.Length > 0);
    }

    [Fact]
    public async Task SameVersionAsTheSiteIsUpToDate()
    {
        var current = UpdateManifest.ParseVersion(standIn.Site.Version)!;

        var check = await new UpdateChecker(new HttpClient()).CheckAsync(current, Windows, default);

        Assert.Equal(new UpdateCheck(UpdateStatus.UpToDate, null), check);
    }

    [Fact]
    public async Task NoServerIsOffline()
    {
        // Binding to port 0 gets a free port from the system, and stopping the listener at once
        // leaves that port closed.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // Every connection the client opens goes to the closed port whatever the request's host,
        // so connecting is refused and the check reports Offline.
        var nowhere = new SocketsHttpHandler { ConnectCallback = async (_, cancel) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, port, cancel);
            return new NetworkStream(socket, true);
        } };

        var check = await new UpdateChecker(new HttpClient(nowhere)).CheckAsync(new Version(1, 0), Windows, default);

        Assert.Equal(UpdateStatus.Offline, check.Status);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "{\"version\": \"1.2")]
    [InlineData(HttpStatusCode.OK, "{\"version\": \"latest\"}")]
    [InlineData(HttpStatusCode.OK, "[]")]
    [InlineData(HttpStatusCode.InternalServerError, "{\"version\": \"9.0.0\"}")]
    public async Task BadAnswerFails(HttpStatusCode status, string manifest)
    {
        var http = new HttpClient(new Answering(_ => Answer(status, manifest)));

        var check = await new UpdateChecker(http).CheckAsync(new Version(1, 0), Windows, default);

        Assert.Equal(new UpdateCheck(UpdateStatus.Failed, null), check);
    }

    [Fact]
    public async Task ManifestLinksOffTheSiteFallBackAndDropTheInstaller()
    {
        // Both links point at another host. The hash field is filled with 64 zeros, the length of
        // a SHA-256 hex string, so it is well formed.
        var manifest = """
            {"version": "9.0", "critical": true, "download": "https://elsewhere.example/pdf/download",
             "installer": {"file": "https://elsewhere.example/x.exe", "length": 5, "sha256": "%", "signature": "AA=="}}
            """.Replace("%", new string('0', 64));
        var http = new HttpClient(new Answering(_ => Answer(HttpStatusCode.OK, manifest)));

        var update = (await new UpdateChecker(http).CheckAsync(new Version(1, 0), Windows, default)).Update!;

        // The off-site download falls back to DefaultDownload, the absent notes to DefaultNotes
        // and the off-site installer to null. Critical stays true, and "9.0" parses to 9.0.0.
        Assert.Equal(new UpdateInfo(new Version(9, 0, 0), UpdateManifest.DefaultDownload, UpdateManifest.DefaultNotes,
            null, true), update);
    }

    [Fact]
    public async Task SiteInstallerDownloadsAndVerifiesWithTheBuiltInKey()
    {
        var update = (await new UpdateChecker(new HttpClient()).CheckAsync(new Version(1, 0), Windows, default)).Update!;
        var folder = TempFolder();

        // The single-argument constructor is given no key, so the file must verify with the
        // downloader's built-in one. The saved size must equal the manifest's length.
        var path = await new UpdateDownloader(new HttpClient()).DownloadAsync(update.Installer!, folder);

        Assert.Equal(update.Installer!.Length, new FileInfo(path).Length);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void NormalUpdateIsAnnouncedOnce()
    {
        var now = DateTimeOffset.UtcNow;
        // For a normal update, a version newer than the last one announced is shown, and one
        // already announced is not, even with the fifth argument true.
        Assert.True(UpdateAnnouncement.ShouldAnnounce("1.2.0", false, "1.1.0", null, false, now));
        Assert.False(UpdateAnnouncement.ShouldAnnounce("1.2.0", false, "1.2.0", null, true, now));
        // An Offline check of a normal update reminds while no check has happened since launch,
        // and not after one. An Available result does not remind.
        Assert.True(UpdateAnnouncement.RemindsUnanswered(UpdateStatus.Offline, false, checkedSinceLaunch: false));
        Assert.False(UpdateAnnouncement.RemindsUnanswered(UpdateStatus.Offline, false, checkedSinceLaunch: true));
        Assert.False(UpdateAnnouncement.RemindsUnanswered(UpdateStatus.Available, false, checkedSinceLaunch: false));
    }

    [Fact]
    public void CriticalUpdateIsAlertedAgainAfterAWhile()
    {
        var now = DateTimeOffset.UtcNow;
        (string, DateTimeOffset) shown(string version, double hoursAgo) => (version, now.AddHours(-hoursAgo));
        // For a critical update, the same version shown an hour ago stays quiet unless the fifth
        // argument is true. It is alerted again when it was shown 13 hours ago, and alerted when
        // the version shown was an older one.
        Assert.False(UpdateAnnouncement.ShouldAnnounce("1.2.0", true, "1.2.0", shown("1.2.0", 1), false, now));
        Assert.True(UpdateAnnouncement.ShouldAnnounce("1.2.0", true, "1.2.0", shown("1.2.0", 1), true, now));
        Assert.True(UpdateAnnouncement.ShouldAnnounce("1.2.0", true, "1.2.0", shown("1.2.0", 13), false, now));
        Assert.True(UpdateAnnouncement.ShouldAnnounce("1.2.0", true, "1.2.0", shown("1.1.0", 1), false, now));
        Assert.True(UpdateAnnouncement.RemindsUnanswered(UpdateStatus.Failed, true, checkedSinceLaunch: true));
    }

    // --- reviews and the install count against the site (issue 17) ---

    [Fact]
    public async Task ValidReviewIsSentOnceAndTheSettingsSaySo()
    {
        var settings = new Settings();
        // The client from CreateClient sends the review to the fixture's Site.
        var reviewer = new Reviewer(new ReviewSender(ReviewSender.CreateClient()), settings, "pdf", () => null!);
        reviewer.Draft = new(5, "  Ada   Lovelace ", "Opens large files fast,\r\nand signs them too.  ");

        Assert.Equal(new ReviewOutcome.Sent(), await reviewer.SendAsync());
        Assert.True(settings.ReviewSent);
        Assert.Equal(new ReviewOutcome.AlreadySent(), await reviewer.SendAsync());
    }

    [Fact]
    public async Task InvalidDraftIsNotSentAndNamesItsField()
    {
        var handler = new Answering(_ => Answer(HttpStatusCode.Created));
        // The draft comes from the settings. Its ten-character text is below the minimum of 20, so
        // nothing reaches the handler.
        var settings = new Settings { Draft = new(4, "Ada", "Too short.") };
        var reviewer = new Reviewer(new ReviewSender(new HttpClient(handler)), settings, "pdf", () => null!);

        var outcome = await reviewer.SendAsync();

        Assert.Equal(ReviewField.Text, Assert.IsType<ReviewOutcome.Invalid>(outcome).Part);
        Assert.Equal(0, handler.Requests);
        Assert.False(settings.ReviewSent);
    }

    [Fact]
    public async Task SiteAnswersMapToOutcomes()
    {
        async Task<ReviewOutcome> send(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
            await new ReviewSender(new HttpClient(new Answering(answer)))
                .SendAsync(new(5, "Ada", "Opens large files fast."), Installation.NewId(), "pdf");

        // 201 maps to Sent and 409 to AlreadySent. 422 gives Invalid with the field named in the
        // JSON body. 429 and a thrown HttpRequestException give TryLater, and 500 gives Failed
        // carrying the code.
        Assert.Equal(new ReviewOutcome.Sent(), await send(_ => Answer(HttpStatusCode.Created)));
        Assert.Equal(new ReviewOutcome.AlreadySent(), await send(_ => Answer(HttpStatusCode.Conflict)));
        Assert.Equal(new ReviewOutcome.Invalid("name"),
            await send(_ => Answer(HttpStatusCode.UnprocessableContent, "{\"field\":\"name\"}")));
        Assert.Equal(new ReviewOutcome.TryLater(), await send(_ => Answer(HttpStatusCode.TooManyRequests)));
        Assert.Equal(new ReviewOutcome.TryLater(), await send(_ => throw new HttpRequestException("no network")));
        Assert.Equal(new ReviewOutcome.Failed(500), await send(_ => Answer(HttpStatusCode.InternalServerError)));
    }

    [Fact]
    public async Task InstallCountReachesTheSiteOnceADay()
    {
        var settings = new Settings { Enabled = true };
        // The machine id lambda returns a new random id on each call. The Site's Installs count
        // must grow by exactly one, because the second call on the same day sends nothing.
        var counter = new InstallCounter(InstallCounter.CreateClient(), settings, () => Guid.NewGuid().ToString());
        var counted = standIn.Site.Installs;

        Assert.True(await counter.SendIfDueAsync(new Version(1, 2, 0), Windows));
        Assert.False(await counter.SendIfDueAsync(new Version(1, 2, 0), Windows));
        Assert.Equal(counted + 1, standIn.Site.Installs);
        Assert.Equal(InstallCounter.Day(DateTimeOffset.UtcNow), settings.LastSentDay);
    }
}
