// Stand-in for the Unity engine: textures, materials, renderers and the camera. Nothing is drawn;
// state is kept, and what the game reads back (bounds, screen projection) is computed.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        readonly Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mipChain arguments are ignored: every texture keeps RGBA pixels without
        /// mipmaps. Channels that an RGB24 or Alpha8 texture drops in Unity survive here, and
        /// EncodeToPNG always writes RGBA.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[Math.Max(0, width * height)];
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "whiteTexture" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>
        /// Coordinates out of range are always clamped here, whatever wrapMode says, while Unity
        /// clamps or repeats them according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) =>
            pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

        /// <summary>
        /// An array of the wrong length is copied only as far as both arrays reach here, while
        /// Unity rejects an array that does not match the texture's size.
        /// </summary>
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // RGBA, 8 bits, rows top first (the texture's rows are bottom first).
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    var p = pixels[y * width + x];
                    raw.WriteByte(p.r); raw.WriteByte(p.g); raw.WriteByte(p.b); raw.WriteByte(p.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            Be(ihdr, 0, (uint)width); Be(ihdr, 4, (uint)height);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Be(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            Be(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint c = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) c = Crc(c, head[i]);
            foreach (var b in data) c = Crc(c, b);
            var tail = new byte[4];
            Be(tail, 0, c ^ 0xFFFFFFFF);
            s.Write(tail);
        }

        static uint Crc(uint c, byte b)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }
    }

    public class Font : Object { }

    /// <summary>
    /// Unity's Shader.Find returns null for a name it does not know.
    /// </summary>
    public class Shader : Object
    {
        // Any name resolves: there is no renderer to miss a shader.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader { get; }
        public Color color { get; private set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        /// <summary>
        /// The property name is ignored here, so any call replaces color. Unity sets only the named
        /// property.
        /// </summary>
        public void SetColor(string name, Color value) { color = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>Box in the object's own space; the world box follows the transform.</summary>
        public Bounds localBounds { get; set; }

        /// <summary>
        /// The world box here comes only from localBounds, position and rotation, while Unity
        /// derives it from the mesh and includes scale.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var q = transform.rotation;
                var e = localBounds.extents;
                var ax = q * new Vector3(e.x, 0f, 0f);
                var ay = q * new Vector3(0f, e.y, 0f);
                var az = q * new Vector3(0f, 0f, e.z);
                var ext = new Vector3(
                    MathF.Abs(ax.x) + MathF.Abs(ay.x) + MathF.Abs(az.x),
                    MathF.Abs(ax.y) + MathF.Abs(ay.y) + MathF.Abs(az.y),
                    MathF.Abs(ax.z) + MathF.Abs(ay.z) + MathF.Abs(az.z));
                return new Bounds(transform.position + q * localBounds.center, ext * 2f);
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        /// <summary>
        /// An index out of range throws IndexOutOfRangeException here, while Unity logs an error
        /// instead.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public class Camera : Behaviour
    {
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        public Rect pixelRect
        {
            get
            {
                var r = rect;
                float x0 = Mathf.Clamp01(r.xMin), x1 = Mathf.Clamp01(r.xMax), y0 = Mathf.Clamp01(r.yMin), y1 = Mathf.Clamp01(r.yMax);
                return new Rect(x0 * Screen.width, y0 * Screen.height, (x1 - x0) * Screen.width, (y1 - y0) * Screen.height);
            }
        }

        float Aspect { get { var p = pixelRect; return p.height > 0f ? p.width / p.height : 1f; } }
        float HalfHeight(float depth) => orthographic ? orthographicSize : depth * MathF.Tan(fieldOfView * MathF.PI / 360f);

        /// <summary>Pixels from the bottom-left; z is the distance along the view direction.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hh = HalfHeight(orthographic ? 1f : local.z);
            var p = pixelRect;
            float nx = local.x / (hh * Aspect), ny = local.y / hh;
            return new Vector3(p.x + (nx + 1f) * 0.5f * p.width, p.y + (ny + 1f) * 0.5f * p.height, local.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            var p = pixelRect;
            float nx = (pos.x - p.x) / p.width * 2f - 1f, ny = (pos.y - p.y) / p.height * 2f - 1f;
            var q = transform.rotation;
            if (orthographic)
            {
                float hh = orthographicSize;
                var o = transform.position + q * new Vector3(nx * hh * Aspect, ny * hh, nearClipPlane);
                return new Ray(o, q * Vector3.forward);
            }
            float t = HalfHeight(1f);
            var dir = new Vector3(nx * t * Aspect, ny * t, 1f);
            return new Ray(transform.position + q * (dir * nearClipPlane), q * dir);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
