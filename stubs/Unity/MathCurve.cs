// Stand-in of the Unity engine (plain, no renderer): math value types - AnimationCurve, Keyframe.
// The game builds curves only to hand them to particle settings, which nothing evaluates, so they keep nothing.
namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value) { }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }
    }
}
