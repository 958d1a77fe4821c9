// Stand-in for Unity's rendering (UnityEngine): textures, sprites, materials, buffers, meshes, the
// camera and its frustum. Plain: textures hold their pixels on the CPU, Blit samples the source into
// the target (nearest pixel) and ReadPixels reads RenderTexture.active; nothing is drawn on a screen,
// each indirect draw is recorded with its material and instance count.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32, RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum ComputeBufferType { Default, IndirectArguments }

    public class Texture : Object
    {
        public readonly int width, height;
        internal readonly Color[] pixels;
        internal Texture(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        internal Color Sample(float u, float v) =>
            pixels[Math.Clamp((int)(v * height), 0, height - 1) * width + Math.Clamp((int)(u * width), 0, width - 1)];
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format and mip chain are ignored; the pixels live only in a CPU array, so Apply below
        /// has nothing to upload.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        public void Apply() { }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < source.height; y++)
                for (int x = 0; x < source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        RenderTexture(int width, int height) : base(width, height) { }
        /// <summary>
        /// Each call makes a new texture, with depth and format ignored; Unity may hand back a
        /// pooled one. Releasing only marks the texture destroyed.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture texture) { texture.destroyed = true; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Rect rect => textureRect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect, pivot = pivot * rect.size, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Shader : Object
    {
        internal readonly string[] properties;
        internal Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values;
        public Shader shader { get; }
        internal Material(string name, Shader shader) { this.name = name; this.shader = shader; values = new Dictionary<string, object>(); }
        public Material(Material source) { name = source.name; shader = source.shader; values = new Dictionary<string, object>(source.values); }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetColor(string name, Color value) { values[name] = value; }
        public Color GetColor(string name) => values.TryGetValue(name, out var value) ? (Color)value : default;
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetBuffer(string name, ComputeBuffer value) { values[name] = value; }
    }

    public sealed class MaterialPropertyBlock { }

    public sealed class ComputeBuffer
    {
        internal Array data;
        bool released;
        /// <summary>
        /// Count, stride and type are ignored; SetData keeps a copy of the values, which the draw
        /// call below reads back.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default) { }
        public void SetData(Array values) { data = (Array)values.Clone(); }
        public void SetData<T>(List<T> values) { data = values.ToArray(); }
        public void Release() { released = true; }
        public bool IsValid() => !released;
    }

    public sealed class Mesh : Object
    {
        readonly int[] indexCounts;
        internal Mesh(params int[] indexCounts) { this.indexCounts = indexCounts; }
        public uint GetIndexCount(int submesh) => (uint)indexCounts[submesh];
        public uint GetIndexStart(int submesh) => (uint)indexCounts.Take(submesh).Sum();
        public uint GetBaseVertex(int submesh) => 0;
    }

    public static class Graphics
    {
        // Every indirect draw: its material and the instance count that its arguments buffer asked for.
        public static readonly List<(Material material, int instances)> drawn = new List<(Material, int)>();

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample(offset.x + scale.x * (x + .5f) / dest.width, offset.y + scale.y * (y + .5f) / dest.height);
        }

        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs,
            int argsOffset, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera,
            LightProbeUsage lightProbeUsage)
        {
            // Nothing is drawn. The instance count is read as the second uint of the arguments,
            // which Unity lays out as index count per instance, instance count, start index, base
            // vertex and start instance, so an offset of 0 reads element 1.
            drawn.Add((material, Convert.ToInt32(bufferWithArgs.data.GetValue(argsOffset / sizeof(uint) + 1))));
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, aspect = 16f / 9f, nearClipPlane = .3f, farClipPlane = 1000f;
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near and far planes, their normals pointing into the view.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var t = camera.transform;
            Vector3 p = t.position, f = t.rotation * Vector3.forward, u = t.rotation * Vector3.up, r = t.rotation * Vector3.right;
            float v = (float)Math.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2f), h = v * camera.aspect;
            planes[0] = new Plane(r + f * h, p);
            planes[1] = new Plane(f * h - r, p);
            planes[2] = new Plane(u + f * v, p);
            planes[3] = new Plane(f * v - u, p);
            planes[4] = new Plane(f, p + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => planes.All(plane =>
            plane.GetDistanceToPoint(bounds.center) + Math.Abs(plane.normal.x) * bounds.extents.x +
            Math.Abs(plane.normal.y) * bounds.extents.y + Math.Abs(plane.normal.z) * bounds.extents.z >= 0f);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
}
