/*
 * Runs UpdateChecker and HttpUpdateInfoSource against a local HttpListener that answers from the
 * _responses table. It checks the update notice, caching, fetch failure reasons and the download
 * link policy. The constructor picks a free loopback port and starts a background loop that
 * answers each request by path. Checker registers a response and builds a checker with its own
 * cache file. Dispose stops the listener, which ends the loop, and deletes the temporary folder.
 */
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MailAnalyzer.App.WinForms;
using MailAnalyzer.App.WinForms.Presentation;
using MailAnalyzer.Core.Updates;

namespace MailAnalyzer.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// A latest version above the versions the tests compare against; used both as the server's
    /// body and as direct validator input.
    /// </summary>
    private const string Newer = """
        {"schemaVersion":1,"latestVersion":"9.1.0","minimumSupportedVersion":"1.0.0","importance":"normal",
         "title":"新しいバージョン","message":"新しいバージョンを公開しました。","downloadPageUrl":"https://mailcheck.example/download",
         "zipFileName":"MailCheck-9.1.0.zip","sha256":"0000000000000000000000000000000000000000000000000000000000000000",
         "publishedAt":"2026-12-01"}
        """;

    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by request path and read by the listener loop; a path with no entry is answered with
    /// 404 and an empty body.
    /// </summary>
    private readonly Dictionary<string, (int Status, byte[] Body)> _responses = new();
    private readonly string _root;
    private readonly TestMail _dir = new();

    /// <summary>A loopback server answering each path with its configured status and body.</summary>
    public UpdateTests()
    {
        // Binding a TcpListener to port 0 makes the OS pick a free loopback port, which is
        // released before HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_root);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is stopped, and that exception ends the
                // loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var (status, body) = _responses.TryGetValue(context.Request.Url.AbsolutePath, out var r) ? r : (404, new byte[0]);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
    }

    private UpdateChecker Checker(string path, string body, int status = 200)
    {
        // The response must be registered before any request. Each checker gets its cache in a new
        // GUID subfolder, so no cached info carries over between checks.
        _responses[path] = (status, Encoding.UTF8.GetBytes(body));
        return new UpdateChecker(new HttpUpdateInfoSource(new Uri(_root + path.TrimStart('/'))),
            new UpdateCache(Path.Combine(_dir.Dir, Guid.NewGuid().ToString("N"), UpdateCache.FileName)));
    }

    [Fact]
    public async Task A_newer_version_from_the_server_gives_a_notice_and_is_cached()
    {
        var checker = Checker("/newer.json", Newer);

        var result = await checker.CheckAsync(CancellationToken.None);

        Assert.Equal(UpdateInfoOrigin.Network, result.Origin);
        var notice = UpdateNoticeSelector.Select(result.Info, new Version(1, 0, 0, 0));
        Assert.Equal(new Uri("https://mailcheck.example/download"), notice.Url);
        Assert.Null(UpdateNoticeSelector.Select(result.Info, new Version(9, 1, 0)));

        // With the table cleared the server answers 404, so the second result can only come from
        // the cache the first check wrote.
        _responses.Clear();
        Assert.Equal(UpdateInfoOrigin.Cache, (await checker.CheckAsync(CancellationToken.None)).Origin);
    }

    [Fact]
    public async Task Failed_fetches_give_their_reason_and_no_notice()
    {
        // Status 500 gives BadStatus, a body one character over MaxJsonLength gives TooLarge, and
        // an empty body gives InvalidContent. Each checker has a fresh cache, so all of them end
        // with no info at all.
        foreach (var (path, body, status, failure) in new[]
        {
            ("/missing.json", "", 500, UpdateFetchFailure.BadStatus),
            ("/large.json", new string(' ', UpdateInfoValidator.MaxJsonLength + 1), 200, UpdateFetchFailure.TooLarge),
            ("/empty.json", "", 200, UpdateFetchFailure.InvalidContent),
        })
        {
            var checker = Checker(path, body, status);
            Assert.Equal(UpdateInfoOrigin.None, (await checker.CheckAsync(CancellationToken.None)).Origin);
            Assert.Equal(failure, (await new HttpUpdateInfoSource(new Uri(_root + path.TrimStart('/'))).FetchAsync(CancellationToken.None)).Failure);
        }

        Assert.Equal(UpdateInfoOrigin.None, (await Checker("/broken.json", "{not json").CheckAsync(CancellationToken.None)).Origin);
        // Once the listener is stopped, a fetch fails with NetworkError instead of a status.
        _listener.Stop();
        Assert.Equal(UpdateFetchFailure.NetworkError,
            (await new HttpUpdateInfoSource(new Uri(_root + "newer.json")).FetchAsync(CancellationToken.None)).Failure);

        // The tests' App.config sets an address that is no absolute http(s) URL: it ends like an unreachable server.
        Assert.Equal("contoso.example/update/update-info.json", ConfigurationManager.AppSettings[HttpUpdateInfoSource.UrlSettingName]);
        // FromAppSettings reads the configured address; an address that is not absolute gives no
        // info rather than throwing.
        var badSetting = new UpdateChecker(HttpUpdateInfoSource.FromAppSettings(), new UpdateCache(Path.Combine(_dir.Dir, "bad", UpdateCache.FileName)));
        Assert.Equal(UpdateInfoOrigin.None, (await badSetting.CheckAsync(CancellationToken.None)).Origin);
    }

    [Fact]
    public void Only_links_to_the_official_download_site_are_shown_or_opened()
    {
        var info = UpdateInfoValidator.Validate(Newer);
        Assert.True(info.IsValid);
        // Changing the download host makes the whole info invalid. The link policy also rejects
        // plain http and any query string.
        Assert.False(UpdateInfoValidator.Validate(Newer.Replace("mailcheck.example", "other.example")).IsValid);
        Assert.False(UpdateLinkPolicy.IsAllowed(new Uri("http://mailcheck.example/download")));
        Assert.False(UpdateLinkPolicy.IsAllowed(new Uri("https://mailcheck.example/download?x=1")));

        var opened = new List<Uri>();
        // The validating opener checks each URL before handing it to the inner opener. The
        // rejected URL throws ArgumentException before reaching it, so exactly one URL is
        // recorded.
        var opener = new ValidatedUpdateLinkOpener(new RecordingOpener(opened));
        opener.Open(info.Info.DownloadPageUrl);
        Assert.Throws<ArgumentException>(() => opener.Open(new Uri("https://other.example/download")));
        Assert.Equal(info.Info.DownloadPageUrl, Assert.Single(opened));
    }

    private sealed class RecordingOpener(List<Uri> opened) : IUpdateLinkOpener
    {
        public void Open(Uri url) => opened.Add(url);
    }

    public void Dispose()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }

        _dir.Dispose();
    }
}
