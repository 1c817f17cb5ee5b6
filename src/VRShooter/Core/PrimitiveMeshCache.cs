using System.Collections.Generic;
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// Lazily-created, app-lifetime meshes for the synthesized primitive visuals.
    ///
    /// <para>
    /// A fresh MeshFilter renders nothing until a mesh is assigned, so the primitive shape is
    /// borrowed from a real built-in primitive once and then shared, instead of being re-derived
    /// for each visual.
    /// </para>
    /// </summary>
    public static class PrimitiveMeshCache
    {
        private static readonly Dictionary<PrimitiveType, Mesh> _meshes = new Dictionary<PrimitiveType, Mesh>();

        public static Mesh Sphere => Get(PrimitiveType.Sphere);
        public static Mesh Cube => Get(PrimitiveType.Cube);
        public static Mesh Quad => Get(PrimitiveType.Quad);
        public static Mesh Capsule => Get(PrimitiveType.Capsule);

        /// <summary>
        /// Returns the shared mesh for <paramref name="type"/>, borrowing it from a real built-in
        /// primitive the first time it is asked for.
        /// </summary>
        public static Mesh Get(PrimitiveType type)
        {
            // The null check also catches a cached mesh that Unity has destroyed, and it is then
            // borrowed again.
            if (_meshes.TryGetValue(type, out var cached) && cached != null)
                return cached;

            // A primitive is a MeshFilter + MeshRenderer + Collider the caller never gets. Read the
            // mesh off and discard the throwaway.
            var donor = GameObject.CreatePrimitive(type);
            var filter = donor.GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;

            // The donor is destroyed at once, not at the end of the frame, so it never shows up in
            // the scene or gets a frame of physics from its collider.
            if (Application.isPlaying)
                Object.DestroyImmediate(donor);
            else
                Object.DestroyImmediate(donor, false);

            // The shared mesh is cached even when it is null, and the null check above makes the
            // next call try again.
            _meshes[type] = mesh;
            return mesh;
        }

        /// <summary>
        /// Builds a child object carrying a renderer wired to the shared mesh for <paramref name="type"/>,
        /// with the shadow/probe features the synthesized visuals never use switched off. The caller
        /// then assigns the material and transforms.
        /// </summary>
        public static GameObject BuildVisual(PrimitiveType type, string name, Transform parent)
        {
            var visual = new GameObject(name);
            if (parent != null) visual.transform.SetParent(parent, false);

            // sharedMesh is assigned rather than mesh, so every visual uses the one cached mesh
            // and no per-object copy is made.
            visual.AddComponent<MeshFilter>().sharedMesh = Get(type);
            var renderer = visual.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return visual;
        }
    }
}
