// Stand-in for the Godot engine's C# API (GodotSharp): resources (materials, shaders, textures and images, meshes and
// scenes, audio streams, FastNoiseLite).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot;

public class Resource : GodotObject
{
    public string ResourcePath { get; set; } = "";

    /// <summary>A member-wise copy with no path; with subresources, the resources it holds are copied too.</summary>
    public Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.ResourcePath = "";
        copy.CopyMembers(subresources);
        return copy;
    }

    /// <summary>Runs on the fresh copy: gives it its own collections, and copies of its subresources when deep.</summary>
    protected virtual void CopyMembers(bool subresources) { }

    protected static T Copy<T>(T r, bool subresources) where T : Resource => subresources && r != null ? (T)r.Duplicate(true) : r;
}

public class Material : Resource
{
    public Material NextPass { get; set; }
    protected override void CopyMembers(bool subresources) => NextPass = Copy(NextPass, subresources);
}

public class BaseMaterial3D : Material
{
    public Color AlbedoColor { get; set; } = new(1, 1, 1);
    public Texture2D AlbedoTexture { get; set; }
    public Vector3 Uv1Scale { get; set; } = Vector3.One;

    protected override void CopyMembers(bool subresources)
    {
        base.CopyMembers(subresources);
        AlbedoTexture = Copy(AlbedoTexture, subresources);
    }
}

public class StandardMaterial3D : BaseMaterial3D { }

public class Shader : Resource
{
    public string Code { get; set; } = "";
}

public class ShaderMaterial : Material
{
    private Dictionary<string, object> _params = new();
    public Shader Shader { get; set; }

    /// <summary>Sets a uniform (float, int, bool, Vector2, Color, a texture...); null clears it.</summary>
    public void SetShaderParameter(string param, object value)
    {
        if (value == null) _params.Remove(param);
        else _params[param] = value;
    }

    public object GetShaderParameter(string param) => _params.GetValueOrDefault(param);

    protected override void CopyMembers(bool subresources)
    {
        base.CopyMembers(subresources);
        _params = _params.ToDictionary(kv => kv.Key, kv => kv.Value is Resource r ? Copy(r, subresources) : kv.Value);
        Shader = Copy(Shader, subresources);
    }
}

public class Image : Resource
{
    private readonly int _width, _height;
    private bool _compressed, _mipmaps;

    internal Image(int width, int height, bool compressed = false, bool mipmaps = false)
    {
        _width = width; _height = height; _compressed = compressed; _mipmaps = mipmaps;
    }

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public bool IsCompressed() => _compressed;
    public void Decompress() => _compressed = false;
    internal bool HasMipmaps() => _mipmaps;

    /// <summary>Builds the mip chain; a compressed image has to be decompressed first.</summary>
    public void GenerateMipmaps(bool renormalize = false)
    {
        if (_compressed) { GD.Error("Cannot generate mipmaps from compressed image formats."); return; }
        _mipmaps = _width > 0 && _height > 0;
    }
}

public class Texture2D : Resource
{
    private protected int Width, Height;
    private protected bool Mipmaps;
    public int GetWidth() => Width;
    public int GetHeight() => Height;
    public Image GetImage() => new(Width, Height, false, Mipmaps);
}

public class ImageTexture : Texture2D
{
    internal ImageTexture(int width, int height) { Width = width; Height = height; }
    public static ImageTexture CreateFromImage(Image image) => new(image.GetWidth(), image.GetHeight()) { Mipmaps = image.HasMipmaps() };
}

public class Mesh : Resource { }

/// <summary>A scene file: instantiates as a Node3D named after the file, holding one MeshInstance3D with its mesh.</summary>
public class PackedScene : Resource
{
    private readonly string _name;
    private readonly Mesh _mesh;
    internal PackedScene(string name, Mesh mesh) { _name = name; _mesh = mesh; }

    public Node Instantiate()
    {
        var root = new Node3D { Name = _name };
        root.AddChild(new MeshInstance3D { Name = _name, Mesh = _mesh });
        return root;
    }
}

public class AudioStream : Resource
{
    /// <summary>Seconds of sound; 0 for an empty placeholder.</summary>
    internal readonly double Length;
    public AudioStream() { }
    internal AudioStream(double length) { Length = length; }
}

public class AudioStreamOggVorbis : AudioStream
{
    internal AudioStreamOggVorbis(double length) : base(length) { }
    public bool Loop { get; set; }

    /// <summary>The stream of an .ogg file on disk (its path kept as ResourcePath); null when the file is missing.</summary>
    public static AudioStreamOggVorbis LoadFromFile(string path)
    {
        if (!File.Exists(path)) { GD.Error("Cannot open file '" + path + "'."); return null; }
        return new AudioStreamOggVorbis(Seconds(File.ReadAllBytes(path))) { ResourcePath = path };
    }

    /// <summary>An Ogg Vorbis file's length: the last page's granule position over the identification header's rate.</summary>
    internal static double Seconds(ReadOnlySpan<byte> d)
    {
        int v = d.IndexOf("\u0001vorbis"u8), last = d.LastIndexOf("OggS"u8);
        if (v < 0 || last < 0 || v + 16 > d.Length || last + 14 > d.Length) return 0;
        int rate = BinaryPrimitives.ReadInt32LittleEndian(d[(v + 12)..]);
        long samples = BinaryPrimitives.ReadInt64LittleEndian(d[(last + 6)..]);
        return rate > 0 && samples > 0 ? (double)samples / rate : 0;
    }
}

/// <summary>Smooth value noise in [-1, 1], the same for the same Seed, Frequency and point.</summary>
public class FastNoiseLite : Resource
{
    public int Seed { get; set; }
    public float Frequency { get; set; } = 0.01f;

    public float GetNoise3D(float x, float y, float z)
    {
        x *= Frequency; y *= Frequency; z *= Frequency;
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y), z0 = (int)MathF.Floor(z);
        float fx = Fade(x - x0), fy = Fade(y - y0), fz = Fade(z - z0);
        float Row(int dy, int dz) => Lerp(Lattice(x0, y0 + dy, z0 + dz), Lattice(x0 + 1, y0 + dy, z0 + dz), fx);
        float Plane(int dz) => Lerp(Row(0, dz), Row(1, dz), fy);
        return Lerp(Plane(0), Plane(1), fz);
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>The lattice point's value in [-1, 1], hashed from the seed and its coordinates.</summary>
    private float Lattice(int x, int y, int z)
    {
        unchecked
        {
            uint h = (uint)Seed * 0x9E3779B1u;
            h = (h ^ (uint)x * 0x85EBCA77u) * 0x2C1B3C6Du;
            h = (h ^ (uint)y * 0xC2B2AE3Du) * 0x297A2D39u;
            h = (h ^ (uint)z * 0x27D4EB2Fu) * 0x165667B1u;
            h ^= h >> 15; h *= 0x85EBCA77u; h ^= h >> 13;
            return h / (float)uint.MaxValue * 2f - 1f;
        }
    }
}
