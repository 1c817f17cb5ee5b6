/*
 * Makes a glowing shield orb that spins and bobs, and that gives a timed shield when claimed.
 * Spawn builds the object with two glowing spheres, a trigger collider and a kinematic body. It
 * attaches the glow and touch helpers, registers the orb with PickupSync and destroys it after
 * lifetime seconds. Hurt is the claim path: a one-shot flag, then either PickupSync intercepts or
 * the nearest player from PlayerRegistry gets the shield, score and feedback before the orb is
 * destroyed. GrantToClaimant hands the grant to PickupSync.GrantTo and repeats the score and
 * firework.
 */
using UnityEngine;
using VRShooter.Core;
using VRShooter.UI;

namespace VRShooter.Player
{
    /// <summary>
    /// A floating energy orb; claiming it grants the nearest player a timed shield.
    /// </summary>
    public sealed class ShieldPickup : MonoBehaviour, IDamageable, INetworkPickup
    {
        /// <summary>
        /// The same colour tints the orb, the glow, the score popup and the feedback banner.
        /// </summary>
        public static readonly Color Signature = new Color(0.32f, 0.78f, 1f);

        public float rotationSpeed = 62f;
        /// <summary>
        /// Spawn reads this right after AddComponent, so the default 15 seconds is what schedules
        /// the destruction.
        /// </summary>
        public float lifetime = 15f;
        private bool _claimed;
        /// <summary>
        /// Update sets y from this every frame, so the orb bobs around its spawn height whatever
        /// else moves it up or down.
        /// </summary>
        private Vector3 _origin;

        public static ShieldPickup Spawn(Vector3 position)
        {
            var go = new GameObject("Shield Power-Up") { transform = { position = position } };
            var pickup = go.AddComponent<ShieldPickup>();
            pickup._origin = position;

            BuildOrb(go.transform);

            var col = go.AddComponent<SphereCollider>();
            // The trigger radius of 0.70 is a little larger than the 0.62 outer shell, so a hit
            // near the visible edge still counts.
            col.radius = 0.70f;
            col.isTrigger = true;

            var rb = go.AddComponent<Rigidbody>();
            // The kinematic body lets trigger contacts register while physics never moves the orb.
            rb.isKinematic = true;
            rb.useGravity = false;

            PickupGlowVFX.Attach(go, Signature, 0.6f);
            PickupTouchCollector.Attach(go);
            AudioManager.PlaySfxAt(AudioEvent.PowerUpSpawn, position);
            Net.PickupSync.Register(go, Net.PickupKind.Shield, 0, position);
            // The destruction is scheduled from the start; a claim in Hurt destroys the orb
            // earlier.
            Object.Destroy(go, pickup.lifetime);
            return pickup;
        }

        /// <summary>
        /// Sets no claim flag and does not destroy the orb; it forwards the grant and gives the
        /// same 150 points and firework as Hurt.
        /// </summary>
        public void GrantToClaimant(ulong clientId)
        {
            Net.PickupSync.GrantTo(clientId, Net.PickupKind.Shield, 0, transform.position);
            GameManager gm = GameManager.Instance;
            if (gm != null) gm.AddScoreAt(150, transform.position + Vector3.up * 0.45f, Signature);
            MobilePixelFirework.SpawnFirework(transform.position, 0.55f);
        }

        private static void BuildOrb(Transform parent)
        {
            Mesh mesh = PrimitiveMeshCache.Sphere;
            MakeShell(parent, "Shield Shell", mesh, 0.62f, Signature, 0.34f, 1.9f);
            // The core is smaller and nearly white, with a rim of 0, so MakeShell gives it
            // back-face culling instead of two-sided drawing.
            MakeShell(parent, "Shield Core", mesh, 0.26f, Color.Lerp(Signature, Color.white, 0.7f), 0.9f, 0f);
        }

        private static void MakeShell(Transform parent, string name, Mesh mesh,
            float radius, Color tint, float alpha, float rim)
        {
            var shell = new GameObject(name);
            shell.transform.SetParent(parent, false);
            shell.transform.localScale = Vector3.one * (radius * 2f);
            shell.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = shell.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            var shader = Shader.Find("VRShooter/ArcadeGlow");
            var mat = new Material(shader != null ? shader : Shader.Find("Unlit/Color"));
            mat.name = name + "_Mat";
            if (mat.HasProperty("_GlowColor")) mat.SetColor("_GlowColor", tint);
            if (mat.HasProperty("_EdgeColor")) mat.SetColor("_EdgeColor", Color.Lerp(tint, Color.white, 0.35f));
            if (mat.HasProperty("_Intensity")) mat.SetFloat("_Intensity", 1.25f);
            if (mat.HasProperty("_Alpha")) mat.SetFloat("_Alpha", alpha);
            if (mat.HasProperty("_Cull"))
                mat.SetFloat("_Cull", rim > 0f ? 0f : (float)UnityEngine.Rendering.CullMode.Back);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (mat.HasProperty("_RimStrength")) mat.SetFloat("_RimStrength", rim);
            if (mat.HasProperty("_RimPower")) mat.SetFloat("_RimPower", 1.8f);
            mat.renderQueue = 3100;
            renderer.sharedMaterial = mat;
        }

        void Update()
        {
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
            Vector3 p = transform.position;
            // The orb bobs 0.18 units above and below its spawn height.
            p.y = _origin.y + Mathf.Sin(Time.time * 2.9f) * 0.18f;
            transform.position = p;
        }

        public void Hurt(int damage)
        {
            if (_claimed) return;
            // The flag is set before the intercept check, so later hits are ignored whether or not
            // PickupSync takes the claim.
            _claimed = true;
            // When PickupSync takes the claim, none of the local grant, score or destroy below
            // runs here.
            if (Net.PickupSync.InterceptClaim(gameObject)) return;

            PlayerHealth player = PlayerRegistry.NearestHealthTo(transform.position);
            // The shield only goes to the player that NearestHealthTo returns, which prefers this
            // client's player over a remote proxy.
            if (player != null) player.GrantShield(PlayerHealth.ShieldDuration);
            AudioManager.PlaySfx(AudioEvent.PowerUpCollect);
            if (player != null)
                ArcadeFeedbackUI.ShowWeapon("SHIELD", Mathf.RoundToInt(PlayerHealth.ShieldDuration).ToString() + " SECONDS OF COVER", Signature);
            GameManager gm = GameManager.Instance;
            // The score is added even when no player was found.
            if (gm != null) gm.AddScoreAt(150, transform.position + Vector3.up * 0.45f, Signature);
            MobilePixelFirework.SpawnFirework(transform.position, 0.55f);
            GameplayFeedback.HitStop(0.050f, 0.025f);
            Destroy(gameObject);
        }
    }
}
