// Stand-in for the Unity engine: textures with a CPU copy (readable) and a GPU copy (set by Apply), render
// textures and Blit, sprites, materials and shaders. Nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, ARGB32 }

    public enum RenderTextureFormat { ARGB32, Default }

    public abstract class Texture : Object
    {
        internal Color[] gpu;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            gpu = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] cpu;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// Unlike Unity, which honours textureFormat and mipChain, this stub ignores both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) =>
            cpu = new Color[width * height];

        Color[] Readable => cpu ?? throw new InvalidOperationException(
            $"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height)
                throw new ArgumentException("Array size must be width * height.");
            Array.Copy(colors, Readable, colors.Length);
        }

        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var pixels = Readable;
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("Texture rectangle is out of bounds.");
            var block = new Color[blockWidth * blockHeight];
            for (var row = 0; row < blockHeight; row++)
                Array.Copy(pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            return block;
        }

        // Reads a region of RenderTexture.active into this texture's CPU copy at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("No active render texture to read from.");
            var pixels = Readable;
            for (var row = 0; row < (int)source.height; row++)
                for (var col = 0; col < (int)source.width; col++)
                {
                    int sx = (int)source.x + col, sy = (int)source.y + row, dx = destX + col, dy = destY + row;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        pixels[dy * width + dx] = rt.gpu[sy * rt.width + sx];
                }
        }

        // Uploads the CPU copy; makeNoLongerReadable frees it, so later reads throw.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            gpu = (Color[])Readable.Clone();
            if (makeNoLongerReadable)
                cpu = null;
        }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth and format are ignored here, and every call makes a new texture. Unity pools
        /// temporary textures and ReleaseTemporary hands them back for reuse, while this stub
        /// destroys them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Copies the source's GPU pixels into dest, scaled by nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity, where Blit leaves dest as RenderTexture.active, this stub never
            // changes active, so a later ReadPixels still reads the texture that was active
            // before.
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.gpu[y * dest.width + x] = source.gpu[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Shader : Object
    {
        Shader() { }

        /// <summary>
        /// Unity returns null for a shader name it cannot find, while this stub always returns a
        /// new Shader with that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            name = source.name;
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
    }
}
