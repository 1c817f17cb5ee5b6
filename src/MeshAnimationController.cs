/*
 * Chooses between an idle and a walk animation on an AnimatedMesh based on how fast this transform
 * moves. Each physics step derives velocity from the position change since the previous step. Walk
 * starts as soon as speed reaches idleThreshold, but idle returns only after idleFrameCount slow
 * steps in a row, so brief pauses don't flicker the animation. Walk playback speed follows
 * movement speed, while idle plays at minAnimationSpeed.
 */
using UnityEngine;

public class MeshAnimationController : MonoBehaviour
{
    [SerializeField] private AnimatedMesh animatedMesh;

    [SerializeField] private float idleThreshold = 0.1f;
    [SerializeField] private int idleFrameCount = 10;
    [SerializeField] private float maxWalkSpeed = 2f;
    [SerializeField] private float minAnimationSpeed = 0.5f;

    [Header("Animation Names")]
    [SerializeField] private string idleAnimationName = "Idle";
    [SerializeField] private string walkAnimationName = "Walk";

    private Vector3 lastPosition;
    private Vector3 velocity;
    private string currentAnimationName;
    private int stillFrameCount;

    void Start()
    {
        // Try to get the AnimatedMesh component if not assigned
        if (animatedMesh == null)
        {
            animatedMesh = GetComponent<AnimatedMesh>();
            if (animatedMesh == null)
            {
                Debug.LogError("AnimatedMesh component not found on the same GameObject.");
                return;
            }
        }

        lastPosition = transform.position;
        currentAnimationName = idleAnimationName;

        animatedMesh.Play(idleAnimationName);
        animatedMesh.SetAnimationSpeed(minAnimationSpeed);
    }

    void FixedUpdate()
    {
        // Calculate velocity
        velocity = (transform.position - lastPosition) / Time.fixedDeltaTime;
        // Velocity is in units per second: moving 0.04 units over a 0.02 s step gives 2.
        // lastPosition must be updated after that calculation.
        lastPosition = transform.position;

        string newAnimationName;
        if (velocity.magnitude < idleThreshold)
        {
            stillFrameCount++;
            // With idleFrameCount 10 and a 0.02 s fixed step, idle resumes after about 0.2 s of
            // slow steps; until then the current animation keeps playing.
            if (stillFrameCount >= idleFrameCount)
            {
                newAnimationName = idleAnimationName;
            }
            else
            {
                newAnimationName = currentAnimationName;
            }
        }
        else
        {
            stillFrameCount = 0;
            newAnimationName = walkAnimationName;
        }

        // Only switch animations if the new one is different
        if (newAnimationName != currentAnimationName)
        {
            // A missing clip leaves currentAnimationName unchanged, so the switch and the warning
            // repeat every step.
            if (animatedMesh.HasAnimationClip(newAnimationName))
            {
                animatedMesh.Play(newAnimationName);
                currentAnimationName = newAnimationName;

                // Adjust animation speed based on the current state
                if (newAnimationName == idleAnimationName)
                {
                    animatedMesh.SetAnimationSpeed(minAnimationSpeed);
                }
                else if (newAnimationName == walkAnimationName)
                {
                    // Speed is movement relative to maxWalkSpeed, clamped to 0.5–5 by literals
                    // rather than minAnimationSpeed. Moving at 3 with maxWalkSpeed 2 gives 1.5,
                    // and moving at 0.4 gives 0.2, which is raised to 0.5.
                    float animationSpeed = Mathf.Clamp(velocity.magnitude / maxWalkSpeed, 0.5f, 5f);
                    animatedMesh.SetAnimationSpeed(animationSpeed);
                }
            }
            else
            {
                Debug.LogWarning($"Animation \'{newAnimationName}\' not found.");
            }
        }
        else if (currentAnimationName == walkAnimationName)
        {
            // Adjust animation speed dynamically if the current state is walking
            float animationSpeed = Mathf.Clamp(velocity.magnitude / maxWalkSpeed, 0.5f, 5f);
            animatedMesh.SetAnimationSpeed(animationSpeed);
        }
    }
}
