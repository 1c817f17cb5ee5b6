using UnityEngine;

/// <summary>
/// Plays the named mesh-frame animations of an <see cref="AnimatedMeshScriptableObject"/> by
/// swapping the MeshFilter's shared mesh frame by frame, at AnimationFPS times the playback speed.
/// Every animation loops.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
public class AnimatedMesh : MonoBehaviour
{
    public AnimatedMeshScriptableObject AnimationSO;

    private MeshFilter meshFilter;
    private AnimatedMeshScriptableObject.Animation currentAnimation;
    private bool playing;
    private int frame;
    private float frameTimer;
    private float animationSpeed = 1f;

    void Awake()
    {
        meshFilter = GetComponent<MeshFilter>();
    }

    /// <summary>True when the asset holds an animation of this name with at least one frame.</summary>
    public bool HasAnimationClip(string name)
    {
        return TryGetAnimation(name, out _);
    }

    /// <summary>
    /// Starts the named animation from its first frame. An unknown name logs a warning and leaves
    /// the current animation playing.
    /// </summary>
    public void Play(string name)
    {
        if (!TryGetAnimation(name, out AnimatedMeshScriptableObject.Animation animation))
        {
            Debug.LogWarning($"AnimatedMesh: no animation named '{name}'.");
            return;
        }
        currentAnimation = animation;
        playing = true;
        frame = 0;
        frameTimer = 0f;
        ShowFrame();
    }

    /// <summary>Multiplier on AnimationFPS; 1 plays at the authored rate, 0 holds the frame.</summary>
    public void SetAnimationSpeed(float speed)
    {
        animationSpeed = Mathf.Max(0f, speed);
    }

    void Update()
    {
        if (!playing || AnimationSO == null || AnimationSO.AnimationFPS <= 0) return;

        // Several frames can pass in one Update when the speed is high or the frame rate low.
        float frameTime = 1f / AnimationSO.AnimationFPS;
        frameTimer += Time.deltaTime * animationSpeed;
        if (frameTimer < frameTime) return;
        int steps = Mathf.FloorToInt(frameTimer / frameTime);
        frameTimer -= steps * frameTime;
        frame = (frame + steps) % currentAnimation.Meshes.Count;
        ShowFrame();
    }

    private void ShowFrame()
    {
        Mesh mesh = currentAnimation.Meshes[frame];
        if (mesh != null) meshFilter.sharedMesh = mesh;
    }

    private bool TryGetAnimation(string name, out AnimatedMeshScriptableObject.Animation animation)
    {
        animation = default;
        if (AnimationSO == null || AnimationSO.Animations == null) return false;
        foreach (AnimatedMeshScriptableObject.Animation candidate in AnimationSO.Animations)
        {
            if (candidate.Name == name && candidate.Meshes != null && candidate.Meshes.Count > 0)
            {
                animation = candidate;
                return true;
            }
        }
        return false;
    }
}
