// Stand-in for the Unity engine's assets: JsonUtility (through Newtonsoft.Json), textures and sprites
// (PNG through StbImageSharp), and sound, where the speakers are a printed line.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using StbImageSharp;

namespace UnityEngine;

public static class JsonUtility
{
    /// <summary>Public fields only, as the engine serialises them.</summary>
    private sealed class PublicFields : DefaultContractResolver
    {
        /// <summary>
        /// Only public instance fields are read and written here, so a private field marked
        /// SerializeField is skipped, whereas Unity's JsonUtility includes it.
        /// </summary>
        protected override System.Collections.Generic.List<MemberInfo> GetSerializableMembers(Type objectType)
            => objectType.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().ToList();
    }

    private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new PublicFields() };

    public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, Settings);

    public static T FromJson<T>(string json)
    {
        try { return JsonConvert.DeserializeObject<T>(json, Settings); }
        catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
    }
}

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear, Trilinear }

public sealed class Texture2D : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
    internal Color32[] pixels;

    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width; this.height = height;
        pixels = new Color32[width * height];
    }

    /// <summary>
    /// The array is copied whatever its length; Unity throws when it does not hold exactly width
    /// times height colours.
    /// </summary>
    public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
    public void Apply() { }
}

public static class ImageConversion
{
    /// <summary>Decodes PNG or JPEG bytes into the texture's size and pixels; false when they don't decode.</summary>
    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
    {
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        tex.width = image.Width; tex.height = image.Height;
        tex.pixels = new Color32[image.Width * image.Height];
        // The decoder gives rows top first; the engine keeps the bottom row first.
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
            {
                int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                tex.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            }
        return true;
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }

    /// <summary>
    /// The rect, pivot and pixelsPerUnit arguments are dropped and the sprite keeps only the
    /// texture and its name, whereas Unity's sprite stores them.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        => new Sprite { texture = texture, name = texture.name };
}

public sealed class AudioClip : Object
{
    public int frequency { get; private set; }
    public int channels { get; private set; }
    internal float[] data;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        => new AudioClip { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

    public bool SetData(float[] data, int offsetSamples)
    {
        Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
        return true;
    }
}

/// <summary>The speakers: each sound played is one printed line computed from the clip's data.</summary>
public sealed class AudioSource : Behaviour
{
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public bool loop { get; set; }

    public void PlayOneShot(AudioClip clip, float volumeScale)
    {
        float peak = clip.data.Length == 0 ? 0f : clip.data.Max(Math.Abs);
        System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[sound] {0}: {1} samples at {2} Hz, volume {3:0.###}, peak {4:0.###}",
            clip.name, clip.data.Length / clip.channels, clip.frequency, volumeScale, peak));
    }
}
