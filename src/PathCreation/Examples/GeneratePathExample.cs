using UnityEngine;

namespace PathCreation.Examples
{
    // Builds the path at startup from the points of the given scene transforms.
    [RequireComponent(typeof(PathCreator))]
    public class GeneratePathExample : MonoBehaviour
    {
        public Transform[] waypoints;
        public bool closedLoop = true;

        void Start()
        {
            // With no waypoints, the PathCreator keeps whatever path it already has.
            if (waypoints.Length > 0)
            {
                BezierPath bezierPath = new BezierPath(waypoints, closedLoop, PathSpace.xyz);
                GetComponent<PathCreator>().bezierPath = bezierPath;
            }
        }
    }
}
