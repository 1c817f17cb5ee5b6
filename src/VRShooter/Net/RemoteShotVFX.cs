/*
 * Draws another pilot's shot as a local effect only. Spawn builds a capsule bolt with a trail and
 * calls MobilePixelFirework.SpawnHit at the muzzle. Update moves the bolt at a constant velocity
 * and destroys it once it has covered MaxTravel. A static counter, raised in Spawn and lowered in
 * OnDestroy, caps how many bolts exist at once.
 */
using VRShooter.Core;
using VRShooter.Player;
using UnityEngine;

namespace VRShooter.Net
{
    /// <summary>
    /// The visible shot for a pilot somebody else is piloting: a glowing bolt with
    /// a trail that flies straight until it has travelled its maximum distance.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RemoteShotVFX : MonoBehaviour
    {
        const float MaxTravel = 120f;
        /// <summary>
        /// Spawn returns null while 64 bolts exist; OnDestroy frees a place, clamped so the count
        /// never drops below zero.
        /// </summary>
        const int MaxLive = 64;
        static int _live;

        Vector3 _velocity;
        float _travelled;
        Material _material;

        /// <summary>Spawns a flying bolt, or returns null when the cap is reached.</summary>
        public static RemoteShotVFX Spawn(Vector3 origin, Vector3 direction, float speed,
                                          WeaponType weaponType, Color tint)
        {
            if (_live >= MaxLive) return null;
            // A near-zero direction cannot be normalised or passed to LookRotation, so no object
            // is made for it.
            if (direction.sqrMagnitude < 1e-6f) return null;
            direction.Normalize();

            var go = new GameObject("Remote Shot");
            go.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
            var shot = go.AddComponent<RemoteShotVFX>();
            // Speed is floored at 1 so every bolt moves and ends; a speed of 0 covers 120 units in
            // 120 seconds.
            shot._velocity = direction * Mathf.Max(1f, speed);
            shot.Build(weaponType, tint);
            MobilePixelFirework.SpawnHit(origin, direction, false, tint);
            _live++;
            return shot;
        }

        void Build(WeaponType weaponType, Color tint)
        {
            var visual = PrimitiveMeshCache.BuildVisual(PrimitiveType.Capsule, "Bolt", transform);
            // The capsule's long axis is local Y; turning it 90 degrees about X lays it along
            // forward, the flight direction.
            visual.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            visual.transform.localScale = weaponType == WeaponType.RocketLauncher
                ? new Vector3(0.16f, 0.42f, 0.16f)
                : new Vector3(0.09f, 0.3f, 0.09f);

            var renderer = visual.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                var shader = Shader.Find("VRShooter/ArcadeGlow");
                // If the glow shader is missing, Unlit/Color is used, and the HasProperty checks
                // set only what that shader has.
                _material = new Material(shader != null ? shader : Shader.Find("Unlit/Color"))
                {
                    name = "RemoteShotMat"
                };
                if (_material.HasProperty("_GlowColor")) _material.SetColor("_GlowColor", tint);
                if (_material.HasProperty("_EdgeColor")) _material.SetColor("_EdgeColor", Color.Lerp(tint, Color.white, 0.5f));
                if (_material.HasProperty("_Intensity")) _material.SetFloat("_Intensity", 1.6f);
                if (_material.HasProperty("_Alpha")) _material.SetFloat("_Alpha", 0.95f);
                if (_material.HasProperty("_Color")) _material.SetColor("_Color", tint);
                // The trail reuses this one material, and OnDestroy frees it.
                renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            }

            var trail = visual.AddComponent<TrailRenderer>();
            trail.time = 0.13f;
            trail.startWidth = 0.16f;
            trail.endWidth = 0f;
            trail.numCapVertices = 0;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.material = _material != null ? _material : trail.material;
            trail.startColor = tint;
            // Same tint, alpha 0, so the trail fades out toward its tail.
            trail.endColor = new Color(tint.r, tint.g, tint.b, 0f);
        }

        void Update()
        {
            // At speed 60 each frame adds 60 times deltaTime, so the bolt reaches 120 units after
            // 2 seconds.
            float step = _velocity.magnitude * Time.deltaTime;
            transform.position += _velocity * Time.deltaTime;
            _travelled += step;
            if (_travelled >= MaxTravel) Destroy(gameObject);
        }

        void OnDestroy()
        {
            _live = Mathf.Max(0, _live - 1);
            // A material made with new Material is not freed with the GameObject, so it is
            // destroyed here.
            if (_material != null) Destroy(_material);
        }
    }
}
