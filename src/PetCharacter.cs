/*
 * Holds one sprite clip per animation id plus a mapping from `PetLogic` gameplay conditions to
 * those ids, stored as a ScriptableObject asset. `GetFeedback` resolves a condition with the
 * asset's own mapping, falling back to a shared default mapping when the serialized reference is
 * null, while `GetDefaultFeedback` uses the default mapping without needing an asset. Both go
 * through `ResolveFeedback`, a pure switch that reads the mapping and changes no state. Callers
 * then pass the resulting id to `GetClip` to get the frames to play.
 */
using UnityEngine;
using static PetLogic;

/// <summary>
/// The set of sprite animations available to a pet, and the mapping that decides which
/// animation plays for each `PetLogic` gameplay condition (`State` + `Need` + `CareAction`).
/// </summary>
[CreateAssetMenu(fileName = "PetCharacter", menuName = "Tamagold/Pet Character")]
public sealed class PetCharacter : ScriptableObject
{
    /// <summary>
    /// Unity serializes enum fields as their integer value, so reordering or inserting members
    /// changes which animation existing `FeedbackMapping` data selects.
    /// </summary>
    public enum AnimationId
    {
        AngryFloat,
        Happy,
        Jump,
        Rest,
        Sleep,
        Tantrum,
        Dance,
        Hungry,
    }

    [Header("Animation frames (in playback order)")]
    [SerializeField] private SpriteClip angryFloat = new SpriteClip();
    [SerializeField] private SpriteClip happy = new SpriteClip();
    [SerializeField] private SpriteClip jump = new SpriteClip();
    [SerializeField] private SpriteClip rest = new SpriteClip();
    [SerializeField] private SpriteClip sleep = new SpriteClip();
    [SerializeField] private SpriteClip tantrum = new SpriteClip();
    [SerializeField] private SpriteClip dance = new SpriteClip();
    [SerializeField] private SpriteClip hungry = new SpriteClip();

    [Header("Visual feedback (does not change gameplay rules)")]
    [SerializeField] private FeedbackMapping feedback = new FeedbackMapping();

    [System.Serializable]
    public sealed class SpriteClip
    {
        /// <summary>
        /// Empty by default, so `HasFrames` stays false until sprites are assigned.
        /// </summary>
        public Sprite[] frames = new Sprite[0];
        /// <summary>
        /// The default of 0.125 seconds per frame is 8 frames per second.
        /// </summary>
        [Min(0.001f)] public float secondsPerFrame = 1f / 8f;
        public bool loop = true;

        /// <summary>
        /// True only when the array exists and holds at least one sprite; check it before indexing
        /// `frames`.
        /// </summary>
        public bool HasFrames => frames != null && frames.Length > 0;
    }

    [System.Serializable]
    public sealed class FeedbackMapping
    {
        /// <summary>
        /// Has no initializer, so it takes the first enum member, `AngryFloat`.
        /// </summary>
        public AnimationId retaliating;
        public AnimationId waitingHunger = AnimationId.Rest;
        public AnimationId waitingBoredom = AnimationId.Jump;
        public AnimationId waitingSleepiness = AnimationId.Rest;
        public AnimationId feeding = AnimationId.Happy;
        public AnimationId playing = AnimationId.Jump;
        public AnimationId sleeping = AnimationId.Sleep;
        public AnimationId happy = AnimationId.Happy;
        public AnimationId angry = AnimationId.Tantrum;
        public AnimationId completed = AnimationId.Rest;
    }

    /// <summary>
    /// Built with the field initializers above; it serves both the null-mapping fallback and
    /// `GetDefaultFeedback`, and nothing here modifies it.
    /// </summary>
    private static readonly FeedbackMapping DefaultFeedback = new FeedbackMapping();

    public SpriteClip GetClip(AnimationId id)
    {
        switch (id)
        {
            case AnimationId.AngryFloat: return angryFloat;
            case AnimationId.Happy: return happy;
            case AnimationId.Jump: return jump;
            case AnimationId.Rest: return rest;
            case AnimationId.Sleep: return sleep;
            case AnimationId.Tantrum: return tantrum;
            case AnimationId.Dance: return dance;
            case AnimationId.Hungry: return hungry;
            // Reached only for values cast from integers outside the declared members, so callers
            // must handle a null clip.
            default: return null;
        }
    }

    /// <summary>
    /// Maps the current `PetLogic` gameplay condition to the animation that should play.
    /// While `Waiting`, the animation matches the blocking need (`need`); while
    /// `InActivity`, it matches the performed action (`action`).
    /// </summary>
    public AnimationId GetFeedback(PetLogic.State state, Need? need, CareAction? action)
    {
        // An asset whose `feedback` reference was lost in serialization still resolves, using the
        // defaults.
        return ResolveFeedback(feedback ?? DefaultFeedback, state, need, action);
    }

    /// <summary>The default mapping, usable without instantiating a `PetCharacter` asset.</summary>
    public static AnimationId GetDefaultFeedback(PetLogic.State state, Need? need, CareAction? action)
    {
        return ResolveFeedback(DefaultFeedback, state, need, action);
    }

    /// <summary>
    /// Example: `Waiting` with `Need.Boredom` returns `map.waitingBoredom`, which is `Jump` by
    /// default; `Waiting` with a null need returns `Rest` whatever the mapping says.
    /// </summary>
    private static AnimationId ResolveFeedback(FeedbackMapping map, PetLogic.State state, Need? need, CareAction? action)
    {
        switch (state)
        {
            case PetLogic.State.Waiting:
                if (need.HasValue)
                {
                    switch (need.Value)
                    {
                        case Need.Hunger: return map.waitingHunger;
                        case Need.Boredom: return map.waitingBoredom;
                        case Need.Sleepiness: return map.waitingSleepiness;
                    }
                }
                // Reached when `need` is null or holds an unlisted value; this fallback ignores
                // the mapping.
                return AnimationId.Rest;

            case PetLogic.State.InActivity:
                if (action.HasValue)
                {
                    switch (action.Value)
                    {
                        case CareAction.Feed: return map.feeding;
                        case CareAction.Play: return map.playing;
                        case CareAction.Sleep: return map.sleeping;
                    }
                }
                // Same fallback as `Waiting`, for a null or unlisted action.
                return AnimationId.Rest;

            case PetLogic.State.Happy: return map.happy;
            case PetLogic.State.Angry: return map.angry;
            case PetLogic.State.Retaliating: return map.retaliating;
            case PetLogic.State.Completed: return map.completed;
            // Any state not listed above plays `Rest`.
            default: return AnimationId.Rest;
        }
    }
}
