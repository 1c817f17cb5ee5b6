/*
 * Abstract base for edit-mode scene scripts bound to a PathCreator: each subclass implements
 * PathUpdated, which TriggerUpdate runs on demand, and OnDestroy notifies any onDestroyed
 * listeners.
 */
using System;
using UnityEngine;

namespace PathCreation.Examples
{
    // Base class for scene scripts that work with a path (such as object placers)
    [ExecuteInEditMode]
    public abstract class PathSceneTool : MonoBehaviour
    {

        public PathCreator pathCreator;

        public bool autoUpdate = true;
        public event Action onDestroyed;

        protected abstract void PathUpdated();

        protected VertexPath path
        {
            get
            {
                return pathCreator.path;
            }
        }

        public void TriggerUpdate()
        {
            PathUpdated();
        }

        protected virtual void OnDestroy()
        {
            // An event with no subscribers is null, so it must be checked before it is invoked.
            if (onDestroyed != null)
            {
                onDestroyed();
            }
        }
    }
}
