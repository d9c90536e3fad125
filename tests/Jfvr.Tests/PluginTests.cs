using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Jellyfin.Plugin.JFVR.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Jellyfin.Plugin.JFVR.Tests;

/// <summary>The plugin's jobs through the stand-in host, then the rewriter rules they rest on.</summary>
public class PluginTests
{
    /// <summary>
    /// An old script tag that the rewrite is expected to drop together with its newline, since the
    /// expected page from Injected lacks it.
    /// </summary>
    private const string Legacy = "<script plugin=\"Jellyfin" + "VR\" src=\"old.js\"></script>\n";

    /// <summary>
    /// The index written to disk: after rewriting, the legacy line is gone and the block sits just
    /// before the closing body tag.
    /// </summary>
    private const string Page = "<html><body>\n" + Legacy + "<p>Jellyfin</p>\n</body></html>";

    /// <summary>
    /// New temporary data and web folders on each call keep configuration and files from leaking
    /// between tests. Taking the hash from the status endpoint lets expectations follow whatever
    /// bundle is embedded.
    /// </summary>
    private static async Task<(HttpClient Client, string Hash)> StartHost()
    {
        var web = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(web, "index.html"), Page);
        File.WriteAllText(Path.Combine(web, "app.js"), "var x = 1;\n");
        var client = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("datadir", Directory.CreateTempSubdirectory().FullName)
            .UseSetting("webdir", web)).CreateClient();
        var status = await client.GetFromJsonAsync<JsonElement>("/JFVR/status");
        return (client, status.GetProperty("bundleHash").GetString()!);
    }

    /// <summary>
    /// The expected rewritten Page: the legacy line is removed, and the block plus a newline is
    /// placed before the closing body tag.
    /// </summary>
    private static string Injected(string url) =>
        "<html><body>\n<p>Jellyfin</p>\n" + IndexHtmlRewriter.BuildBlock(url) + "\n</body></html>";

    [Fact]
    public async Task Status_ReportsThePluginAndItsBundle()
    {
        var (client, hash) = await StartHost();
        var status = await client.GetFromJsonAsync<JsonElement>("/JFVR/status");

        // The hash is exactly eight lowercase hex digits.
        Assert.Matches("^[0-9a-f]{8}$", hash);
        Assert.Equal("Jellyfin Web VR", status.GetProperty("plugin").GetString());
        Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", status.GetProperty("version").GetString());
        Assert.Equal(Plugin.Instance!.Bundle.Bytes.Length, status.GetProperty("bundleBytes").GetInt32());
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.Equal(string.Empty, status.GetProperty("scriptUrlOverride").GetString());
        // With no override the tag points at the bundle through a relative path, and the hash as
        // the v query changes the URL whenever the bundle changes.
        Assert.Equal("../JFVR/jfvr.js?v=" + hash, status.GetProperty("injectedTag").GetString());
    }

    [Fact]
    public async Task Bundle_IsServedImmutableAndRevalidatedByHash()
    {
        var (client, hash) = await StartHost();
        var response = await client.GetAsync("/JFVR/jfvr.js");
        Assert.Equal(Plugin.Instance!.Bundle.Bytes, await response.Content.ReadAsByteArrayAsync());
        Assert.Equal("\"" + hash + "\"", response.Headers.ETag!.Tag);

        // The strong and weak forms of the current ETag both give 304, and any other tag gets the
        // full body, with the same cache headers either way.
        foreach (var (tag, expected) in new[]
        {
            ("\"" + hash + "\"", HttpStatusCode.NotModified),
            ("W/\"" + hash + "\"", HttpStatusCode.NotModified),
            ("\"00000000\"", HttpStatusCode.OK),
        })
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/JFVR/jfvr.js");
            request.Headers.TryAddWithoutValidation("If-None-Match", tag);
            response = await client.SendAsync(request);
            Assert.Equal(expected, response.StatusCode);
            Assert.Equal("public, max-age=31536000, immutable", response.Headers.CacheControl!.ToString());
            Assert.Equal("\"" + hash + "\"", response.Headers.ETag!.Tag);
        }
    }

    [Fact]
    public async Task Index_GetsTheScriptBlockBeforeTheLastBodyTag_AndOtherFilesPassThrough()
    {
        var (client, hash) = await StartHost();

        // The rewrite applies both to the file requested by name and to the default file served
        // for the folder.
        foreach (var path in new[] { "/web/index.html", "/web/" })
        {
            var response = await client.GetAsync(path);
            var body = await response.Content.ReadAsByteArrayAsync();
            Assert.Equal(Injected("../JFVR/jfvr.js?v=" + hash), System.Text.Encoding.UTF8.GetString(body));
            // The length must match the rewritten bytes, not the file on disk. Missing validators
            // and range support keep a client from revalidating or ranging against the original
            // file.
            Assert.Equal(body.Length, response.Content.Headers.ContentLength);
            Assert.Null(response.Headers.ETag);
            Assert.Null(response.Content.Headers.LastModified);
            Assert.Empty(response.Headers.AcceptRanges);
        }

        // Files other than the index pass through unchanged.
        Assert.Equal("var x = 1;\n", await client.GetStringAsync("/web/app.js"));
    }

    [Fact]
    public async Task Index_FollowsTheSettingsWithoutRestart()
    {
        var (client, _) = await StartHost();

        // With the plugin disabled, the page is served exactly as on disk, legacy tag included.
        Plugin.Instance!.UpdateConfiguration(new PluginConfiguration { Enabled = false });
        var cached = await client.GetAsync("/web/index.html");
        Assert.Equal(Page, await cached.Content.ReadAsStringAsync());

        // A copy cached while disabled is revalidated with its validators and must not get a 304.
        Plugin.Instance.UpdateConfiguration(new PluginConfiguration { ScriptUrlOverride = "  https://cdn.test/vr.js " });
        var request = new HttpRequestMessage(HttpMethod.Get, "/web/index.html");
        request.Headers.IfNoneMatch.Add(cached.Headers.ETag!);
        request.Headers.IfModifiedSince = cached.Content.Headers.LastModified;
        Assert.Equal(Injected("https://cdn.test/vr.js"), await (await client.SendAsync(request)).Content.ReadAsStringAsync());
        var status = await client.GetFromJsonAsync<JsonElement>("/JFVR/status");
        Assert.Equal("https://cdn.test/vr.js", status.GetProperty("injectedTag").GetString());
    }

    [Fact]
    public void Rewriter_LeavesMarkedPagesAndPagesWithoutBody_AndUsesTheLastBodyTag()
    {
        // A page that already carries the block comes back unchanged, legacy tag kept, and removed
        // stays false.
        var marked = "<body>" + IndexHtmlRewriter.BuildBlock("a.js") + Legacy + "</body>";
        Assert.Equal(marked, IndexHtmlRewriter.Rewrite(marked, "b.js", out var removed));
        Assert.False(removed);

        Assert.Equal("<p>no body</p>", IndexHtmlRewriter.Rewrite("<p>no body</p>", "a.js", out _));

        // The first closing body tag here is inside a script string. The block goes before the
        // last one and is followed by a newline.
        var twice = "<body><script>var s = '</body>';</script></body>";
        Assert.Equal(
            "<body><script>var s = '</body>';</script>" + IndexHtmlRewriter.BuildBlock("a.js") + "\n</body>",
            IndexHtmlRewriter.Rewrite(twice, "a.js", out _));
    }
}
