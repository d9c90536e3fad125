using System;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.JFVR.Services;

/// <summary>
/// Pure string transform producing the index.html body with the JFVR block injected before
/// &lt;/body&gt; (left unchanged if absent). Idempotent: bodies already marked JFVR are returned verbatim.
/// Strips legacy deploy.py &lt;script plugin="JellyfinVR"&gt; tags left behind by earlier layouts.
/// </summary>
public static class IndexHtmlRewriter
{
    public const string StartComment = "<!-- BEGIN JF" + "VR (Jellyfin Web VR) -->";

    public const string EndComment = "<!-- END JF" + "VR (Jellyfin Web VR) -->";

    /// <summary>
    /// Matches the whole tag wherever the attribute sits, case-insensitively, plus trailing
    /// whitespace, so removal leaves no blank gap.
    /// </summary>
    private static readonly Regex LegacyTag = new(
        "<script[^>]*plugin=\"" + "Jellyfin" + "VR\"[^>]*>\\s*</script>\\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsInjected(string html) => html.Contains(StartComment, StringComparison.Ordinal);

    public static string BuildBlock(string scriptUrl) =>
        StartComment + "\n" +
        "<script plugin=\"JFVR\" data-" + "jf" + "vr=\"1\" src=\"" + scriptUrl + "\" defer></script>\n" +
        EndComment + "\n";

    /// <summary>Produces the served document. removedLegacy true when a retired JellyfinVR tag was stripped.</summary>
    public static string Rewrite(string html, string scriptUrl, out bool removedLegacy)
    {
        // Only the start marker decides. An already-marked page is returned as is, legacy tag
        // included.
        if (IsInjected(html))
        {
            removedLegacy = false;
            return html;
        }

        var working = html;
        removedLegacy = LegacyTag.IsMatch(html);
        if (removedLegacy)
        {
            working = LegacyTag.Replace(html, string.Empty);
        }

        // The last "</body>" is used, so earlier occurrences inside script text are skipped.
        // Without one, the page goes out with only the legacy tag stripped.
        var at = working.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        return at < 0 ? working : working[..at] + BuildBlock(scriptUrl) + "\n" + working[at..];
    }
}
