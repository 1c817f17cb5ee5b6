using UnityEngine;

namespace PathCreation.Examples {
    /// Places copies of a prefab along a path at even intervals, oriented by the
    /// path rotation at each point.
    [ExecuteInEditMode]
    public class PathPlacer : PathSceneTool
    {
        public GameObject prefab;
        public GameObject holder;
        public float spacing = 3;

        const float minSpacing = .1f;

        void Generate()
        {
            // Without all three references nothing happens, and previously placed copies stay.
            if (pathCreator != null && prefab != null && holder != null)
            {
                // Old copies are removed first, so repeated updates don't stack duplicates.
                DestroyObjects();

                VertexPath path = pathCreator.path;

                // The 0.1 floor keeps the loop finite and is written back to the field. For
                // example, length 10 with spacing 3 places copies at 0, 3, 6 and 9.
                spacing = Mathf.Max(minSpacing, spacing);
                float dst = 0;

                while (dst < path.length)
                {
                    Vector3 point = path.GetPointAtDistance(dst);
                    Quaternion rot = path.GetRotationAtDistance(dst);
                    Instantiate(prefab, point, rot, holder.transform);
                    dst += spacing;
                }
            }
        }

        // Delete all objects > use to remove placed objects when regenerating / clearing
        void DestroyObjects()
        {
            int numChildren = holder.transform.childCount;
            // Runs backwards because each removal shifts later child indices down.
            // DestroyImmediate is used since this also runs in edit mode.
            for (int i = numChildren - 1; i >= 0; i--)
            {
                DestroyImmediate(holder.transform.GetChild(i).gameObject, false);
            }
        }

        // Regenerate the placed objects whenever the path is modified
        protected override void PathUpdated()
        {
            if (pathCreator != null)
            {
                Generate();
            }
        }
    }
}
