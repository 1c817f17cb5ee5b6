// Stand-in of the PathCreation library (own code, written from its callers in src): the scene component holding a
// path. Its points are in the component's local space, so moving, turning or instantiating the object carries the
// path with it.
using System;
using UnityEngine;

namespace PathCreation
{
    public class PathCreator : MonoBehaviour
    {
        /// <summary>Raised each time a new bezierPath is assigned.</summary>
        [field: NonSerialized] public event Action pathUpdated;

        [SerializeField] BezierPath _bezierPath;
        [NonSerialized] VertexPath _vertexPath;

        /// <summary>
        /// The Bézier path; a PathCreator never given one starts with a short default arc. Assigning replaces the
        /// path, drops the sampled one and raises pathUpdated.
        /// </summary>
        public BezierPath bezierPath
        {
            get
            {
                if (_bezierPath == null)
                {
                    _bezierPath = BezierPath.Default();
                }
                return _bezierPath;
            }
            set
            {
                _bezierPath = value;
                _vertexPath = null;
                pathUpdated?.Invoke();
            }
        }

        /// <summary>The sampled path, built from bezierPath when first asked for after a change.</summary>
        public VertexPath path
        {
            get
            {
                if (_vertexPath == null)
                {
                    _vertexPath = new VertexPath(bezierPath, transform);
                }
                return _vertexPath;
            }
        }
    }
}
