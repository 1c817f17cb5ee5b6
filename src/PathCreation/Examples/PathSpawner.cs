using UnityEngine;
using PathCreation;

namespace PathCreation.Examples
{
    // An example script showing how to have objects following multiple paths.
    public class PathSpawner : MonoBehaviour
    {
        public PathCreator pathPrefab;
        public PathFollower followerPrefab;

        public Transform[] spawnPoints;

        void Start()
        {
            foreach (Transform t in spawnPoints)
            {
                // Instantiate a new path at the spawn point's position and rotation
                PathCreator path = Instantiate(pathPrefab, t.position, t.rotation);

                // Instantiate a new path follower
                PathFollower follower = Instantiate(followerPrefab);
                // Set right after Instantiate, before the follower's Start runs, so it still
                // subscribes to path updates.
                follower.pathCreator = path; // assign the path to follower
            }
        }
    }
}
