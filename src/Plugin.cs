/*
 * Describes the plugin to the server: its name, fixed Id, description and an embedded
 * configuration page shown in the main menu. The constructor stores the instance in the static
 * Instance property. The controller and the injection middleware read their configuration through
 * that property, and until the constructor runs they see null.
 */
using System;
using System.Collections.Generic;
using Jellyfin.Plugin.JFVR.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Jellyfin.Plugin.JFVR;

public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public Plugin(
        IApplicationPaths applicationPaths,
        IXmlSerializer xmlSerializer,
        BundleProvider bundle)
        : base(applicationPaths, xmlSerializer)
    {
        Instance = this;
        Bundle = bundle;
    }

    public static Plugin? Instance { get; private set; }

    public BundleProvider Bundle { get; }

    public override string Name => "Jellyfin Web VR";

    public override Guid Id => Guid.Parse("7d33ef59-f9b0-412b-93bd-5cd5353018de");

    public override string Description =>
        "Injects a VR play button into Jellyfin Web so Meta Quest 3 can play VR180/VR360 in WebXR.";

    public IEnumerable<PluginPageInfo> GetPages()
    {
        yield return new PluginPageInfo
        {
            Name = "JFVR",
            DisplayName = "Jellyfin Web VR",
            EmbeddedResourcePath = GetType().Namespace + ".Configuration.configPage.html",
            EnableInMainMenu = true,
            MenuIcon = "view_in_ar"
        };
    }
}
