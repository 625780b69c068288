// Stand-in for the Unity engine's 2D rendering and audio (UnityEngine.dll):
// it keeps what the plug-in sets and reads, draws nothing and plays nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public override string ToString() => $"Center: {center}, Extents: {size * 0.5f}";
    }

    public class Material : Object { }

    public class Texture2D : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        // Takes the size from the PNG's IHDR chunk; no pixels are kept.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Anything but PNG data returns false here, unlike Unity, which also loads JPG.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: rect outside the texture");
            return new Sprite { rect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
        public Material sharedMaterial;
        public bool flipX, enabled = true;
        public int sortingLayerID, sortingOrder;
        public string sortingLayerName => "Default";
        public bool isVisible => false;   // no camera renders here

        /// <summary>
        /// The box is centred on the transform and ignores pivot and rotation. Unity's bounds
        /// enclose the sprite as drawn, so there a bottom pivot shifts the centre.
        /// </summary>
        public Bounds bounds => new Bounds
        {
            center = transform.position,
            size = sprite == null ? Vector3.zero : Vector3.Scale(
                new Vector3(sprite.rect.width, sprite.rect.height, 0f) / sprite.pixelsPerUnit, transform.lossyScale)
        };
    }

    public class Camera : Component
    {
        public static Camera main => null;   // no camera here
        public Vector3 WorldToScreenPoint(Vector3 position) => throw new NotSupportedException("no camera");
    }

    public class AudioClip : Object
    {
        public float[] data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels] };

        public bool SetData(float[] samples, int offsetSamples)
        {
            samples.CopyTo(data, offsetSamples);
            return true;
        }
    }

    // Keeps what it played, clip and volume, in Played.
    public class AudioSource : Component
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public readonly List<(AudioClip clip, float volume)> Played = new List<(AudioClip, float)>();
        public void PlayOneShot(AudioClip clip, float volumeScale) => Played.Add((clip, volumeScale));
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
