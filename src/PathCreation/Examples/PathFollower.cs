using PathCreation;
using UnityEngine;

namespace PathCreation.Examples
{
    public class PathFollower : MonoBehaviour
    {

        public float speed = 5;
        public EndOfPathInstruction endOfPathInstruction;
        float distanceTravelled;
        public PathCreator pathCreator;

        void Start()
        {
            // Only a path set before Start gets the pathUpdated subscription. One assigned later
            // still moves the follower but won't resync its distance.
            if (pathCreator != null)
            {
                // Subscribed to the path changed event so that the object will update its position when the path is updated
                pathCreator.pathUpdated += OnPathChanged;
            }
        }


        void Update()
        {
            if (pathCreator != null) {
                // Distance keeps growing past the path length; endOfPathInstruction decides how it
                // maps back onto the path.
                distanceTravelled += speed * Time.deltaTime;
                transform.position = pathCreator.path.GetPointAtDistance (distanceTravelled, endOfPathInstruction);
                transform.rotation = pathCreator.path.GetRotationAtDistance(distanceTravelled, endOfPathInstruction);
            } 
        }

        // The path can outlive the follower, so the follower stops listening when it goes.
        void OnDestroy()
        {
            if (pathCreator != null)
            {
                pathCreator.pathUpdated -= OnPathChanged;
            }
        }

        // If the path changes during the game, update the distance travelled so that the follower's position on the new path
        // is as close as possible to its position on the old path
        void OnPathChanged()
        {
            distanceTravelled = pathCreator.path.GetClosestDistanceAlongPath(transform.position);
        }
    }
}
