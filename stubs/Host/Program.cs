// Stand-in for the Jellyfin server: loads the plugin the way the server does (its service
// registrator, its controllers, the plugin created through the container) and serves the web
// client folder under /web. It is not the server and does nothing more than this plugin needs.
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Jellyfin.Plugin.JFVR;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

// The urls, datadir and webdir settings choose the address and the two folders, resolved against
// the content root. One plugin instance is created after the build and shared by every mapped
// endpoint, which answers 404 for an unknown page name or plugin id.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:8096");
var root = builder.Environment.ContentRootPath;
var dataDir = Path.GetFullPath(builder.Configuration["datadir"] ?? "data", root);
var webDir = Path.GetFullPath(builder.Configuration["webdir"] ?? "web", root);

builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSingleton<IApplicationPaths>(new HostPaths(dataDir));
builder.Services.AddSingleton<IXmlSerializer, HostXmlSerializer>();
// The registrator uses no member of IServerApplicationHost, so this stand-in hands it none.
new PluginServiceRegistrator().RegisterServices(builder.Services, null!);
builder.Services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

var app = builder.Build();
var plugin = ActivatorUtilities.CreateInstance<Plugin>(app.Services);

var web = new PhysicalFileProvider(webDir);
app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = web, RequestPath = "/web" });
app.UseStaticFiles(new StaticFileOptions { FileProvider = web, RequestPath = "/web" });
app.MapControllers();

app.MapGet("/web/ConfigurationPages", () => plugin.GetPages()
    .Select(p => new { p.Name, p.DisplayName, p.EnableInMainMenu, p.MenuIcon }));
app.MapGet("/web/ConfigurationPage", (string name) =>
    plugin.GetPages().FirstOrDefault(p => p.Name == name) is { } page
        ? Results.Stream(typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath)!, "text/html")
        : Results.NotFound());
app.MapGet("/Plugins/{id:guid}/Configuration", (Guid id) =>
    id == plugin.Id ? Results.Json(plugin.Configuration) : Results.NotFound());
app.MapPost("/Plugins/{id:guid}/Configuration", (Guid id, PluginConfiguration config) =>
{
    if (id != plugin.Id)
    {
        return Results.NotFound();
    }

    plugin.UpdateConfiguration(config);
    return Results.NoContent();
});

app.Run();

/// <summary>Stand-in for the server's application paths, all under the data folder.</summary>
internal sealed class HostPaths(string root) : IApplicationPaths
{
    public string ProgramDataPath => root;

    public string WebPath => Path.Combine(root, "web");

    public string ProgramSystemPath => root;

    public string DataPath => Path.Combine(root, "data");

    public string ImageCachePath => Path.Combine(CachePath, "images");

    public string PluginsPath => Path.Combine(root, "plugins");

    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");

    public string LogDirectoryPath => Path.Combine(root, "log");

    public string ConfigurationDirectoryPath => Path.Combine(root, "config");

    public string SystemConfigurationFilePath => Path.Combine(ConfigurationDirectoryPath, "system.xml");

    public string CachePath => Path.Combine(root, "cache");

    public string TempDirectory => Path.Combine(root, "temp");

    public string VirtualDataPath => "%AppDataPath%";

    public string TrickplayPath => Path.Combine(DataPath, "trickplay");

    public string BackupPath => Path.Combine(root, "backups");

    public void MakeSanityCheckOrThrow()
    {
    }

    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false)
    {
    }
}

/// <summary>Stand-in for the server's XML serializer, on System.Xml.Serialization.</summary>
internal sealed class HostXmlSerializer : IXmlSerializer
{
    public object? DeserializeFromStream(Type type, Stream stream) => new XmlSerializer(type).Deserialize(stream);

    public void SerializeToStream(object obj, Stream stream) => new XmlSerializer(obj.GetType()).Serialize(stream, obj);

    public void SerializeToFile(object obj, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var stream = File.Create(file);
        SerializeToStream(obj, stream);
    }

    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return DeserializeFromStream(type, stream);
    }

    public object? DeserializeFromBytes(Type type, byte[] buffer) => DeserializeFromStream(type, new MemoryStream(buffer));
}

/// <summary>Lets tests start this host through WebApplicationFactory.</summary>
public partial class Program;
