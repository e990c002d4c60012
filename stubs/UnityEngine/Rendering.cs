// Stand-in for the Unity engine's rendering (UnityEngine.CoreModule, UnityEngine.ImageConversionModule):
// cameras with their callbacks, matrices and command buffers, renderers, meshes, materials, shaders,
// lights, textures with real pixel buffers, render and quality settings. The renderer is not
// rebuilt: Camera.Render clears its target to the background colour and runs its blits, and draws
// no geometry. PNG and JPEG are encoded and decoded by SixLabors.ImageSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering classes over plain Color32 arrays stored bottom row first.
    /// Texture.Size allocates those arrays, and RenderTexture.Create calls it to give a render
    /// texture pixels. CommandBuffer records copies that Camera.Render replays through Texture.Blit
    /// onto the camera's target. Graphics.Blit sets RenderTexture.active, which
    /// Texture2D.ReadPixels then reads from. ImageConversion flips rows between this bottom-first
    /// store and ImageSharp's top-first images.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender;

        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / Math.Max(1, pixelHeight);

        Matrix4x4? projection, view;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projection.HasValue) return projection.Value;
                float f = 1f / Mathf.Tan(0.5f * fieldOfView * Mathf.Deg2Rad), n = nearClipPlane, r = farClipPlane;
                return new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = -(r + n) / (r - n), m23 = -2f * r * n / (r - n), m32 = -1 };
            }
            set => projection = value;
        }
        public void ResetProjectionMatrix() => projection = null;

        // The view looks down -z, as OpenGL's does.
        public Matrix4x4 worldToCameraMatrix
        {
            get => view ?? Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1, 1, -1))
                * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).Inverse();
            set => view = value;
        }
        public void ResetWorldToCameraMatrix() => view = null;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.Inverse();

        // The projection whose near plane is the given plane in camera space.
        public Matrix4x4 CalculateObliqueMatrix(Vector4 plane)
        {
            Matrix4x4 p = projectionMatrix;
            Vector4 corner = new Vector4((Math.Sign(plane.x) + p.m02) / p.m00, (Math.Sign(plane.y) + p.m12) / p.m11, -1f, (1f + p.m22) / p.m23);
            float scale = 2f / (plane.x * corner.x + plane.y * corner.y + plane.z * corner.z + plane.w * corner.w);
            p.m20 = plane.x * scale - p.m30; p.m21 = plane.y * scale - p.m31; p.m22 = plane.z * scale - p.m32; p.m23 = plane.w * scale - p.m33;
            return p;
        }

        readonly List<KeyValuePair<CameraEvent, CommandBuffer>> buffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>();
        public void AddCommandBuffer(CameraEvent when, CommandBuffer buffer) => buffers.Add(new KeyValuePair<CameraEvent, CommandBuffer>(when, buffer));
        public void RemoveCommandBuffer(CameraEvent when, CommandBuffer buffer) => buffers.RemoveAll(b => b.Key == when && b.Value == buffer);

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        void Tell(string message) { foreach (MonoBehaviour m in GetComponents<MonoBehaviour>()) if (m.enabled) m.Send(message); }

        /// <summary>
        /// Unlike Unity's Camera.Render, no geometry is drawn here, and a Skybox clear is filled
        /// with backgroundColor just as SolidColor is. With no targetTexture, only the script
        /// messages and the onPreCull and onPreRender callbacks run, where Unity would render to
        /// the screen. Command buffers run in ascending CameraEvent order.
        /// </summary>
        public void Render()
        {
            Tell("OnPreCull");
            onPreCull?.Invoke(this);
            Tell("OnPreRender");
            onPreRender?.Invoke(this);
            RenderTexture into = targetTexture;
            if (into != null)
            {
                into.Create();
                if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
                {
                    Color32 fill = backgroundColor;
                    for (int i = 0; i < into.pixels.Length; i++) into.pixels[i] = fill;
                }
                foreach (var b in buffers.OrderBy(b => b.Key).ToArray())
                    foreach (var blit in b.Value.blits)
                        Texture.Blit(blit.from ?? into, blit.to ?? into, blit.scale, blit.offset);
                StandIn.Engine.Painter?.Invoke(this, into);
            }
            Tell("OnPostRender");
        }

        /// <summary>
        /// Unity renders the scene into the faces chosen by faceMask. This stub ignores faceMask
        /// and draws nothing: it fills every pixel of all six faces with backgroundColor and always
        /// returns true.
        /// </summary>
        public bool RenderToCubemap(Cubemap cubemap, int faceMask)
        {
            Color32 fill = backgroundColor;
            for (int i = 0; i < cubemap.pixels.Length; i++) cubemap.pixels[i] = fill;
            return true;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        internal virtual Bounds Local => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds();

        // The local box's corners taken into the world.
        public Bounds bounds
        {
            get
            {
                Bounds local = Local, world = new Bounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                    if (i == 0) world = new Bounds(p, Vector3.zero); else world.Encapsulate(p);
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Bounds localBounds { get; set; }
        public Transform rootBone { get; set; }
        internal override Bounds Local => localBounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; }
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int[] triangles { get; set; } = new int[0];
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The submesh index is ignored in this stub, unlike Unity, which sets only that submesh's
        /// triangles; every call replaces the whole list.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which computes vertex normals from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// Always true here, unlike Unity, where the answer depends on the graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
        // Only the shaders the game has loaded are found.
        public static Shader Find(string name) => StandIn.Engine.Shaders.Contains(name) ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get => GetTexture(Shader.PropertyToID("_MainTex")); set => SetTexture(Shader.PropertyToID("_MainTex"), value); }
        /// <summary>
        /// Unity checks whether the shader declares the property. This stub ignores the id and
        /// answers true for any id whenever a shader was given.
        /// </summary>
        public bool HasProperty(int id) => shader != null;
        public void SetColor(int id, Color c) => values[id] = c;
        public Color GetColor(int id) => values.TryGetValue(id, out object c) && c is Color colour ? colour : Color.clear;
        public void SetFloat(int id, float f) => values[id] = f;
        public void SetTexture(int id, Texture t) => values[id] = t;
        Texture GetTexture(int id) => values.TryGetValue(id, out object t) ? t as Texture : null;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
        public LightRenderMode renderMode { get; set; }
    }

    // Pixels are kept bottom row first, as the engine keeps them.
    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal void Size(int w, int h)
        {
            width = w; height = h;
            if (pixels.Length != w * h) pixels = new Color32[w * h];
        }

        // Nearest-pixel copy; the source is read at uv * scale + offset.
        internal static void Blit(Texture from, Texture to, Vector2 scale, Vector2 offset)
        {
            if (to is RenderTexture target) target.Create();
            if (from == to || from.pixels.Length == 0) return;
            Color32[] source = (Color32[])from.pixels.Clone();
            for (int y = 0; y < to.height; y++)
                for (int x = 0; x < to.width; x++)
                {
                    int sx = Mathf.Clamp((int)(((x + 0.5f) / to.width * scale.x + offset.x) * from.width), 0, from.width - 1);
                    int sy = Mathf.Clamp((int)(((y + 0.5f) / to.height * scale.y + offset.y) * from.height), 0, from.height - 1);
                    to.pixels[y * to.width + x] = source[sy * from.width + sx];
                }
        }
    }

    public sealed class Texture2D : Texture
    {
        internal TextureFormat format;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Size(width, height); format = textureFormat; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Does nothing here, since the pixel array is read directly. In Unity, Apply uploads the
        /// pixels and rebuilds mipmaps, and makeNoLongerReadable set to true makes later reads
        /// fail; this stub ignores both.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }

        public byte[] GetRawTextureData()
        {
            int each = format == TextureFormat.RGB24 ? 3 : 4;
            var raw = new byte[pixels.Length * each];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                byte[] bytes = format == TextureFormat.RGB24 ? new[] { c.r, c.g, c.b } : format == TextureFormat.ARGB32 ? new[] { c.a, c.r, c.g, c.b } : new[] { c.r, c.g, c.b, c.a };
                Array.Copy(bytes, 0, raw, i * each, each);
            }
            return raw;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Depth, format and readWrite are not kept in this stub, unlike Unity, where they set the
        /// depth buffer and colour format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public int antiAliasing { get; set; } = 1;
        public bool Create() { Size(width, height); return true; }
        public void Release() => pixels = new Color32[0];
    }

    public sealed class Cubemap : Texture
    {
        /// <summary>
        /// Unity keeps six separate faces addressed by CubemapFace. This stub keeps one texture
        /// that is width wide and six widths tall, and it ignores format and mipmap.
        /// </summary>
        public Cubemap(int width, TextureFormat format, bool mipmap) { Size(width, width * 6); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            Texture.Blit(source, dest, new Vector2(1, 1), new Vector2(0, 0));
            RenderTexture.active = dest;
        }
    }

    public static class GL
    {
        public static bool invertCulling { get; set; }
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; } = 2;
        public static float shadowDistance { get; set; } = 150;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.03f);
        public static float ambientIntensity { get; set; } = 1;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Cubemap customReflection { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static float reflectionIntensity { get; set; } = 1;
        public static bool fog { get; set; } = true;
    }

    public static class LayerMask
    {
        internal static readonly string[] names = new string[32];
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var stream = new MemoryStream();
            if (tex.format == TextureFormat.RGB24)
                using (var image = new Image<Rgb24>(tex.width, tex.height))
                {
                    for (int i = 0; i < tex.pixels.Length; i++) { Color32 c = tex.pixels[i]; image[i % tex.width, tex.height - 1 - i / tex.width] = new Rgb24(c.r, c.g, c.b); }
                    image.SaveAsPng(stream);
                }
            else
                using (var image = new Image<Rgba32>(tex.width, tex.height))
                {
                    for (int i = 0; i < tex.pixels.Length; i++) { Color32 c = tex.pixels[i]; image[i % tex.width, tex.height - 1 - i / tex.width] = new Rgba32(c.r, c.g, c.b, c.a); }
                    image.SaveAsPng(stream);
                }
            return stream.ToArray();
        }

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                using (var image = Image.Load<Rgba32>(data))
                {
                    tex.Size(image.Width, image.Height);
                    for (int y = 0; y < image.Height; y++)
                        for (int x = 0; x < image.Width; x++)
                        {
                            Rgba32 c = image[x, image.Height - 1 - y];
                            tex.pixels[y * image.Width + x] = new Color32(c.R, c.G, c.B, c.A);
                        }
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }
    public enum CameraEvent { BeforeForwardOpaque = 2, AfterForwardAlpha = 9 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ShadowCastingMode { Off, On }

    // A texture, or (null) the camera's own target.
    public struct RenderTargetIdentifier
    {
        internal Texture texture;
        public static implicit operator RenderTargetIdentifier(Texture t) => new RenderTargetIdentifier { texture = t };
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType t) => new RenderTargetIdentifier();
    }

    public sealed class CommandBuffer
    {
        internal struct Copy { public Texture from, to; public Vector2 scale, offset; }
        internal readonly List<Copy> blits = new List<Copy>();
        public string name { get; set; }
        public void Blit(Texture source, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset)
            => blits.Add(new Copy { from = source, to = dest.texture, scale = scale, offset = offset });
        public void Blit(Texture source, RenderTargetIdentifier dest) => Blit(source, dest, new Vector2(1, 1), new Vector2(0, 0));
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Blit(source.texture, dest, new Vector2(1, 1), new Vector2(0, 0));
        public void Release() => blits.Clear();
    }

    // Light from all round, kept as its constant term and one direction-weighted term per channel.
    public struct SphericalHarmonicsL2
    {
        Color flat;
        Vector3 red, green, blue;
        public void AddAmbientLight(Color c) => flat = new Color(flat.r + c.r, flat.g + c.g, flat.b + c.b);
        public void AddDirectionalLight(Vector3 direction, Color c, float intensity)
        {
            Vector3 d = direction.normalized;
            flat = new Color(flat.r + c.r * intensity, flat.g + c.g * intensity, flat.b + c.b * intensity);
            red += d * (c.r * intensity); green += d * (c.g * intensity); blue += d * (c.b * intensity);
        }
    }
}
