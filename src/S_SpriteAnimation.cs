/*
 * Steps a SpriteRenderer through an array of sprites at a fixed time per frame, scaled by a
 * playback speed and stopped while paused. `Update` feeds `Advance` with scaled frame time, and
 * tests can call `Advance` directly with their own deltas. `PlayAnimation` swaps in a new clip and
 * restarts it, while `ClearAnimation` empties the clip and blanks the sprite. Separately, an
 * optional test movement walks `transform.localPosition` around a closed loop of waypoints scaled
 * by the range fields, centered on the position captured in `Awake`, and the selection gizmo draws
 * the same loop.
 */
using UnityEngine;

/// <summary>
/// Lightweight visual clip player:
/// it keeps sprite time, exposes a restart point, and supports optional looping.
/// It can also play a temporary horizontal/vertical test movement without affecting logic.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public class S_SpriteAnimation : MonoBehaviour
{
    [SerializeField] private Sprite[] frames = new Sprite[0];
    /// <summary>
    /// 0.125 seconds is 8 frames per second; `Advance` clamps again, so a zero set from code cannot
    /// divide by zero.
    /// </summary>
    [SerializeField][Min(0.001f)] private float secondsPerFrame = 1f / 8f;
    [SerializeField] private bool loop = true;

    [Header("Test Movement")]
    [SerializeField] private bool testMovement;
    [SerializeField][Min(0f)] private float movementSpeed = 0.3f;
    /// <summary>
    /// Waypoint x is scaled by `horizontalRange`; negative y uses `downwardRange` and other y uses
    /// `upwardRange`.
    /// </summary>
    [SerializeField][Min(0f)] private float horizontalRange = 0.75f;
    [SerializeField][Min(0f)] private float downwardRange = 0.5f;
    [SerializeField][Min(0f)] private float upwardRange = 0.75f;

    private SpriteRenderer spriteRenderer;

    /// <summary>
    /// Index of the sprite currently shown; `elapsed` carries leftover time shorter than one frame.
    /// </summary>
    private int frameIndex;
    private float elapsed;
    private float playbackSpeed = 1f;
    /// <summary>
    /// Set when a non-looping clip passes its last frame or the clip is cleared; frames stop
    /// advancing until `RestartAnimation` or `PlayAnimation`.
    /// </summary>
    private bool finished;
    private bool paused;
    private Vector3 movementOrigin;
    /// <summary>
    /// Not reset by `RestartAnimation`, so the test movement continues across clip changes.
    /// </summary>
    private int waypointIndex;

    /// <summary>
    /// Unit-space loop; the final zero entry returns to the origin before wrapping back to the
    /// first point.
    /// </summary>
    private static readonly Vector2[] MovementPath =
    {
        new Vector2(0.8f, 0.0f),
        new Vector2(1.0f, 0.45f),
        new Vector2(0.55f, 0.9f),
        new Vector2(-0.3f, 1.0f),
        new Vector2(-1f, 0.4f),
        new Vector2(-0.8f, -0.6f),
        new Vector2(0f, -1f),
        new Vector2(0.7f, -0.65f),
        Vector2.zero
    };

    private void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        // Captured once, so the test movement keeps orbiting this point even after it moves the
        // transform.
        movementOrigin = transform.localPosition;
    }

    private void OnEnable()
    {
        RestartAnimation();
    }

    private void Update()
    {
        if (!paused)
        {
            // Pausing skips `Advance` entirely, which also halts the test movement.
            Advance(Time.deltaTime * playbackSpeed);
        }
    }

    /// <summary>
    /// Unit-test friendly variant of Update so PlayMode tests can drive
    /// deterministic frame time without Time.deltaTime.
    /// </summary>
    public void Advance(float deltaTime)
    {
        // Rejecting negative, NaN and infinite deltas keeps `elapsed` finite and never moving
        // backwards.
        if (!isActiveAndEnabled || deltaTime < 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
        {
            return;
        }

        // Runs before the frame checks, so movement continues when the clip is finished or empty.
        UpdateTestMovement(deltaTime);
        if (finished || frames == null || frames.Length == 0) { return; }

        elapsed += deltaTime;
        float frameDuration = Mathf.Max(0.001f, secondsPerFrame);
        if (elapsed < frameDuration) { return; }

        // Example: a frame duration of 0.125 and an elapsed time of 0.3 give 2 steps, with 0.05
        // carried over, so a long delta can skip frames.
        int steps = Mathf.FloorToInt(elapsed / frameDuration);
        elapsed %= frameDuration;

        if (loop)
        {
            // Example: with 4 frames, index 3 and 6 steps, the result is (3 + 6 % 4) % 4 = 1.
            frameIndex = (frameIndex + (steps % frames.Length)) % frames.Length;
        }
        else
        {
            // Example: with 4 frames at index 1, two frames remain; 2 steps land on the last frame
            // without finishing, while 3 steps clamp to it and set `finished`.
            int remainingFrames = frames.Length - 1 - frameIndex;
            if (steps > remainingFrames)
            {
                frameIndex = frames.Length - 1;
                finished = true;
            }
            else
            {
                frameIndex += steps;
            }
        }

        // Only reached when at least one whole frame elapsed.
        spriteRenderer.sprite = frames[frameIndex];
    }

    private void UpdateTestMovement(float deltaTime)
    {
        if (!testMovement) { return; }

        Vector2 waypoint = MovementPath[waypointIndex];
        float verticalRange = waypoint.y < 0f ? downwardRange : upwardRange;
        Vector3 target = movementOrigin + new Vector3(
            waypoint.x * horizontalRange,
            waypoint.y * verticalRange,
            0f);

        transform.localPosition = Vector3.MoveTowards(
            transform.localPosition,
            target,
            movementSpeed * deltaTime
        );

        // `MoveTowards` lands exactly on the target once the step reaches it, so this threshold
        // moves to the next waypoint; a speed of zero never advances.
        if ((transform.localPosition - target).sqrMagnitude < 0.000001f)
        {
            waypointIndex = (waypointIndex + 1) % MovementPath.Length;
        }
    }

    private void OnDrawGizmosSelected()
    {
        // Outside Play Mode no origin has been captured, so the current local position is used
        // instead.
        Vector3 origin = Application.isPlaying ? movementOrigin : transform.localPosition;
        Matrix4x4 previousMatrix = Gizmos.matrix;
        // The points are in parent space because the origin is a local position; with no parent,
        // local space equals world space.
        Gizmos.matrix = transform.parent != null ? transform.parent.localToWorldMatrix : Matrix4x4.identity;
        Gizmos.color = Color.cyan;

        for (int i = 0; i < MovementPath.Length; i++)
        {
            Vector2 from = MovementPath[i];
            Vector2 to = MovementPath[(i + 1) % MovementPath.Length];
            Vector3 fromPosition = origin + new Vector3(
                from.x * horizontalRange,
                from.y * (from.y < 0f ? downwardRange : upwardRange),
                0f);
            Vector3 toPosition = origin + new Vector3(
                to.x * horizontalRange,
                to.y * (to.y < 0f ? downwardRange : upwardRange),
                0f);
            Gizmos.DrawLine(fromPosition, toPosition);
        }

        Gizmos.matrix = previousMatrix;
    }

    /// <summary>
    /// Restarts the current clip from its first frame.
    /// </summary>
    public void RestartAnimation()
    {
        // Fetched lazily so the method works even when it runs before `Awake`.
        if (spriteRenderer == null) { spriteRenderer = GetComponent<SpriteRenderer>(); }
        frameIndex = 0;
        elapsed = 0f;
        finished = false;

        if (frames != null && frames.Length > 0)
        {
            // Shows the first frame at once instead of waiting one frame duration.
            spriteRenderer.sprite = frames[0];
        }
    }

    public void PlayAnimation(Sprite[] animationFrames, float frameDuration = 1f / 8f, bool repeat = true)
    {
        if (animationFrames == null || animationFrames.Length == 0)
        {
            ClearAnimation();
            return;
        }

        // Stores the caller's array reference, so later edits to that array change playback.
        frames = animationFrames;
        // NaN or infinity falls back to 1/8; zero or negative values clamp to 0.001 seconds.
        secondsPerFrame = float.IsNaN(frameDuration) || float.IsInfinity(frameDuration)
            ? 1f / 8f
            : Mathf.Max(0.001f, frameDuration);
        loop = repeat;
        RestartAnimation();
    }

    public void ClearAnimation()
    {
        frames = new Sprite[0];
        frameIndex = 0;
        elapsed = 0f;
        // Marking the clip finished makes `Advance` skip frame stepping while the clip is empty.
        finished = true;

        if (spriteRenderer == null) { spriteRenderer = GetComponent<SpriteRenderer>(); }
        spriteRenderer.sprite = null;
    }

    public void SetPlaybackState(bool isPaused, float speed = 1f)
    {
        paused = isPaused;
        // Negative speeds clamp to 0, which freezes playback; NaN or infinity resets the speed to
        // 1.
        playbackSpeed = float.IsNaN(speed) || float.IsInfinity(speed) ? 1f : Mathf.Max(0f, speed);
    }
}
