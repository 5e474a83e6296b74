/*
 * Runs a pet care loop with no UI of its own. Each cycle draws a need, waits for the matching care
 * action, hands a minigame activity out through events, then passes through Happy or Angry and
 * Retaliating into a new cycle, until happiness reaches 100. Callers supply time through Tick, the
 * player's choice through TryAction and the minigame outcome through CompleteActivity; listeners
 * react to the events. Every mutating call runs inside Execute, whose busy flag makes reentrant
 * calls from handlers fail or be ignored, while an Initialize issued during that time is queued
 * and run afterwards. Needs and minigame IDs come from shuffle bags that share one random source,
 * so a given seed and call order reproduce the same draws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Plain, UI-independent pet behavior logic.</summary>
[Serializable]
public sealed class PetLogic
{
    public enum State
    {
        Waiting,
        InActivity,
        Happy,
        Angry,
        Retaliating,
        Completed
    }

    public enum Need
    {
        Hunger,
        Boredom,
        Sleepiness
    }

    public enum CareAction
    {
        Feed,
        Play,
        Sleep
    }

    public enum ActivityResult
    {
        Success,
        Failure,
        Cancelled
    }

    public enum AngerReason
    {
        WrongAction,
        ActivityFailed,
        Timeout
    }

    [Serializable]
    public sealed class Settings
    {
        /// <summary>
        /// CopySettings normalizes these values: non-finite numbers throw, negatives become 0, and
        /// InitialHappiness is clamped to 0..100.
        /// </summary>
        public float InitialHappiness = 50f;
        public float HappinessReward = 15f;
        public float WrongActionPenalty = 10f;
        public float FailedActivityPenalty = 15f;
        public float TimeoutPenalty = 10f;
        public float WaitingDuration = 15f;
        public float HappyDuration = 2f;
        public float AngryDuration = 2f;
        public float RetaliationDuration = 3f;
        public string[] HungerMiniGames = { "Feed_01", "Feed_02", "Feed_03" };
        public string[] BoredomMiniGames = { "Play_01", "Play_02" };
        public string[] SleepinessMiniGames = { "Sleep_01", "Sleep_02" };
    }

    [field: SerializeField] public State CurrentState { get; private set; } = State.Waiting;
    [field: SerializeField] public float Happiness { get; private set; }
    [field: SerializeField] public float StateTimeRemaining { get; private set; }
    [field: SerializeField] public int CycleNumber { get; private set; }

    /// <summary>
    /// Each has* flag pairs with a plain value field, since Unity serialization can't store
    /// nullables; the public nullable properties combine each pair.
    /// </summary>
    [SerializeField] private bool hasActiveNeed;
    [SerializeField] private Need currentNeed = Need.Hunger;
    [SerializeField] private bool hasActiveActivity;
    [SerializeField] private CareAction activeAction = CareAction.Feed;
    [SerializeField] private int activeActivityId;
    [SerializeField] private string activeMiniGameId;
    [SerializeField] private bool hasAngerReason;
    [SerializeField] private AngerReason lastAngerReason = AngerReason.WrongAction;
    [SerializeField] private int nextActivityId;

    /// <summary>
    /// Runtime-only state: after deserialization settings is null, so IsInitialized is false until
    /// Initialize runs again.
    /// </summary>
    [NonSerialized] private Settings settings;
    [NonSerialized] private ShuffleBag<Need> needs;
    [NonSerialized] private Dictionary<Need, ShuffleBag<string>> miniGames;
    /// <summary>
    /// Set while Execute runs an operation; public calls made from event handlers during that time
    /// are rejected or queued.
    /// </summary>
    [NonSerialized] private bool busy;
    [NonSerialized] private bool drainingRestart;
    /// <summary>
    /// A restart requested while busy; most event invocations are skipped while one is pending, so
    /// listeners don't hear about a state that is about to be replaced.
    /// </summary>
    [NonSerialized] private Settings pendingSettings;
    [NonSerialized] private int? pendingSeed;

    public Need? ActiveNeed => hasActiveNeed ? currentNeed : null;
    public CareAction? ActiveAction => hasActiveActivity ? activeAction : null;
    public int? ActiveActivityId => hasActiveActivity ? activeActivityId : null;
    public string ActiveMiniGameId => hasActiveActivity ? activeMiniGameId : null;
    public AngerReason? LastAngerReason => hasAngerReason ? lastAngerReason : null;
    public bool IsInitialized => settings != null;

    public Settings GetSettingsSnapshot() => settings != null ? CopySettings(settings) : null;

    /// <summary>
    /// Returns an empty array before initialization.
    /// </summary>
    public Need[] GetRemainingNeeds() => needs != null ? needs.Remaining() : new Need[0];

    public string[] GetRemainingMiniGames(Need need)
    {
        if (!Enum.IsDefined(typeof(Need), need))
            throw new ArgumentOutOfRangeException(nameof(need));

        // An undefined need throws even before initialization.
        return miniGames != null ? miniGames[need].Remaining() : new string[0];
    }

    public event Action<State> StateChanged;
    public event Action<int, Need> CycleStarted;
    public event Action<Need> NeedSelected;
    public event Action<float> HappinessChanged;
    public event Action<int, Need, CareAction, string> ActivityRequested;
    public event Action<int> ActivityCancellationRequested;
    public event Action<AngerReason> RetaliationRequested;
    public event Action Victory;

    public PetLogic() { }

    public PetLogic(Settings settings, int? seed = null) => Initialize(settings, seed);

    /// <summary>Initializes the logic and synchronously runs its first cycle.</summary>
    public void Initialize(Settings settings = null, int? seed = null)
    {
        // Settings are copied and validated first, so invalid input throws before any state
        // changes.
        Settings snapshot = CopySettings(settings ?? new Settings());
        // Only the last restart requested while busy is kept.
        if (busy)
        {
            pendingSettings = snapshot;
            pendingSeed = seed;
            return;
        }

        pendingSettings = null;
        pendingSeed = null;
        Execute(() =>
        {
            // The old activity ID is captured before ClearActivity so its cancellation can be
            // announced. nextActivityId is never reset, so an ID issued before a restart can't
            // match a later activity.
            int? previousActivity = ActiveActivityId;
            this.settings = snapshot;
            System.Random random = seed.HasValue ? new System.Random(seed.Value) : new System.Random();
            needs = new ShuffleBag<Need>(new[] { Need.Hunger, Need.Boredom, Need.Sleepiness }, random);
            miniGames = new Dictionary<Need, ShuffleBag<string>>
            {
                { Need.Hunger, new ShuffleBag<string>(snapshot.HungerMiniGames, random) },
                { Need.Boredom, new ShuffleBag<string>(snapshot.BoredomMiniGames, random) },
                { Need.Sleepiness, new ShuffleBag<string>(snapshot.SleepinessMiniGames, random) }
            };
            ClearActivity();
            hasActiveNeed = false;
            hasAngerReason = false;
            currentNeed = Need.Hunger;
            lastAngerReason = AngerReason.WrongAction;
            CycleNumber = 0;
            Happiness = snapshot.InitialHappiness;
            // An initial happiness of 100 goes straight to Completed without starting a cycle.
            SetState(Happiness >= 100f ? State.Completed : State.Waiting);
            if (previousActivity.HasValue)
                ActivityCancellationRequested?.Invoke(previousActivity.Value);
            HappinessChanged?.Invoke(Happiness);
            // If a handler queued another restart, this run stops here and the drain after Execute
            // starts the queued one.
            if (pendingSettings != null) return;
            if (Happiness >= 100f) NotifyVictory();
            else BeginCycle();
        });
    }

    public void Tick(float deltaTime)
    {
        // deltaTime is validated before the busy check, so NaN or infinity throws even during a
        // reentrant call; negative values count as 0.
        float remaining = NonNegative(deltaTime);
        if (busy) return;
        // A restart queued earlier runs before any time is applied.
        DrainRestart();
        if (!IsInitialized || pendingSettings != null) return;

        Execute(() =>
        {
            // One call can pass through several timed states. Example: Angry with 0.5 left, delta
            // 4, RetaliationDuration 3: Angry ends (3.5 left), Retaliating uses 3, then
            // BeginCycle's Waiting uses the last 0.5.
            float lastWaitingTick = -1f;
            while (pendingSettings == null)
            {
                // Completed and InActivity have no timer; only CompleteActivity or Initialize
                // leaves them.
                if (CurrentState == State.Completed || CurrentState == State.InActivity) break;
                if (CurrentState == State.Waiting)
                {
                    // Re-entering Waiting with no time consumed stops the loop; with all durations
                    // zero, this allows one timeout round per Tick instead of spinning forever.
                    if (lastWaitingTick == remaining) break;
                    lastWaitingTick = remaining;
                }
                float part = Math.Min(remaining, StateTimeRemaining);
                remaining -= part;
                StateTimeRemaining -= part;
                // Time ran out before this state expired.
                if (StateTimeRemaining > 0f) break;

                switch (CurrentState)
                {
                    case State.Waiting:
                        BecomeAngry(AngerReason.Timeout, settings.TimeoutPenalty);
                        break;
                    case State.Angry:
                        // Retaliation reports the reason recorded when the pet became angry.
                        SetState(State.Retaliating, settings.RetaliationDuration);
                        StateChanged?.Invoke(CurrentState);
                        if (pendingSettings == null)
                            RetaliationRequested?.Invoke(lastAngerReason);
                        break;
                    case State.Happy:
                    case State.Retaliating:
                        BeginCycle();
                        break;
                }
            }
        });
    }

    public bool IsActionAppropriate(CareAction action)
    {
        // NeedForAction runs first, so an undefined action throws even before initialization.
        Need appropriate = NeedForAction(action);
        return IsInitialized && hasActiveNeed && appropriate == currentNeed &&
               CurrentState != State.Completed;
    }

    public bool TryAction(CareAction action)
    {
        NeedForAction(action);
        // Actions are accepted only while Waiting. A wrong but accepted action still returns true
        // after the anger penalty is applied.
        if (busy || pendingSettings != null || !IsInitialized || CurrentState != State.Waiting)
            return false;

        Execute(() =>
        {
            if (!IsActionAppropriate(action))
            {
                BecomeAngry(AngerReason.WrongAction, settings.WrongActionPenalty);
                return;
            }

            // checked makes an exhausted ID counter throw instead of wrapping to a reused or
            // negative ID.
            int activityId = checked(++nextActivityId);
            activeActivityId = activityId;
            activeAction = action;
            // The minigame is drawn from the current need's bag, independently of the other needs.
            activeMiniGameId = miniGames[currentNeed].Draw();
            hasActiveActivity = true;
            SetState(State.InActivity);
            StateChanged?.Invoke(CurrentState);
            if (pendingSettings == null)
                ActivityRequested?.Invoke(activityId, currentNeed, action, activeMiniGameId);
        });
        return true;
    }

    public bool CompleteActivity(int activityId, ActivityResult result)
    {
        // An undefined result throws before any other check.
        if (result != ActivityResult.Success &&
            result != ActivityResult.Failure && result != ActivityResult.Cancelled)
            throw new ArgumentOutOfRangeException(nameof(result));
        // A stale or mismatched activity ID returns false without changing anything.
        if (busy || pendingSettings != null || !IsInitialized || CurrentState != State.InActivity ||
            ActiveActivityId != activityId)
            return false;

        Execute(() =>
        {
            ClearActivity();
            switch (result)
            {
                case ActivityResult.Success:
                    Happiness = ClampHappiness(Happiness + settings.HappinessReward);
                    // Example: happiness 90 plus reward 15 clamps to 100, which ends the game in
                    // Completed with no active need.
                    if (Happiness >= 100f)
                    {
                        hasActiveNeed = false;
                        SetState(State.Completed);
                        HappinessChanged?.Invoke(Happiness);
                        if (pendingSettings == null) NotifyVictory();
                    }
                    else
                    {
                        SetState(State.Happy, settings.HappyDuration);
                        HappinessChanged?.Invoke(Happiness);
                        if (pendingSettings == null) StateChanged?.Invoke(CurrentState);
                    }
                    break;
                case ActivityResult.Failure:
                    BecomeAngry(AngerReason.ActivityFailed, settings.FailedActivityPenalty);
                    break;
                case ActivityResult.Cancelled:
                    // A cancellation returns to Waiting with a full WaitingDuration and the same
                    // need, with no penalty.
                    SetState(State.Waiting, settings.WaitingDuration);
                    StateChanged?.Invoke(CurrentState);
                    break;
            }
        });
        return true;
    }

    private void BeginCycle()
    {
        // The bag never hands out the same need twice in a row, even across a reshuffle.
        currentNeed = needs.Draw();
        hasActiveNeed = true;
        hasAngerReason = false;
        CycleNumber++;
        SetState(State.Waiting, settings.WaitingDuration);
        StateChanged?.Invoke(CurrentState);
        if (pendingSettings != null) return;
        NeedSelected?.Invoke(currentNeed);
        if (pendingSettings == null) CycleStarted?.Invoke(CycleNumber, currentNeed);
    }

    private void BecomeAngry(AngerReason reason, float penalty)
    {
        lastAngerReason = reason;
        hasAngerReason = true;
        // Happiness bottoms out at 0 (5 - 10 gives 0), so anger alone never ends the game.
        Happiness = ClampHappiness(Happiness - penalty);
        SetState(State.Angry, settings.AngryDuration);
        HappinessChanged?.Invoke(Happiness);
        if (pendingSettings == null) StateChanged?.Invoke(CurrentState);
    }

    private void NotifyVictory()
    {
        // Contractual order: victory state, then the one-shot victory event.
        StateChanged?.Invoke(State.Completed);
        if (pendingSettings == null) Victory?.Invoke();
    }

    private void SetState(State state, float duration = 0f)
    {
        CurrentState = state;
        // Untimed states get a duration of 0.
        StateTimeRemaining = duration;
    }

    private void ClearActivity()
    {
        hasActiveActivity = false;
        activeActivityId = 0;
        activeAction = CareAction.Feed;
        activeMiniGameId = null;
    }

    private void Execute(Action operation)
    {
        // busy is cleared even if a handler throws; in that case the drain is skipped and the
        // queued restart waits for the next Tick.
        busy = true;
        try { operation(); }
        finally { busy = false; }
        DrainRestart();
    }

    private void DrainRestart()
    {
        // The drainingRestart guard prevents the nested Initialize from draining recursively; a
        // restart that its handlers queued meanwhile is drained here once it returns.
        if (pendingSettings == null || drainingRestart) return;
        Settings snapshot = pendingSettings;
        int? seed = pendingSeed;
        // The queue is cleared before the nested Initialize, so a restart queued by its handlers
        // shows up as a new pending value.
        pendingSettings = null;
        drainingRestart = true;
        try { Initialize(snapshot, seed); }
        finally { drainingRestart = false; }
        DrainRestart();
    }

    // Feeding is always correct for Hunger, playing for Boredom, and sleeping
    // for Sleepiness.
    private static Need NeedForAction(CareAction action)
    {
        switch (action)
        {
            case CareAction.Feed: return Need.Hunger;
            case CareAction.Play: return Need.Boredom;
            case CareAction.Sleep: return Need.Sleepiness;
            // Undefined enum values throw.
            default: throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    private static Settings CopySettings(Settings source) => new Settings
    {
        InitialHappiness = ClampHappiness(source.InitialHappiness),
        HappinessReward = NonNegative(source.HappinessReward),
        WrongActionPenalty = NonNegative(source.WrongActionPenalty),
        FailedActivityPenalty = NonNegative(source.FailedActivityPenalty),
        TimeoutPenalty = NonNegative(source.TimeoutPenalty),
        WaitingDuration = NonNegative(source.WaitingDuration),
        HappyDuration = NonNegative(source.HappyDuration),
        AngryDuration = NonNegative(source.AngryDuration),
        RetaliationDuration = NonNegative(source.RetaliationDuration),
        HungerMiniGames = CopyMiniGames(source.HungerMiniGames),
        BoredomMiniGames = CopyMiniGames(source.BoredomMiniGames),
        SleepinessMiniGames = CopyMiniGames(source.SleepinessMiniGames)
    };

    private static string[] CopyMiniGames(string[] ids)
    {
        if (ids == null || ids.Length == 0)
            throw new ArgumentException("Each need must have at least one minigame ID.");
        // Ordinal comparison treats IDs that differ only by case as distinct; whitespace-only IDs
        // are rejected.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string id in ids)
        {
            if (string.IsNullOrWhiteSpace(id) || !seen.Add(id))
                throw new ArgumentException("Minigame IDs must be nonblank and unique within each need.");
        }
        // The clone means later edits to the caller's array don't reach the logic.
        return (string[])ids.Clone();
    }

    /// <summary>
    /// Example: 120 becomes 100 and -5 becomes 0; NaN throws.
    /// </summary>
    private static float ClampHappiness(float value) => Math.Min(100f, NonNegative(value));

    private static float NonNegative(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
            throw new ArgumentOutOfRangeException(nameof(value), "Value must be finite.");
        return Math.Max(0f, value);
    }

    /// <summary>
    /// Hands out every item once per round in random order, then reshuffles when the round is used
    /// up.
    /// </summary>
    private sealed class ShuffleBag<T>
    {
        private readonly T[] items;
        private readonly System.Random random;
        private int index;
        private bool hasPrevious;
        private T previous;

        public ShuffleBag(T[] items, System.Random random)
        {
            this.items = (T[])items.Clone();
            this.random = random;
            // The index starts at the end, so the first Draw shuffles.
            index = items.Length;
        }

        public T Draw()
        {
            if (index == items.Length)
            {
                // Fisher–Yates shuffle over the bag's private copy.
                for (int i = items.Length - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    T value = items[i]; items[i] = items[j]; items[j] = value;
                }
                // If the new round would open with the item drawn last, that item is swapped with
                // a random later slot, so no item appears twice across a round boundary.
                if (items.Length > 1 && hasPrevious && EqualityComparer<T>.Default.Equals(items[0], previous))
                {
                    int swap = random.Next(1, items.Length);
                    T value = items[0]; items[0] = items[swap]; items[swap] = value;
                }
                index = 0;
            }
            previous = items[index++];
            hasPrevious = true;
            return previous;
        }

        public T[] Remaining()
        {
            // Lists the unused part of the current round. This is empty before the first draw and
            // right after a round ends, because reshuffling only happens inside Draw.
            T[] remaining = new T[items.Length - index];
            Array.Copy(items, index, remaining, 0, remaining.Length);
            return remaining;
        }
    }
}
