using System;
using System.IO;
using System.Security.Cryptography;

namespace Jellyfin.Plugin.JFVR.Services;

/// <summary>
/// Loads the embedded jfvr.js bundle once and exposes its bytes plus a short content hash.
/// The hash is used as a cache-busting query param so clients never run a stale copy.
/// </summary>
public sealed class BundleProvider
{
    internal const string ResourceName = "Jellyfin.Plugin.JFVR.Web.jfvr.js";

    public BundleProvider()
    {
        // A missing resource throws when the first consumer is built, instead of failing per
        // request.
        using var stream = typeof(BundleProvider).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded resource '{ResourceName}' is missing from {typeof(BundleProvider).Assembly.FullName}.");

        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        Bytes = ms.ToArray();

        var digest = MD5.HashData(Bytes);
        // Keeps the first 8 hex characters (32 bits), e.g. "a1b2c3d4". Any change to the bundle
        // bytes changes the URL version and ETag.
        Hash = Convert.ToHexString(digest).ToLowerInvariant()[..8];
    }

    public byte[] Bytes { get; }

    public string Hash { get; }
}
