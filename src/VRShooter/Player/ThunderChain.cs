using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.Mushrooms;

namespace VRShooter.Player
{
    /// <summary>
    /// Arc-lightning chain. Jumps between living enemies and active mushrooms within
    /// <see cref="JumpRadius"/>, depth-limited and striking each at most once. Every jump spawns an arc,
    /// a hit flash and a sound, stuns the victim and deals the chain's damage.
    /// </summary>
    public static class ThunderChain
    {
        // Stun applied to every enemy the chain touches, in seconds.
        public const float StunDuration = 1f;
        /// <summary>
        /// Measured from the point the arc leaves to the centre of the candidate's bounds, in world
        /// units.
        /// </summary>
        public const float JumpRadius = 7.5f;
        /// <summary>
        /// The first target is at depth 0, so an arc can travel at most six jumps away from it.
        /// </summary>
        public const int MaxDepth = 6;
        /// <summary>
        /// The first target counts toward this limit, so at most 12 further victims can be struck.
        /// </summary>
        public const int MaxTargets = 13;

        struct Node
        {
            public Transform Transform; // null for a position-only shot origin
            public Vector3 Point;
            public int Depth;
        }

        /// <summary>A chain candidate: its transform, render bounds, damage receiver and owner id,
        /// measured once per discharge.</summary>
        struct Conductor
        {
            public Transform transform;
            public Bounds bounds;

            public static Conductor From(GameObject owner, IDamageable damageable)
            {
                var t = owner.transform;
                var c = new Conductor
                {
                    transform = t,
                    Damageable = damageable,
                    Id = owner.GetInstanceID()
                };
                // World-space bounds of the owner's shown renderers; falls back to its position when no
                // visible mesh exists.
                bool found = false;
                // The zero-size box at the owner's position is only used when there are no
                // qualifying renderers.
                var b = new Bounds(t.position, Vector3.zero);
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    // Particle and trail renderers are left out because their bounds can stretch
                    // far past the body they belong to.
                    if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                    // A hidden renderer reports empty bounds, which would stretch the box.
                    if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (!found) { b = r.bounds; found = true; }
                    else b.Encapsulate(r.bounds);
                }
                c.bounds = b;
                return c;
            }

            public IDamageable Damageable;
            public int Id; // owning GameObject instance id
        }

        // Colour of the arcs and hit flashes.
        static readonly Color Core = new Color(0.42f, 0.85f, 1f);

        public static void Discharge(Vector3 origin, Transform firstTarget, int damage)
        {
            var hit = new HashSet<int>();
            // A first target that is neither an enemy nor a mushroom gets id 0; it is not added to
            // the hit set, but it still counts as one target.
            int first = IdentityOf(firstTarget);
            if (first != 0) hit.Add(first);
            int targets = 1;
            Stun(firstTarget);

            // The chain starts at the shot origin rather than at the first target's centre.
            var frontier = new List<Node>
            {
                new Node { Transform = firstTarget, Point = origin, Depth = 0 }
            };

            // Candidates are measured once; struck ones are skipped through the hit set.
            var candidates = CollectCandidates();

            while (frontier.Count > 0 && targets < MaxTargets)
            {
                var next = new List<Node>();
                foreach (var node in frontier)
                {
                    // Breadth-first search: every node at one depth is expanded before any node at
                    // the next depth.
                    if (node.Depth >= MaxDepth) continue;
                    if (targets >= MaxTargets) break;
                    Vector3 from = node.Point;
                    // The shared list is sorted again for each node, so every node strikes its
                    // nearest candidates that have not been hit yet.
                    candidates.Sort((a, b) => (a.bounds.center - from).sqrMagnitude.CompareTo((b.bounds.center - from).sqrMagnitude));
                    foreach (var c in candidates)
                    {
                        if (targets >= MaxTargets) break;
                        // An id is added to the hit set when it is struck, so each owner is hit at
                        // most once per discharge, even when two nodes can both reach it.
                        if (c.transform == null || hit.Contains(c.Id)) continue;
                        Vector3 aim = c.bounds.center;
                        if (Vector3.Distance(node.Point, aim) > JumpRadius) continue;
                        hit.Add(c.Id);
                        targets++;
                        MobileLightningArc.Spawn(node.Point, aim, Core);
                        MobilePixelFirework.SpawnHit(aim, Vector3.up, true, Core);
                        AudioManager.PlaySfxAt(AudioEvent.ThunderChain, aim);
                        Stun(c.transform);
                        // Bounds were measured before any damage, so a candidate killed earlier in
                        // this discharge is only skipped if its transform has since been
                        // destroyed.
                        c.Damageable.Hurt(damage);
                        next.Add(new Node { Transform = c.transform, Point = aim, Depth = node.Depth + 1 });
                    }
                }
                frontier = next;
            }
        }

        static int IdentityOf(Transform t)
        {
            if (t == null) return 0;
            var enemy = t.GetComponentInParent<EnemyBase>();
            // The parent's id is used so it matches the owner id stored by Conductor.From.
            if (enemy != null) return enemy.gameObject.GetInstanceID();
            var mushroom = t.GetComponentInParent<Mushroom>();
            if (mushroom != null) return mushroom.gameObject.GetInstanceID();
            return 0;
        }

        static void Stun(Transform target)
        {
            if (target == null) return;
            var enemy = target.GetComponentInParent<EnemyBase>();
            if (enemy != null) enemy.ApplyStun(StunDuration);
        }

        /// <summary>Single shared candidate provider: enemies and mushrooms get bounds here so the jump
        /// sort can evaluate distances without repeating renderer queries.</summary>
        static List<Conductor> CollectCandidates()
        {
            var list = new List<Conductor>();
            // Only living enemies and mushrooms that are active and enabled can join the chain.
            foreach (var e in Object.FindObjectsOfType<EnemyBase>())
            {
                if (e == null || !e.IsAlive) continue;
                list.Add(Conductor.From(e.gameObject, e));
            }
            foreach (var m in Object.FindObjectsOfType<Mushroom>())
            {
                if (m == null || !m.isActiveAndEnabled) continue;
                list.Add(Conductor.From(m.gameObject, m));
            }
            return list;
        }
    }
}
