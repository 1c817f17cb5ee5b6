// Stand-in of the PathCreation library (own code, written from its callers in src): a chain of cubic Bézier
// segments through anchor points, with control points placed automatically so the curve is smooth at every anchor.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PathCreation
{
    [Serializable]
    public class BezierPath
    {
        // Control handles reach this fraction of the distance to the neighbouring anchor.
        const float autoControlLength = 1f / 3f;

        [SerializeField] List<Vector3> anchors = new List<Vector3>();
        [SerializeField] bool isClosed;
        [SerializeField] PathSpace space;

        /// <summary>
        /// A path through the current positions of the transforms, in order; closed paths get a last segment back
        /// to the first. The points are taken as they are now and later read in the PathCreator's local space.
        /// </summary>
        public BezierPath(IEnumerable<Transform> transforms, bool isClosed = false, PathSpace space = PathSpace.xyz)
            : this(PositionsOf(transforms), isClosed, space)
        {
        }

        internal BezierPath(IEnumerable<Vector3> points, bool isClosed, PathSpace space)
        {
            anchors = new List<Vector3>(points);
            if (anchors.Count < 2)
            {
                throw new ArgumentException("A path needs at least two points.");
            }
            this.isClosed = isClosed;
            this.space = space;
        }

        // The path a PathCreator starts with when none was assigned: a gentle open arc along local x.
        internal static BezierPath Default()
        {
            return new BezierPath(new[] { new Vector3(-2, 0, -1), new Vector3(0, 0, 1), new Vector3(2, 0, -1) }, false, PathSpace.xyz);
        }

        static IEnumerable<Vector3> PositionsOf(IEnumerable<Transform> transforms)
        {
            foreach (Transform t in transforms)
            {
                yield return t.position;
            }
        }

        internal bool IsClosed => isClosed;

        internal int NumSegments => isClosed ? anchors.Count : anchors.Count - 1;

        Vector3 Anchor(int i)
        {
            int n = anchors.Count;
            return anchors[((i % n) + n) % n];
        }

        // Unit direction of the curve through anchor i: along the line from its previous to its next neighbour
        // (at the ends of an open path, towards or from the single neighbour).
        Vector3 AnchorDirection(int i)
        {
            bool first = !isClosed && i == 0;
            bool last = !isClosed && i == anchors.Count - 1;
            Vector3 prev = first ? Anchor(i) : Anchor(i - 1);
            Vector3 next = last ? Anchor(i) : Anchor(i + 1);
            Vector3 d = next - prev;
            return d.magnitude > 1e-6f ? d.normalized : Vector3.zero;
        }

        /// <summary>The four points (anchor, handle, handle, anchor) of segment i.</summary>
        internal void GetSegment(int i, out Vector3 p0, out Vector3 p1, out Vector3 p2, out Vector3 p3)
        {
            p0 = Anchor(i);
            p3 = Anchor(i + 1);
            float chord = (p3 - p0).magnitude;
            p1 = p0 + AnchorDirection(i) * (chord * autoControlLength);
            p2 = p3 - AnchorDirection(i + 1) * (chord * autoControlLength);
        }

        internal static Vector3 Evaluate(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float u = 1 - t;
            return p0 * (u * u * u) + p1 * (3 * u * u * t) + p2 * (3 * u * t * t) + p3 * (t * t * t);
        }

        internal static Vector3 Derivative(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float u = 1 - t;
            return (p1 - p0) * (3 * u * u) + (p2 - p1) * (6 * u * t) + (p3 - p2) * (3 * t * t);
        }
    }
}
