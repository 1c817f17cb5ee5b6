/*
 * Sends a bonus object once across the playfield at a random depth and speed, spinning as it goes,
 * and awards score the first time it is hurt. Spawn sets its start and finish beyond the bounds,
 * gives it a trigger box when the prefab has no collider, and adds a kinematic rigidbody. Update
 * moves it until it passes the finish line, and Hurt scores once, plays effects and destroys it.
 */
using UnityEngine;
using VRShooter.Core;
using VRShooter.Paths;

namespace VRShooter.Enemies
{
    public sealed class UapBonusFlyby : MonoBehaviour, IDamageable
    {
        Vector3 _direction;
        float _speed;
        float _finishX;
        int _score;
        bool _claimed;

        public static UapBonusFlyby Spawn(GameObject prefab, PlayfieldBounds bounds, int score)
        {
            if (prefab == null) return null;
            // A coin flip picks the side: starting on the left means x begins at minX - 5 and the
            // object flies right until it passes maxX + 6. The right side mirrors this.
            bool left = UnityEngine.Random.value > 0.5f; float startX = left ? bounds.minX - 5f : bounds.maxX + 5f, finishX = left ? bounds.maxX + 6f : bounds.minX - 6f;
            GameObject go = Instantiate(prefab, new Vector3(startX, 4.5f, UnityEngine.Random.Range(bounds.nearZ + 9f, bounds.farZ - 7f)), Quaternion.Euler(0f, left ? 90f : -90f, 0f));
            go.name = "Secret UAP Bonus"; go.tag = "Untagged"; UapBonusFlyby fly = go.GetComponent<UapBonusFlyby>(); if (fly == null) fly = go.AddComponent<UapBonusFlyby>();
            fly._direction = left ? Vector3.right : Vector3.left; fly._finishX = finishX; fly._speed = UnityEngine.Random.Range(18f, 24f); fly._score = score;
            if (go.GetComponentInChildren<Collider>() == null) { BoxCollider box = go.AddComponent<BoxCollider>(); box.isTrigger = true; }
            Rigidbody rb = go.GetComponent<Rigidbody>(); if (rb == null) rb = go.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false; return fly;
        }
        void Update()
        {
            transform.position += _direction * (_speed * Time.deltaTime); transform.Rotate(0f, 110f * Time.deltaTime, 0f, Space.Self);
            // Passing finishX in the direction of travel destroys it without any score.
            if ((_direction.x > 0f && transform.position.x >= _finishX) || (_direction.x < 0f && transform.position.x <= _finishX)) Destroy(gameObject);
        }
        public void Hurt(int damage)
        {
            // _claimed lets scoring happen only once, even if several hits arrive before the
            // deferred Destroy.
            if (_claimed) return; _claimed = true; GameManager gm = GameManager.Instance;
            // The stored score is scaled by the difficulty profile when one exists, otherwise it
            // is awarded unchanged.
            if (gm != null) { int scored = gm.Difficulty != null ? gm.Difficulty.ScaleScore(_score) : _score; gm.AddScoreAt(scored, transform.position, new Color(.3f, 1f, .9f)); }
            MobilePixelFirework.SpawnFirework(transform.position, 0.8f); GameplayFeedback.HitStop(0.07f, 0.025f); Destroy(gameObject);
        }
    }
}
