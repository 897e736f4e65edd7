// Stand-in for the engine's renderers, materials, shaders, textures, lights and colliders:
// data only, nothing is drawn. A BoxCollider is a unit box scaled by its object.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// This stub always returns a new shader with the given name; Unity returns null when no
        /// shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureScale = new Vector2(1, 1);
        public Material(Shader shader) { this.shader = shader; }

        /// <summary>Colour, texture and scale; the shader stays.</summary>
        public void CopyPropertiesFromMaterial(Material mat)
        {
            color = mat.color;
            mainTexture = mat.mainTexture;
            mainTextureScale = mat.mainTextureScale;
        }
    }

    public class Renderer : Component
    {
        public Material material { get; set; } = new Material(Shader.Find("Standard"));
    }

    public class MeshRenderer : Renderer { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public bool Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
            return true;
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// The array is indexed directly, so coordinates outside the texture throw here, while
        /// Unity clamps or repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from the PNG header; no pixels are decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted here; Unity's LoadImage also loads JPG.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int BigEndian(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            return tex.Resize(BigEndian(16), BigEndian(20));
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1;
    }

    public class Collider : Behaviour { }

    public class BoxCollider : Collider
    {
        /// <summary>The nearest hit of a ray on the box, in world space.</summary>
        internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformPoint(origin + direction) - o;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z, da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                if (Math.Abs(da) < 1e-9f) { if (Math.Abs(oa) > 0.5f) return false; continue; }
                float t1 = (-0.5f - oa) / da, t2 = (0.5f - oa) / da;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near > far || far < 0 || near > maxDistance) return false;
            hit.distance = Math.Max(near, 0);
            hit.point = origin + direction * hit.distance;
            hit.collider = this;
            return true;
        }
    }

    public class AnimationClip : Object { }
}
