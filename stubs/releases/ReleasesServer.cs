// Stand-in for the public releases API, which can't be reached here: a small HTTP server on 127.0.0.1 that answers
// the latest-release request from the release zips (TORRINIX-Recomp-<version>.zip) in a folder, the newest version
// being "latest", and serves those zips for download. Every answer is computed from the folder as it is.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

public sealed class ReleasesServer : IDisposable
{
    readonly HttpListener http = new();
    readonly string folder;

    public string Api { get; }

    public ReleasesServer(string folder, int port)
    {
        this.folder = folder;
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Api = $"http://127.0.0.1:{port}/releases/latest";
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext c;
            try { c = await http.GetContextAsync(); } catch { return; }
            try { Answer(c); }
            catch { c.Response.StatusCode = 500; }
            finally { c.Response.Close(); }
        }
    }

    void Answer(HttpListenerContext c)
    {
        string path = Uri.UnescapeDataString(c.Request.Url!.AbsolutePath), host = c.Request.Url.GetLeftPart(UriPartial.Authority);
        byte[] body;
        if (path == "/releases/latest")
        {
            var latest = Directory.GetFiles(folder, "TORRINIX-Recomp-*.zip")
                .Select(f => (file: f, version: Regex.Match(Path.GetFileName(f), @"^TORRINIX-Recomp-v?(\d+(?:\.\d+)*)\.zip$", RegexOptions.IgnoreCase)))
                .Where(z => z.version.Success)
                .OrderBy(z => Version.Parse(z.version.Groups[1].Value.Contains('.') ? z.version.Groups[1].Value : z.version.Groups[1].Value + ".0"))
                .LastOrDefault();
            if (latest.file == null) { c.Response.StatusCode = 404; return; }
            string name = Path.GetFileName(latest.file), tag = "v" + latest.version.Groups[1].Value;
            using var s = File.OpenRead(latest.file);
            string sha = BitConverter.ToString(SHA256.Create().ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            // The answer carries only tag_name, name, html_url and, per asset, name, size,
            // browser_download_url and digest, far fewer fields than the public API's release
            // object, and the html_url page it names gets a 404 from this server.
            body = Encoding.UTF8.GetBytes(
                $"{{\"tag_name\":\"{tag}\",\"name\":\"TORRINIX Recomp {tag}\",\"html_url\":\"{host}/releases/tag/{tag}\"," +
                $"\"assets\":[{{\"name\":\"{name}\",\"size\":{s.Length},\"browser_download_url\":\"{host}/download/{Uri.EscapeDataString(name)}\"," +
                $"\"digest\":\"sha256:{sha}\"}}]}}");
            c.Response.ContentType = "application/json";
        }
        else if (path.StartsWith("/download/") && File.Exists(Path.Combine(folder, Path.GetFileName(path))))
            body = File.ReadAllBytes(Path.Combine(folder, Path.GetFileName(path)));
        else { c.Response.StatusCode = 404; return; }
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
    }

    public void Dispose() => http.Close();
}
