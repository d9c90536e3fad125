/*
 * Rewrites the web client's index page while it is being served, adding the script tag. For GET
 * requests to the index page while the plugin is enabled, InvokeAsync strips request headers that
 * could produce a compressed, partial or 304 response. It then buffers the downstream response in
 * memory. A 200 HTML response is decoded, passed through IndexHtmlRewriter via Rewrite, and
 * written back with adjusted headers. Every other request or response passes through unchanged.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace Jellyfin.Plugin.JFVR.Services;

/// <summary>
/// Intercepts index.html GET requests and injects the JFVR block into the served document.
/// Only touches successful HTML responses; every other request delegates untouched.
/// </summary>
public sealed class ScriptInjectionStartupFilter : IStartupFilter
{
    private readonly BundleProvider _bundle;
    private readonly ILogger<ScriptInjectionStartupFilter> _logger;
    /// <summary>
    /// These flags are set with Interlocked.Exchange, so each informational message is logged once
    /// per instance even under concurrent requests.
    /// </summary>
    private int _loggedOnce;
    private int _legacyLoggedOnce;

    public ScriptInjectionStartupFilter(BundleProvider bundle, ILogger<ScriptInjectionStartupFilter> logger)
    {
        _bundle = bundle;
        _logger = logger;
    }

    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
    {
        return app =>
        {
            // This is added before next(app), so it runs ahead of every middleware configured
            // after it.
            app.Use(InvokeAsync);
            next(app);
        };
    }

    private async Task InvokeAsync(HttpContext context, Func<Task> nextMw)
    {
        // A null Instance, meaning the plugin is not constructed yet, makes every request pass
        // through untouched.
        var config = Plugin.Instance?.Configuration;
        if (config is null || !config.Enabled || !IsIndexRequest(context.Request))
        {
            await nextMw().ConfigureAwait(false);
            return;
        }

        // Ask for a full, uncompressed body so it can be rewritten.
        var hadAcceptEncoding = context.Request.Headers.TryGetValue(HeaderNames.AcceptEncoding, out var acceptEncoding);
        // Without these headers downstream may send a compressed or partial body, which cannot be
        // read as text and rewritten, or a 304 that keeps a copy cached before injection.
        context.Request.Headers.Remove(HeaderNames.AcceptEncoding);
        context.Request.Headers.Remove(HeaderNames.Range);
        context.Request.Headers.Remove(HeaderNames.IfRange);
        context.Request.Headers.Remove(HeaderNames.IfNoneMatch);
        context.Request.Headers.Remove(HeaderNames.IfModifiedSince);

        var originalBody = context.Response.Body;
        // The whole downstream body is collected here so it can be inspected before any byte
        // reaches the client.
        using var buffer = new MemoryStream();
        context.Response.Body = buffer;
        try
        {
            await nextMw().ConfigureAwait(false);
        }
        catch
        {
            // The real stream is restored before rethrowing, so outer error handling writes to the
            // client rather than to the discarded buffer.
            context.Response.Body = originalBody;
            throw;
        }
        finally
        {
            if (hadAcceptEncoding)
            {
                // Accept-Encoding is put back so middleware earlier in the pipeline still sees the
                // client's preference on the way out.
                context.Request.Headers[HeaderNames.AcceptEncoding] = acceptEncoding;
            }
        }

        context.Response.Body = originalBody;
        buffer.Seek(0, SeekOrigin.Begin);

        // Errors, redirects and non-HTML responses are copied back byte for byte.
        if (context.Response.StatusCode != StatusCodes.Status200OK
            || context.Response.ContentType is null
            || !context.Response.ContentType.Contains("text/html", StringComparison.OrdinalIgnoreCase))
        {
            await buffer.CopyToAsync(originalBody).ConfigureAwait(false);
            return;
        }

        string html;
        // BOM detection lets a non-UTF-8 file decode correctly, and leaveOpen leaves disposal of
        // the buffer to its using declaration.
        using (var reader = new StreamReader(buffer, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true))
        {
            html = await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        try
        {
            // If the rewrite fails, html still holds the decoded original, and that is what gets
            // served.
            html = Rewrite(html, config);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "JFVR: index.html rewrite failed, serving the original response.");
        }

        // The body is re-encoded as UTF-8, so the type and length are reset to match. The
        // validators and Content-Encoding are removed because they described the original file,
        // not the rewritten page.
        var bytes = Encoding.UTF8.GetBytes(html);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength = bytes.Length;
        context.Response.Headers.Remove(HeaderNames.ETag);
        context.Response.Headers.Remove(HeaderNames.LastModified);
        context.Response.Headers.Remove(HeaderNames.AcceptRanges);
        context.Response.Headers.Remove(HeaderNames.ContentEncoding);
        await originalBody.WriteAsync(bytes.AsMemory(), CancellationToken.None).ConfigureAwait(false);
    }

    private string Rewrite(string html, PluginConfiguration config)
    {
        var url = string.IsNullOrWhiteSpace(config.ScriptUrlOverride)
            ? "../JFVR/jfvr.js?v=" + _bundle.Hash
            : config.ScriptUrlOverride.Trim();

        var result = IndexHtmlRewriter.Rewrite(html, url, out var removedLegacy);
        if (removedLegacy && Interlocked.Exchange(ref _legacyLoggedOnce, 1) == 0)
        {
            _logger.LogInformation("JFVR: stripping the legacy deploy.py <script> tag from index.html. It is still present on disk; run 'python3 deploy.py rollback' to clean it up.");
        }

        // This logs only when the call added the block: the input was not already marked and the
        // output differs from it.
        if (!IndexHtmlRewriter.IsInjected(html) && result != html &&
            Interlocked.Exchange(ref _loggedOnce, 1) == 0)
        {
            _logger.LogInformation("JF" + "VR: injecting {Block}", IndexHtmlRewriter.BuildBlock(url).Trim());
        }

        return result;
    }

    private static bool IsIndexRequest(HttpRequest request)
    {
        if (!HttpMethods.IsGet(request.Method))
        {
            return false;
        }

        var path = request.Path.Value;
        // An empty path or "/" counts as the index; "/web", "/web/" and ".../web/index.html" also
        // match, while "/web/other.html" does not.
        if (string.IsNullOrEmpty(path) || path == "/")
        {
            return true;
        }

        return path.EndsWith("/web/index.html", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith("/web/", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/web", StringComparison.OrdinalIgnoreCase);
    }
}
