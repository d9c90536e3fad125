/*
 * Serves the embedded script bundle and a status report over HTTP, both without authentication.
 * GetBundle sends the bundle bytes with year-long immutable caching and an ETag built from the
 * bundle's content hash. It answers 304 when the client's If-None-Match contains that hash.
 * GetStatus reads the plugin's live configuration and reports which script URL the injected tag
 * points at.
 */
using System;
using Jellyfin.Plugin.JFVR.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Jellyfin.Plugin.JFVR.Controllers;

[ApiController]
[Route("JFVR")]
public class JfvrController : ControllerBase
{
    private readonly BundleProvider _bundle;

    public JfvrController(BundleProvider bundle)
    {
        _bundle = bundle;
    }

    [HttpGet("jfvr.js")]
    [AllowAnonymous]
    [Produces("application/javascript")]
    public ActionResult GetBundle()
    {
        // HTTP entity tags must be quoted, so the hash is wrapped in double quotes.
        var etag = "\"" + _bundle.Hash + "\"";
        // Long caching works because the default injected URL carries ?v=hash, so a changed bundle
        // gets a new URL.
        Response.Headers[HeaderNames.CacheControl] = "public, max-age=31536000, immutable";
        Response.Headers[HeaderNames.ETag] = etag;

        // This is a substring test, so a weak W/"…" tag or a list of several tags still matches if
        // any of them contains the hash.
        if (Request.Headers[HeaderNames.IfNoneMatch].ToString().Contains(_bundle.Hash, StringComparison.Ordinal))
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }

        return File(_bundle.Bytes, "application/javascript; charset=utf-8");
    }

    [HttpGet("status")]
    [AllowAnonymous]
    public ActionResult<object> GetStatus()
    {
        var config = Plugin.Instance?.Configuration;

        // injectedTag repeats the URL choice made in ScriptInjectionStartupFilter.Rewrite, so the
        // two must change together.
        return new
        {
            plugin = Plugin.Instance?.Name ?? "Jellyfin Web VR",
            version = typeof(Plugin).Assembly.GetName().Version?.ToString() ?? "unknown",
            bundleHash = _bundle.Hash,
            bundleBytes = _bundle.Bytes.Length,
            enabled = config?.Enabled ?? false,
            scriptUrlOverride = config?.ScriptUrlOverride ?? string.Empty,
            injectedTag = string.IsNullOrWhiteSpace(config?.ScriptUrlOverride)
                ? "../JFVR/jfvr.js?v=" + _bundle.Hash
                : config!.ScriptUrlOverride.Trim()
        };
    }
}
