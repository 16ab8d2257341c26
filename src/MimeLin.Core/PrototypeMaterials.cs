/*
 * Builds render objects and URP materials at runtime. PrimitiveMeshes keeps one mesh per primitive
 * type, loaded from Unity's built-in resources by file name or, if that lookup yields null, taken
 * from a throwaway primitive; CreateRenderer puts that mesh and a material on a new object.
 * PrototypeMaterials creates lit or unlit materials, cloning LitTemplate when one is set. It
 * writes colour and texture under both URP and legacy property names and switches materials to
 * alpha blending or alpha clipping. SafeDestroy picks the destroy call that fits play or edit
 * mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MimeLin.Core
{
    public static class PrimitiveMeshes
    {
        /// <summary>
        /// Static for the whole session; an entry whose mesh was destroyed compares equal to null
        /// in Unity and is loaded again by Get.
        /// </summary>
        private static readonly Dictionary<PrimitiveType, Mesh> Cache = new Dictionary<PrimitiveType, Mesh>();

        public static Mesh Get(PrimitiveType type)
        {
            if (Cache.TryGetValue(type, out var mesh) && mesh != null)
            {
                return mesh;
            }

            mesh = Resources.GetBuiltinResource<Mesh>(BuiltinResourceName(type));
            if (mesh == null)
            {
                // Fallback: the primitive exists only to lend its shared mesh and is destroyed at
                // once so no stray object stays in the scene; the shared mesh itself is kept.
                var primitive = GameObject.CreatePrimitive(type);
                mesh = primitive.GetComponent<MeshFilter>().sharedMesh;
                Object.DestroyImmediate(primitive);
            }

            Cache[type] = mesh;
            return mesh;
        }

        /// <summary>
        /// Plane uses a differently named resource; any type not listed, Quad included, falls
        /// through to the quad mesh.
        /// </summary>
        private static string BuiltinResourceName(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Cube: return "Cube.fbx";
                case PrimitiveType.Sphere: return "Sphere.fbx";
                case PrimitiveType.Capsule: return "Capsule.fbx";
                case PrimitiveType.Cylinder: return "Cylinder.fbx";
                case PrimitiveType.Plane: return "New-Plane.fbx";
                default: return "Quad.fbx";
            }
        }

        public static GameObject CreateRenderer(string name, PrimitiveType type, Transform parent, Material material)
        {
            var renderObject = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            if (parent != null)
            {
                // worldPositionStays false keeps the new identity local transform, so the object
                // sits at the parent's origin.
                renderObject.transform.SetParent(parent, false);
            }

            renderObject.GetComponent<MeshFilter>().sharedMesh = Get(type);
            renderObject.GetComponent<MeshRenderer>().sharedMaterial = material;
            return renderObject;
        }
    }

    public static class PrototypeMaterials
    {
        private const string UniversalLit = "Universal Render Pipeline/Lit";
        private const string UniversalUnlit = "Universal Render Pipeline/Unlit";

        public static Shader ResolveLitShader()
        {
            // Prefers Lit, falls back to Unlit, and yields null when neither is in the build.
            return Shader.Find(UniversalLit) ?? Shader.Find(UniversalUnlit);
        }

        /// <summary>Optional template material. When set, lit materials are cloned from it
        /// instead of being built from the shader. Null when none is assigned; the shader
        /// path below is used then.</summary>
        public static Material LitTemplate { get; set; }

        /// <summary>Configures URP Lit for alpha blending so a transparent color shows
        /// through.</summary>
        public static void MakeTransparent(Material material, int renderQueueOffset = 0)
        {
            if (material == null)
            {
                return;
            }

            // Properties and keywords are set together so the float values and the enabled shader
            // variant agree.
            material.SetFloat("_Surface", 1f); // Transparent
            material.SetFloat("_Blend", 0f); // Alpha blending
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_AlphaClip", 0f);
            material.SetInt("_SrcBlend", 5); // SrcAlpha
            material.SetInt("_DstBlend", 10); // OneMinusSrcAlpha
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 3000 is Unity's Transparent queue; the offset orders transparent materials among
            // themselves, e.g. offset 2 draws at 3002, after those at 3000.
            material.renderQueue = 3000 + renderQueueOffset;
        }

        public static Material CreateUnlit(Color color, string name)
        {
            // Unlit has no fallback shader: a missing shader is logged and null returned, so
            // callers must handle null.
            var shader = Shader.Find(UniversalUnlit);
            if (shader == null)
            {
                Debug.LogError(
                    $"[MimeLin] Cannot create material '{name}': '{UniversalUnlit}' is not in this build. " +
                    "Register it as an Always Included Shader (Tools > MimeLin > Ensure Always Included Shaders).");
                return null;
            }

            var material = new Material(shader) { name = name };
            ApplyColor(material, color);
            return material;
        }

        public static Material CreateLit(Color color, string name)
        {
            // The template wins over the shader lookup; its other settings carry over and only the
            // colour is overwritten.
            if (LitTemplate != null)
            {
                var cloned = new Material(LitTemplate) { name = name };
                ApplyColor(cloned, color);
                return cloned;
            }

            var shader = ResolveLitShader();
            if (shader == null)
            {
                Debug.LogError(
                    $"[MimeLin] Cannot create material '{name}': neither '{UniversalLit}' nor " +
                    $"'{UniversalUnlit}' is present in this build. Procedural materials are created at " +
                    "runtime, so these shaders must be registered as Always Included Shaders " +
                    "(Tools > MimeLin > Ensure Always Included Shaders). Nothing will render.");
                return null;
            }

            var material = new Material(shader) { name = name };
            ApplyColor(material, color);
            return material;
        }

        public static void ApplyColor(Material material, Color color)
        {
            if (material == null)
            {
                return;
            }

            // Both the URP name (_BaseColor) and the legacy name (_Color) are written when
            // present, so one call serves either shader family; a material with neither is left as
            // it is.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
        }

        public static void ApplyTexture(Material material, Texture texture)
        {
            if (material == null)
            {
                return;
            }

            // Same pattern as ApplyColor: _BaseMap for URP, _MainTex for legacy.
            if (material.HasProperty("_BaseMap"))
            {
                material.SetTexture("_BaseMap", texture);
            }

            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
            }
        }

        public static void MakeAlphaClipped(Material material, float cutoff = 0.1f)
        {
            if (material == null)
            {
                return;
            }

            // Pixels with alpha below the cutoff, 0.1 by default, are discarded; queue 2450 is
            // Unity's AlphaTest queue, drawn after opaque geometry.
            material.SetFloat("_AlphaClip", 1f);
            material.SetFloat("_Cutoff", cutoff);
            material.EnableKeyword("_ALPHATEST_ON");
            material.renderQueue = 2450;
        }

        public static void SafeDestroy(Object target)
        {
            if (target == null)
            {
                return;
            }

            // Destroy defers removal and belongs to play mode; in edit mode DestroyImmediate is
            // needed.
            if (Application.isPlaying)
            {
                Object.Destroy(target);
            }
            else
            {
                Object.DestroyImmediate(target);
            }
        }
    }
}
