// Stand-in for the Unity engine's rendering types (renderers, meshes, materials, shaders,
// textures, sprites, Graphics.Blit, SystemInfo), written from the calls of the plug-in and of the
// game stand-in. It draws nothing on screen: a texture keeps its pixels in memory, once as the
// readable copy that SetPixels32 writes and once as the "uploaded" copy that Apply refreshes and
// that Blit and render targets read.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] _materials = new Material[0];

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        // The engine hands out and takes in copies of the slot array.
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public class Mesh : Object
    {
        /// <summary>
        /// These are public fields, so changing an element of a returned array changes the mesh,
        /// unlike Unity, whose mesh array properties hand out copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
    }

    public class Shader : Object
    {
        private readonly List<(string Name, ShaderPropertyType Type)> _properties;

        public Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            _properties = new List<(string, ShaderPropertyType)>(properties);
        }

        public int GetPropertyCount() => _properties.Count;

        public ShaderPropertyType GetPropertyType(int index) => _properties[index].Type;

        public string GetPropertyName(int index) => _properties[index].Name;

        internal bool Has(string property) => _properties.Exists(p => p.Name == property);
    }

    public class Material : Object
    {
        public Shader shader;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            globalIlluminationFlags = source.globalIlluminationFlags;
            _textures = new Dictionary<string, Texture>(source._textures);
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _keywords = new HashSet<string>(source._keywords);
        }

        public bool HasProperty(string property) => shader != null && shader.Has(property);

        public Texture GetTexture(string property) => _textures.TryGetValue(property, out var t) ? t : null;

        public void SetTexture(string property, Texture value) => _textures[property] = value;

        public Color GetColor(string property) => _colors.TryGetValue(property, out var c) ? c : default;

        public void SetColor(string property, Color value) => _colors[property] = value;

        public float GetFloat(string property) => _floats.TryGetValue(property, out var f) ? f : 0f;

        public void SetFloat(string property, float value) => _floats[property] = value;

        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        // The uploaded pixels, row 0 at the bottom.
        [NonSerialized] internal Color32[] _gpu;
        private readonly int _width, _height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;

        internal Texture(int width, int height)
        {
            _width = width;
            _height = height;
            _gpu = new Color32[width * height];
        }

        public int width => _width;

        public int height => _height;
    }

    public class Texture2D : Texture
    {
        [NonSerialized] private Color32[] _cpu;

        /// <summary>
        /// mipChain is ignored and no mip levels exist, so Apply's updateMipmaps does nothing;
        /// Unity allocates and can update the mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            format = textureFormat;
            _cpu = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }

        private Color32[] Readable => _cpu ?? throw new InvalidOperationException($"Texture '{name}' is not readable.");

        public Color32[] GetPixels32() => (Color32[])Readable.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != Readable.Length) throw new ArgumentException($"SetPixels32 needs {Readable.Length} pixels, got {colors.Length}.");
            Array.Copy(colors, _cpu, colors.Length);
        }

        /// <summary>Reads a rectangle of the active render target into the readable pixels.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active render target.");
            var dst = Readable;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    dst[(destY + y) * width + destX + x] = rt._gpu[((int)source.y + y) * rt.width + (int)source.x + x];
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Array.Copy(Readable, _gpu, _gpu.Length);
            if (makeNoLongerReadable) _cpu = null;
        }

        // Block compression itself is the graphics driver's work; the format records it.
        public void Compress(bool highQuality)
        {
            format = Array.Exists(Readable, p => p.a < 255) ? TextureFormat.DXT5 : TextureFormat.DXT1;
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture, and depth, format and read-write mode are ignored, unlike
        /// Unity, which pools temporaries and reuses a matching one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height) { name = "TempBuffer" };

        /// <summary>
        /// The texture is destroyed and its pixels are dropped rather than returned to a pool, as
        /// Unity would do.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            temp._gpu = null;
            Object.Destroy(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, rescaled bilinearly to dest's size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The source's filterMode and wrapMode are ignored: sampling is always bilinear with
            // edges clamped. RenderTexture.active is left unchanged, unlike Unity, where dest
            // becomes the active render target after Blit.
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            var src = source._gpu;
            for (int y = 0; y < dh; y++)
            {
                float fy = Mathf.Clamp((y + 0.5f) * sh / dh - 0.5f, 0f, sh - 1);
                int y0 = (int)fy, y1 = Mathf.Min(sh - 1, y0 + 1);
                float ty = fy - y0;
                for (int x = 0; x < dw; x++)
                {
                    float fx = Mathf.Clamp((x + 0.5f) * sw / dw - 0.5f, 0f, sw - 1);
                    int x0 = (int)fx, x1 = Mathf.Min(sw - 1, x0 + 1);
                    float tx = fx - x0;
                    dest._gpu[y * dw + x] = Mix(Mix(src[y0 * sw + x0], src[y0 * sw + x1], tx), Mix(src[y1 * sw + x0], src[y1 * sw + x1], tx), ty);
                }
            }
        }

        private static Color32 Mix(Color32 a, Color32 b, float t) => new Color32(
            (byte)(a.r + (b.r - a.r) * t + 0.5f), (byte)(a.g + (b.g - a.g) * t + 0.5f),
            (byte)(a.b + (b.b - a.b) * t + 0.5f), (byte)(a.a + (b.a - a.a) * t + 0.5f));
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public static class SystemInfo
    {
        /// <summary>The host sets Null to run as a dedicated server does, with no graphics device.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;

        /// <summary>
        /// Every format counts as supported unless the device type is Null, unlike Unity, which
        /// answers for each format separately.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => graphicsDeviceType != GraphicsDeviceType.Null;
    }

    public static class Time
    {
        // The host advances these each frame.
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }
    public enum ShaderPropertyType { Color, Range, Texture }
}
