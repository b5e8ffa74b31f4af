// Stand-in for the Unity engine: textures that hold their pixels (Color32, row 0 at the bottom),
// Graphics.Blit, ImageConversion (PNG/JPG through StbImageWriteSharp/StbImageSharp) and Sprite.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        int w, h;

        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color32[width * height];
        }

        // Copies a rectangle of this texture (x, y from the bottom left) into dst at dx, dy, clipped to both.
        internal void CopyTo(Texture dst, int x, int y, int width, int height, int dx, int dy)
        {
            for (int row = 0; row < height; row++)
                for (int col = 0; col < width; col++)
                {
                    int sx = x + col, sy = y + row, tx = dx + col, ty = dy + row;
                    if (sx >= 0 && sy >= 0 && sx < w && sy < h && tx >= 0 && ty >= 0 && tx < dst.w && ty < dst.h)
                        dst.pixels[ty * dst.w + tx] = pixels[sy * w + sx];
                }
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mip chain and linear flags are ignored: pixels are always kept as Color32
        /// with no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
        }

        public Color[] GetPixels() => Array.ConvertAll(pixels, c => (Color)c);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public Color GetPixel(int x, int y) => pixels[Clamp(y, height) * width + Clamp(x, width)];
        int Clamp(int v, int size) => wrapMode == TextureWrapMode.Repeat ? (v % size + size) % size : Math.Clamp(v, 0, size - 1);

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than provided array size");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        // Reads a rectangle of RenderTexture.active into this texture at destX, destY.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active render texture Unity reads from the screen; this stub copies nothing
            // then, and the texture keeps its pixels.
            RenderTexture.active?.CopyTo(this, (int)source.x, (int)source.y, (int)source.width, (int)source.height, destX, destY);
        }

        // Raw RGBA32 bytes in storage order (row 0 at the bottom).
        public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                int j = sourceDataStartIndex + i * 4;
                pixels[i] = new Color32(data[j], data[j + 1], data[j + 2], data[j + 3]);
            }
        }

        /// <summary>
        /// Unity uploads changed pixels to the GPU here; this stub keeps only the CPU copy, so
        /// nothing happens and makeNoLongerReadable does not stop later reads.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int width, int height) { Resize(width, height); return true; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public bool enableRandomWrite { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            Resize(width, height);
        }
        public bool Create() => true;
    }

    public static class Graphics
    {
        // Copies source into dest, scaled to its size by the nearest texel (the material draws nothing
        // here); dest becomes the active render texture, as in the engine. A null dest is the screen.
        public static void Blit(Texture source, RenderTexture dest, Material mat = null, int pass = -1)
        {
            RenderTexture.active = dest;
            if (dest == null || source == null || source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        // Texture rows go bottom-up; image files go top-down.
        static byte[] TopDownBytes(Texture2D tex)
        {
            var data = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            return data;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(TopDownBytes(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(TopDownBytes(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }

        // Replaces the texture's size and pixels with a PNG or JPG image; false when data is no image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult image;
            // markNonReadable is ignored: the pixels stay readable after loading, where Unity
            // would free the CPU copy.
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Reinitialize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = (y * image.Width + x) * 4;
                    tex.pixels[(image.Height - 1 - y) * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }
    }

    public class Sprite : Object { }
}
