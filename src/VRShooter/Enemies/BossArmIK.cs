using UnityEngine;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Two-bone IK for a boss arm. AnchorHere records the hand position; while
    /// weight is above zero the arm is solved back onto that anchor, with an
    /// optional tremor scaled by strain.
    /// </summary>
    [DisallowMultipleComponent]
    public class BossArmIK : MonoBehaviour
    {
        /// <summary>
        /// Space the anchor is stored in. Must be the boss body, not a bone:
        /// anchoring inside the animated chain would make the anchor move with
        /// the very animation it is meant to pin down. Defaults to this transform.
        /// </summary>
        [Tooltip("Space the hold anchor is stored in. Must be the boss body, not a bone: " +
                 "anchoring inside the animated chain would make the anchor move with the very " +
                 "animation it is meant to pin down. Defaults to this transform.")]
        public Transform root;

        [Header("Chain (shoulder -> forearm -> hand)")]
        public Transform upper;
        public Transform mid;
        public Transform tip;

        [Header("Blend")]
        [Range(0f, 1f)]
        public float weight;

        /// <summary>
        /// Peak world-space wander of the hand, scaled by strain.
        /// </summary>
        [Tooltip("Peak world-space wander of the hand while straining, in units.")]
        [Header("Tremor")]
        public float shakeAmplitude = 0.32f;

        /// <summary>
        /// The slow wander of the hand while it strains.
        /// </summary>
        [Tooltip("Slow wander frequency. The drift that reads as effort.")]
        public float shakeFrequency = 5.5f;

        /// <summary>
        /// Fast tremor riding on top of the drift.
        /// </summary>
        [Tooltip("Fast buzz layered on top. The vibration that reads as power.")]
        public float tremorFrequency = 26f;

        /// <summary>
        /// How much of the displacement is the fast buzz rather than the slow
        /// drift.
        /// </summary>
        [Range(0f, 1f)]
        public float tremorMix = 0.35f;

        /// <summary>
        /// Which way the elbow is pushed when the chain is straight enough to be
        /// ambiguous.
        /// </summary>
        [Tooltip("Which way the elbow is pushed when the chain is straight enough to be ambiguous.")]
        public Vector3 poleHint = Vector3.up;

        /// <summary>
        /// Strain the hand carries. 0 is no tremor; 1 is full tremor.
        /// </summary>
        [Range(0f, 1f)]
        public float strain;

        Transform _root;
        Vector3 _anchorLocal;
        bool _anchored;
        float _noiseSeed;

        public bool IsValid =>
            upper != null && mid != null && tip != null;

        void Awake()
        {
            // An unassigned root falls back to this transform; the fallback is repeated wherever
            // _root is used, in case those run before Awake.
            if (_root == null) _root = root != null ? root : transform;
            _noiseSeed = Random.value * 100f;
        }

        /// <summary>
        /// Records the current hand position as the anchor. Call as the pose is
        /// entered: from this frame on the hand tracks its own past position.
        /// </summary>
        public void AnchorHere()
        {
            if (!IsValid) return;
            if (_root == null) _root = root != null ? root : transform;
            // Stored in root space so the anchor follows the boss body as it moves, while the
            // animated bones do not drag it.
            _anchorLocal = _root.InverseTransformPoint(tip.position);
            _anchored = true;
        }

        public void Release()
        {
            _anchored = false;
            // Clearing weight and strain makes a later AnchorHere start with no blend or tremor
            // until they are raised again.
            weight = 0f;
            strain = 0f;
        }

        void LateUpdate()
        {
            // Runs in LateUpdate so the solve overrides the pose the Animator wrote this frame.
            if (!_anchored || weight <= 0.001f || !IsValid) return;
            if (_root == null) _root = root != null ? root : transform;
            Vector3 anchor = _root.TransformPoint(_anchorLocal);
            Solve(anchor + Tremor());
        }

        /// <summary>
        /// World-space wander of the hand: Perlin drift blended with a sine buzz,
        /// scaled by the square of strain.
        /// </summary>
        Vector3 Tremor()
        {
            // Below this threshold strain contributes nothing, which also skips the noise cost.
            if (strain <= 0.001f) return Vector3.zero;
            float t = Time.time * shakeFrequency + _noiseSeed;
            Vector3 drift = new Vector3(
                Mathf.PerlinNoise(t, 0.17f) - 0.5f,
                Mathf.PerlinNoise(t * 1.31f, 3.71f) - 0.5f,
                Mathf.PerlinNoise(t * 0.87f, 7.13f) - 0.5f) * 2f;
            float f = Time.time * tremorFrequency + _noiseSeed;
            Vector3 buzz = new Vector3(
                Mathf.Sin(f),
                Mathf.Sin(f * 1.7f),
                Mathf.Cos(f * 1.3f));
            // Strain is squared so light strain barely shows: strain 0.5 gives a quarter of
            // shakeAmplitude, about 0.08 units at 0.32.
            return Vector3.Lerp(drift, buzz, tremorMix) * shakeAmplitude * strain * strain;
        }

        /// <summary>
        /// Analytic two-bone solve. Exact, so there is nothing to settle, and it
        /// costs a handful of operations rather than an iterative pass.
        /// </summary>
        void Solve(Vector3 target)
        {
            Vector3 a = upper.position; // Shoulder.
            Vector3 b = mid.position;   // Elbow.
            Vector3 c = tip.position;   // Hand.

            float upperLen = Vector3.Distance(a, b);
            float fore = Vector3.Distance(b, c);
            if (upperLen < 0.0001f || fore < 0.0001f) return;

            // Clamped short of full extension so the elbow angle never reaches exactly zero and
            // the arm never snaps straight.
            float reach = Mathf.Clamp(Vector3.Distance(a, target), 0.0001f, upperLen + fore - 0.0001f);
            float current = Vector3.Distance(a, c);
            if (current < 0.0001f) return;

            // Law of cosines. The angles are at the elbow (aAtElbow) and at the
            // shoulder (aAtShoulder); *Target is the angle for the new reach.
            float aAtElbowCurrent = Angle(upperLen, fore, current);
            float aAtElbowTarget = Angle(upperLen, fore, reach);
            float aAtShoulderCurrent = Angle(upperLen, current, fore);
            float aAtShoulderTarget = Angle(upperLen, reach, fore);

            // Bend axis. Near a straight chain the cross product collapses and the
            // elbow would pick an axis at random; fall back to the pole hint there.
            Vector3 bendAxis = Vector3.Cross(c - a, b - a);
            if (bendAxis.sqrMagnitude < 1e-8f)
                bendAxis = Vector3.Cross(c - a, _root.TransformDirection(poleHint));
            // If the pole hint is parallel to the chain there is no usable plane, and the pose is
            // left as animated.
            if (bendAxis.sqrMagnitude < 1e-8f) return;
            bendAxis.Normalize();

            Quaternion qUpper = upper.rotation;
            Quaternion qMid = mid.rotation;

            // Shoulder opens to its new angle.
            upper.rotation = Quaternion.AngleAxis(
                (aAtShoulderTarget - aAtShoulderCurrent) * Mathf.Rad2Deg, bendAxis) * upper.rotation;

            // Elbow bends to its new angle.
            mid.rotation = Quaternion.AngleAxis(
                (aAtElbowTarget - aAtElbowCurrent) * Mathf.Rad2Deg, bendAxis) * mid.rotation;

            // Then the shoulder swings onto the target. The bend does not move the
            // shoulder and the swing carries its children with it, so order matters.
            Vector3 toTip = tip.position - upper.position;
            Vector3 toTarget = target - upper.position;
            if (toTip.sqrMagnitude > 1e-8f && toTarget.sqrMagnitude > 1e-8f)
                upper.rotation = Quaternion.FromToRotation(toTip, toTarget) * upper.rotation;

            // The blend runs from the pose captured before the solve; at weight 0.5 the bones sit
            // halfway to the solved pose.
            upper.rotation = Quaternion.Slerp(qUpper, upper.rotation, weight);
            mid.rotation = Quaternion.Slerp(qMid, mid.rotation, weight);
        }

        static float Angle(float sideA, float sideB, float opposite)
        {
            // The ratio is clamped because float error can push it just past ±1, where Acos would
            // return NaN.
            float cos = (sideA * sideA + sideB * sideB - opposite * opposite) / (2f * sideA * sideB);
            return Mathf.Acos(Mathf.Clamp(cos, -1f, 1f));
        }
    }
}
