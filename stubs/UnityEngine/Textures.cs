// Stand-in for the Unity engine: Texture, Texture2D, Sprite and ImageConversion (reads a PNG's size from its header).
using System;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum SpriteMeshType
    {
        FullRect
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException($"Texture2D size {width}x{height} is out of range");
            }
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object
    {
        internal Sprite()
        {
        }

        public Texture2D texture { get; internal set; }
        internal Rect rect { get; set; }
        internal float pixelsPerUnit { get; set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (texture == null)
            {
                throw new ArgumentNullException(nameof(texture));
            }
            if (rect.x < 0 || rect.y < 0 || rect.width <= 0 || rect.height <= 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                Debug.LogError($"Sprite.Create: the rect lies outside the texture '{texture.name}' ({texture.width}x{texture.height})");
                return null;
            }
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || !ReadPngSize(data, out int w, out int h))
            {
                return false;
            }
            tex.width = w;
            tex.height = h;
            return true;
        }

        // Walks the chunks (each with its CRC): IHDR first, at least one IDAT, IEND last.
        internal static bool ReadPngSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length < 8)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != PngSignature[i])
                {
                    return false;
                }
            }
            bool idat = false;
            for (int pos = 8; pos + 12 <= data.Length;)
            {
                int len = BigEndian(data, pos);
                if (len < 0 || pos + 12 + len > data.Length || Crc32(data, pos + 4, len + 4) != (uint)BigEndian(data, pos + 8 + len))
                {
                    return false;
                }
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                if (pos == 8)
                {
                    if (type != "IHDR" || len != 13)
                    {
                        return false;
                    }
                    width = BigEndian(data, pos + 8);
                    height = BigEndian(data, pos + 12);
                }
                idat |= type == "IDAT";
                if (type == "IEND")
                {
                    return idat && width > 0 && height > 0;
                }
                pos += 12 + len;
            }
            return false;
        }

        private static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];

        private static uint Crc32(byte[] d, int start, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = start; i < start + count; i++)
            {
                crc ^= d[i];
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
