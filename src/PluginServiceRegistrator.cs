/*
 * Registers BundleProvider as a singleton, so the bundle is read and hashed once and shared. It
 * also adds the injection filter as an IStartupFilter, which puts its middleware into the server's
 * request pipeline.
 */
using Jellyfin.Plugin.JFVR.Services;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.JFVR;

public class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        serviceCollection.AddSingleton<BundleProvider>();
        serviceCollection.AddSingleton<IStartupFilter, ScriptInjectionStartupFilter>();
    }
}
