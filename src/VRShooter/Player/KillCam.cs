/*
 * Records a short rolling history of every player, enemy and projectile. When a player dies, it
 * replays that history as a cinematic from a temporary camera. While idle, Update samples each
 * actor's position and rotation about twenty times a second into a Subject keyed by instance ID.
 * On first sight it captures either a prefab template or copies of the actor's meshes. PlayAndWait
 * starts the Run coroutine, which builds a camera and overlay, turns tracked subjects into ghosts
 * on the kill-cam layer, hides live renderers, HUD canvases and other cameras, and steps the
 * ghosts through the recorded samples while the camera orbits between victim and killer; a burst
 * then marks the death, and TearDown restores what was hidden and clears all recorded history.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.InputSystem;
using VRShooter.Net;

namespace VRShooter.Player
{
    /// <summary>
    /// Kill cam. Every live actor's transform is sampled into a rolling window;
    /// on a player's death a separate camera orbits ghost copies of the actors
    /// replaying the fatal exchange - all on unscaled time.
    ///
    /// Records are keyed by GameObject, and a death anchors at the victim's last
    /// recorded position rather than wherever the player object has been moved
    /// since, so the last thing on screen is the moment of death.
    /// </summary>
    public sealed class KillCam : MonoBehaviour
    {
        /// <summary>Rolling history length.</summary>
        public const float HistorySeconds = 3.2f;
        /// <summary>
        /// Samples per second of real time. Together with HistorySeconds it fixes the track length
        /// at ceil(3.2 × 20) = 64 samples.
        /// </summary>
        private const float SampleRate = 20f;     // new frame every 1/20 s (50 ms)
        /// <summary>
        /// Replay rate relative to recording. Each 50 ms sample is held for 1 / (20 × 0.62) ≈ 0.081
        /// s, so a full 64-sample history plays back in about 5.2 s.
        /// </summary>
        private const float PlaybackSpeed = 0.62f;
        // The beat held after the killshot, still out in the world.
        private const float HoldSeconds = 0.85f;
        /// <summary>
        /// Real-time wait, in seconds, between Run starting and the rig being built. Nothing is
        /// hidden or frozen until it ends.
        /// </summary>
        private const float LeadIn = 0.35f;

        // Presses of Fire needed to skip. The first one is far more likely to be
        // the trigger squeeze that KILLED you or the tap that respawns you, so it
        // must never count by itself.
        private const int SkipPresses = 2;

        // -- Networked co-op tuning: a shorter, quicker replay --
        private const float NetHistorySeconds = 1.7f;
        /// <summary>
        /// In a session each sample lasts 1 / (20 × 0.9) ≈ 0.056 s. Only ceil(1.7 × 20) = 34
        /// samples are shown, about 1.9 s of replay.
        /// </summary>
        private const float NetPlaybackSpeed = 0.9f;
        /// <summary>
        /// Online counterparts of HoldSeconds and LeadIn, chosen by Run whenever a session was
        /// active when it started.
        /// </summary>
        private const float NetHoldSeconds = 0.3f;
        private const float NetLeadIn = 0.15f;

        /// <summary>
        /// Read once at the start of Run. The whole replay keeps that choice even if the session
        /// state changes midway.
        /// </summary>
        private static bool InSession => EnemyNetworkSync.SessionActive;

        // A replay that never completes must not leave the screen black forever.
        private const float Watchdog = 12f;

        /// <summary>
        /// True from Begin until Run's finally block clears _playing. False when no instance
        /// exists.
        /// </summary>
        public static bool IsPlaying => _instance != null && _instance._playing;

        /// <summary>
        /// The single live component. Awake destroys any second one, and OnDestroy clears this
        /// slot.
        /// </summary>
        private static KillCam _instance;
        /// <summary>
        /// A layer of this name must exist in the project. BuildRig and BuildGhosts give up without
        /// it, and every ghost, marker and burst is drawn on it.
        /// </summary>
        public const string GhostLayerName = "KillCam";

        /// <summary>
        /// Global sample counter, advanced at the start of each Sample before anything is recorded.
        /// The first sample is therefore 1, and Run clamps its oldest frame to 1.
        /// </summary>
        private int _sampleIndex;
        /// <summary>
        /// Unscaled seconds since the last sample. It is reset to zero rather than reduced, so the
        /// real spacing rounds up to whole rendered frames.
        /// </summary>
        private float _sampleTimer;
        /// <summary>
        /// Set in Begin and cleared in Run's finally block. While it is true, Update records
        /// nothing and the history stays as it was at death.
        /// </summary>
        private bool _playing;

        /// <summary>
        /// Resources path of the avatar prefab used as the template for players that carry a
        /// PlayerAvatarAnimator.
        /// </summary>
        private const string PlayerAvatarPath = "AstroDude/PlayerAvatar";

        /// <summary>
        /// Re-enables only the canvases HideLiveHUD turned off, skipping any destroyed meanwhile.
        /// It then forgets them, so a second call does nothing.
        /// </summary>
        private void RestoreLiveHUD()
        {
            for (int i = 0; i < _hiddenCanvases.Count; i++)
            {
                if (_hiddenCanvases[i] != null)
                    _hiddenCanvases[i].enabled = true;
            }
            _hiddenCanvases.Clear();
        }

        /// <summary>
        /// Camera.allCameras lists only enabled cameras, so RestoreLiveCameras later turns back on
        /// exactly the ones switched off here. This must run after BuildRig so _camera exists and
        /// is excluded; cameras under this object are left on.
        /// </summary>
        private void SuspendLiveCameras()
        {
            Camera[] cameras = Camera.allCameras;
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];
                if (cam == null || cam == _camera) continue;
                if (cam.transform.IsChildOf(transform)) continue;
                cam.enabled = false;
                _suspendedCameras.Add(cam);
            }
        }

        /// <summary>
        /// Undoes SuspendLiveCameras. Destroyed cameras are skipped, and the list is emptied so the
        /// restore happens once.
        /// </summary>
        private void RestoreLiveCameras()
        {
            for (int i = 0; i < _suspendedCameras.Count; i++)
            {
                if (_suspendedCameras[i] != null)
                    _suspendedCameras[i].enabled = true;
            }
            _suspendedCameras.Clear();
        }

        /// <summary>
        /// Creates the singleton on demand. AddComponent runs Awake at once, so _instance is set
        /// before Ensure returns.
        /// </summary>
        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("~Kill Cam");
            _instance = go.AddComponent<KillCam>();
        }

        /// <summary>
        /// Starts the replay for a death and waits until it has finished, giving
        /// up after fourteen seconds of real time.
        /// </summary>
        public static IEnumerator PlayAndWait(Transform victim, GameObject killer, string cause)
        {
            Ensure();
            if (_instance == null) yield break;

            // Begin returns without starting anything when a replay is already running or nothing
            // has been recorded. In the first case the loop below waits on the running replay; in
            // the second, _playing stays false and the loop ends at once.
            _instance.Begin(victim, killer, cause);

            float waited = 0f;
            // Counts unscaled time, so the wait keeps advancing while Run holds Time.timeScale at
            // zero.
            while (_instance != null && _instance._playing && waited < 14f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        private void Begin(Transform victim, GameObject killer, string cause)
        {
            // A second death during a replay is ignored rather than queued.
            if (_playing) return;
            // With no recorded subjects there is nothing to ghost. This is also the state right
            // after a replay, because TearDown empties the history.
            if (_subjects.Count == 0) return;

            _playing = true;
            StartCoroutine(Run(victim, killer, cause));
        }

        /// <summary>
        /// Maps the dying transform to its recorded subject through the same body root that Sample
        /// records players under. The body, a child or a parent may be passed; returns null when
        /// the victim was never sampled.
        /// </summary>
        private KillCam.Subject ResolveVictimSubject(Transform victim)
        {
            if (victim == null) return null;

            // PlayerHealth is looked for on the victim first, then its parents, then its children
            // including inactive ones.
            PlayerHealth health = victim.GetComponent<PlayerHealth>();
            if (health == null) health = victim.GetComponentInParent<PlayerHealth>();
            if (health == null) health = victim.GetComponentInChildren<PlayerHealth>(true);

            GameObject body = ResolveBodyRoot(health);
            if (body == null) return null;

            KillCam.Subject subject;
            return _subjects.TryGetValue(body.GetInstanceID(), out subject) ? subject : null;
        }

        /// <summary>
        /// Picks a prefab to clone for the replay and stores where it sits relative to the actor
        /// root. Enemies use their definition prefab placed at the root itself; players use the
        /// avatar resource placed at their PlayerAvatarAnimator. Template stays null when neither
        /// applies, which makes Record fall back to CaptureGeometry.
        /// </summary>
        private static void ResolveTemplate(GameObject go, KillCam.Subject subject)
        {
            Transform avatarSocket = null;
            GameObject template = null;

            EnemyBase enemy = go.GetComponent<EnemyBase>();
            if (enemy != null && enemy.definition != null && enemy.definition.prefab != null)
            {
                template = enemy.definition.prefab;
                avatarSocket = go.transform;
            }
            else
            {
                PlayerAvatarAnimator animator = go.GetComponentInChildren<PlayerAvatarAnimator>(true);
                if (animator != null)
                {
                    template = Resources.Load<GameObject>(PlayerAvatarPath);
                    avatarSocket = animator.transform;
                }
            }
            if (template == null || avatarSocket == null) return;

            subject.Template = template;
            // Offset and rotation are stored in the root's local frame, so once ApplyFrame puts
            // the ghost root at a recorded pose the clone lands where the socket was. Example:
            // root at (10,0,0) yawed 90°, socket at (10,1,2); the world delta (0,1,2) becomes
            // local (-2,1,0).
            subject.TemplateOffset = Quaternion.Inverse(go.transform.rotation)
                                     * (avatarSocket.position - go.transform.position);
            subject.TemplateRotation = Quaternion.Inverse(go.transform.rotation)
                                       * avatarSocket.rotation;

            // A zero axis in the lossy scale is replaced by 1 so the clone is never flattened to
            // nothing. For example, (2, 0, 2) becomes (2, 1, 2).
            Vector3 socketScale = avatarSocket.lossyScale;
            subject.TemplateScale = new Vector3(
                Mathf.Approximately(socketScale.x, 0f) ? 1f : socketScale.x,
                Mathf.Approximately(socketScale.y, 0f) ? 1f : socketScale.y,
                Mathf.Approximately(socketScale.z, 0f) ? 1f : socketScale.z);

            // Property blocks are captured per renderer in GetComponentsInChildren order.
            // ApplyCapturedLook matches them to the clone's renderers by that same index when it
            // cannot walk the live renderers.
            Renderer[] srcRenderers = go.GetComponentsInChildren<Renderer>(true);
            MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[srcRenderers.Length];
            for (int i = 0; i < srcRenderers.Length; i++)
                blocks[i] = CapturedBlock(srcRenderers[i]);
            subject.Blocks = blocks;
        }
        /// <summary>
        /// Snapshots the actor's visible meshes at first sighting as meshes plus matrices relative
        /// to its root; used for actors with no template. Static meshes keep their shared asset,
        /// while skinned meshes are baked in their current pose into new meshes this subject owns
        /// and must release. An actor with nothing drawable gets a single sphere.
        /// </summary>
        private static void CaptureGeometry(GameObject go, KillCam.Subject subject)
        {
            List<Mesh> meshes = new List<Mesh>();
            List<Matrix4x4> offsets = new List<Matrix4x4>();
            List<Material[]> materials = new List<Material[]>();
            List<MaterialPropertyBlock> blocks = new List<MaterialPropertyBlock>();
            List<Mesh> owned = new List<Mesh>();
            // Converts world space into the actor root's space. Every offset below is expressed
            // against it.
            Matrix4x4 toRoot = go.transform.worldToLocalMatrix;

            Vector3 rootScale = go.transform.lossyScale;
            // Zero scale axes become 1, as with the template scale. BuildGhosts applies this as
            // the ghost root's scale, undoing the root scale folded into toRoot.
            subject.RootScale = new Vector3(
                Mathf.Approximately(rootScale.x, 0f) ? 1f : rootScale.x,
                Mathf.Approximately(rootScale.y, 0f) ? 1f : rootScale.y,
                Mathf.Approximately(rootScale.z, 0f) ? 1f : rootScale.z);

            MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null) continue;

                MeshRenderer rend = filter.GetComponent<MeshRenderer>();
                if (rend == null) continue;

                // Parts under a camera and collision-proxy objects are left out of the captured
                // body.
                if (IsViewmodel(filter.transform, go.transform)) continue;
                if (IsCollisionProxy(filter.transform)) continue;
                meshes.Add(filter.sharedMesh);
                // Renderer-to-root matrix. Composed with the ghost root's transform, it puts the
                // part back where it was on the live actor.
                offsets.Add(toRoot * filter.transform.localToWorldMatrix);
                materials.Add(rend.sharedMaterials);
                blocks.Add(CapturedBlock(rend));
            }

            SkinnedMeshRenderer[] skins = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skins.Length; i++)
            {
                SkinnedMeshRenderer skin = skins[i];
                if (skin == null || skin.sharedMesh == null) continue;
                if (IsViewmodel(skin.transform, go.transform)) continue;

                // The baked mesh already has root-space vertices, hence the identity offset. Only
                // baked meshes go into owned, so ReleaseOwnedMeshes never destroys a shared asset.
                Mesh baked = SkinToRoot(skin, toRoot);
                if (baked != null && baked.vertexCount > 0)
                {
                    meshes.Add(baked);
                    owned.Add(baked);
                    offsets.Add(Matrix4x4.identity);
                }
                else
                {
                    // When baking fails or yields no vertices, the unskinned shared mesh is used
                    // instead, shifted so its bounds centre lands on the renderer's origin.
                    if (baked != null) UnityEngine.Object.Destroy(baked);
                    meshes.Add(skin.sharedMesh);
                    Matrix4x4 rendererToRoot = toRoot * skin.transform.localToWorldMatrix;
                    offsets.Add(rendererToRoot * Matrix4x4.Translate(-skin.sharedMesh.bounds.center));
                }
                materials.Add(skin.sharedMaterials);
                blocks.Add(CapturedBlock(skin));
            }
            // Sphere placeholder: scaled 0.45 for shots and 1.1 for everything else. Its null
            // material entry makes BuildGhosts use the tinted ghost material.
            if (meshes.Count == 0)
            {
                meshes.Add(VRShooter.Core.PrimitiveMeshCache.Sphere);
                float scale = subject.Kind == KillCam.Kind.Shot ? 0.45f : 1.1f;
                offsets.Add(Matrix4x4.Scale(Vector3.one * scale));
                materials.Add(null);
                blocks.Add(null);
            }

            // Meshes, Offsets, Materials and Blocks stay index-aligned, one entry per part, which
            // BuildGhosts relies on when pairing them.
            subject.Meshes = meshes.ToArray();
            subject.Offsets = offsets.ToArray();
            subject.Materials = materials.ToArray();
            subject.Blocks = blocks.ToArray();
            subject.OwnedMeshes = owned.ToArray();
        }
        /// <summary>
        /// CPU skinning of the current pose straight into the actor root's space. Returns null when
        /// bones, bind poses or weights do not line up with the mesh, which sends the caller to its
        /// unbaked fallback.
        /// </summary>
        private static Mesh SkinToRoot(SkinnedMeshRenderer skinned, Matrix4x4 worldToRoot)
        {
            Mesh src = skinned.sharedMesh;
            Transform[] bones = skinned.bones;
            if (src == null || bones == null || bones.Length == 0) return null;

            Matrix4x4[] bindposes = src.bindposes;
            if (bindposes == null || bindposes.Length != bones.Length) return null;

            BoneWeight[] weights = src.boneWeights;
            Vector3[] srcVerts = src.vertices;
            if (srcVerts == null || weights == null || weights.Length != srcVerts.Length) return null;

            // Each correction maps a bind-pose vertex through its bone's current world transform
            // into root space. A missing bone gets the zero matrix, so its share of any vertex
            // collapses to the root origin.
            Matrix4x4[] corrections = new Matrix4x4[bones.Length];
            for (int b = 0; b < bones.Length; b++)
            {
                corrections[b] = bones[b] != null
                    ? worldToRoot * bones[b].localToWorldMatrix * bindposes[b]
                    : Matrix4x4.zero;
            }

            Vector3[] srcNormals = src.normals;
            bool hasNormals = srcNormals != null && srcNormals.Length == srcVerts.Length;

            Vector3[] verts = new Vector3[srcVerts.Length];
            Vector3[] normals = hasNormals ? new Vector3[srcVerts.Length] : null;

            for (int v = 0; v < srcVerts.Length; v++)
            {
                BoneWeight w = weights[v];
                Vector3 p = srcVerts[v];
                // Linear blend of up to four bone influences. Influence 0 is always applied; the
                // other three are skipped when their weight is zero.
                Vector3 blendedPos = corrections[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0;
                if (w.weight1 > 0f) blendedPos += corrections[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1;
                if (w.weight2 > 0f) blendedPos += corrections[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2;
                if (w.weight3 > 0f) blendedPos += corrections[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
                verts[v] = blendedPos;

                if (hasNormals)
                {
                    Vector3 n = srcNormals[v];
                    Vector3 blendedNormal = corrections[w.boneIndex0].MultiplyVector(n) * w.weight0;
                    if (w.weight1 > 0f) blendedNormal += corrections[w.boneIndex1].MultiplyVector(n) * w.weight1;
                    if (w.weight2 > 0f) blendedNormal += corrections[w.boneIndex2].MultiplyVector(n) * w.weight2;
                    if (w.weight3 > 0f) blendedNormal += corrections[w.boneIndex3].MultiplyVector(n) * w.weight3;
                    // A near-zero blended normal falls back to straight up rather than a zero
                    // vector. This happens when influences cancel or zero-matrix bones are
                    // involved.
                    normals[v] = blendedNormal.sqrMagnitude > 1e-8f ? blendedNormal.normalized : Vector3.up;
                }
            }

            Mesh baked = new Mesh
            {
                name = "KillCamSkin"
            };
            // 16-bit indices cannot address this many vertices, so larger meshes switch to 32-bit
            // indices before any triangles are set.
            if (srcVerts.Length > 65534) baked.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            baked.vertices = verts;

            Color32[] srcColors = src.colors32;
            if (srcColors != null && srcColors.Length == srcVerts.Length)
                baked.colors32 = srcColors;
            Vector2[] srcUV = src.uv;
            if (srcUV != null && srcUV.Length == srcVerts.Length)
                baked.uv = srcUV;

            // Submeshes are copied one for one so the skin's sharedMaterials still line up. Bounds
            // are skipped per submesh and computed once at the end.
            baked.subMeshCount = src.subMeshCount;
            for (int m = 0; m < src.subMeshCount; m++)
                baked.SetTriangles(src.GetTriangles(m), m, false);

            if (hasNormals) baked.normals = normals;
            else baked.RecalculateNormals();

            baked.RecalculateBounds();
            return baked;
        }

        /// <summary>
        /// True for an object carrying PlayerHealth or PlayerController, or for anything at or
        /// below an object named LifeData.
        /// </summary>
        private static bool IsCollisionProxy(Transform candidate)
        {
            if (candidate == null) return false;

            if (candidate.GetComponent<PlayerHealth>() != null) return true;
            if (candidate.GetComponent<PlayerController>() != null) return true;

            for (Transform t = candidate; t != null; t = t.parent)
            {
                if (t.name == "LifeData") return true;
            }

            return false;
        }

        /// <summary>
        /// Walks from the candidate up to and including stopAt. Returns true if any of those
        /// objects has a Camera.
        /// </summary>
        private static bool IsViewmodel(Transform candidate, Transform stopAt)
        {
            for (Transform t = candidate; t != null && t != stopAt.parent; t = t.parent)
            {
                if (t.GetComponent<Camera>() != null) return true;
            }
            return false;
        }
        /// <summary>
        /// Body root is the nearest PlayerController at or above the health component, else the
        /// hierarchy root. Sample and ResolveVictimSubject both use it, so their instance IDs
        /// agree.
        /// </summary>
        private static GameObject ResolveBodyRoot(PlayerHealth health)
        {
            if (health == null) return null;
            PlayerController controller = health.GetComponentInParent<PlayerController>();
            if (controller != null) return controller.gameObject;
            return health.transform.root.gameObject;
        }

        /// <summary>
        /// Copies a renderer's per-instance overrides into a fresh block, or returns null when it
        /// has none. Later changes to the live renderer's block do not reach this copy.
        /// </summary>
        private static MaterialPropertyBlock CapturedBlock(Renderer renderer)
        {
            if (renderer == null || !renderer.HasPropertyBlock()) return null;

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block;
        }

        /// <summary>
        /// Keeps one instance: a later duplicate destroys its own object. The survivor is kept
        /// across scene loads when in play mode.
        /// </summary>
        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Puts back the clock, hidden live renderers and hidden canvases if the component is
        /// disabled during a replay. Each call does nothing when there is nothing to restore.
        /// </summary>
        private void OnDisable()
        {
            RestoreTime();
            RestoreLiveActors();
            RestoreLiveHUD();
        }

        /// <summary>
        /// Same restoration as OnDisable, then frees the singleton slot only if it still points
        /// here. A destroyed duplicate therefore does not clear the real instance.
        /// </summary>
        private void OnDestroy()
        {
            RestoreTime();
            RestoreLiveActors();
            RestoreLiveHUD();
            if (_instance == this) _instance = null;
        }
        private void Update()
        {
            // Recording pauses while a replay plays, so the history being replayed is not
            // overwritten.
            if (_playing) return;

            _sampleTimer += Time.unscaledDeltaTime;
            // Example: at 60 fps the third 16.7 ms frame reaches 50 ms, giving 20 samples a
            // second. At 72 fps it takes four 13.9 ms frames (55.6 ms), giving about 18.
            if (_sampleTimer < 1f / SampleRate) return;
            _sampleTimer = 0f;
            Sample();
        }
        /// <summary>
        /// Recorded actors keyed by GameObject instance ID. Entries live until they go more than a
        /// full history length without a sample, or until TearDown clears them all.
        /// </summary>
        private readonly Dictionary<int, KillCam.Subject> _subjects = new Dictionary<int, KillCam.Subject>();

        /// <summary>
        /// Scratch list of keys to drop. Keys are gathered first because the dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private readonly List<int> _expired = new List<int>();

        /// <summary>
        /// Maximum poses per track: ceil(3.2 × 20) = 64.
        /// </summary>
        private int _capacity = Mathf.CeilToInt(HistorySeconds * SampleRate);

        /// <summary>
        /// Advances the clock and appends a pose for every player body, live enemy and projectile.
        /// It then drops subjects whose newest sample is more than _capacity samples old.
        /// </summary>
        private void Sample()
        {
            _sampleIndex++;

            var players = PlayerRegistry.Players;
            for (int i = 0; i < players.Count; i++)
            {
                GameObject body = ResolveBodyRoot(players[i]);
                // Players are recorded under their body root so the victim lookup in Run finds
                // them.
                if (body != null) Record(body, "YOU", Kind.Player);
            }

            var enemies = EnemyBase.LiveEnemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyBase enemy = enemies[i];
                if (enemy == null) continue;
                // The enemy label is the definition's display name in capitals, or ENEMY when
                // there is none.
                string label = enemy.definition != null && !string.IsNullOrEmpty(enemy.definition.displayName)
                    ? enemy.definition.displayName.ToUpperInvariant()
                    : "ENEMY";
                Record(enemy.gameObject, label, Kind.Enemy);
            }

            var shots = PlayerProjectile.Live;
            for (int i = 0; i < shots.Count; i++)
            {
                if (shots[i] != null) Record(shots[i].gameObject, "YOUR SHOT", Kind.Shot);
            }

            var enemyShots = EnemyProjectile.Live;
            for (int i = 0; i < enemyShots.Count; i++)
            {
                if (enemyShots[i] != null) Record(enemyShots[i].gameObject, "ENEMY FIRE", Kind.Shot);
            }

            _expired.Clear();
            foreach (var kvp in _subjects)
            {
                Subject s = kvp.Value;
                // Global index of the subject's newest sample. Example: FirstSample 10 with 5
                // poses gives 14; at _sampleIndex 79 the gap of 65 exceeds 64, so the subject
                // expires.
                int newest = s.FirstSample + s.Positions.Count - 1;
                if (_sampleIndex - newest > _capacity) _expired.Add(kvp.Key);
            }
            for (int i = 0; i < _expired.Count; i++)
            {
                // Baked meshes are destroyed along with the subject that owns them.
                ReleaseOwnedMeshes(_subjects[_expired[i]]);
                _subjects.Remove(_expired[i]);
            }
        }

        /// <summary>
        /// Appends one pose for an actor, creating its subject and capturing its look on first
        /// sight. Tracks are contiguous: sample k sits at index k - FirstSample, which ApplyFrame
        /// and AimCamera rely on.
        /// </summary>
        private void Record(GameObject go, string label, Kind kind)
        {
            int id = go.GetInstanceID();
            Subject s;
            if (!_subjects.TryGetValue(id, out s))
            {
                s = new Subject { Label = label, Kind = kind, Source = go, Live = go, FirstSample = _sampleIndex };
                ResolveTemplate(go, s);
                // Geometry is captured only when no template was found. Template actors are
                // redrawn by cloning and carry no Meshes.
                if (s.Template == null) CaptureGeometry(go, s);
                _subjects[id] = s;
            }
            else if (s.FirstSample + s.Positions.Count != _sampleIndex)
            {
                // A gap - the subject was inactive for a frame or two - would put
                // the frames out of step. Restart it rather than draw a half-track.
                s.Positions.Clear();
                s.Rotations.Clear();
                s.FirstSample = _sampleIndex;
            }

            // The next slot is always index _sampleIndex - FirstSample. For example, FirstSample
            // 20 with 6 poses expects sample 26, while a return at 28 restarts the track at 28.
            s.Positions.Add(go.transform.position);
            s.Rotations.Add(go.transform.rotation);
            // Dropping the oldest pose advances FirstSample by one, so the index rule still holds
            // and a track never exceeds 64 poses.
            if (s.Positions.Count > _capacity)
            {
                s.Positions.RemoveAt(0);
                s.Rotations.RemoveAt(0);
                s.FirstSample++;
            }
        }

        /// <summary>
        /// Destroys a subject's baked meshes and nulls the array, so repeated calls are harmless.
        /// </summary>
        private static void ReleaseOwnedMeshes(KillCam.Subject s)
        {
            if (s == null || s.OwnedMeshes == null) return;
            for (int i = 0; i < s.OwnedMeshes.Length; i++)
            {
                if (s.OwnedMeshes[i] != null) UnityEngine.Object.Destroy(s.OwnedMeshes[i]);
            }
            s.OwnedMeshes = null;
        }
        /// <summary>
        /// Drives one replay in order: lead-in, rig and ghosts, sample-by-sample playback with skip
        /// and watchdog checks, then the death burst and hold. Cleanup runs in the finally block.
        /// </summary>
        private System.Collections.IEnumerator Run(Transform victim, GameObject killer, string cause)
        {
            Subject victimSubject = ResolveVictimSubject(victim);
            // Death is anchored at the victim's last recorded pose. Without a record it uses the
            // victim's current position, and without a victim the world origin.
            Vector3 deathPoint = victimSubject != null && victimSubject.Positions.Count > 0
                ? victimSubject.Positions[victimSubject.Positions.Count - 1]
                : victim != null ? victim.position : Vector3.zero;

            Subject killerSubject = null;
            // The killer is looked up by its own instance ID, so it only matches if that exact
            // GameObject was recorded.
            if (killer != null)
                _subjects.TryGetValue(killer.GetInstanceID(), out killerSubject);

            bool online = InSession;

            try
            {
                // Real-time wait. Recording is already paused because Begin set _playing.
                yield return new WaitForSecondsRealtime(online ? NetLeadIn : LeadIn);

                // If either step fails, nothing has been hidden or frozen yet, so the finally
                // block only has to remove what was built.
                if (!BuildRig() || !BuildGhosts(deathPoint, victimSubject, killerSubject))
                {
                    Debug.LogWarning("[KillCam] Could not build the replay; skipping it.");
                    yield break;
                }

                WriteCaption(killerSubject, killer, cause);
                BuildMarkers(deathPoint);

                // Playback covers the last `want` samples ending at the newest. Example: newest
                // 100 offline gives oldest 37 and 64 frames, while online want is min(64, 34) =
                // 34, giving oldest 67. With only 10 samples recorded, oldest clamps to 1 and 10
                // frames play.
                int newest = _sampleIndex;
                int want = online ? Mathf.Min(_capacity, Mathf.CeilToInt(NetHistorySeconds * SampleRate)) : _capacity;
                int oldest = Mathf.Max(1, newest - want + 1);
                int frames = newest - oldest + 1;
                // Real seconds each sample stays on screen: about 0.081 s offline and 0.056 s
                // online.
                float frameSeconds = 1f / (SampleRate * (online ? NetPlaybackSpeed : PlaybackSpeed));

                // Presses are counted across playback and the hold together, so a press in one
                // counts toward skipping in the other.
                int firePresses = 0;
                bool skipped = false;
                float watchdog = 0f;

                // Do not freeze the clock in a session. `Time.timeScale = 0` in an
                // online match would pause the simulation for every connected player.
                if (!online)
                    FreezeTime();
                // The rig and overlay exist before these calls, so HideLiveHUD and
                // SuspendLiveCameras can skip this object's own overlay and camera, which are its
                // children.
                HideLiveActors();
                HideLiveHUD();
                SuspendLiveCameras();

                // Online a single press skips; offline it takes SkipPresses.
                int pressesToSkip = online ? 1 : SkipPresses;

                for (int frame = 0; frame < frames && !skipped; frame++)
                {
                    ApplyFrame(oldest + frame);
                    // Progress runs from 0 to 1 across the frames and drives the camera's swing. A
                    // one-frame replay uses 1.
                    AimCamera(deathPoint, victimSubject, killerSubject, oldest + frame,
                              frames > 1 ? (float)frame / (frames - 1) : 1f);

                    float elapsed = 0f;
                    while (elapsed < frameSeconds)
                    {
                        // Input is polled every rendered frame, not once per sample, so a press is
                        // seen on the frame it happens.
                        if (PollSkip(ref firePresses, pressesToSkip)) { skipped = true; break; }
                        float dt = Time.unscaledDeltaTime;
                        elapsed += dt;
                        watchdog += dt;
                        // The watchdog sums unscaled time across playback and hold. Past 12 s the
                        // replay is cut short and treated as skipped, which also drops the burst.
                        if (watchdog > Watchdog) { skipped = true; break; }
                        yield return null;
                    }
                }

                // The burst and hold run only when playback reached its end without a skip or a
                // watchdog cut.
                if (!skipped)
                {
                    Detonate(victimSubject, deathPoint);
                    float held = 0f;
                    float hold = online ? NetHoldSeconds : HoldSeconds;
                    while (held < hold)
                    {
                        if (PollSkip(ref firePresses, pressesToSkip)) break;
                        // While the burst plays, the camera keeps re-aiming on the final sample at
                        // full progress.
                        AimCamera(deathPoint, victimSubject, killerSubject, newest, 1f);
                        float dt = Time.unscaledDeltaTime;
                        held += dt;
                        watchdog += dt;
                        if (watchdog > Watchdog) break;
                        yield return null;
                    }
                }
            }
            finally
            {
                // The clock is restored first, then TearDown runs, then _playing is cleared.
                // Clearing it lets Update resume recording and ends PlayAndWait's wait.
                RestoreTime();
                TearDown();
                _playing = false;
            }
        }

        /// <summary>
        /// Replaces the last frame with a burst so the screen does not go from
        /// flying to a frozen black box. The burst is unscaled because the clock
        /// has just been stopped.
        /// </summary>
        private void Detonate(KillCam.Subject victimSubject, Vector3 deathPoint)
        {
            // The burst goes at the victim ghost's current position, which after playback is its
            // last recorded pose. deathPoint is used when there is no ghost.
            Vector3 at = deathPoint;
            if (victimSubject != null && victimSubject.Source != null)
                at = victimSubject.Source.transform.position;

            int ghostLayer = GhostLayer();
            // Raised 0.9 units above the point and drawn on the ghost layer, or on layer 0 if that
            // layer is missing.
            MobilePixelFirework.SpawnUnscaledExplosion(at + Vector3.up * 0.9f, 1.35f,
                ghostLayer < 0 ? 0 : ghostLayer);
            AudioManager.PlaySfx(AudioEvent.PlayerDeath);

            // Hiding the victim's ghost and remembering it keeps ApplyFrame from switching it back
            // on.
            if (victimSubject != null && victimSubject.Source != null)
            {
                victimSubject.Source.SetActive(false);
                _detonatedVictim = victimSubject;
            }
        }
        /// <summary>
        /// Saves the current scale before stopping the clock. A scale at or below 0.05 is saved as
        /// 1, so restoring never brings back a near-pause; repeat calls do nothing while frozen.
        /// </summary>
        private void FreezeTime()
        {
            if (_timeFrozen) return;
            _scaleBeforeFreeze = Time.timeScale > 0.05f ? Time.timeScale : 1f;
            _timeFrozen = true;
            Time.timeScale = 0f;
        }

        /// <summary>
        /// Acts only after FreezeTime, so online replays, which never freeze, leave Time.timeScale
        /// alone.
        /// </summary>
        private void RestoreTime()
        {
            if (!_timeFrozen) return;
            _timeFrozen = false;
            Time.timeScale = _scaleBeforeFreeze;
        }
        /// <summary>
        /// Returns true at once for Escape. Otherwise one detected press from any source increments
        /// the count and updates the prompt, and the method returns true once the count reaches
        /// pressesNeeded; at most one press is counted per call.
        /// </summary>
        private bool PollSkip(ref int presses, int pressesNeeded)
        {
            if (Input.GetKeyDown(KeyCode.Escape)) return true;

            // Every key and button source, not just Primary.
            InputService service = InputService.Instance;
            bool wantsSkip = service != null && service.FirePressed;
            if (!wantsSkip)
            {
                wantsSkip = Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Space)
                            || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0)
                            || Input.GetKeyDown(KeyCode.JoystickButton5);
            }
            if (!wantsSkip)
            {
                try { wantsSkip = Input.GetButtonDown("Fire1"); }
                catch (Exception) { /* The axis may be unmapped; the key checks above cover it. */ }
            }
            if (!wantsSkip)
            {
                // Only touches that began this frame count, so a held finger is not counted again.
                for (int i = 0; i < Input.touchCount; i++)
                {
                    if (Input.GetTouch(i).phase == TouchPhase.Began) { wantsSkip = true; break; }
                }
            }
            if (!wantsSkip) return false;

            presses++;
            if (_skipText != null)
            {
                _skipText.text = presses >= pressesNeeded ? "SKIPPING" : "PRESS FIRE ONCE MORE TO SKIP";
                _skipText.color = new Color(1f, 0.85f, 0.35f);
            }
            return presses >= pressesNeeded;
        }
        /// <summary>
        /// Returns the first shader found among an unlit URP shader, two built-in ones and lit URP.
        /// Null when none is available, which makes BuildGhosts abort and BuildMarkers do nothing.
        /// </summary>
        private static Shader GhostShader()
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Lit");
            return shader;
        }
        /// <summary>
        /// Sets whichever colour property the shader exposes: _BaseColor for URP shaders, _Color
        /// for built-in ones.
        /// </summary>
        private static void SetGhostColour(Material material, Color colour)
        {
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", colour);
            if (material.HasProperty("_Color")) material.SetColor("_Color", colour);
        }

        /// <summary>
        /// Returns -1 when the layer is not defined.
        /// </summary>
        private static int GhostLayer()
        {
            return LayerMask.NameToLayer(GhostLayerName);
        }

        /// <summary>
        /// Every GameObject created for the replay, ghost roots and markers alike. TearDown
        /// destroys them.
        /// </summary>
        private readonly List<GameObject> _ghosts = new List<GameObject>();
        /// <summary>
        /// Tinted per-ghost material copies and ring materials, destroyed in TearDown.
        /// </summary>
        private readonly List<Material> _ghostMaterials = new List<Material>();
        /// <summary>
        /// Holds only renderers that were enabled when hidden, so restoring does not switch on ones
        /// that were already off.
        /// </summary>
        private readonly List<Renderer> _hiddenLive = new List<Renderer>();
        private readonly List<Canvas> _hiddenCanvases = new List<Canvas>();
        private readonly List<Camera> _suspendedCameras = new List<Camera>();
        /// <summary>
        /// Time.timeScale to put back. _timeFrozen keeps it from being restored twice or restored
        /// before it was saved.
        /// </summary>
        private float _scaleBeforeFreeze = 1f;
        private bool _timeFrozen;

        /// <summary>
        /// A throwaway camera that owns the screen for the duration of the replay.
        /// It draws the world minus the live actor layers, plus the ghost layer.
        /// </summary>
        private bool BuildRig()
        {
            int layer = GhostLayer();
            if (layer < 0)
            {
                Debug.LogWarning("[KillCam] Layer '" + GhostLayerName + "' is missing.");
                return false;
            }

            // The camera is parented to this object, which excludes it from SuspendLiveCameras and
            // lets TearDown destroy it.
            GameObject camObject = new GameObject("Kill Cam Camera");
            camObject.transform.SetParent(transform, false);
            _camera = camObject.AddComponent<Camera>();

            // Copies clear settings and field of view from the main camera, with the view widened
            // to at least 55 degrees.
            Camera main = Camera.main;
            if (main != null)
            {
                _camera.clearFlags = main.clearFlags;
                _camera.backgroundColor = main.backgroundColor;
                _camera.fieldOfView = Mathf.Max(main.fieldOfView, 55f);
            }
            else
            {
                _camera.clearFlags = CameraClearFlags.Skybox;
                _camera.backgroundColor = new Color(0.02f, 0.01f, 0.05f, 1f);
                _camera.fieldOfView = 55f;
            }

            // Sees the static world plus the ghost layer. Renderers left on the actor layers are
            // not drawn by this camera.
            _camera.cullingMask = WorldCullingMask() | (1 << layer);
            // With depth 100 it renders after any camera of lower depth.
            _camera.depth = 100f;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 500f;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.useOcclusionCulling = false;

            BuildOverlay();
            return true;
        }
        /// <summary>
        /// The world, every layer of it, with the cast layers stripped back off.
        /// </summary>
        private static int WorldCullingMask()
        {
            // Starts from all layers and clears each actor and UI layer. Names that do not exist
            // contribute 0 and leave the mask unchanged.
            return ~0
                   & ~Bit("Monsters") & ~Bit("Player")
                   & ~Bit("Projectiles") & ~Bit("Laser")
                   & ~Bit("PlayerBody1") & ~Bit("PlayerBody2") & ~Bit("PlayerBody3")
                   & ~Bit("PlayerBody4") & ~Bit("UI");
        }

        /// <summary>
        /// Mask bit for a named layer, or 0 when the layer is undefined.
        /// </summary>
        private static int Bit(string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            return layer >= 0 ? 1 << layer : 0;
        }
        /// <summary>
        /// Screen-space canvas holding the letterbox bars, title, cause and skip prompt. It is
        /// parented to this object so HideLiveHUD skips it, and sorting order 900 puts it above
        /// canvases with a lower order.
        /// </summary>
        private void BuildOverlay()
        {
            GameObject canvasObject = new GameObject("Kill Cam Overlay", typeof(RectTransform));
            canvasObject.transform.SetParent(transform, false);
            _overlay = canvasObject.AddComponent<Canvas>();
            _overlay.renderMode = RenderMode.ScreenSpaceOverlay;
            _overlay.sortingOrder = 900;
            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            // Scales against 1920 × 1080, weighting width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            // The bars, not a full-screen tint that would hide the replay. They are
            // decoration: raycastTarget is off and the overlay renders in screen
            // space above every other canvas.
            NewBar(canvasObject.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f));
            NewBar(canvasObject.transform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f));

            _titleText = NewText(canvasObject.transform, font, 58, FontStyle.Bold,
                                new Vector2(0.5f, 0.91f), 1500f, 84f);
            _causeText = NewText(canvasObject.transform, font, 32, FontStyle.Normal,
                                new Vector2(0.5f, 0.845f), 1500f, 56f);
            _skipText = NewText(canvasObject.transform, font, 26, FontStyle.Italic,
                               new Vector2(0.5f, 0.075f), 1500f, 50f);
            _skipText.text = "PRESS FIRE TWICE TO SKIP";
            _skipText.color = new Color(0.72f, 0.78f, 0.9f);
        }

        /// <summary>
        /// A strip stretched across the full width and anchored to the top or bottom edge. It is
        /// 110 reference pixels tall at 82% black.
        /// </summary>
        private static void NewBar(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot)
        {
            GameObject go = new GameObject("Letterbox", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.transform as RectTransform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.sizeDelta = new Vector2(0f, 110f);
            rt.anchoredPosition = Vector2.zero;
            Image image = go.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.82f);
            image.raycastTarget = false;
        }

        /// <summary>
        /// A centred, non-wrapping label of fixed reference size, anchored at a point in normalized
        /// screen space, with a dark outline.
        /// </summary>
        private static Text NewText(Transform parent, Font font, int size, FontStyle style,
                                    Vector2 anchor, float width, float height)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.transform as RectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.sizeDelta = new Vector2(width, height);
            Text text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(2.5f, -2.5f);
            return text;
        }
        /// <summary>
        /// The title names the killer's recorded label, or the display name of an EnemyBase found
        /// on or above the killer, and falls back to YOU DIED. The cause line is upper-cased or
        /// left blank.
        /// </summary>
        private void WriteCaption(KillCam.Subject killerSubject, GameObject killer, string cause)
        {
            string who = killerSubject != null ? killerSubject.Label : null;
            if (string.IsNullOrEmpty(who) && killer != null)
            {
                EnemyBase enemy = killer.GetComponentInParent<EnemyBase>();
                if (enemy != null && enemy.definition != null)
                    who = enemy.definition.displayName.ToUpperInvariant();
            }

            _titleText.text = string.IsNullOrEmpty(who) ? "YOU DIED" : "KILLED BY  " + who;
            _titleText.color = new Color(1f, 0.32f, 0.22f);

            _causeText.text = string.IsNullOrEmpty(cause) ? "" : cause.ToUpperInvariant();
            _causeText.color = new Color(1f, 0.78f, 0.42f);
        }

        /// <summary>
        /// Tints for ghosts drawn with the ghost material. The player and enemy tints also colour
        /// the victim and killer rings.
        /// </summary>
        private static readonly Color PlayerTint = new Color(0.30f, 0.85f, 1.00f);
        private static readonly Color EnemyTint = new Color(1.00f, 0.30f, 0.18f);
        private static readonly Color ShotTint = new Color(1.00f, 0.25f, 0.85f);
        private static readonly Color OtherTint = new Color(0.55f, 0.58f, 0.70f);

        /// <summary>
        /// Orders all subjects for the ghost cap: victim first, killer second, then the rest by
        /// closeness to the death point.
        /// </summary>
        private List<KillCam.Subject> GhostPriority(Vector3 deathPoint, KillCam.Subject victim, KillCam.Subject killer)
        {
            List<Subject> ranked = new List<Subject>(_subjects.Count);
            foreach (var kvp in _subjects) ranked.Add(kvp.Value);

            ranked.Sort((a, b) =>
            {
                float da = Rank(a, victim, killer, deathPoint);
                float db = Rank(b, victim, killer, deathPoint);
                return da.CompareTo(db);
            });
            return ranked;
        }

        /// <summary>
        /// Lower values sort first. Example: an enemy 5 m from the death point ranks 5, a shot 5 m
        /// away ranks 17, and a subject with no poses ranks 1000, or 1012 for a shot.
        /// </summary>
        private static float Rank(Subject s, Subject victim, Subject killer, Vector3 deathPoint)
        {
            if (s == victim) return -2f;
            if (s == killer) return -1f;

            float distance = 1000f;
            if (s.Positions.Count > 0)
                distance = Vector3.Distance(s.Positions[s.Positions.Count - 1], deathPoint);

            return distance + (s.Kind == Kind.Shot ? 12f : 0f);
        }

        /// <summary>
        /// Builds one ghost per actor on ONE layer, beneath a root this component
        /// owns. Actors with a template are cloned from it; the rest are rebuilt
        /// from the meshes captured when they were first recorded. Only the
        /// root's own transform is rewritten per frame.
        /// </summary>
        private bool BuildGhosts(Vector3 deathPoint, KillCam.Subject victim, KillCam.Subject killer)
        {
            int layer = GhostLayer();
            if (layer < 0) return false;

            // The base material is never drawn itself. Each mesh ghost gets a tinted copy of it.
            Shader shader = GhostShader();
            if (shader == null)
            {
                Debug.LogWarning("[KillCam] No usable shader for the replay ghosts.");
                return false;
            }

            _ghostMaterial = new Material(shader);
            _ghostMaterial.name = "KillCamGhost";

            bool built = false;
            bool anyTrack = false;
            // Bounds of all ghosted tracks, reset here and grown by EncapsulateTrack. AimCamera
            // reads its extent.
            _ghostBounds = default;

            List<Subject> ordered = GhostPriority(deathPoint, victim, killer);
            int made = 0;
            for (int s = 0; s < ordered.Count; s++)
            {
                Subject subject = ordered[s];
                bool hasMeshes = subject.Meshes != null && subject.Meshes.Length > 0;
                // Subjects past the cap of 16, without poses, or without anything to draw get
                // Source cleared so ApplyFrame ignores them. Every subject leaves this loop with
                // Source either null or pointing at its ghost, never at the live actor, since
                // ApplyFrame moves whatever Source holds.
                if (made >= MaxGhosts || subject.Positions.Count == 0
                    || (subject.Template == null && !hasMeshes))
                {
                    subject.Source = null;
                    continue;
                }

                if (subject.Template != null)
                {
                    GameObject cloned = BuildClonedGhost(subject, layer);
                    if (cloned != null)
                    {
                        subject.Source = cloned;
                        _ghosts.Add(cloned);
                        built = true;
                        made++;
                        EncapsulateTrack(subject, ref anyTrack);
                        continue;
                    }

                    // Template actors never had CaptureGeometry run, so a failed clone usually has
                    // no meshes to fall back on.
                    if (!hasMeshes)
                    {
                        subject.Source = null;
                        continue;
                    }
                }

                GameObject root = new GameObject("Ghost " + subject.Label);
                root.transform.SetParent(transform, false);
                // The root carries the captured root scale, because every part's offset was
                // measured against the scaled root.
                root.transform.localScale = subject.RootScale == Vector3.zero
                    ? Vector3.one : subject.RootScale;
                root.layer = layer;

                // Tint is chosen by kind; Other falls through to the grey tint.
                Color tint = subject.Kind == Kind.Player ? PlayerTint
                           : subject.Kind == Kind.Enemy ? EnemyTint
                           : subject.Kind == Kind.Shot ? ShotTint : OtherTint;
                Material mat = new Material(_ghostMaterial);
                SetGhostColour(mat, tint);
                _ghostMaterials.Add(mat);

                for (int m = 0; m < subject.Meshes.Length; m++)
                {
                    if (subject.Meshes[m] == null) continue;

                    GameObject part = new GameObject("Part");
                    part.transform.SetParent(root.transform, false);
                    part.layer = layer;

                    Matrix4x4 offset = subject.Offsets[m];
                    // Position comes from the matrix's translation column.
                    part.transform.localPosition = offset.GetColumn(3);

                    Vector3 forward = offset.GetColumn(2);
                    Vector3 up = offset.GetColumn(1);
                    // Rotation is rebuilt from the z and y basis columns. A collapsed axis gives
                    // identity.
                    part.transform.localRotation = forward.sqrMagnitude > 1e-6f && up.sqrMagnitude > 1e-6f
                        ? Quaternion.LookRotation(forward, up) : Quaternion.identity;

                    // Scale is taken from the basis lengths, kept strictly
                    // positive so a degenerate or mirrored axis cannot flip the part.
                    part.transform.localScale = new Vector3(
                        Mathf.Max(0.0001f, offset.GetColumn(0).magnitude),
                        Mathf.Max(0.0001f, up.magnitude),
                        Mathf.Max(0.0001f, forward.magnitude));

                    part.AddComponent<MeshFilter>().sharedMesh = subject.Meshes[m];
                    MeshRenderer view = part.AddComponent<MeshRenderer>();

                    // The live renderer's own materials, restored with the block
                    // captured for it; otherwise the tinted ghost material.
                    Material[] liveMaterials = subject.Materials != null
                        && m < subject.Materials.Length ? subject.Materials[m] : null;
                    // A part keeps its captured materials when the first slot is set, plus its
                    // captured property block. Baked and sphere parts without usable materials get
                    // the tinted copy.
                    if (liveMaterials != null && liveMaterials.Length > 0
                        && liveMaterials[0] != null)
                    {
                        view.sharedMaterials = liveMaterials;
                        MaterialPropertyBlock block = subject.Blocks != null
                            && m < subject.Blocks.Length ? subject.Blocks[m] : null;
                        if (block != null) view.SetPropertyBlock(block);
                    }
                    else
                    {
                        view.sharedMaterial = mat;
                    }
                    view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    view.receiveShadows = false;
                    view.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    view.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                    built = true;
                }

                subject.Source = root;
                _ghosts.Add(root);
                made++;

                EncapsulateTrack(subject, ref anyTrack);
            }

            // Fails when no ghost at all was made, so Run stops before hiding anything.
            if (!built)
            {
                Debug.LogWarning("[KillCam] Nothing to draw; skipping the replay.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Grows the shared bounds over every recorded position of one subject. The first point
        /// seeds a 1 × 1 × 1 box.
        /// </summary>
        private void EncapsulateTrack(KillCam.Subject subject, ref bool anyTrack)
        {
            for (int i = 0; i < subject.Positions.Count; i++)
            {
                if (!anyTrack)
                {
                    _ghostBounds = new Bounds(subject.Positions[i], Vector3.one);
                    anyTrack = true;
                }
                else _ghostBounds.Encapsulate(subject.Positions[i]);
            }
        }

        /// <summary>
        /// Duplicates the actor's template into a replay ghost and strips every
        /// behaviour off the copy, so nothing on it can move it, fire, or talk to
        /// the rest of the game while it replays.
        ///
        /// Returns null, and the caller falls back to the captured meshes, when
        /// the template cannot be instantiated.
        /// </summary>
        private GameObject BuildClonedGhost(KillCam.Subject subject, int layer)
        {
            // The root starts inactive, so the clone instantiated under it stays inactive too. Its
            // scripts do not run Awake or OnEnable before StripForReplay removes them.
            GameObject root = new GameObject("Ghost " + subject.Label);
            root.SetActive(false);
            root.transform.SetParent(transform, false);
            root.layer = layer;

            GameObject clone;
            try
            {
                clone = UnityEngine.Object.Instantiate(subject.Template, root.transform);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[KillCam] Could not clone " + subject.Label + ": " + e.Message);
                UnityEngine.Object.Destroy(root);
                return null;
            }

            // Placed in the root's local frame where the socket sat on the live actor at first
            // sighting.
            clone.transform.localPosition = subject.TemplateOffset;
            clone.transform.localRotation = subject.TemplateRotation;
            clone.transform.localScale = subject.TemplateScale;

            // DestroyImmediate inside the strip removes components now rather than at frame end.
            // They are therefore gone before the root is activated.
            StripForReplay(clone, layer);
            ApplyCapturedLook(subject, clone);

            root.SetActive(true);
            return root;
        }

        private static void StripForReplay(GameObject clone, int layer)
        {
            Transform[] nodes = clone.GetComponentsInChildren<Transform>(true);
            for (int n = 0; n < nodes.Length; n++)
            {
                if (nodes[n] == null) continue;
                MonoBehaviour[] behaviours = nodes[n].GetComponents<MonoBehaviour>();
                for (int i = behaviours.Length - 1; i >= 0; i--)
                {
                    if (behaviours[i] != null) UnityEngine.Object.DestroyImmediate(behaviours[i]);
                }
            }

            Collider[] cols = clone.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null) UnityEngine.Object.DestroyImmediate(cols[i]);
            }
            Rigidbody[] rbs = clone.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++)
            {
                if (rbs[i] != null) UnityEngine.Object.DestroyImmediate(rbs[i]);
            }

            AudioListener[] listeners = clone.GetComponentsInChildren<AudioListener>(true);
            for (int i = 0; i < listeners.Length; i++)
            {
                if (listeners[i] != null) UnityEngine.Object.DestroyImmediate(listeners[i]);
            }
            AudioSource[] sources = clone.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] != null) UnityEngine.Object.DestroyImmediate(sources[i]);
            }

            Camera[] cams = clone.GetComponentsInChildren<Camera>(true);
            for (int i = 0; i < cams.Length; i++)
            {
                if (cams[i] != null) UnityEngine.Object.DestroyImmediate(cams[i]);
            }

            Canvas[] canvases = clone.GetComponentsInChildren<Canvas>(true);
            for (int i = 0; i < canvases.Length; i++)
            {
                // A canvas takes its whole GameObject with it, so any UI on the prefab is removed.
                if (canvases[i] != null)
                    UnityEngine.Object.DestroyImmediate(canvases[i].gameObject);
            }

            Animator[] animators = clone.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator animator = animators[i];
                if (animator == null) continue;

                // The clock may be frozen during the replay; UnscaledTime keeps
                // every clip playing at its own natural speed regardless.
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            // Moves the clone's whole hierarchy onto the ghost layer, the only actor layer the
            // replay camera draws.
            PlayerAvatarRig.SetLayerRecursive(clone, layer);

            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                // Renderers disabled in the prefab are switched on so the whole model shows.
                renderers[i].enabled = true;
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers[i].receiveShadows = false;
                renderers[i].lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderers[i].reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
        }

        /// <summary>
        /// Gives the clone the live actor's look. If the live actor still exists with the same
        /// renderer count, materials and current property blocks are copied in lockstep. Otherwise
        /// the blocks captured at first sighting are applied by index, and nothing is applied if
        /// those counts differ as well.
        /// </summary>
        private static void ApplyCapturedLook(KillCam.Subject subject, GameObject clone)
        {
            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);

            Renderer[] liveRenderers = subject.Live != null
                ? subject.Live.GetComponentsInChildren<Renderer>(true) : null;

            // The clone was just instantiated from the same prefab the actor is, so
            // walking both hierarchies in lockstep restores each shared material -
            // and every per-instance block the unit carried, hit flash included -
            // on the part it came from.
            if (liveRenderers != null && liveRenderers.Length == renderers.Length)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null || liveRenderers[i] == null) continue;
                    renderers[i].sharedMaterials = liveRenderers[i].sharedMaterials;
                    if (liveRenderers[i].HasPropertyBlock())
                    {
                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        liveRenderers[i].GetPropertyBlock(block);
                        renderers[i].SetPropertyBlock(block);
                    }
                }
                return;
            }

            if (subject.Blocks == null || subject.Blocks.Length != renderers.Length)
                return;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null || subject.Blocks[i] == null) continue;
                renderers[i].SetPropertyBlock(subject.Blocks[i]);
            }
        }

        /// <summary>
        /// Creates the victim and killer rings hidden; AimCamera shows and moves them each frame.
        /// The victim ring starts at the death point, MarkerHeight up.
        /// </summary>
        private void BuildMarkers(Vector3 deathPoint)
        {
            int layer = GhostLayer();
            Shader shader = GhostShader();
            if (layer < 0 || shader == null) return;

            _victimMarker = MakeRing(layer, shader, PlayerTint, 1.7f);
            if (_victimMarker != null)
            {
                _victimMarker.transform.position = new Vector3(deathPoint.x, MarkerHeight, deathPoint.z);
                _victimMarker.SetActive(false);
            }

            _killerMarker = MakeRing(layer, shader, EnemyTint, 2.1f);
            if (_killerMarker != null) _killerMarker.SetActive(false);
        }

        /// <summary>
        /// A flat disc made from a cylinder: the given diameter across and 0.01 tall. Its object
        /// and material are registered for TearDown.
        /// </summary>
        private GameObject MakeRing(int layer, Shader shader, Color colour, float diameter)
        {
            GameObject ring = VRShooter.Core.PrimitiveMeshCache.BuildVisual(PrimitiveType.Cylinder,
                                     "Marker", transform);
            if (ring == null) return null;

            ring.layer = layer;
            ring.transform.localScale = new Vector3(diameter, 0.01f, diameter);

            Material mat = new Material(shader);
            SetGhostColour(mat, colour);
            _ghostMaterials.Add(mat);

            MeshRenderer view = ring.GetComponent<MeshRenderer>();
            if (view != null)
            {
                view.sharedMaterial = mat;
                view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                view.receiveShadows = false;
            }

            _ghosts.Add(ring);
            return ring;
        }

        /// <summary>
        /// Turns off every enabled renderer under each recorded actor, including inactive children,
        /// so only ghosts show. RestoreLiveActors switches them back on.
        /// </summary>
        private void HideLiveActors()
        {
            foreach (var kvp in _subjects)
            {
                GameObject go = kvp.Value.Live;
                if (go == null) continue;

                Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null || !r.enabled) continue;
                    r.enabled = false;
                    _hiddenLive.Add(r);
                }
            }
        }

        /// <summary>
        /// FindObjectsOfType returns only canvases on active objects. Disabled canvases and this
        /// object's own are skipped, and each canvas hidden is remembered for restore.
        /// </summary>
        private void HideLiveHUD()
        {
            Canvas[] canvases = FindObjectsOfType<Canvas>();
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas c = canvases[i];
                if (c == null || !c.enabled) continue;
                if (c.transform.IsChildOf(transform)) continue;
                c.enabled = false;
                _hiddenCanvases.Add(c);
            }
        }

        private void RestoreLiveActors()
        {
            for (int i = 0; i < _hiddenLive.Count; i++)
            {
                if (_hiddenLive[i] != null) _hiddenLive[i].enabled = true;
            }
            _hiddenLive.Clear();
        }

        /// <summary>
        /// Poses every ghost at one global sample. Example: a shot first sampled at 90 is hidden
        /// while sample 80 plays (index -10) and shown from sample 90 at index 0. The detonated
        /// victim and subjects without a ghost are skipped.
        /// </summary>
        private void ApplyFrame(int sample)
        {
            foreach (var kvp in _subjects)
            {
                Subject s = kvp.Value;
                if (s.Source == null || s == _detonatedVictim) continue;

                int i = sample - s.FirstSample;
                bool present = i >= 0 && i < s.Positions.Count;

                if (!present)
                {
                    if (s.Source.activeSelf) s.Source.SetActive(false);
                    continue;
                }

                if (!s.Source.activeSelf) s.Source.SetActive(true);
                s.Source.transform.SetPositionAndRotation(s.Positions[i], s.Rotations[i]);
            }
        }

        /// <summary>
        /// The camera orbits a point between the victim and the killer, above and
        /// back from it, swinging round as the replay progresses and pulling out
        /// further the wider the fight and the recorded tracks are spread.
        /// </summary>
        private void AimCamera(Vector3 deathPoint, KillCam.Subject victimSubject, KillCam.Subject killerSubject,
                               int sample, float progress)
        {
            if (_camera == null) return;

            Vector3 victimPoint = deathPoint;
            if (victimSubject != null && victimSubject.Positions.Count > 0)
            {
                // Indices are clamped, so before the victim's track starts or after it ends the
                // camera uses its first or last pose.
                int vi = Mathf.Clamp(sample - victimSubject.FirstSample, 0, victimSubject.Positions.Count - 1);
                victimPoint = victimSubject.Positions[vi];
            }
            if (_victimMarker != null)
            {
                if (!_victimMarker.activeSelf) _victimMarker.SetActive(true);
                _victimMarker.transform.position = new Vector3(victimPoint.x, MarkerHeight, victimPoint.z);
            }

            Vector3 centre = victimPoint;
            Vector3 killerPoint = victimPoint;

            if (killerSubject != null && killerSubject.Positions.Count > 0)
            {
                int ki = Mathf.Clamp(sample - killerSubject.FirstSample, 0, killerSubject.Positions.Count - 1);
                killerPoint = killerSubject.Positions[ki];
                // The centre sits 42% of the way from victim to killer, nearer the victim.
                centre = Vector3.Lerp(victimPoint, killerPoint, 0.42f);

                if (_killerMarker != null)
                {
                    if (!_killerMarker.activeSelf) _killerMarker.SetActive(true);
                    _killerMarker.transform.position = new Vector3(killerPoint.x, MarkerHeight, killerPoint.z);
                }
            }

            float extent = Mathf.Max(_ghostBounds.extents.x, _ghostBounds.extents.z);
            float fight = Vector3.Distance(victimPoint, killerPoint);
            // Orbit radius grows with the fight distance or 45% of the tracks' widest horizontal
            // half-extent, whichever is larger, clamped to 10–30. Example: fight 8, extent 10
            // gives 9 + 8 × 0.55 = 13.4, and an eye height of 4.2 + 13.4 × 0.18 ≈ 6.6 above the
            // centre.
            float distance = Mathf.Clamp(9f + Mathf.Max(fight, extent * 0.45f) * 0.55f, 10f, 30f);

            float swingStart = 38f;
            float swingRange = 62f;
            // Yaw swings from 38° on the first frame to 100° on the last.
            float angle = swingStart + progress * swingRange;
            Vector3 offset = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, -distance);
            Vector3 eye = centre + offset + Vector3.up * (4.2f + distance * 0.18f);

            _camera.transform.position = eye;
            // Looks at a point 0.9 units above the centre.
            _camera.transform.rotation = Quaternion.LookRotation(
                centre + Vector3.up * 0.9f - eye, Vector3.up);
        }

        /// <summary>
        /// Undoes what Run set up. It shows live renderers, canvases and cameras again; destroys
        /// ghosts, markers, materials, the camera and overlay; and releases baked meshes. Clearing
        /// _subjects discards all recorded history, so the next replay can only use samples taken
        /// after this one.
        /// </summary>
        private void TearDown()
        {
            RestoreLiveActors();
            RestoreLiveHUD();
            RestoreLiveCameras();
            _detonatedVictim = null;
            _victimMarker = null;
            _killerMarker = null;

            for (int i = 0; i < _ghosts.Count; i++)
            {
                if (_ghosts[i] != null) Destroy(_ghosts[i]);
            }
            _ghosts.Clear();

            for (int i = 0; i < _ghostMaterials.Count; i++)
            {
                if (_ghostMaterials[i] != null) Destroy(_ghostMaterials[i]);
            }
            _ghostMaterials.Clear();
            foreach (var kvp in _subjects)
            {
                ReleaseOwnedMeshes(kvp.Value);
            }
            _subjects.Clear();

            if (_ghostMaterial != null)
            {
                Destroy(_ghostMaterial);
                _ghostMaterial = null;
            }

            if (_camera != null)
            {
                Destroy(_camera.gameObject);
                _camera = null;
            }

            if (_overlay != null)
            {
                Destroy(_overlay.gameObject);
                _overlay = null;
            }

            _titleText = null;
            _causeText = null;
            _skipText = null;
        }
        // -- replay rig (created on kill, destroyed on finish) --
        private Camera _camera;
        private Canvas _overlay;
        private Text _titleText;
        private Text _causeText;
        private Text _skipText;
        private Material _ghostMaterial;
        /// <summary>
        /// Track bounds from BuildGhosts, read by AimCamera for the orbit radius.
        /// </summary>
        private Bounds _ghostBounds;
        private GameObject _victimMarker;
        private GameObject _killerMarker;
        /// <summary>
        /// Victim whose ghost Detonate hid. ApplyFrame skips it so it stays hidden through the
        /// hold.
        /// </summary>
        private Subject _detonatedVictim;

        // The cap on how many actors get a ghost.
        private const int MaxGhosts = 16;

        // A flat ring sits just off the floor rather than on it, so it does not
        // Z-fight the deck it is meant to mark.
        private const float MarkerHeight = 0.06f;

        /// <summary>One recorded actor: its track and what is needed to draw it.</summary>
        private sealed class Subject
        {
            /// <summary>
            /// Caption text and ghost name.
            /// </summary>
            public string Label;
            public KillCam.Kind Kind;
            /// <summary>
            /// Starts as the live actor; BuildGhosts replaces it with the ghost or null. ApplyFrame
            /// moves whatever it holds.
            /// </summary>
            public GameObject Source;
            /// <summary>
            /// The live actor, not reassigned after Record, used to hide its renderers and copy its
            /// look.
            /// </summary>
            public GameObject Live;
            /// <summary>
            /// Prefab to clone for the ghost; null when geometry was captured instead.
            /// </summary>
            public GameObject Template;
            public Vector3 TemplateOffset;
            public Quaternion TemplateRotation;
            public Vector3 TemplateScale;
            /// <summary>
            /// Meshes, Offsets, Materials and Blocks are index-aligned per part.
            /// </summary>
            public Mesh[] Meshes;
            public Matrix4x4[] Offsets;
            public Vector3 RootScale;
            public Material[][] Materials;
            /// <summary>
            /// Per-renderer property blocks. For template actors they are indexed like the live
            /// renderers, for captured ones like Meshes.
            /// </summary>
            public MaterialPropertyBlock[] Blocks;
            /// <summary>
            /// Baked meshes created for this subject, destroyed by ReleaseOwnedMeshes.
            /// </summary>
            public Mesh[] OwnedMeshes;
            /// <summary>
            /// Global sample index of Positions[0]; Rotations shares the same indexing.
            /// </summary>
            public int FirstSample;
            public readonly List<Vector3> Positions = new List<Vector3>();
            public readonly List<Quaternion> Rotations = new List<Quaternion>();
        }

        /// <summary>
        /// Kind decides the ghost tint, the 12-unit ranking penalty for shots, and the sphere
        /// placeholder size.
        /// </summary>
        public enum Kind
        {
            Other = 0,
            Player = 1,
            Enemy = 2,
            Shot = 3,
        }
    }
}
