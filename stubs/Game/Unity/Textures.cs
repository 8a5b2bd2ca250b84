// Stand-in for Unity's Texture, Texture2D, Sprite and ImageConversion: a texture knows its size and
// the pixels set on it; LoadImage reads a PNG's size from its header.
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        internal void Resize(int w, int h) { width = w; height = h; pixels = null; }
        public void SetPixel(int x, int y, Color color) => (pixels ??= new Color[width * height])[y * width + x] = color;
        public void Apply() { }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Unlike Unity, which decodes PNG or JPG pixel data into the texture, this stub accepts
        /// only PNG and reads just its width and height.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature) || data[12] != 'I' || data[15] != 'R') return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }
        static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture.name };
    }
}
