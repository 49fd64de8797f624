// Stand-in for the engine's textures: Texture, Texture2D (pixels kept in memory), ImageConversion (decodes PNG/JPEG with StbImageSharp) and Sprite.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color32[] pixels;

        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            // The format, mip chain and linear arguments are ignored and pixels are always held as
            // Color32, unlike Unity, which stores the texture in the requested format.
            Resize(width, height);
        }

        // A 4x4 white texture, made once.
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                white.Apply(false, true);
                return white;
            }
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        internal void SetAll(Color32[] data, bool readable)
        {
            pixels = data;
            isReadable = readable;
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Out-of-range coordinates are dropped here, unlike Unity, which clamps or repeats
            // them by wrap mode. A non-readable texture is also written without error, where Unity
            // throws.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = To32(color);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: wrong number of pixels");
            Array.Copy(colors, pixels, colors.Length);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Pixel writes take effect at once here, so this only changes readability, unlike
            // Unity, where Apply uploads the changed pixels to the GPU.
            if (makeNoLongerReadable) isReadable = false;
        }

        private static Color32 To32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        private static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public static class ImageConversion
    {
        // Decodes PNG (or JPEG, BMP, TGA) data into the texture, resizing it to the image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            // Image rows run top to bottom; texture rows bottom to top.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            }
            tex.Resize(w, h);
            tex.SetAll(pixels, !markNonReadable);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }
}
