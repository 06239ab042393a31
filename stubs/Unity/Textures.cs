// Stand-in for the Unity engine: textures hold real pixels; blits resample them, cube textures have six faces.
using System;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D = 2, Cube = 4 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB = 2 }
    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public class Texture : Object
    {
        // One pixel array per face (one for a 2D texture, six for a cube), rows from the bottom.
        Color32[][] faces;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public int mipmapCount { get; protected set; } = 1;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal ref Color32[] Face(int element)
        {
            faces ??= new Color32[dimension == TextureDimension.Cube ? 6 : 1][];
            return ref faces[element];
        }

        internal Color32[] Pixels(int element) => Face(element) ??= new Color32[width * height];

        internal void Release() => faces = null;

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            faces = null;
        }

        /// <summary>One face resampled to w x h, nearest pixel.</summary>
        internal Color32[] Sample(int element, int w, int h)
        {
            var source = Pixels(element);
            var result = new Color32[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    result[y * w + x] = source[y * height / h * width + x * width / w];
            return result;
        }

        protected static int Mips(int w, int h, bool mipChain) => mipChain ? (int)Math.Log2(Math.Max(w, h)) + 1 : 1;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            mipmapCount = Mips(width, height, mipChain);
        }

        public void SetPixels32(Color32[] colors) => Face(0) = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])Pixels(0).Clone();
        public Color[] GetPixels() => Pixels(0).Select(c => (Color)c).ToArray();

        /// <summary>Copies a rectangle of the active render texture into this texture at (x, y).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // Unity reads from the screen when no render texture is active; this stub throws
            // instead.
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active render texture");
            var src = from.Pixels(0);
            var dst = Pixels(0);
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    dst[(destY + y) * width + destX + x] = src[((int)source.y + y) * from.width + (int)source.x + x];
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public new void Release() => base.Release();

        /// <summary>
        /// Each call makes a new texture, where Unity may hand back one from its pool. Depth,
        /// format and readWrite are ignored, as they are in the constructor.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new(width, height, depthBuffer, format, readWrite);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public sealed class Cubemap : Texture
    {
        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = height = width;
            mipmapCount = Mips(width, width, mipChain);
        }

        public override TextureDimension dimension => TextureDimension.Cube;
        public void SetPixels(Color[] colors, CubemapFace face) => Face((int)face) = colors.Select(c => (Color32)c).ToArray();
        public Color[] GetPixels(CubemapFace face) => Pixels((int)face).Select(c => (Color)c).ToArray();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class Graphics
    {
        /// <summary>Draws the source into dest, which is left as the active render texture, as the engine does.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The resample takes the nearest pixel whatever the source's filterMode, where Unity's
            // blit filters by it.
            dest.Face(0) = source.Sample(0, dest.width, dest.height);
            RenderTexture.active = dest;
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src.width != dst.width || src.height != dst.height)
                throw new ArgumentException("CopyTexture: the sizes differ");
            // Mip levels are ignored and only the sizes are compared, where Unity also checks the
            // formats and copies the named mip.
            dst.Face(dstElement) = (Color32[])src.Pixels(srcElement).Clone();
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPG bytes into the texture, resizing it to the image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            var pixels = tex.Pixels(0);
            // The image's rows run from the top; a texture's from the bottom.
            for (var y = 0; y < image.Height; y++)
                for (var x = 0; x < image.Width; x++)
                {
                    var i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }
    }
}
