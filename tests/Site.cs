/*
 * Each Site copies site/ into a fresh temp directory, then writes or deletes its Filter.txt. It
 * runs host/start.sh on two free loopback ports and blocks until the server answers. Tests then
 * call Send, Passes and Answers. Dispose kills the server's process tree and deletes the
 * directory, so each instance owns its process and files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FilterModule.Tests;

// A copy of site/ with its own Filter.txt, served by host/start.sh on free loopback ports.
public sealed class Site : IDisposable
{
    /// <summary>
    /// Walks up from the test binaries' directory until it finds host/start.sh.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    readonly string dir = Directory.CreateTempSubdirectory("filter-site-").FullName;
    readonly Process server;
    readonly HttpClient client;

    /// <summary>
    /// IClassFixture needs this parameterless constructor; it uses the shipped Filter.txt
    /// unchanged.
    /// </summary>
    public Site() : this(File.ReadAllText(Path.Combine(Root, "site", "Filter.txt"))) { }

    // filterTxt null: the site has no Filter.txt.
    public static Site With(string? filterTxt) => new(filterTxt);

    Site(string? filterTxt)
    {
        string site = Path.Combine(dir, "site");
        CopyDir(Path.Combine(Root, "site"), site);
        if (filterTxt == null) File.Delete(Path.Combine(site, "Filter.txt"));
        else File.WriteAllText(Path.Combine(site, "Filter.txt"), filterTxt);

        // Binding to port 0 makes the OS pick a free port. The listeners are stopped before the
        // server starts so it can bind those ports itself.
        var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
        foreach (var l in listeners) l.Start();
        var ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
        foreach (var l in listeners) l.Stop();

        var start = new ProcessStartInfo("sh", Path.Combine(Root, "host", "start.sh"));
        start.Environment["SITE"] = site;
        // PORT is the HTTP port the client uses; FCGI_PORT goes only to the script.
        start.Environment["PORT"] = ports[0].ToString();
        start.Environment["FCGI_PORT"] = ports[1].ToString();
        // Temp files land inside dir, so Dispose removes them too.
        start.Environment["TMPDIR"] = dir;
        server = Process.Start(start)!;
        // With cookie handling off, each request sends exactly the Cookie header given and nothing
        // persists between requests.
        client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri($"http://127.0.0.1:{ports[0]}") };

        // Polls every 250 ms for up to 90 seconds. It throws early if the script exits.
        for (var until = DateTime.UtcNow.AddSeconds(90); ; Thread.Sleep(250))
        {
            try
            {
                // A 502 means the front server is up but its backend is not. Any other status,
                // even 500 from a missing Filter.txt, counts as started.
                if (client.GetAsync("/").Result.StatusCode != HttpStatusCode.BadGateway) return;
            }
            catch (AggregateException) { }
            if (DateTime.UtcNow > until || server.HasExited) throw new TimeoutException("the site did not start");
        }
    }

    public async Task<(HttpStatusCode Status, string Body)> Send(string path, string? form = null, string? cookie = null)
    {
        // Passing a form is what makes the request a POST.
        var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, path);
        if (form != null) request.Content = new StringContent(form, null, "application/x-www-form-urlencoded");
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        var response = await client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    // The site has no pages: a request that the filter lets through ends in ASP.NET's 404 (POST: on an .aspx path).
    public async Task Passes(string path, string? form = null, string? cookie = null) =>
        Assert.Equal(HttpStatusCode.NotFound, (await Send(path, form, cookie)).Status);

    /// <summary>
    /// Compares the entire response body, not a substring.
    /// </summary>
    public async Task Answers(string expected, string path, string? form = null, string? cookie = null) =>
        Assert.Equal(expected, (await Send(path, form, cookie)).Body);

    public void Dispose()
    {
        client.Dispose();
        // The whole tree is killed because sh starts the server processes as children.
        server.Kill(entireProcessTree: true);
        server.WaitForExit();
        Directory.Delete(dir, recursive: true);
    }

    static string FindRoot(string from) =>
        File.Exists(Path.Combine(from, "host", "start.sh")) ? from : FindRoot(Path.GetDirectoryName(from.TrimEnd('/'))!);

    static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var sub in Directory.GetDirectories(from)) CopyDir(sub, Path.Combine(to, Path.GetFileName(sub)));
    }
}
