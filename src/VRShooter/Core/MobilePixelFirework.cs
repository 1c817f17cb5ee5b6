/*
 * Builds short-lived particle effects (hit sparks, dust, blasts, rocket explosions, sparkles,
 * voxel breakups and fireworks) entirely in code, with no prefabs. Each public static Spawn method
 * calls CreateRoot to make a new GameObject carrying this component, sets its per-instance flags,
 * then calls instance emitters that each add a child ParticleSystem, emit every particle by hand
 * through EmitParams and play it. The flags (_sparkle, _drag, _unscaled, _layer) are read when
 * each emitter is built, so they must be set before the emit call they should affect. Materials,
 * the chunk mesh and textures live in static fields, are built on first use and are shared by
 * every effect. Each Spawn schedules Cleanup, which destroys the root and its child emitters after
 * a real-time delay.
 */
using System.Collections;
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// Lightweight pixel bursts built at runtime from one-shot particle systems that clean
    /// themselves up after a fixed delay.
    /// </summary>
    public sealed class MobilePixelFirework : MonoBehaviour
    {
        /// <summary>
        /// Colours used only when EmitBurst gets no tint; each particle then picks one entry at
        /// random, so untinted bursts such as the player firework come out multicoloured.
        /// </summary>
        private static readonly Color[] Palette =
        {
            new Color(1.0f,0.16f,0.32f), new Color(1.0f,0.48f,0.08f), new Color(1.0f,0.92f,0.18f),
            new Color(0.18f,1.0f,0.48f), new Color(0.12f,0.82f,1.0f), new Color(0.48f,0.28f,1.0f),
            new Color(1.0f,0.22f,0.92f), Color.white
        };
        /// <summary>
        /// Built on first read by PixelMaterial and SparkleMaterial and then reused by every burst
        /// of every effect, so all emitters share two material instances.
        /// </summary>
        private static Material _pixelMaterial, _sparkleMaterial;
        /// <summary>Voxel chunks render at half their sampled cell size.</summary>
        private const float BlockVisualScale = 0.5f;
        /// <summary>
        /// Filled on the first read of VoxelChunkMesh and returned on every later read.
        /// </summary>
        private static Mesh _voxelChunkMesh;
        /// <summary>
        /// Filled on the first read of ChunkMaterial; shared by the disintegration and shatter
        /// emitters.
        /// </summary>
        private static Material _chunkMaterial;
        /// <summary>
        /// Set only by SpawnUnscaledExplosion; EmitBurst copies it into main.useUnscaledTime.
        /// EmitDust, EmitDisintegration and EmitVoxelChunks do not read it.
        /// </summary>
        private bool _unscaled;
        /// <summary>
        /// Drag applied to every EmitBurst built after it is set. Drag() sets it, and DelayedShell
        /// overwrites it with its own drag argument, which defaults to 0. It is never cleared on
        /// its own.
        /// </summary>
        private float _drag;
        /// <summary>
        /// Chooses SparkleMaterial and the twinkle curves in EmitBurst. Callers turn it on before a
        /// burst and off afterwards, so it only affects the emitters created in between.
        /// </summary>
        private bool _sparkle;
        // Layer for emitted objects; -1 keeps the default layer.
        private int _layer = -1;

        /// <summary>Laser hit with the default cyan laser colour.</summary>
        public static void SpawnHit(Vector3 position, Vector3 normal, bool damageable)
            => SpawnHit(position, normal, damageable, new Color(0.18f,0.9f,1f, 1f));

        /// <summary>Laser hit. <paramref name="laserColor"/> tints the main spark burst;
        /// a smaller white burst follows.</summary>
        public static void SpawnHit(Vector3 position, Vector3 normal, bool damageable, Color laserColor)
        {
            var root = CreateRoot("Pixel Hit", position);
            // A normal shorter than about 0.03 units cannot be normalised reliably, so it falls
            // back to straight up.
            Vector3 dir = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            // Same fallback as dir, written inline. With spherical false, particles spread in a
            // cone around the normal. A damageable hit gets 34 particles at 3.5–7.5 speed; any
            // other hit gets 12 particles at 1.2–3.
            root.EmitBurst(normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up,
                damageable ? 34 : 12, damageable ? 0.07f : 0.045f, 0.16f, 0.46f,
                damageable ? 3.5f : 1.2f, damageable ? 7.5f : 3f, false,
                laserColor);
            // The white burst is emitted in the same frame as the tinted one. Its 0.07–0.16 s
            // lifetimes make it die first, so the tinted sparks outlast it.
            root.EmitBurst(dir, damageable ? 12 : 7, damageable ? 0.052f : 0.035f,
                0.07f, 0.16f, 0.6f, 2.2f, false, Color.white);
            // 0.9 s is past the longest lifetime here (0.46 s), so every particle has faded before
            // the root is destroyed.
            root.StartCoroutine(root.Cleanup(0.9f));
        }

        /// <summary>A short dust puff off a surface with a few white sparks.</summary>
        public static void SpawnSurfaceDust(Vector3 position, Vector3 normal)
        {
            var root = CreateRoot("Pixel Dust Poof", position);
            Vector3 dir = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            // Two dust layers: a larger, longer-lived puff (0.32–0.8 s) and a smaller, quicker one
            // (0.18–0.48 s), both spread along the surface plane by EmitDust.
            root.EmitDust(dir, 30, 0.14f, 0.32f, 0.8f);
            root.EmitDust(dir, 18, 0.09f, 0.18f, 0.48f);
            // The non-spherical white sparks fly in a cone around the surface normal instead of
            // along the surface like the dust.
            root.EmitBurst(dir, 6, 0.032f, 0.06f, 0.14f, 0.8f, 2.4f, false, Color.white);
            // 1.15 s leaves margin over the 0.8 s longest dust lifetime.
            root.StartCoroutine(root.Cleanup(1.15f));
        }

        /// <summary>Fire Ant blast: a hot core, a fan of ember sparks, then white sparks.</summary>
        public static void SpawnFireBlast(Vector3 position, float scale = 1f)
        {
            var root = CreateRoot("Fire Ant Pixel Blast", position);
            Color hot = new Color(1f, 0.18f, 0.02f, 1f);
            Color ember = new Color(1f, 0.72f, 0.06f, 1f);
            // scale multiplies particle size and speed only; counts and lifetimes stay fixed, so a
            // larger blast is bigger and faster but lasts the same time. Spherical bursts with
            // Vector3.up fire into the upper hemisphere.
            root.EmitBurst(Vector3.up, 46, 0.18f * scale, 0.16f, 0.42f, 4f * scale, 9f * scale,
                true, hot);
            root.EmitBurst(Vector3.up, 38, 0.105f * scale, 0.28f, 0.75f, 6f * scale, 12f * scale,
                true, ember);
            root.EmitBurst(Vector3.up, 18, 0.075f * scale, 0.4f, 0.9f, 2f * scale, 5f * scale,
                true, Color.white);
            // Longest lifetime in this blast is 0.9 s (white sparks), so 1.25 s is enough.
            root.StartCoroutine(root.Cleanup(1.25f));
        }

        /// <summary>World pixels decelerate against the burst's own linear drag, so they reach
        /// roughly <paramref name="reach"/> units before the common fade.</summary>
        private static float SpeedForReach(float reach, float life, float drag)
        {
            // Assumes speed decays as v0·exp(−drag·t), so distance at time t is v0·(1 −
            // exp(−drag·t))/drag. This is the exp term of that distance. Gravity is not part of
            // the model.
            float average = 1f - Mathf.Exp(-drag * life);
            // Solves the distance formula for v0. The 0.05 floor keeps a tiny drag·life from
            // blowing the result up, and drag 0 gives speed 0. Example: reach 1.904 (radius 5.6 ×
            // 0.34), life 0.34, drag 3.4 gives exp(−1.156) ≈ 0.315, so v0 ≈ 1.904 × 3.4 / 0.685 ≈
            // 9.45.
            return reach * drag / Mathf.Max(0.05f, average);
        }

        /// <summary>Rocket explosion: six dragged bursts sized to the blast radius plus two
        /// delayed shells.</summary>
        public static void SpawnRocketExplosion(Vector3 position, float blastRadius = 5.6f)
        {
            // Floor of 0.5 so a zero or negative radius still gives visible, positive sizes and
            // speeds.
            float radius = Mathf.Max(0.5f, blastRadius);
            // Drag(3.4) must come before the bursts because EmitBurst reads _drag when it builds
            // each emitter. The same 3.4 is passed to every SpeedForReach call so the speeds match
            // the drag that is actually applied.
            var root = CreateRoot("Rocket Explosion", position).Drag(3.4f);
            Color core = new Color(1f, 0.95f, 0.72f, 1f);
            Color flare = new Color(1f, 0.34f, 0.03f, 1f);
            Color ember = new Color(1f, 0.68f, 0.06f, 1f);
            Color smoke = new Color(0.32f, 0.22f, 0.2f, 1f);
            // Speeds sized so the dying front roughly reaches the blast radius before the fade.
            root.EmitBurst(Vector3.up, 80, 0.30f * radius * 0.18f, 0.12f, 0.34f, SpeedForReach(radius * 0.34f, 0.34f, 3.4f) * 0.7f,
                SpeedForReach(radius * 0.50f, 0.34f, 3.4f), true, core);
            // Each layer's sizes follow the same pattern, factor × radius × 0.18; with the default
            // 5.6 radius this flare gets 0.26 × 5.6 × 0.18 ≈ 0.26 units. Lifetimes grow layer by
            // layer, so core, flare, ember, afterglow and smoke fade in sequence.
            root.EmitBurst(Vector3.up, 110, 0.26f * radius * 0.18f, 0.26f, 0.68f, SpeedForReach(radius * 0.55f, 0.68f, 3.4f),
                SpeedForReach(radius * 0.82f, 0.68f, 3.4f), true, flare);
            // Ember speeds are sized to reach 0.82–1.10 of the radius over their 1.05 s maximum
            // life, so this layer marks the blast edge.
            root.EmitBurst(Vector3.up, 96, 0.20f * radius * 0.18f, 0.40f, 1.05f, SpeedForReach(radius * 0.82f, 1.05f, 3.4f),
                SpeedForReach(radius * 1.10f, 1.05f, 3.4f), true, ember);
            // A second core-coloured layer with the longest fiery lifetimes (up to 1.70 s),
            // reaching up to 1.25 × radius.
            root.EmitBurst(Vector3.up, 70, 0.13f * radius * 0.18f, 0.70f, 1.70f, SpeedForReach(radius * 0.60f, 1.70f, 3.4f),
                SpeedForReach(radius * 1.25f, 1.70f, 3.4f), true, core);
            // Large, slow smoke chunks: only 0.30–0.55 × radius reach, but they live up to 2.10 s,
            // the longest in the effect.
            root.EmitBurst(Vector3.up, 56, 0.42f * radius * 0.18f, 0.95f, 2.10f, SpeedForReach(radius * 0.30f, 2.10f, 3.4f),
                SpeedForReach(radius * 0.55f, 2.10f, 3.4f), true, smoke);
            // The one non-spherical layer. With normal Vector3.up, it fans out in a cone around up
            // instead of over the folded hemisphere.
            root.EmitBurst(Vector3.up, 72, 0.17f * radius * 0.18f, 0.34f, 0.78f, SpeedForReach(radius * 0.92f, 0.78f, 3.4f),
                SpeedForReach(radius * 1.04f, 0.78f, 3.4f), false, ember);
            // Before emitting, each shell moves the root up. Offsets add up, so the second shell
            // fires 0.28 × radius above the start. Particles already emitted simulate in world
            // space and stay where they are.
            root.StartCoroutine(root.DelayedShell(0.07f, Vector3.up * 0.10f * radius, 58,
                0.20f * radius * 0.18f, 3.4f, false, SpeedForReach(radius * 0.55f, 1.05f, 3.4f)));
            // Same drag as the root, so the peakSpeed from SpeedForReach matches the slowdown
            // applied to the shell.
            root.StartCoroutine(root.DelayedShell(0.17f, Vector3.up * 0.18f * radius, 44,
                0.16f * radius * 0.18f, 3.4f, false, SpeedForReach(radius * 0.70f, 1.05f, 3.4f)));
            // Latest particle death is the smoke at 2.10 s (shells end by 0.17 + 1.05 s), so 2.8 s
            // leaves margin.
            root.StartCoroutine(root.Cleanup(2.8f));
        }

        /// <summary>Pickup sparkle shower: a tinted burst and a paler follow-up.</summary>
        public static void SpawnSparkle(Vector3 position, Color tint, float scale = 1f, bool rising = true)
        {
            var root = CreateRoot("Sparkle Burst", position);
            // Sparkle() must wrap the bursts: it switches them to the additive star material and
            // twinkle curves when they are built.
            root.Sparkle();
            // rising false passes Vector3.down. Spherical folding then flips every particle's Y
            // downward, so the shower falls instead of rising.
            root.EmitBurst(rising ? Vector3.up : Vector3.down, 18, 0.30f * scale, 0.35f, 0.75f,
                1.6f * scale, 4.2f * scale, true, tint);
            root.EmitBurst(rising ? Vector3.up : Vector3.down, 10, 0.20f * scale, 0.50f, 1.10f,
                0.8f * scale, 2.4f * scale, true, Color.Lerp(tint, Color.white, 0.55f));
            // Turned off afterwards, which only matters if more bursts are added to this root
            // later.
            root.Sparkle(false);
            // Longest lifetime is 1.10 s, cleared by 1.6 s.
            root.StartCoroutine(root.Cleanup(1.6f));
        }

        /// <summary>Breaks a sampled voxel model into one cube particle per cell, coloured by the
        /// override, the model's own colours or the given colour, with a flash and a sparkle.</summary>
        public static void SpawnVoxelDisintegration(VoxelShatterSampler.VoxelModel model, Matrix4x4 localToWorld, Color colour, Vector3 inheritedVelocity, float force = 1f, Color[] colourOverride = null)
        {
            // A missing or empty model returns before any GameObject is created, so nothing is
            // spawned and nothing needs cleaning up.
            if (model == null || model.Cells == null || model.Cells.Length == 0) return;
            Vector3 origin = localToWorld.MultiplyPoint3x4(model.Centre);
            var root = CreateRoot("Voxel Disintegration", origin);
            // World scale is taken from the length of the transformed X axis only. A non-uniformly
            // scaled model uses its X scale for all cell sizes.
            float scale = localToWorld.MultiplyVector(Vector3.right).magnitude;
            // Floor of 0.02 world units so tiny or zero-scaled models still produce visible cubes
            // and flash sizes.
            float worldCell = Mathf.Max(0.02f, model.CellSize * scale);
            root.EmitDisintegration(model, localToWorld, origin, worldCell, colour, inheritedVelocity, force, colourOverride);
            // Quick pale flash (0.07–0.18 s), worldCell × 0.7 in size, pushed 75% toward white.
            root.EmitBurst(Vector3.up, 12, worldCell * 0.5f * 1.4f, 0.07f, 0.18f, 1.0f, 3.0f, true,
                Color.Lerp(colour, Color.white, 0.75f));
            root.Sparkle();
            root.EmitBurst(Vector3.up, 10, worldCell * 0.5f * 2.2f, 0.28f, 0.65f, 1.2f, 3.4f, true, colour);
            root.Sparkle(false);
            // Cells live up to 2.8 s, minus lifetime lost on each ground collision, so 3.6 s
            // outlasts all of them.
            root.StartCoroutine(root.Cleanup(3.6f));
        }

        /// <summary>
        /// Emits one world-space cube particle per model cell, starting at that cell's world
        /// position, then lets gravity and ground collisions scatter them.
        /// </summary>
        private void EmitDisintegration(VoxelShatterSampler.VoxelModel model, Matrix4x4 localToWorld, Vector3 origin, float worldCell, Color colour, Vector3 inherited, float force, Color[] colourOverride)
        {
            var emitterObject = new GameObject("Voxel Cells");
            emitterObject.transform.SetParent(transform, false);
            var particles = emitterObject.AddComponent<ParticleSystem>();
            var renderer = emitterObject.GetComponent<ParticleSystemRenderer>();
            var main = particles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Sized so every cell fits in one system (at least 16). A smaller limit would silently
            // drop the extra cells passed to Emit.
            main.maxParticles = Mathf.Max(16, model.Cells.Length);
            main.gravityModifier = 1.75f;
            main.startRotation3D = true;
            var emission = particles.emission;
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;

            var rotation = particles.rotationOverLifetime;
            rotation.enabled = true;
            rotation.separateAxes = true;
            // Spin speed is the 3.4 multiplier scaled by the curve: 0 at birth, 35% at a quarter
            // of the life, full at death. Cubes start still and tumble faster as they fall.
            var flight = new ParticleSystem.MinMaxCurve(3.4f, new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(0.25f, 0.35f),
                new Keyframe(1f, 1f)));
            rotation.x = flight;
            rotation.y = flight;
            rotation.z = flight;

            var size = particles.sizeOverLifetime;
            size.enabled = true;
            // Cubes keep full size for 78% of their life, shrink to 0.8 by 92%, then collapse to
            // nothing, so they vanish instead of popping out.
            size.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(0.78f, 1f),
                new Keyframe(0.92f, 0.8f),
                new Keyframe(1f, 0f)));

            var collision = particles.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.World;
            collision.mode = ParticleSystemCollisionMode.Collision3D;
            collision.dampen = new ParticleSystem.MinMaxCurve(0.6f);
            collision.bounce = new ParticleSystem.MinMaxCurve(0.22f);
            collision.lifetimeLoss = new ParticleSystem.MinMaxCurve(0.08f);
            collision.quality = ParticleSystemCollisionQuality.Medium;
            // If a layer named Ground exists, cubes collide with that layer only. Otherwise
            // collidesWith keeps its default mask.
            int ground = LayerMask.NameToLayer("Ground");
            if (ground >= 0) collision.collidesWith = 1 << ground;

            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = VoxelChunkMesh;
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = ChunkMaterial;

            // Starting just above zero keeps the later distance / burstRadius from dividing by
            // zero when every cell sits on the origin.
            float burstRadius = 0.0001f;
            // First pass finds the farthest cell so the second pass can normalise each distance
            // into 0–1.
            for (int j = 0; j < model.Cells.Length; j++)
            {
                float r = Vector3.Distance(localToWorld.MultiplyPoint3x4(model.Cells[j]), origin);
                if (r > burstRadius) burstRadius = r;
            }
            // Second pass emits the cells using the radius found above; the two passes must run in
            // this order.
            for (int i = 0; i < model.Cells.Length; i++)
            {
                Vector3 world = localToWorld.MultiplyPoint3x4(model.Cells[i]);
                Vector3 delta = world - origin;
                float distance = delta.magnitude;
                // A cell at the origin has no outward direction, so it gets a random one.
                Vector3 direction = distance > 0.0001f ? delta / distance : Random.onUnitSphere;
                // Outer cells are pushed harder than cells near the centre.
                float near = Mathf.Clamp01(distance / burstRadius);
                // near is squared, so the push rises slowly at first. A cell at half the radius
                // gets 0.35 + 1.75 × 0.25 ≈ 0.79 × force; an edge cell gets 2.1 × force.
                float radialImpulse = Mathf.Lerp(0.35f, 2.1f, near * near) * force;
                // Inherited velocity is added unscaled by force, so a moving object's pieces keep
                // its motion even at force 0. Colour comes from the override at index i, else the
                // model's colour at i, else the given colour up to 28% toward white, so a shorter
                // array covers only its leading cells.
                var emitParams = new ParticleSystem.EmitParams
                {
                    position = world,
                    velocity = inherited + direction * radialImpulse * Random.Range(0.75f, 1.3f)
                        + Vector3.up * Random.Range(0.1f, 0.9f) * force,
                    startLifetime = Random.Range(1.6f, 2.8f),
                    startSize = worldCell * BlockVisualScale * Random.Range(0.94f, 1.06f),
                    startColor = colourOverride != null && i < colourOverride.Length
                        ? colourOverride[i]
                        : model.Colours != null && i < model.Colours.Length
                            ? model.Colours[i]
                            : Color.Lerp(colour, Color.white, Random.Range(0f, 0.28f)),
                    rotation3D = Vector3.zero
                };
                particles.Emit(emitParams, 1);
            }
            // All particles were already emitted by hand with emission off, so Play just starts
            // their simulation.
            particles.Play();
        }

        /// <summary>Breaks a bounds volume into a shell of hard voxel chunks.</summary>
        public static void SpawnVoxelShatter(Bounds bounds, Color colour, Vector3 inheritedVelocity,
            int chunkCount = 26, float force = 1f)
        {
            var root = CreateRoot("Voxel Shatter", bounds.center);
            // Chunk size follows the average bounds size; a quarter more chunks than requested.
            float size = Mathf.Clamp(Mathf.Max(0.12f,
                (bounds.size.x + bounds.size.y + bounds.size.z) / 3f) * 0.26f, 0.06f, 0.70f) * BlockVisualScale;
            // Mathf.RoundToInt rounds halves to even: the default 26 gives 32.5, which becomes 32
            // chunks.
            int chunks = Mathf.RoundToInt(chunkCount * 1.25f);
            // size already includes BlockVisualScale. For a 1×1×1 box it is 1 × 0.26 × 0.5 = 0.13.
            // Bounds averaging 0.05 floor at 0.12, giving 0.031, which the 0.06 clamp raises to
            // 0.03 after halving.
            root.EmitVoxelChunks(bounds, colour, inheritedVelocity, chunks, size, force);
            // Short pale glints, then a tinted sparkle burst.
            root.EmitBurst(Vector3.up, 14, size * 0.9f, 0.08f, 0.20f, 1.2f, 3.4f, true,
                Color.Lerp(colour, Color.white, 0.70f));
            root.Sparkle();
            root.EmitBurst(Vector3.up, 12, size * 1.6f, 0.30f, 0.70f, 1.4f, 4.0f, true, colour);
            root.Sparkle(false);
            // Chunks live up to 2.6 s, so 3.4 s clears them with margin.
            root.StartCoroutine(root.Cleanup(3.4f));
        }

        /// <summary>
        /// Scatters count cube particles at random points in the box, each flung away from the box
        /// centre and upward, with random tumble.
        /// </summary>
        private void EmitVoxelChunks(Bounds bounds, Color colour, Vector3 inherited, int count,
            float size, float force)
        {
            var emitterObject = new GameObject("Voxel Chunks");
            emitterObject.transform.SetParent(transform, false);
            var particles = emitterObject.AddComponent<ParticleSystem>();
            var renderer = emitterObject.GetComponent<ParticleSystemRenderer>();
            var main = particles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At least 16, and large enough for every requested chunk.
            main.maxParticles = Mathf.Max(16, count);
            main.gravityModifier = 2.1f;
            main.startRotation3D = true;
            var emission = particles.emission;
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;
            var rotation = particles.rotationOverLifetime;
            rotation.enabled = true;
            rotation.separateAxes = true;
            // Each axis gets its own constant spin picked between −4.5 and 4.5, so chunks tumble
            // in different directions.
            rotation.x = new ParticleSystem.MinMaxCurve(-4.5f, 4.5f);
            rotation.y = new ParticleSystem.MinMaxCurve(-4.5f, 4.5f);
            rotation.z = new ParticleSystem.MinMaxCurve(-4.5f, 4.5f);
            var sizeOverLifetime = particles.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Full size until 72% of life, then 0.85 at 88%, then down to zero.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(
                new Keyframe(0.00f, 1f), new Keyframe(0.72f, 1f),
                new Keyframe(0.88f, 0.85f), new Keyframe(1f, 0f)));
            var collision = particles.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.World;
            collision.mode = ParticleSystemCollisionMode.Collision3D;
            collision.dampen = new ParticleSystem.MinMaxCurve(0.55f);
            collision.bounce = new ParticleSystem.MinMaxCurve(0.28f);
            collision.lifetimeLoss = new ParticleSystem.MinMaxCurve(0.12f);
            collision.quality = ParticleSystemCollisionQuality.Medium;
            // Same rule as the disintegration cubes: collide with Ground only when that layer
            // exists.
            int groundLayer = LayerMask.NameToLayer("Ground");
            if (groundLayer >= 0) collision.collidesWith = 1 << groundLayer;

            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = VoxelChunkMesh;
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = ChunkMaterial;

            Vector3 centre = bounds.center;
            Vector3 extents = bounds.extents;
            for (int i = 0; i < count; i++)
            {
                // Points are uniform over the whole box volume, each axis sampled from −extent to
                // +extent.
                Vector3 local = new Vector3(Random.Range(-1f, 1f) * extents.x,
                    Random.Range(-1f, 1f) * extents.y, Random.Range(-1f, 1f) * extents.z);
                Vector3 at = centre + local;
                // A sample almost exactly at the centre has no usable direction and gets a random
                // one.
                Vector3 outward = local.sqrMagnitude > 0.00001f
                    ? local.normalized : Random.onUnitSphere;
                // Outward 1.1–3.2 plus upward 0.4–2.2, both times force; force 0 leaves only the
                // inherited velocity.
                Vector3 bias = outward * Random.Range(1.1f, 3.2f) * force
                    + Vector3.up * Random.Range(0.4f, 2.2f) * force;
                // Unlike disintegration cubes, chunks start at a random orientation and vary in
                // size by 0.62–1.30.
                var emitParams = new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = inherited + bias,
                    startLifetime = Random.Range(1.5f, 2.6f),
                    startSize = size * Random.Range(0.62f, 1.30f),
                    startColor = Color.Lerp(colour, Color.white, Random.Range(0f, 0.30f)),
                    rotation3D = new Vector3(Random.value, Random.value, Random.value) * 360f
                };
                particles.Emit(emitParams, 1);
            }
            // Starts the hand-emitted chunks; nothing more is emitted later.
            particles.Play();
        }

        /// <summary>One shared cube mesh for all voxel chunk particles.</summary>
        private static Mesh VoxelChunkMesh
        {
            get
            {
                // Returns the cached mesh once the first read has stored a non-null value.
                if (_voxelChunkMesh != null) return _voxelChunkMesh;
                _voxelChunkMesh = PrimitiveMeshCache.Cube;
                return _voxelChunkMesh;
            }
        }

        private static Material ChunkMaterial
        {
            get
            {
                if (_chunkMaterial != null) return _chunkMaterial;
                // URP's unlit particle shader when available, otherwise the built-in sprite
                // shader.
                var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                             ?? Shader.Find("Sprites/Default");
                _chunkMaterial = new Material(shader) { name = "Runtime Voxel Chunk" };
                _chunkMaterial.hideFlags = HideFlags.HideAndDontSave;
                // _Surface 0 selects an opaque surface when the shader has that property. No
                // texture is assigned, so cubes show the particle colour only.
                if (_chunkMaterial.HasProperty("_Surface")) _chunkMaterial.SetFloat("_Surface", 0);
                return _chunkMaterial;
            }
        }

        /// <summary>Player firework: four bursts in random palette colours and four delayed shells.</summary>
        public static void SpawnFirework(Vector3 position, float scale = 1f)
        {
            var root = CreateRoot("Player Pixel Firework", position);
            // No tint, so each particle takes a random Palette colour.
            root.EmitBurst(Vector3.up, 48, 0.22f * scale, 0.18f, 0.48f, 2.4f * scale, 6.0f * scale, true);
            // Fastest layer (10–16 × scale) with short lives, giving the outer streaks.
            root.EmitBurst(Vector3.up, 54, 0.13f * scale, 0.24f, 0.56f, 10.0f * scale, 16.0f * scale, true);
            root.EmitBurst(Vector3.up, 104, 0.145f * scale, 0.70f, 1.45f, 5.0f * scale, 12.5f * scale, true);
            root.Sparkle();
            root.EmitBurst(Vector3.up, 72, 0.11f * scale, 0.85f, 1.80f, 3.2f * scale, 9.0f * scale, true);
            root.Sparkle(false);
            // Delayed shells at offsets around the first burst.
            root.StartCoroutine(root.DelayedShell(0.055f, new Vector3(0.38f, 0.22f, 0.0f) * scale,
                62, 0.12f * scale, peakSpeed: 8.5f));
            // Offsets add to the already-moved root. Per unit scale the shells fire at (0.38,
            // 0.22, 0), then (0, 0.70, 0.18), (0.12, 1.42, −0.06) and (0.04, 1.84, 0.24).
            root.StartCoroutine(root.DelayedShell(0.110f, new Vector3(-0.38f, 0.48f, 0.18f) * scale,
                 58, 0.105f * scale, peakSpeed: 8.5f));
            // sparkle: true makes DelayedShell build this shell with the star material, then
            // switch it off again.
            root.StartCoroutine(root.DelayedShell(0.170f, new Vector3(0.12f, 0.72f, -0.24f) * scale,
                52, 0.14f * scale, sparkle: true, peakSpeed: 8.5f));
            // Shells use peakSpeed 8.5 with no scale factor, so they fly at 3.485–8.5 whatever
            // scale is; drag defaults to 0.
            root.StartCoroutine(root.DelayedShell(0.260f, new Vector3(-0.08f, 0.42f, 0.3f) * scale,
                40, 0.12f * scale, sparkle: true, peakSpeed: 8.5f));
            // Last particles die by about 1.80 s (main bursts) or 0.26 + 1.05 s (final shell),
            // inside 3.1 s.
            root.StartCoroutine(root.Cleanup(3.1f));
        }

        /// <summary>
        /// Creates a new unparented GameObject at the position and returns its new component.
        /// Callers use it as a builder that owns every emitter and coroutine of one effect.
        /// </summary>
        private static MobilePixelFirework CreateRoot(string name, Vector3 position)
        {
            var rootObject = new GameObject(name);
            rootObject.transform.position = position;
            return rootObject.AddComponent<MobilePixelFirework>();
        }

        /// <summary>Firework on the unscaled clock, with every emitter placed on the given layer.</summary>
        public static void SpawnUnscaledExplosion(Vector3 position, float scale, int layer)
        {
            var root = CreateRoot("Replay Explosion", position);
            // Both flags must be set before the first EmitBurst, which reads them while building
            // each emitter.
            root._unscaled = true;
            root._layer = layer;
            // The root gets the layer too; _layer passes it on to each child emitter.
            root.gameObject.layer = layer;
            root.EmitBurst(Vector3.up, 52, 0.24f * scale, 0.20f, 0.55f,  2.6f * scale,  6.5f * scale, true);
            root.EmitBurst(Vector3.up, 58, 0.14f * scale, 0.26f, 0.62f, 11.0f * scale, 17.0f * scale, true);
            root.EmitBurst(Vector3.up, 96, 0.15f * scale, 0.75f, 1.50f,  5.2f * scale, 12.0f * scale, true);
            root.Sparkle();
            root.EmitBurst(Vector3.up, 64, 0.12f * scale, 0.90f, 1.90f,  3.4f * scale, 9.5f * scale, true);
            root.Sparkle(false);
            // Cleanup waits in real time, so this effect is removed on schedule even when game
            // time is slowed or stopped.
            root.StartCoroutine(root.Cleanup(3.1f));
        }

        /// <summary>
        /// Waits, moves the root by offset, then emits one spherical burst with lifetimes 0.40–1.05
        /// s and speeds from 0.41 × peakSpeed up to peakSpeed. It runs on the root, so destroying
        /// the root stops any shell that has not fired.
        /// </summary>
        private System.Collections.IEnumerator DelayedShell(float delay, Vector3 offset, int count,
            float size, float drag = 0f, bool sparkle = false, float peakSpeed = 8.5f)
        {
            // Realtime wait so the shell still fires when time is scaled or paused.
            yield return new WaitForSecondsRealtime(delay);
            // Moves the root itself, so later shells and bursts start from the new position.
            transform.position += offset;
            // Overwrites any drag set by Drag(); the rocket passes 3.4 to keep it, the firework's
            // default 0 turns drag off.
            _drag = drag;
            _sparkle = sparkle;
            // Speeds range from 0.41 × peakSpeed to peakSpeed; with 8.5 that is about 3.49–8.5.
            EmitBurst(Vector3.up, count, size, 0.40f, 1.05f, peakSpeed * 0.41f, peakSpeed, true);
            // _sparkle is reset here but _drag is not, so the shell's drag stays on the root.
            _sparkle = false;
        }

        /// <summary>
        /// Both setters return this so calls can be chained, as the rocket does with Drag.
        /// </summary>
        private MobilePixelFirework Sparkle(bool on = true) { _sparkle = on; return this; }
        private MobilePixelFirework Drag(float dampenPerSecond) { _drag = dampenPerSecond; return this; }

        /// <summary>
        /// Creates one child billboard ParticleSystem and emits count particles from the root
        /// position. Its material, drag, layer and clock come from the root's flags at the moment
        /// of the call.
        /// </summary>
        private void EmitBurst(Vector3 normal, int count, float size, float lifeMin, float lifeMax,
            float speedMin, float speedMax, bool spherical, Color? tint = null)
        {
            var emitterObject = new GameObject("Billboard Pixels");
            emitterObject.transform.SetParent(transform, false);
            // -1 leaves the emitter on the layer a new GameObject gets by default.
            if (_layer >= 0) emitterObject.layer = _layer;
            var particles = emitterObject.AddComponent<ParticleSystem>();
            var renderer = emitterObject.GetComponent<ParticleSystemRenderer>();
            var main = particles.main;
            main.loop = false;
            main.useUnscaledTime = _unscaled;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At least 48 slots so small bursts still fit.
            main.maxParticles = Mathf.Max(48, count);
            // Spherical bursts fall harder (0.65) than cone-shaped hit sparks (0.25).
            main.gravityModifier = spherical ? 0.65f : 0.25f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var emission = particles.emission;
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;
            var sizeOverLifetime = particles.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Starts at a quarter size and pops to full by 8% of life, eases to 0.8 by 72%, then
            // shrinks to zero.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(
                new Keyframe(0f, 0.25f), new Keyframe(0.08f, 1f), new Keyframe(0.72f, 0.8f), new Keyframe(1f, 0f)));

            // A drag set on the root (rocket explosion) slows the burst down over its lifetime.
            if (_drag > 0f)
            {
                // Only enabled when _drag is set, so undragged bursts keep their launch speed
                // apart from gravity.
                var limit = particles.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.separateAxes = false;
                limit.dampen = 0f;
                limit.drag = new ParticleSystem.MinMaxCurve(_drag);
                limit.multiplyDragByParticleSize = false;
                // Drag not multiplied by velocity slows each particle exponentially, matching
                // the model in SpeedForReach.
                limit.multiplyDragByParticleVelocity = false;
            }
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            // Newest particles draw on top, so fresh sparks cover older, fading ones.
            renderer.sortMode = ParticleSystemSortMode.YoungestInFront;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The material is chosen when the emitter is built; changing _sparkle later does not
            // change emitters already made.
            renderer.sharedMaterial = _sparkle ? SparkleMaterial : PixelMaterial;

            // Twinkle only: each mote grows to a quick bright apex then shrinks to nearly
            // nothing for a few frames before fading, so it reads as a star catching light
            // rather than a flat disc.
            if (_sparkle)
            {
                // Random spin of up to ±3.2 around the view axis so the star points turn.
                var spin = particles.rotationOverLifetime;
                spin.enabled = true;
                spin.z = new ParticleSystem.MinMaxCurve(-3.2f, 3.2f);
                // Replaces the default curve set above. It rises to 1.15 at 16%, dips to 0.55,
                // swells back to 0.95 at 70%, then goes to zero.
                sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(
                    new Keyframe(0f, 0.1f), new Keyframe(0.16f, 1.15f), new Keyframe(0.45f, 0.55f),
                    new Keyframe(0.70f, 0.95f), new Keyframe(1f, 0f)));
            }
            // Each particle is emitted separately so every one gets its own direction, speed,
            // life, size and colour.
            for (int i = 0; i < count; i++)
            {
                Vector3 worldDirection;
                if (spherical)
                {
                    // Lifted toward the normal's side of Y so burst halves travel up (or down)
                    // instead of out the sides.
                    worldDirection = Random.onUnitSphere;
                    // Y is folded to the side of the normal and given a 0.1 floor, so spherical
                    // bursts fire upward, or downward when SpawnSparkle passes Vector3.down.
                    worldDirection.y = (Mathf.Abs(worldDirection.y) * 0.9f + 0.1f) * (normal.y < 0f ? -1f : 1f);
                    // Example: a random (0.6, −0.8, 0) with an upward normal gets y = 0.8 × 0.9 +
                    // 0.1 = 0.82 and normalises to about (0.59, 0.81, 0). Y before normalising is
                    // never below 0.1, so no particle travels exactly horizontal.
                    worldDirection.Normalize();
                }
                else
                {
                    // Slerping 48% toward a random direction keeps particles in a wide cone around
                    // the normal rather than a full sphere.
                    Vector3 mixed = Vector3.Slerp(normal, Random.onUnitSphere, 0.48f);
                    worldDirection = mixed.normalized;
                }
                // Each particle starts within 0.35 × size of the root. A tint is lightened by up
                // to 22% toward white; otherwise a random Palette colour is used.
                var emitParams = new ParticleSystem.EmitParams
                {
                    position = transform.position + Random.insideUnitSphere * size * 0.35f,
                    velocity = worldDirection * Random.Range(speedMin, speedMax),
                    startLifetime = Random.Range(lifeMin, lifeMax),
                    startSize = size * Random.Range(0.7f, 1.35f),
                    startColor = tint.HasValue
                        ? Color.Lerp(tint.Value, Color.white, Random.Range(0f, 0.22f))
                        : Palette[Random.Range(0, Palette.Length)],
                    rotation = Random.Range(0f, Mathf.PI * 2f)
                };
                particles.Emit(emitParams, 1);
            }
            particles.Play();
        }

        /// <summary>
        /// Emits count view-facing dust motes that spread mostly sideways along the surface plane
        /// and rise slightly. It ignores _layer, _unscaled and _sparkle.
        /// </summary>
        private void EmitDust(Vector3 normal, int count, float size, float lifeMin, float lifeMax)
        {
            var emitterObject = new GameObject("Billboard Dust");
            emitterObject.transform.SetParent(transform, false);
            var particles = emitterObject.AddComponent<ParticleSystem>();
            var renderer = emitterObject.GetComponent<ParticleSystemRenderer>();
            var main = particles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Exactly count slots, so every mote fits.
            main.maxParticles = count;
            // Slight negative gravity lets the dust drift upward.
            main.gravityModifier = -0.045f;
            var emission = particles.emission;
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;
            var sizeOverLifetime = particles.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(
                new Keyframe(0f, 0.25f), new Keyframe(0.22f, 1f),
                new Keyframe(0.72f, 0.88f), new Keyframe(1f, 0f)));
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = PixelMaterial;
            Color[] dustPalette = { new Color(0.58f,0.48f,0.36f), new Color(0.72f,0.64f,0.5f), new Color(0.36f,0.4f,0.46f), new Color(0.82f,0.78f,0.68f) };
            // Same fallback as the callers: a near-zero normal is treated as straight up.
            Vector3 surfaceNormal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            for (int i = 0; i < count; i++)
            {
                // Projecting a random direction onto the surface plane gives a sideways heading.
                // If the random direction is almost parallel to the normal, the projection is near
                // zero, normalised gives a zero vector, and that mote only rises along the normal.
                Vector3 tangential = Vector3.ProjectOnPlane(Random.onUnitSphere, surfaceNormal).normalized;
                // Sideways speed (0.4–2.1) can exceed the rise along the normal (0.45–1.45), so
                // the puff spreads flat. Colours come only from the four-entry dust palette.
                var emitParams = new ParticleSystem.EmitParams
                {
                    position = transform.position + tangential * Random.Range(0f, 0.08f),
                    velocity = surfaceNormal * Random.Range(0.45f, 1.45f) + tangential * Random.Range(0.4f, 2.1f),
                    startLifetime = Random.Range(lifeMin, lifeMax),
                    startSize = size * Random.Range(0.65f, 1.55f),
                    startColor = dustPalette[Random.Range(0, dustPalette.Length)],
                    rotation = Random.Range(0f, Mathf.PI * 2f)
                };
                particles.Emit(emitParams, 1);
            }
            particles.Play();
        }

        /// <summary>
        /// Transparent URP material with an all-white 8×8 texture, so each billboard's look comes
        /// entirely from its particle colour.
        /// </summary>
        private static Material PixelMaterial
        {
            get
            {
                if (_pixelMaterial != null) return _pixelMaterial;
                var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                             ?? Shader.Find("Sprites/Default");
                _pixelMaterial = new Material(shader) { name = "Runtime Mobile Pixel Billboard" };
                _pixelMaterial.hideFlags = HideFlags.HideAndDontSave;
                _pixelMaterial.mainTexture = CreatePixelTexture();
                // When the shader has these properties, _Surface 1 makes it transparent and _Blend
                // 0 uses normal alpha blending.
                if (_pixelMaterial.HasProperty("_Surface")) _pixelMaterial.SetFloat("_Surface", 1f);
                if (_pixelMaterial.HasProperty("_Blend")) _pixelMaterial.SetFloat("_Blend", 0f);
                return _pixelMaterial;
            }
        }

        /// <summary>Additive four-pointed star material for sparkle bursts.</summary>
        private static Material SparkleMaterial
        {
            get
            {
                if (_sparkleMaterial != null) return _sparkleMaterial;
                var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                             ?? Shader.Find("Sprites/Default");
                _sparkleMaterial = new Material(shader) { name = "Runtime Sparkle Star" };
                _sparkleMaterial.hideFlags = HideFlags.HideAndDontSave;
                _sparkleMaterial.mainTexture = CreateSparkleTexture();
                if (_sparkleMaterial.HasProperty("_Surface")) _sparkleMaterial.SetFloat("_Surface", 1f); // Transparent
                // Additive blending: transparent parts of the star add nothing to the scene.
                if (_sparkleMaterial.HasProperty("_Blend")) _sparkleMaterial.SetFloat("_Blend", 2f); // Additive
                // The premultiply keyword and the One/One blend are set directly, so additive
                // output does not depend on _Blend being present; the colour is weighted by alpha once.
                _sparkleMaterial.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                // Source and destination factors of One add the star's colour onto whatever is
                // behind it.
                _sparkleMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                _sparkleMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                // Depth writes are off so overlapping stars do not hide each other.
                _sparkleMaterial.SetInt("_ZWrite", 0);
                _sparkleMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                return _sparkleMaterial;
            }
        }

        /// <summary>Soft four-pointed star with a faint diagonal cross sheen.</summary>
        private static Texture2D CreateSparkleTexture()
        {
            // 32×32 alpha-only star; RGB stays white so the particle colour tints it.
            const int size = 32;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
            texture.name = "Runtime Sparkle Star";
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps each pixel centre into −1..1 on both axes; pixel 15 of 32 gives
                    // (15.5/32) × 2 − 1 = −0.03125.
                    float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
                    // Round Gaussian glow at the centre.
                    float core = Mathf.Exp(-(u * u + v * v) / 0.012f);
                    // h is a thin horizontal streak that tapers linearly to zero at the left and
                    // right edges; w is the same streak rotated to vertical.
                    float h = Mathf.Exp(-(v * v) / 0.0016f) * Mathf.Max(0f, 1f - Mathf.Abs(u));
                    float w = Mathf.Exp(-(u * u) / 0.0016f) * Mathf.Max(0f, 1f - Mathf.Abs(v));
                    // r and s are coordinates rotated 45°, so d adds two thinner diagonal streaks
                    // at 0.4 strength.
                    float r = (u + v) * 0.70710677f, s = (u - v) * 0.70710677f;
                    float d = Mathf.Exp(-(r * r) / 0.0012f) * Mathf.Max(0f, 1f - Mathf.Abs(s)) * 0.4f
                        + Mathf.Exp(-(s * s) / 0.0012f) * Mathf.Max(0f, 1f - Mathf.Abs(r)) * 0.4f;
                    // Terms are summed and clamped, so near the centre, where several exceed 1
                    // together, alpha saturates at 255.
                    byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(core + h * 0.85f + w * 0.85f + d) * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, alpha);
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps to rebuild, and the texture is marked no longer readable, so the CPU copy
            // of its pixels is released after upload.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Opaque white 8×8 texture with point filtering, so pixel billboards render as hard-edged
        /// squares.
        /// </summary>
        private static Texture2D CreatePixelTexture()
        {
            const int size = 8;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
            texture.name = "Runtime Hard Pixel"; texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp; texture.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, 255);
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Waits in real time so effects are still removed when time is scaled or stopped.
        /// </summary>
        private IEnumerator Cleanup(float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            // Destroying the root also destroys every child emitter and stops its remaining
            // coroutines, including shells that have not fired yet.
            Object.Destroy(gameObject);
        }
    }
}
