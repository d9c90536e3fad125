using MediaBrowser.Model.Plugins;

namespace Jellyfin.Plugin.JFVR;

/// <summary>
/// Defaults apply when nothing is saved: injection on, built-in bundle URL.
/// </summary>
public class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>Injects the script into index.html when true.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Overrides the script URL if set (leave empty for the built-in bundle).</summary>
    public string ScriptUrlOverride { get; set; } = string.Empty;
}
