/*
 * Asset storing one frame-rate value and a list of named animations, each holding its own mesh
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimatedMeshScriptableObject : ScriptableObject
{
    public int AnimationFPS;

    [System.Serializable]
    public struct Animation
    {
        public string Name;
        public List<Mesh> Meshes;
    }

    public List<Animation> Animations = new List<Animation>();
}
