/*
 * Spawns a spinning, bobbing pickup from a prefab and credits its score once when it is hit. Spawn
 * instantiates the prefab, reuses or adds this component, fills its fields, ensures a trigger
 * collider and a kinematic, gravity-free body, and schedules destruction after 12 seconds. Update
 * rebuilds the position from the stored origin every frame. Hurt ignores the damage amount; the
 * _claimed flag makes any later hits award nothing.
 */
using UnityEngine;
using VRShooter.Core;
using VRShooter.UI;

namespace VRShooter.Enemies
{
    /// <summary>
    /// A floating, harmless pickup. Hit it and its value is credited once; it
    /// expires on its own after a few seconds.
    /// </summary>
    public sealed class BonusTarget : MonoBehaviour, IDamageable
    {
        int _points;
        string _label;
        Color _color;
        Vector3 _origin;
        float _phase;
        bool _claimed;

        public static BonusTarget Spawn(GameObject prefab, Vector3 position, int points, string label, Color color)
        {
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            go.name = label + " Bonus";
            // Not an enemy.
            go.tag = "Untagged";
            var target = go.GetComponent<BonusTarget>();
            if (target == null) target = go.AddComponent<BonusTarget>();
            target._points = points;
            target._label = label;
            target._color = color;
            target._origin = position;
            target._phase = UnityEngine.Random.value * Mathf.PI * 2f;
            // Without the includeInactive argument this skips inactive children, so a collider
            // that sits only on an inactive child still gets a sphere added.
            if (go.GetComponentInChildren<Collider>() == null)
            {
                var col = go.AddComponent<SphereCollider>();
                col.radius = 0.65f;
                col.isTrigger = true;
            }
            var rb = go.GetComponent<Rigidbody>();
            if (rb == null) rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            // The 12-second expiry runs whether or not the target is claimed; Hurt destroys it
            // sooner.
            UnityEngine.Object.Destroy(go, 12f);
            return target;
        }

        void Update()
        {
            // A single steady spin and a slow bob around the spawn point.
            transform.Rotate(20f * Time.deltaTime, 95f * Time.deltaTime, 0f, Space.World);
            // The position is rebuilt from _origin rather than added to, so it bobs 0.32 units
            // above and below the spawn height without drifting, and any outside move is
            // overwritten next frame.
            Vector3 p = _origin;
            p.y += Mathf.Sin(Time.time * 2.8f + _phase) * 0.32f;
            transform.position = p;
        }

        public void Hurt(int damage)
        {
            if (_claimed) return;
            _claimed = true;
            var gm = GameManager.Instance;
            // Credit the value.
            AudioManager.PlaySfx(AudioEvent.CoinCollect);
            if (gm != null) gm.AddScoreAt(_points, transform.position + Vector3.up * 0.5f, _color);
            MobilePixelFirework.SpawnFirework(transform.position, 0.42f);
            // Only the exact label "CHERRY" shows the banner; other labels still score and only
            // set the object's name.
            if (_label == "CHERRY") ArcadeFeedbackUI.ShowWeapon("CHERRY BONUS", "+" + _points, _color);
            GameplayFeedback.HitStop(0.045f, 0.02f);
            Destroy(gameObject);
        }
    }
}
