/*
 * Runs a multi-round Sleep minigame on the platform grid, advanced each frame from Update.
 * BindLogic attaches handlers to the pet controller's current PetLogic. When that logic reports an
 * active Sleep activity, TickMiniGame starts it and steps the phases Intro, Raising, Searching,
 * Lowering and Sleeping, calling BeginRound again until requiredRounds are done. The revealed
 * button moves the game from Searching to Lowering through CanUseSwitch and TryTurnOff. Finish and
 * Cleanup share one reset: Cleanup restores the tiles, the lights and the objective text, and
 * Finish then reports the result for the activity id it captured before the reset.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pet minigame for the Sleep action.
/// Several spaced platforms of the grid raise together and one of them reveals a switch
/// that the player must reach and press before the search time runs out.
/// In later rounds the light starts dim and slowly returns during the search.
/// Pressing the switch turns the light off and lowers the platforms; after a random
/// sleep interval the next round starts until all required rounds are done.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(S_PlatformLogic))]
public sealed class S_PetSleepMiniGame : MonoBehaviour
{
    /// <summary>
    /// Idle means no activity; IsRunning is true for every other value.
    /// </summary>
    public enum SleepPhase { Idle, Intro, Raising, Searching, Lowering, Sleeping }

    [Header("References (automatic when empty)")]
    [SerializeField] private PetController petController;
    [SerializeField] private S_PlatformLogic platformLogic;
    [SerializeField] private S_GlobalVolumeLightSwitch lightSwitch;

    /// <summary>
    /// Compared with the name passed to ActivityRequested and with ActiveMiniGameId.
    /// </summary>
    [Tooltip("Empty handles all Sleep activities.")]
    [SerializeField] private string miniGameId = "";
    [Header("Rounds and platforms")]
    [SerializeField, Min(1)] private int minimumRounds = 2;
    [SerializeField, Min(1)] private int maximumRounds = 3;
    [SerializeField, Min(1)] private int minimumTiles = 3;
    [SerializeField, Min(1)] private int maximumTiles = 5;
    /// <summary>
    /// This is the horizontal distance, ignoring y, required between the rest positions of any two
    /// tiles raised in the same round.
    /// </summary>
    [SerializeField, Min(0f)] private float minimumTileSpacing = 3.2f;
    /// <summary>
    /// Tiles whose rest position is horizontally closer than this to the player are never raised.
    /// At use, the value is floored at 0.5.
    /// </summary>
    [SerializeField, Min(0.5f)] private float playerClearance = 1.5f;
    /// <summary>
    /// The player must stand this far out from the raised switch, along the facing of that side.
    /// </summary>
    [SerializeField, Min(0.2f)] private float switchStandOff = 1.25f;
    [SerializeField, Min(0.01f)] private float raiseSpeed = 2.5f;
    [SerializeField, Min(0.01f)] private float lowerSpeed = 3f;

    [Header("Time to find the switch (starts after raising)")]
    [SerializeField, Min(0f)] private float introDuration = 1.5f;
    /// <summary>
    /// The first duration applies while completedRounds is 0. The later duration also sets how fast
    /// the light returns. Both are floored at 1 second at use.
    /// </summary>
    [SerializeField, Min(1f)] private float firstRoundDuration = 20f;
    [SerializeField, Min(1f)] private float subsequentRoundDuration = 15f;
    /// <summary>
    /// The pause is drawn between min and max(min, max), so a maximum below the minimum always
    /// gives the minimum.
    /// </summary>
    [SerializeField, Min(0f)] private float minimumSleepInterval = 3f;
    [SerializeField, Min(0f)] private float maximumSleepInterval = 5f;
    /// <summary>
    /// This setting only affects Success. When it is false, a successful activity leaves the lights
    /// off instead of restoring them.
    /// </summary>
    [SerializeField] private bool restoreLightsAfterSuccess = true;

    [Header("Light gradually returns in later rounds")]
    [SerializeField, Range(0f, 1f)] private float initialWarningBrightness = 0.18f;
    [SerializeField, Range(0f, 0.1f)] private float flickerStrength = 0.025f;
    [SerializeField, Range(0f, 5f)] private float flickerFrequency = 2f;

    [Header("Runtime progress")]
    [SerializeField] private SleepPhase phase;
    [SerializeField] private int completedRounds;
    [SerializeField] private int requiredRounds;
    [SerializeField] private float timeRemaining;

    /// <summary>
    /// Holds every grid platform whose S_SleepPlatform initialized, cached when an activity starts.
    /// byCell indexes the same tiles by (column, row).
    /// </summary>
    private readonly List<Tile> tiles = new List<Tile>();
    private readonly List<Tile> selected = new List<Tile>();
    private readonly Dictionary<Vector2Int, Tile> byCell = new Dictionary<Vector2Int, Tile>();
    /// <summary>
    /// observed is the logic whose events are subscribed. activityLogic owns the running activity.
    /// handledLogic and handledId mark the last activity started, so an id that is still reported
    /// after it finishes is not started again.
    /// </summary>
    private PetLogic observed;
    private PetLogic activityLogic;
    private PetLogic handledLogic;
    private S_PlatformGridController activityGrid;
    private S_FirstPersonController objectivePlayer;
    private int activityId;
    /// <summary>
    /// Set from the ActivityRequested event and cleared when that activity starts, when the state
    /// leaves InActivity, or in Cleanup.
    /// </summary>
    private int pendingId;
    private int handledId;
    /// <summary>
    /// A side index from 0 to 3, passed to SideForward, RaisedSwitchPosition and RevealSwitch.
    /// </summary>
    private int switchSide;
    private Tile switchTile;
    /// <summary>
    /// Records the light state before the intro turns the light on, so Cleanup can put it back.
    /// </summary>
    private bool previousLightsOn;
    private float searchElapsed;

    public bool IsRunning => phase != SleepPhase.Idle;
    public SleepPhase CurrentPhase => phase;
    public int CompletedRounds => completedRounds;
    public int RequiredRounds => requiredRounds;
    public int RaisedTileCount => selected.Count;
    public float TimeRemaining => timeRemaining;
    /// <summary>
    /// Returns null whenever no switch tile is chosen.
    /// </summary>
    public M_ButtonTamagochi ActiveSwitch => switchTile == null ? null : switchTile.actor.Button;

    private void Awake()
    {
        if (platformLogic == null) platformLogic = GetComponent<S_PlatformLogic>();
    }
    private void OnEnable() { BindLogic(); }
    /// <summary>
    /// Calling BindLogic every frame picks up a changed controller instance or logic, or a disabled
    /// controller.
    /// </summary>
    private void Update() { BindLogic(); TickMiniGame(Time.deltaTime); }
    private void OnDisable()
    {
        // These values are captured before Cleanup zeroes them. The running id is preferred, then
        // the pending id.
        int cancelled = activityId != 0 ? activityId : pendingId;
        PetLogic cancelledLogic = activityLogic ?? observed;
        Cleanup(true);
        Unsubscribe();
        // A result is reported only in play mode and only while the controller still holds the
        // logic the id came from.
        if (Application.isPlaying && cancelled != 0 && petController != null && petController.Logic == cancelledLogic)
            petController.TryCompleteActivity(cancelled, PetLogic.ActivityResult.Cancelled);
    }

    private void BindLogic()
    {
        if (petController == null) petController = PetController.instance;
        if (lightSwitch == null) lightSwitch = FindFirstObjectByType<S_GlobalVolumeLightSwitch>();
        // A disabled controller counts as having no logic, which cancels any running round.
        PetLogic nextLogic = petController != null && petController.isActiveAndEnabled ? petController.Logic : null;
        if (nextLogic == observed) return;
        // Switching logic cancels the current round and detaches the old handlers before new ones
        // are attached. Resetting the handled marker lets the new logic's activity start.
        Cleanup(true); Unsubscribe();
        observed = nextLogic; handledLogic = null; handledId = 0;
        if (observed == null) return;
        observed.ActivityRequested += OnActivityRequested;
        observed.ActivityCancellationRequested += OnActivityCancelled;
        observed.StateChanged += OnStateChanged;
    }
    private void Unsubscribe()
    {
        if (observed == null) return;
        observed.ActivityRequested -= OnActivityRequested;
        observed.ActivityCancellationRequested -= OnActivityCancelled;
        observed.StateChanged -= OnStateChanged;
        observed = null;
    }
    private bool IsSleepRequest()
    {
        // An empty miniGameId matches any Sleep activity.
        return observed != null && observed.CurrentState == PetLogic.State.InActivity &&
               observed.ActiveAction == PetLogic.CareAction.Sleep && observed.ActiveActivityId.HasValue &&
               (string.IsNullOrEmpty(miniGameId) || observed.ActiveMiniGameId == miniGameId);
    }
    private void OnActivityRequested(int id, PetLogic.Need need, PetLogic.CareAction action, string name)
    {
        // Only records the id. The activity actually starts in TickMiniGame, which also checks the
        // state.
        if (action == PetLogic.CareAction.Sleep && (string.IsNullOrEmpty(miniGameId) || miniGameId == name)) pendingId = id;
    }
    private void OnActivityCancelled(int id)
    { if (id == activityId || id == pendingId) Cleanup(true); }
    private void OnStateChanged(PetLogic.State state)
    {
        // Ends the run without reporting a result once the logic no longer shows this same Sleep
        // activity, because Cleanup never calls TryCompleteActivity.
        if (IsRunning && (!IsSleepRequest() || activityLogic != observed || observed.ActiveActivityId != activityId)) Cleanup(true);
        if (state != PetLogic.State.InActivity) pendingId = 0;
    }

    private void TickMiniGame(float deltaTime)
    {
        if (petController == null || observed == null) return;
        S_FirstPersonController player = S_FirstPersonController.instance;
        // Player death ends the run silently, without reporting a result.
        if (player != null && player.IsDead) { Cleanup(true); return; }
        if (IsRunning && (!IsSleepRequest() || observed != activityLogic || observed.ActiveActivityId != activityId)) Cleanup(true);
        // Pausing freezes all timers and also delays starting a new activity. The checks above
        // still run while paused.
        if (petController.Paused || petController.SimulationSpeed <= 0f) return;
        if (!IsRunning && IsSleepRequest())
        {
            int id = observed.ActiveActivityId.Value;
            // An activity starts if it was just requested or if this id on this logic has not been
            // handled yet.
            if (pendingId == id || handledLogic != observed || handledId != id) BeginActivity(id, player);
            return;
        }
        if (!IsRunning) return;
        // Any dependency that disappears mid-run cancels the activity and reports Cancelled.
        if (player == null || activityGrid == null || lightSwitch == null || !lightSwitch.isActiveAndEnabled || platformLogic == null || !platformLogic.isActiveAndEnabled)
        { Finish(PetLogic.ActivityResult.Cancelled); return; }
        // Game time scales with SimulationSpeed. For example, a delta of 0.02 s at speed 2
        // advances timers by 0.04 s.
        float dt = Mathf.Max(0f, deltaTime) * petController.SimulationSpeed;

        switch (phase)
        {
            case SleepPhase.Intro:
                timeRemaining -= dt;
                if (timeRemaining <= 0f && !BeginRound(player))
                    Finish(PetLogic.ActivityResult.Cancelled);
                break;
            case SleepPhase.Raising:
                // Returns true once every selected tile has arrived. It returns false after
                // calling Finish if a tile's actor is gone.
                if (MovePlatforms(true, dt))
                {
                    switchTile.actor.RevealSwitch(switchSide, this);
                    phase = SleepPhase.Searching;
                    searchElapsed = 0f;
                    // The search timer only starts once raising completes. With the defaults it is
                    // 20 s in the first round and 15 s later.
                    timeRemaining = completedRounds == 0 ? Mathf.Max(1f, firstRoundDuration) : Mathf.Max(1f, subsequentRoundDuration);
                    UpdateSearchLight();
                    ShowObjective();
                }
                break;
            case SleepPhase.Searching:
                timeRemaining -= dt;
                searchElapsed += dt;
                UpdateSearchLight();
                ShowObjective();
                // A timeout is not Success, so Finish restores the previous light state.
                if (timeRemaining <= 0f) Finish(PetLogic.ActivityResult.Failure);
                break;
            case SleepPhase.Lowering:
                if (MovePlatforms(false, dt))
                {
                    foreach (Tile t in selected) t.actor.Prepare();
                    phase = SleepPhase.Sleeping;
                    timeRemaining = Random.Range(Mathf.Max(0f, minimumSleepInterval), Mathf.Max(minimumSleepInterval, maximumSleepInterval));
                    if (objectivePlayer != null) objectivePlayer.SetObjectiveText("Pet is sleeping...");
                }
                break;
            case SleepPhase.Sleeping:
                timeRemaining -= dt;
                if (timeRemaining <= 0f)
                {
                    // completedRounds was already incremented in TryTurnOff, so the final round
                    // ends in Success after its sleep pause.
                    if (completedRounds >= requiredRounds) Finish(PetLogic.ActivityResult.Success);
                    else if (!BeginRound(player)) Finish(PetLogic.ActivityResult.Cancelled);
                }
                break;
        }
    }

    private void BeginActivity(int id, S_FirstPersonController player)
    {
        // The handled marker is set before anything can fail, so a failed start is not retried
        // every frame for the same id.
        pendingId = 0; activityId = id; activityLogic = observed; handledLogic = observed; handledId = id;
        objectivePlayer = player;
        activityGrid = S_PlatformGridController.Instance;
        previousLightsOn = lightSwitch != null && lightSwitch.IsLightOn;
        phase = SleepPhase.Intro;
        completedRounds = 0;
        // With minimumRounds 2 and maximumRounds 3, this is Random.Range(2, 4), giving 2 or 3.
        requiredRounds = Random.Range(Mathf.Max(1, minimumRounds), Mathf.Max(minimumRounds, maximumRounds) + 1);
        if (player == null || activityGrid == null || lightSwitch == null || platformLogic == null || !CacheTiles())
        {
            Debug.LogWarning("Dormir necesita Global Volume Light Switch y tiles con Switch Height, Switch y SwitchPosition1..4.", this);
            Finish(PetLogic.ActivityResult.Cancelled); return;
        }
        // All platform lights go off and every tile is prepared, while the global light is turned
        // on for the intro.
        platformLogic.StopTestRoutine();
        platformLogic.TurnAllLightsOff();
        foreach (Tile t in tiles) t.actor.Prepare();
        lightSwitch.TurnOn();
        timeRemaining = Mathf.Max(0f, introDuration);
        ShowObjective();
    }

    /// <summary>
    /// Adds an S_SleepPlatform where one is missing and skips platforms whose Initialize returns
    /// false. The cell stores x as column and y as row.
    /// </summary>
    private bool CacheTiles()
    {
        tiles.Clear(); byCell.Clear();
        for (int r = 0; r < activityGrid.Rows; r++)
            for (int c = 0; c < activityGrid.Columns; c++)
            {
                GameObject go = activityGrid.GetPlatform(r, c); if (go == null) continue;
                S_SleepPlatform actor = go.GetComponent<S_SleepPlatform>();
                if (actor == null) actor = go.AddComponent<S_SleepPlatform>();
                if (!actor.Initialize()) continue;
                Tile t = new Tile { actor = actor, cell = new Vector2Int(c, r) };
                tiles.Add(t); byCell[t.cell] = t;
            }
        // For example, minimumTiles 3 with only 2 usable platforms returns false, which cancels
        // the activity.
        return tiles.Count >= Mathf.Max(1, minimumTiles);
    }

    private bool BeginRound(S_FirstPersonController player)
    {
        foreach (Tile t in tiles) t.actor.Prepare();
        selected.Clear(); switchTile = null;
        // Picks the target number of tiles this round. The greedy pass below may end with fewer.
        int wanted = Random.Range(Mathf.Max(1, minimumTiles), Mathf.Max(minimumTiles, maximumTiles) + 1);
        List<Tile> candidates = new List<Tile>();
        foreach (Tile t in tiles)
        {
            // Compares horizontal distance only, so height differences do not matter.
            Vector3 away = t.actor.RestPosition - player.transform.position; away.y = 0f;
            if (away.magnitude >= Mathf.Max(0.5f, playerClearance)) candidates.Add(t);
        }
        // Makes up to 32 shuffled attempts. An attempt retries if it finds too few spaced tiles or
        // no reachable switch.
        for (int attempt = 0; attempt < 32; attempt++)
        {
            Shuffle(candidates);
            List<Tile> chosen = new List<Tile>();
            // Greedily keeps each candidate that is far enough from every tile already chosen, in
            // shuffled order, until the wanted count is reached.
            foreach (Tile candidate in candidates)
            {
                bool spaced = true;
                foreach (Tile previous in chosen)
                {
                    Vector3 d = candidate.actor.RestPosition - previous.actor.RestPosition; d.y = 0f;
                    if (d.magnitude < Mathf.Max(0f, minimumTileSpacing)) { spaced = false; break; }
                }
                if (spaced) chosen.Add(candidate);
                if (chosen.Count >= wanted) break;
            }
            if (chosen.Count < Mathf.Max(1, minimumTiles)) continue;
            // selected must be filled before TryChooseSwitch, because ReachableCells treats these
            // tiles as raised walls.
            selected.Clear(); selected.AddRange(chosen);
            if (TryChooseSwitch(player))
            {
                foreach (Tile t in selected) t.actor.BeginRaise();
                phase = SleepPhase.Raising;
                ShowObjective();
                return true;
            }
        }
        // Returns false when all 32 attempts fail, and the caller then cancels the activity.
        Debug.LogWarning("Dormir: no se encontro una distribucion de plataformas con switch accesible. Se cancela sin penalizacion.", this);
        return false;
    }

    /// <summary>
    /// Tries the raised tiles and their four sides in random order. It accepts the first side whose
    /// stand point lies on a reachable, unraised cell with a clear walk from that cell's center.
    /// </summary>
    private bool TryChooseSwitch(S_FirstPersonController player)
    {
        HashSet<Vector2Int> reachable = ReachableCells(player);
        List<Tile> order = new List<Tile>(selected); Shuffle(order);
        foreach (Tile tile in order)
        {
            List<int> sides = new List<int> { 0, 1, 2, 3 }; Shuffle(sides);
            foreach (int side in sides)
            {
                Vector3 outward = tile.actor.SideForward(side); outward.y = 0f;
                // Skips sides whose horizontal forward is shorter than about 0.707, meaning the
                // side faces mostly up or down.
                if (outward.sqrMagnitude < 0.5f) continue;
                Vector3 standPoint = tile.actor.RaisedSwitchPosition(side) + outward.normalized * Mathf.Max(0.2f, switchStandOff);
                standPoint.y = player.transform.position.y;
                // If the nearest cell is itself raised, it is absent from reachable, so that side
                // is rejected.
                Vector2Int cell = ClosestCell(standPoint);
                if (!reachable.Contains(cell) || !byCell.TryGetValue(cell, out Tile standTile)) continue;
                Vector3 target = standTile.actor.RestPosition; target.y = standPoint.y;
                if (!platformLogic.IsWalkingRouteClear(player, target, standPoint)) continue;
                switchTile = tile; switchSide = side;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs a breadth-first search over four-neighbour cells, starting from the cell nearest the
    /// player. Raised tiles act as walls, and each step needs a clear walking route between rest
    /// positions at the player's height. The result is empty if the start cell is raised, missing
    /// or cannot be walked to.
    /// </summary>
    private HashSet<Vector2Int> ReachableCells(S_FirstPersonController player)
    {
        HashSet<Vector2Int> visited = new HashSet<Vector2Int>();
        HashSet<Vector2Int> raised = new HashSet<Vector2Int>();
        foreach (Tile t in selected) raised.Add(t.cell);
        Vector2Int start = ClosestCell(player.transform.position);
        if (raised.Contains(start) || !byCell.TryGetValue(start, out Tile startTile)) return visited;
        var restStart = startTile.actor.RestPosition; restStart.y = player.transform.position.y;
        if (!platformLogic.IsWalkingRouteClear(player, player.transform.position, restStart)) return visited;
        Queue<Vector2Int> queue = new Queue<Vector2Int>(); queue.Enqueue(start); visited.Add(start);
        // Keys are directional, "from:to", so a route from A to B and one from B to A are checked
        // separately.
        HashSet<string> checkedRoutes = new HashSet<string>();
        while (queue.Count > 0)
        {
            Vector2Int from = queue.Dequeue();
            foreach (Vector2Int step in new[] { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down })
            {
                Vector2Int to = from + step;
                if (raised.Contains(to) || visited.Contains(to) || !byCell.TryGetValue(to, out Tile nextTile)) continue;
                string route = from + ":" + to;
                if (!checkedRoutes.Add(route)) continue;
                var a = byCell[from].actor.RestPosition; var b = nextTile.actor.RestPosition;
                a.y = b.y = player.transform.position.y;
                if (!platformLogic.IsWalkingRouteClear(player, a, b)) continue;
                visited.Add(to); queue.Enqueue(to);
            }
        }
        return visited;
    }

    /// <summary>
    /// Scans all tiles linearly by horizontal distance, and ties keep the first tile found. With no
    /// tiles it returns (0, 0).
    /// </summary>
    private Vector2Int ClosestCell(Vector3 point)
    {
        float best = float.PositiveInfinity; Vector2Int result = default;
        foreach (Tile t in tiles) { Vector3 d = t.actor.RestPosition - point; d.y = 0f; if (d.sqrMagnitude < best) { best = d.sqrMagnitude; result = t.cell; } }
        return result;
    }

    /// <summary>
    /// Steps every selected tile, and the move counts as complete only when all of them report
    /// done. SyncTransforms pushes the moved transforms to physics before any later queries.
    /// </summary>
    private bool MovePlatforms(bool raised, float dt)
    {
        bool complete = true;
        foreach (Tile t in selected)
        {
            // Returns at once, because Finish clears selected while this loop is iterating it.
            if (t.actor == null) { Finish(PetLogic.ActivityResult.Cancelled); return false; }
            if (!t.actor.Move(raised, raised ? raiseSpeed : lowerSpeed, dt)) complete = false;
        }
        Physics.SyncTransforms();
        return complete;
    }

    /// <summary>
    /// Returns true only during Searching, for the currently revealed button. The pet controller
    /// must be running unpaused and still in this same Sleep activity, and the player must be
    /// alive.
    /// </summary>
    public bool CanUseSwitch(M_ButtonTamagochi button)
    { return isActiveAndEnabled && phase == SleepPhase.Searching && button != null && button == ActiveSwitch &&
             petController != null && petController.isActiveAndEnabled && !petController.Paused &&
             petController.SimulationSpeed > 0f && observed == activityLogic && IsSleepRequest() &&
             observed.ActiveActivityId == activityId && S_FirstPersonController.instance != null && !S_FirstPersonController.instance.IsDead; }
    public bool TryTurnOff(M_ButtonTamagochi button)
    {
        if (!CanUseSwitch(button)) return false;
        // The round counts as soon as the switch is pressed. The lowering and the sleep pause then
        // run from TickMiniGame.
        phase = SleepPhase.Lowering; completedRounds++;
        switchTile.actor.HideSwitch();
        lightSwitch.TurnOff();
        if (objectivePlayer != null) objectivePlayer.SetObjectiveText("Pet is sleeping...");
        return true;
    }

    /// <summary>
    /// The first round stays at full brightness. In a later round, with 0.18 start brightness and a
    /// 15 s duration, the light at 7.5 s has progress 0.5 and a base of 0.59. A sine flicker of
    /// ±0.025 at 2 Hz is added, and the result is clamped to between 0 and 1.
    /// </summary>
    private void UpdateSearchLight()
    {
        if (completedRounds == 0) { lightSwitch.SetBrightness(1f); return; }
        float progress = Mathf.Clamp01(searchElapsed / Mathf.Max(1f, subsequentRoundDuration));
        float baseLight = Mathf.Lerp(initialWarningBrightness, 1f, progress);
        float flicker = Mathf.Sin(searchElapsed * flickerFrequency * Mathf.PI * 2f) * flickerStrength;
        lightSwitch.SetBrightness(Mathf.Clamp01(baseLight + flicker));
    }
    private void ShowObjective()
    {
        if (objectivePlayer == null) return;
        // The timer is shown only while searching and is rounded up, so 4.2 s displays as "5s".
        string timer = phase == SleepPhase.Searching ? " - " + Mathf.CeilToInt(Mathf.Max(0f, timeRemaining)) + "s" : "";
        objectivePlayer.SetObjectiveText("Turn off the lights\nRound " + (completedRounds + 1) + " / " + requiredRounds + timer);
    }

    /// <summary>
    /// The id and logic are captured before Cleanup zeroes them. The lights are restored on failure
    /// or cancellation, but on success only when restoreLightsAfterSuccess is set.
    /// </summary>
    private void Finish(PetLogic.ActivityResult result)
    {
        int id = activityId; PetLogic logic = activityLogic;
        Cleanup(result != PetLogic.ActivityResult.Success || restoreLightsAfterSuccess);
        if (petController != null && petController.Logic == logic) petController.TryCompleteActivity(id, result);
    }
    /// <summary>
    /// Every tile is restored on each call. The objective text, lights and physics sync are touched
    /// only if an activity was active.
    /// </summary>
    private void Cleanup(bool restoreLights)
    {
        bool wasRunning = IsRunning || activityId != 0;
        phase = SleepPhase.Idle; activityId = pendingId = 0; activityLogic = null;
        foreach (Tile t in tiles) if (t.actor != null) t.actor.Restore();
        selected.Clear(); switchTile = null;
        if (wasRunning)
        {
            if (objectivePlayer != null) objectivePlayer.SetObjectiveText(null);
            if (lightSwitch != null)
            {
                if (restoreLights) lightSwitch.SetLights(previousLightsOn);
                else lightSwitch.TurnOff();
            }
            Physics.SyncTransforms();
        }
        objectivePlayer = null; activityGrid = null;
    }
    /// <summary>
    /// Performs an in-place Fisher-Yates shuffle. Random.Range(0, i + 1) excludes its upper bound,
    /// so j falls between 0 and i.
    /// </summary>
    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            T tmp = list[i]; list[i] = list[j]; list[j] = tmp;
        }
    }

    /// <summary>
    /// Pairs a platform actor with its grid cell, storing x as column and y as row.
    /// </summary>
    private sealed class Tile { public S_SleepPlatform actor; public Vector2Int cell; }
}
