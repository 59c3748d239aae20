// Stand-in for the Godot engine's C# API (GodotSharp): ResourceLoader, serving res:// paths from folders the host
// mounts, and absolute file paths.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace }

    private static readonly Dictionary<string, string> Mounts = new();
    private static readonly Dictionary<string, Resource> Cache = new();

    /// <summary>Host hook: serves res://PREFIX/rel/path from folder/rel/path (an empty prefix serves every res:// path).</summary>
    public static void Mount(string prefix, string folder) => Mounts[prefix.Trim('/')] = folder;

    public static bool Exists(string path, string typeHint = null) => Cache.ContainsKey(path) || File.Exists(Resolve(path) ?? "");

    /// <summary>
    /// Loads by extension: .png an ImageTexture sized from its header, .glb a PackedScene, .ogg an AudioStream. Null when
    /// the file is missing, unreadable, or not a T. Reuse hands back the copy cached for the path.
    /// </summary>
    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(path, out Resource hit)) return hit as T;
        Resource res = Read(path);
        if (res != null && cacheMode != CacheMode.Ignore) Cache[path] = res;
        return res as T;
    }

    /// <summary>The file behind a path: res:// through the longest matching mount, a relative path as res://, a rooted one as is.</summary>
    private static string Resolve(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (!path.StartsWith("res://"))
        {
            if (Path.IsPathRooted(path)) return path;
            path = "res://" + path;
        }
        string rel = path["res://".Length..], best = null;
        foreach (string p in Mounts.Keys)
            if ((p.Length == 0 || rel == p || rel.StartsWith(p + "/")) && (best == null || p.Length > best.Length)) best = p;
        return best == null ? null : Path.Combine(Mounts[best], rel[best.Length..].TrimStart('/'));
    }

    private static Resource Read(string path)
    {
        string file = Resolve(path);
        if (file == null || !File.Exists(file)) { GD.Error("Resource file not found: " + path); return null; }
        byte[] data = File.ReadAllBytes(file);
        Resource res = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".png" => Png(data),
            ".glb" => new PackedScene(Path.GetFileNameWithoutExtension(file), new Mesh { ResourcePath = path + "::Mesh" }),
            ".ogg" => new AudioStreamOggVorbis(AudioStreamOggVorbis.Seconds(data)),
            _ => null,
        };
        if (res == null) { GD.Error("Failed loading resource: " + path); return null; }
        res.ResourcePath = path;
        return res;
    }

    private static readonly byte[] PngSignature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>A texture as wide and high as the PNG's IHDR chunk says; null for a file that is no PNG.</summary>
    private static ImageTexture Png(byte[] d)
    {
        var s = d.AsSpan();
        if (d.Length < 24 || !s[..8].SequenceEqual(PngSignature) || !s[12..16].SequenceEqual("IHDR"u8)) return null;
        return new ImageTexture(BinaryPrimitives.ReadInt32BigEndian(s[16..]), BinaryPrimitives.ReadInt32BigEndian(s[20..]));
    }
}
