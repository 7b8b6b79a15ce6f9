// Stand-in for the Unity engine's audio and rendering (UnityEngine.AudioClip, AudioSource, Shader,
// Material, Texture2D, Sprite, ...). Nothing is heard or drawn: a clip that plays prints its name and
// where it plays. Images are decoded by the StbImageSharp package.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum TextureFormat { RGBA32 = 4 }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + values.Length > data.Length) return false;
            values.CopyTo(data, offsetSamples * channels);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1, volume = 1;
        public AudioRolloffMode rolloffMode;
        public AudioClip clip;
        public void Play() => EngineLoop.Print($"sound \"{clip?.name}\" at {transform.position}");
    }

    public sealed class Shader : Object
    {
        /// <summary>The game renders with HDRP; other shaders are not found.</summary>
        public static Shader Find(string name) => name == "HDRP/Lit" || name == "HDRP/Unlit" ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public void SetColor(string property, Color color) => colors[property] = color;
        /// <summary>
        /// True only for _BaseColor on HDRP/Lit or _UnlitColor on HDRP/Unlit, whatever SetColor was
        /// given, while a real HDRP material has many more properties.
        /// </summary>
        public bool HasProperty(string property) => property == (shader.name == "HDRP/Unlit" ? "_UnlitColor" : "_BaseColor");
    }

    public sealed class MeshRenderer : Component { public Material sharedMaterial; }

    public sealed class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        internal byte[] pixels;
        /// <summary>
        /// format and mipChain are ignored and no pixels exist until LoadImage, unlike Unity, which
        /// allocates the texture's memory here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                texture.width = image.Width; texture.height = image.Height; texture.pixels = image.Data;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }
}
