/*
 * Runs a timed feeding mini-game on a platform grid whenever the pet logic it watches enters a
 * Feed activity that this component has not already handled. Each Update rebinds to the
 * controller's current logic and then ticks the phases: an intro pause, then rounds of finding a
 * bowl, carrying it to the target button and animating its delivery, with a pause between rounds.
 * This repeats until enough rounds succeed, the round timer runs out, or a required object goes
 * missing. Each round builds a walkability graph over the grid tiles and breadth-first searches a
 * route from the player to a bowl and on to a tile that can see the target. It keeps that route
 * and its neighbours still and animates some other tiles as rising obstacles or sinking pits.
 * Buttons drive the phases through CanInteract and TryInteract, and Finish reports the result to
 * the controller under the stored activity ID after Cleanup resets tiles, bindings and objective
 * text.
 */
using System.Collections.Generic;
using UnityEngine;

// Feed activity: timed rounds of finding a food bowl on the platform grid and bringing it to the pet's food target.
[DisallowMultipleComponent]
[RequireComponent(typeof(S_PlatformLogic))]
public sealed class S_PetFeedMiniGame : MonoBehaviour
{
    /// <summary>
    /// Idle means no run; Intro and BetweenRounds count timeRemaining down as a pause, FindingFood
    /// and CarryingFood count it down as the round timer and fail at zero, and Delivering animates
    /// the carried bowl into the target.
    /// </summary>
    public enum FeedPhase
    {
        Idle,
        Intro,
        FindingFood,
        CarryingFood,
        Delivering,
        BetweenRounds
    }

    /// <summary>
    /// Per-platform round state: restLocal is captured once in CacheTiles, travel is the current
    /// vertical offset (up for obstacles, down for pits), wait is a pause countdown, and neighbours
    /// is rebuilt every round by BuildGraph.
    /// </summary>
    private sealed class Tile
    {
        public Transform root;
        public Transform bowl;
        public M_ButtonTamagochi button;
        public Vector2Int cell;
        public Vector3 restLocal;
        public float travel;
        public float wait;
        public bool descending;
        public bool pit;
        public readonly List<Tile> neighbours = new List<Tile>();

        /// <summary>
        /// Stays at the captured rest spot while the platform is moving, because restLocal never
        /// changes; all distance checks use this rather than the live position.
        /// </summary>
        public Vector3 Rest => root.parent != null ? root.parent.TransformPoint(restLocal) : restLocal;
    }

    /// <summary>
    /// An empty value accepts any Feed request; otherwise the request's mini-game name must match
    /// exactly.
    /// </summary>
    [SerializeField] private string miniGameId = "";

    [Header("References (automatic when empty)")]
    [SerializeField] private PetController petController;
    [SerializeField] private S_PlatformLogic platformLogic;
    [SerializeField] private M_ButtonTamagochi foodTargetButton;
    [SerializeField] private Transform foodTarget;

    [Header("Rounds and time")]
    [SerializeField, Min(1)] private int minimumRounds = 2;
    [SerializeField, Min(1)] private int maximumRounds = 3;
    [SerializeField, Min(1)] private float minimumRoundDuration = 10;
    [SerializeField, Min(1)] private float maximumRoundDuration = 15;
    [SerializeField, Min(0)] private float introDuration = 1.5f;
    [SerializeField, Min(0)] private float betweenRoundsDuration = 0.75f;
    /// <summary>
    /// Example: a 12 s round minus the 3 s interaction budget at min(walking speed, 5) gives 45 m
    /// of allowed route.
    /// </summary>
    [Tooltip("Route budget uses walking speed, leaving time to aim and interact twice.")]
    [SerializeField, Min(0.1f)] private float routePlanningSpeed = 5;
    [SerializeField, Min(0)] private float interactionTimeBudget = 3;
    /// <summary>
    /// Flat distance from the player at round start; bowls closer than this are not chosen.
    /// </summary>
    [SerializeField, Min(0)] private float minimumFoodDistance = 3;

    [Header("Moving obstacles (never on the reserved route)")]
    [SerializeField, Min(0)] private int minimumObstacles = 4;
    [SerializeField, Min(0)] private int maximumObstacles = 8;
    [SerializeField, Min(0)] private float obstacleHeight = 2;
    [SerializeField, Min(0.01f)] private float obstacleSpeed = 1.6f;
    [SerializeField, Min(0)] private float obstaclePause = 0.6f;
    /// <summary>
    /// Tiles nearer than this to the player at round start are never made obstacles, and any
    /// obstacle within max(0.5, this) of the player freezes in place.
    /// </summary>
    [SerializeField, Min(0.5f)] private float playerClearance = 1.6f;

    [Header("Optional pits")]
    [SerializeField] private bool enablePits;
    [SerializeField, Min(0)] private int maximumPits = 2;
    [SerializeField, Min(1)] private float pitDepth = 4;
    /// <summary>
    /// The player dies when below the first tile's rest height minus this value, checked only while
    /// pits are enabled.
    /// </summary>
    [SerializeField, Min(0.5f)] private float fatalFallDepth = 2.5f;

    [Header("Carried bowl and delivery")]
    [SerializeField] private Vector3 carryOffset = new Vector3(0.35f, -0.32f, 0.75f);
    [SerializeField] private Vector3 carryRotation;
    /// <summary>
    /// Target size of the carried bowl's largest bounds dimension after scaling.
    /// </summary>
    [SerializeField, Min(0.01f)] private float carrySize = 0.45f;
    [SerializeField, Min(0.05f)] private float deliveryDuration = 0.65f;
    /// <summary>
    /// Multiplier on the carried scale at the end of the delivery animation.
    /// </summary>
    [SerializeField, Range(0, 1)] private float finalDeliveryScale = 0.05f;

    [Header("Runtime progress")]
    [SerializeField] private FeedPhase phase = FeedPhase.Idle;
    [SerializeField] private int completedRounds;
    [SerializeField] private int requiredRounds;
    [SerializeField] private float timeRemaining;

    /// <summary>
    /// observed is the logic whose events are subscribed; activityLogic owns the running activity;
    /// handledLogic and handledId remember the last activity started so it is not restarted while
    /// its state lingers.
    /// </summary>
    private PetLogic observed;
    private PetLogic activityLogic;
    private PetLogic handledLogic;

    // One active ID per pet activity generation. Any mismatch means the old request is stale.
    private int activityId;
    /// <summary>
    /// Set by OnActivityRequested; a matching pending ID lets the same activity ID start again even
    /// if it was already handled.
    /// </summary>
    private int pendingId;
    private int handledId;

    /// <summary>
    /// Captured in BeginActivity and cleared in Cleanup.
    /// </summary>
    private S_PlatformGridController activityGrid;
    private S_FirstPersonController objectivePlayer;
    private Tile foodTile;
    private string objectiveText;

    private GameObject carriedBowl;
    /// <summary>
    /// Pose and scale captured when delivery starts, used as the fixed start of the interpolation.
    /// </summary>
    private Vector3 deliveryStart;
    private Vector3 deliveryScale;
    private Quaternion deliveryRotation;
    private float deliveryElapsed;

    /// <summary>
    /// tiles holds every grid platform found in CacheTiles, obstacles is the subset animated this
    /// round, reserved holds route tiles plus one ring of neighbours kept still, and byCell maps
    /// grid cells to tiles for adjacency.
    /// </summary>
    private readonly List<Tile> tiles = new List<Tile>();
    private readonly List<Tile> obstacles = new List<Tile>();
    private readonly HashSet<Tile> reserved = new HashSet<Tile>();
    private readonly Dictionary<Vector2Int, Tile> byCell = new Dictionary<Vector2Int, Tile>();

    public bool IsRunning => phase != FeedPhase.Idle;
    public FeedPhase CurrentPhase => phase;
    public int CompletedRounds => completedRounds;
    public int RequiredRounds => requiredRounds;
    public float TimeRemaining => timeRemaining;
    /// <summary>
    /// Null between rounds and after Cleanup, because RestoreRound clears foodTile.
    /// </summary>
    public M_ButtonTamagochi ActiveBowl => foodTile != null ? foodTile.button : null;
    public M_ButtonTamagochi TargetButton => foodTargetButton;
    public GameObject CarriedBowl => carriedBowl;
    public int ObstacleCount => obstacles.Count;

    private void Awake()
    {
        if (platformLogic == null)
            platformLogic = GetComponent<S_PlatformLogic>();
    }

    /// <summary>
    /// Subscribing here, not only in Update, lets a request raised before the first frame be
    /// recorded.
    /// </summary>
    private void OnEnable() => BindLogic();

    private void Update()
    {
        // Rebinding every frame picks up a swapped or disabled controller logic, and cleans up the
        // old run when it changes.
        BindLogic();
        TickMiniGame(Time.deltaTime);
    }

    private void OnDisable()
    {
        // Captures the ID and logic before Cleanup zeroes them; prefers the running activity and
        // falls back to a pending request.
        int owned = activityId != 0 ? activityId : pendingId;
        PetLogic logic = activityLogic ?? observed;
        Cleanup();
        Unsubscribe();

        // Reports Cancelled only during play and only if the controller still holds the same logic
        // that owned the run.
        if (Application.isPlaying && owned != 0 && petController != null && petController.Logic == logic)
            petController.TryCompleteActivity(owned, PetLogic.ActivityResult.Cancelled);
    }

    private void BindLogic()
    {
        if (petController == null)
            petController = PetController.instance;

        // A missing or inactive controller yields null, which unbinds and stops any run.
        PetLogic logic = petController != null && petController.isActiveAndEnabled
            ? petController.Logic
            : null;
        if (ReferenceEquals(logic, observed))
            return;

        // On a logic change the handled memory is reset so the new logic's current activity can
        // start.
        Cleanup();
        Unsubscribe();
        observed = logic;
        handledLogic = null;
        handledId = 0;

        if (observed == null)
            return;

        observed.ActivityRequested += OnActivityRequested;
        observed.ActivityCancellationRequested += OnActivityCancelled;
        observed.StateChanged += OnStateChanged;
    }

    private void Unsubscribe()
    {
        if (observed == null)
            return;

        observed.ActivityRequested -= OnActivityRequested;
        observed.ActivityCancellationRequested -= OnActivityCancelled;
        observed.StateChanged -= OnStateChanged;
        observed = null;
    }

    // Join Feed + matching mini-game + active activity ID. Name is an extra guard, not the generation key.
    private bool IsFeedRequest()
    {
        // Requires the state to be InActivity with a Feed action and an activity ID, and matches
        // the mini-game name only when miniGameId is set.
        return observed != null &&
               observed.CurrentState == PetLogic.State.InActivity &&
               observed.ActiveAction == PetLogic.CareAction.Feed &&
               observed.ActiveActivityId.HasValue &&
               (string.IsNullOrEmpty(miniGameId) || observed.ActiveMiniGameId == miniGameId);
    }

    private bool MatchesRequest()
    {
        // Also requires the same logic instance and the same activity ID that this run started
        // with.
        return ReferenceEquals(observed, activityLogic) &&
               IsFeedRequest() &&
               observed.ActiveActivityId == activityId;
    }

    private void OnActivityRequested(int id, PetLogic.Need need, PetLogic.CareAction action, string name)
    {
        // Only records the ID; the run starts in TickMiniGame once the state shows InActivity for
        // that ID.
        if (action != PetLogic.CareAction.Feed)
            return;
        if (string.IsNullOrEmpty(miniGameId) || miniGameId == name)
            pendingId = id;
    }

    private void OnActivityCancelled(int id)
    {
        // Cleans up without reporting a result, since the cancellation comes from the logic
        // itself.
        if (id == activityId || id == pendingId)
            Cleanup();
    }

    private void OnStateChanged(PetLogic.State state)
    {
        // A different action/generation may have taken the state before this behavior observed Cancelled.
        if (IsRunning && !MatchesRequest())
            Cleanup();
        // Leaving InActivity drops any pending request so it cannot start later.
        if (state != PetLogic.State.InActivity)
            pendingId = 0;
    }

    private void TickMiniGame(float deltaTime)
    {
        if (petController == null || observed == null)
            return;

        // Player death ends the run without reporting a result to the controller.
        S_FirstPersonController player = S_FirstPersonController.instance;
        if (player != null && player.IsDead)
        {
            Cleanup();
            return;
        }

        // Stale runs are cleaned before the pause check, so a replaced activity ends even while
        // paused.
        if (IsRunning && !MatchesRequest())
            Cleanup();
        // While paused or stopped, nothing advances: no timers, obstacles or delivery.
        if (petController.Paused || petController.SimulationSpeed <= 0)
            return;

        if (!IsRunning && IsFeedRequest())
        {
            // Starts on a fresh request for this ID or on an ID or logic not yet handled; an
            // already handled ID with no new request is not restarted.
            int id = observed.ActiveActivityId.Value;
            if (pendingId == id || !ReferenceEquals(handledLogic, observed) || handledId != id)
                BeginActivity(id, player);
            return;
        }
        if (!IsRunning)
            return;

        // A missing player, grid, target or platform logic, or a carried bowl lost mid-carry, ends
        // the run as Cancelled.
        if (player == null || activityGrid == null || foodTarget == null || foodTargetButton == null ||
            !foodTargetButton.isActiveAndEnabled || platformLogic == null || !platformLogic.isActiveAndEnabled ||
            ((phase == FeedPhase.CarryingFood || phase == FeedPhase.Delivering) && carriedBowl == null))
        {
            Finish(PetLogic.ActivityResult.Cancelled);
            return;
        }

        // Negative deltas are clamped to zero and the step is scaled by simulation speed.
        float dt = Mathf.Max(0, deltaTime) * petController.SimulationSpeed;
        if (enablePits && tiles.Count > 0 && player.transform.position.y < tiles[0].Rest.y - fatalFallDepth)
        {
            player.Die();
            Cleanup();
            return;
        }

        // MoveObstacles can call Finish when a platform is destroyed, so the running state is
        // rechecked after it.
        MoveObstacles(player, dt);
        if (!IsRunning)
            return;

        if (phase == FeedPhase.Intro || phase == FeedPhase.BetweenRounds)
        {
            timeRemaining -= dt;
            // When the pause ends the next round is built; if no valid route exists the run is
            // cancelled.
            if (timeRemaining <= 0 && !BeginRound(player))
                Finish(PetLogic.ActivityResult.Cancelled);
        }
        else if (phase == FeedPhase.Delivering)
        {
            deliveryElapsed += dt;
            // Smoothstep easing: t = 0.25 gives 0.25 × 0.25 × 2.5 = 0.15625, t = 0.5 gives 0.5.
            float t = Mathf.Clamp01(deliveryElapsed / Mathf.Max(0.05f, deliveryDuration));
            float smooth = t * t * (3 - 2 * t);
            carriedBowl.transform.position = Vector3.Lerp(deliveryStart, foodTarget.position, smooth);
            carriedBowl.transform.rotation = Quaternion.Slerp(deliveryRotation, foodTarget.rotation, smooth);
            carriedBowl.transform.localScale = deliveryScale *
                Mathf.Lerp(1, finalDeliveryScale, smooth);
            if (t >= 1)
            {
                DestroyCarriedBowl();
                // A finished delivery counts the round and clears its obstacles; reaching
                // requiredRounds reports Success, otherwise a between-rounds pause starts.
                completedRounds++;
                RestoreRound();
                if (completedRounds >= requiredRounds)
                {
                    Finish(PetLogic.ActivityResult.Success);
                    return;
                }
                phase = FeedPhase.BetweenRounds;
                timeRemaining = Mathf.Max(0, betweenRoundsDuration);
                ShowObjective();
            }
        }
        else
        {
            // Round timer for FindingFood and CarryingFood; reaching zero reports Failure.
            timeRemaining -= dt;
            ShowObjective();
            if (timeRemaining <= 0)
                Finish(PetLogic.ActivityResult.Failure);
        }
    }

    private void BeginActivity(int id, S_FirstPersonController player)
    {
        // The ID is marked handled before the checks below, so a start that fails is not retried
        // for the same ID without a new request.
        pendingId = 0;
        activityId = id;
        activityLogic = observed;
        handledLogic = observed;
        handledId = id;
        objectivePlayer = player;
        activityGrid = S_PlatformGridController.Instance;
        phase = FeedPhase.Intro;
        completedRounds = 0;
        // The integer Random.Range excludes its upper bound, so +1 makes the maximum reachable: 2
        // and 3 give Range(2, 4), which is 2 or 3.
        requiredRounds = Random.Range(Mathf.Max(1, minimumRounds), Mathf.Max(minimumRounds, maximumRounds) + 1);
        ResolveTarget();

        // CacheTiles runs last in the condition, so only when the other references exist; it fails
        // when no platform has a bowl.
        if (player == null || activityGrid == null || platformLogic == null || foodTarget == null || foodTargetButton == null || !CacheTiles())
        {
            Debug.LogWarning("Alimentar necesita FoodBowl en los tiles, un boton FoodTarget y el transform FoodTarget de la escena.", this);
            Finish(PetLogic.ActivityResult.Cancelled);
            return;
        }

        platformLogic.StopTestRoutine();
        platformLogic.TurnAllLightsOff();
        // The intro reuses timeRemaining as its countdown; the first round is built when it
        // reaches zero.
        timeRemaining = Mathf.Max(0, introDuration);
        ShowObjective();
    }

    private void ResolveTarget()
    {
        // The name search includes inactive transforms, while the button search by type only finds
        // active objects.
        if (foodTarget == null)
            foreach (Transform transform in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (transform.name == "FoodTarget") { foodTarget = transform; break; }

        if (foodTargetButton == null)
            foreach (M_ButtonTamagochi button in FindObjectsByType<M_ButtonTamagochi>(FindObjectsSortMode.None))
                if (button.type == M_ButtonTamagochi.ButtonType.FoodTarget) { foodTargetButton = button; break; }

        if (foodTargetButton != null)
        {
            // The target button is rebound and configured at every start, even when it was
            // assigned in the Inspector.
            foodTargetButton.BindFoodMiniGame(this, true);
            ConfigureButton(foodTargetButton);
        }
    }

    // Rows/columns in equal local spacing: neighbours differ by exactly one local cell.
    private bool CacheTiles()
    {
        // Cells are (column, row), so Vector2Int.right is the next column and up the next row;
        // empty grid slots are skipped and leave gaps in byCell.
        tiles.Clear();
        byCell.Clear();
        for (int row = 0; row < activityGrid.Rows; row++)
            for (int col = 0; col < activityGrid.Columns; col++)
            {
                GameObject platform = activityGrid.GetPlatform(row, col);
                if (platform == null) continue;
                Tile tile = new Tile { root = platform.transform, cell = new Vector2Int(col, row), restLocal = platform.transform.localPosition };
                foreach (Transform child in platform.GetComponentsInChildren<Transform>(true))
                    if (child.name == "FoodBowl") { tile.bowl = child; break; }
                if (tile.bowl != null)
                {
                    // Bowls stay hidden until BeginRound chooses one; a button component is added
                    // when missing.
                    tile.bowl.gameObject.SetActive(false);
                    tile.button = tile.bowl.GetComponent<M_ButtonTamagochi>();
                    if (tile.button == null) tile.button = tile.bowl.gameObject.AddComponent<M_ButtonTamagochi>();
                    tile.button.BindFoodMiniGame(this, false);
                    ConfigureButton(tile.button);
                }
                tiles.Add(tile);
                byCell[tile.cell] = tile;
            }
        // Physics queries after this see the current transforms.
        Physics.SyncTransforms();

        return tiles.Exists(t => t.bowl != null);
    }

    private static void ConfigureButton(M_ButtonTamagochi button)
    {
        // The layer is applied to the whole hierarchy only when a layer with that name exists.
        int layer = LayerMask.NameToLayer("Interactable");
        if (layer >= 0)
            foreach (Transform transform in button.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = layer;

        // When the button has no BoxCollider, one is sized from renderer bounds: world size
        // divided by the absolute lossy scale, e.g. 1 m wide at scale 2 gives a local size of 0.5;
        // the 0.001 floor avoids dividing by zero.
        BoxCollider collider = button.GetComponent<BoxCollider>();
        if (collider == null)
        {
            collider = button.gameObject.AddComponent<BoxCollider>();
            Renderer renderer = button.GetComponentInChildren<Renderer>(true);
            if (renderer != null)
            {
                collider.center = button.transform.InverseTransformPoint(renderer.bounds.center);
                Vector3 world = renderer.bounds.size;
                Vector3 scale = button.transform.lossyScale;
                collider.size = new Vector3(
                    world.x / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
                    world.y / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
                    world.z / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
            }
        }
        collider.isTrigger = true;
    }

    private bool BeginRound(S_FirstPersonController player)
    {
        // Resets the previous round first, then draws a new duration and rebuilds the graph from
        // the current walkability.
        RestoreRound();
        timeRemaining = Random.Range(Mathf.Max(1, minimumRoundDuration), Mathf.Max(minimumRoundDuration, maximumRoundDuration));
        BuildGraph(player);
        Tile start = ClosestTile(player.transform.position);
        if (start == null) return false;

        // The pivot is raised to the player's height so the check compares a horizontal walk to
        // the start tile.
        Vector3 pivot = start.Rest; pivot.y = player.transform.position.y;
        if (!platformLogic.IsWalkingRouteClear(player, player.transform.position, pivot))
            return NoRoute("La casilla inicial no es transitable.");

        // The keys of previous are exactly the tiles reachable from the start tile.
        Dictionary<Tile, Tile> previous = Search(start);
        Tile access = null;
        float bestDistance = float.PositiveInfinity;
        Vector3 targetPosition = foodTargetButton.transform.position;
        // Picks the reachable tile flat-closest to the target button that is also within
        // interaction distance of it from eye height and has an unobstructed line to it; tiles no
        // closer than the current best skip the costlier checks.
        foreach (Tile tile in tiles)
        {
            if (!previous.ContainsKey(tile)) continue;
            float distance = FlatDistance(tile.Rest, targetPosition);
            if (distance >= bestDistance) continue;

            // Falls back to 1.6 m eye height when the player has no camera.
            float eyeHeight = player.PlayerCamera != null
                ? player.PlayerCamera.transform.position.y - player.transform.position.y
                : 1.6f;
            Vector3 origin = tile.Rest + Vector3.up * eyeHeight;
            BoxCollider targetCollider = foodTargetButton.GetComponentInChildren<BoxCollider>();
            Vector3 targetPoint = targetCollider != null
                ? targetCollider.ClosestPoint(origin)
                : targetPosition;
            if (Vector3.Distance(origin, targetPoint) > player.InteractionDistance)
                continue;
            // Hits on the target's own hierarchy do not count as blocking; trigger colliders are
            // ignored.
            if (Physics.Linecast(origin, targetPoint, out RaycastHit block, player.InteractionBlockingMask, QueryTriggerInteraction.Ignore) &&
                !block.transform.IsChildOf(foodTargetButton.transform)) continue;

            access = tile; bestDistance = distance;
        }
        if (access == null)
            return NoRoute($"No hay acceso visible al boton FoodTarget desde las {previous.Count} casillas alcanzables.");

        // The graph links both ways, so this tree gives a route from the access tile to each bowl
        // and back.
        Dictionary<Tile, Tile> accessPrevious = Search(access);
        List<Tile> candidates = new List<Tile>();
        float allowedWalk = Mathf.Max(0, timeRemaining - interactionTimeBudget) * Mathf.Max(0, Mathf.Min(player.WalkingSpeed, routePlanningSpeed));
        foreach (Tile bowl in tiles)
            if (bowl.bowl != null && previous.ContainsKey(bowl) && accessPrevious.ContainsKey(bowl))
            {
                // Both legs follow fewest-step breadth-first paths, summed as flat tile-to-tile
                // distances.
                float bowlDistance = RouteLength(bowl, previous) + RouteLength(bowl, accessPrevious);
                if (FlatDistance(bowl.Rest, player.transform.position) >= minimumFoodDistance && bowlDistance <= allowedWalk)
                    candidates.Add(bowl);
            }
        if (candidates.Count == 0)
            return NoRoute($"Ningun FoodBowl cumple la distancia minima y el presupuesto de {allowedWalk:F1} metros.");

        foodTile = candidates[Random.Range(0, candidates.Count)];
        // Both legs are reserved, then one ring of graph neighbours is added; iterating a copy
        // avoids changing the set while enumerating it.
        ReserveRoute(foodTile, previous);
        ReserveRoute(foodTile, accessPrevious);
        foreach (Tile route in new List<Tile>(reserved))
            foreach (Tile neighbour in route.neighbours)
                reserved.Add(neighbour);

        List<Tile> freeTiles = new List<Tile>();
        foreach (Tile tile in tiles)
            if (!reserved.Contains(tile) && FlatDistance(tile.Rest, player.transform.position) >= playerClearance)
                freeTiles.Add(tile);
        Shuffle(freeTiles);
        // The obstacle count is an inclusive random draw capped by free tiles; the first pitCount
        // shuffled tiles become pits, e.g. 5 obstacles with maximumPits 2 gives 2 pits and 3
        // rising tiles.
        int count = Mathf.Min(freeTiles.Count, Random.Range(Mathf.Max(0, minimumObstacles), Mathf.Max(minimumObstacles, maximumObstacles) + 1));
        int pitCount = enablePits ? Mathf.Min(count, Mathf.Max(0, maximumPits)) : 0;
        for (int i = 0; i < count; i++)
        {
            Tile tile = freeTiles[i];
            tile.pit = i < pitCount;
            // A random initial wait of up to 0.5 s staggers the tiles' starts.
            tile.travel = 0; tile.wait = Random.Range(0, 0.5f); tile.descending = false;
            obstacles.Add(tile);
        }

        foodTile.bowl.gameObject.SetActive(true);
        phase = FeedPhase.FindingFood;
        Physics.SyncTransforms();
        ShowObjective();
        return true;
    }

    private bool NoRoute(string reason)
    {
        Debug.LogWarning("Alimentar: " + reason + " Se cancela sin penalizacion.", this);
        return false;
    }

    /// <summary>
    /// Only right and up are tested, and links are added in both directions, so each adjacent pair
    /// is checked once; an edge exists only when the walking route is clear at player height.
    /// </summary>
    private void BuildGraph(S_FirstPersonController player)
    {
        foreach (Tile tile in tiles) tile.neighbours.Clear();
        Vector2Int[] directions = { Vector2Int.right, Vector2Int.up };
        foreach (Tile tile in tiles)
            foreach (Vector2Int direction in directions)
                if (byCell.TryGetValue(tile.cell + direction, out Tile neighbour))
                {
                    Vector3 a = tile.Rest, b = neighbour.Rest; a.y = b.y = player.transform.position.y;
                    if (platformLogic.IsWalkingRouteClear(player, a, b)) { tile.neighbours.Add(neighbour); neighbour.neighbours.Add(tile); }
                }
    }

    /// <summary>
    /// Breadth-first search; the start maps to null as the root marker, and the map holds each
    /// reached tile's parent toward the start.
    /// </summary>
    private static Dictionary<Tile, Tile> Search(Tile start)
    {
        Dictionary<Tile, Tile> previous = new Dictionary<Tile, Tile> { [start] = null };
        Queue<Tile> queue = new Queue<Tile>(); queue.Enqueue(start);
        while (queue.Count > 0)
        {
            Tile current = queue.Dequeue();
            foreach (Tile neighbour in current.neighbours)
                if (!previous.ContainsKey(neighbour)) { previous[neighbour] = current; queue.Enqueue(neighbour); }
        }
        return previous;
    }

    /// <summary>
    /// Walks the parent chain to the root, summing flat distances; the tile must be a key of the
    /// map.
    /// </summary>
    private static float RouteLength(Tile tile, Dictionary<Tile, Tile> previous)
    {
        float length = 0;
        while (previous[tile] != null)
        {
            Tile parent = previous[tile];
            length += FlatDistance(tile.Rest, parent.Rest);
            tile = parent;
        }
        return length;
    }


    /// <summary>
    /// Adds the tile and every ancestor up to the search root.
    /// </summary>
    private void ReserveRoute(Tile tile, Dictionary<Tile, Tile> previous)
    { while (tile != null) { reserved.Add(tile); tile = previous[tile]; } }

    /// <summary>
    /// Returns null when no tiles are cached.
    /// </summary>
    private Tile ClosestTile(Vector3 position)
    {
        Tile best = null; float bestDistance = float.PositiveInfinity;
        foreach (Tile tile in tiles)
        {
            float distance = FlatDistance(position, tile.Rest);
            if (distance < bestDistance) { bestDistance = distance; best = tile; }
        }
        return best;
    }

    private static float FlatDistance(Vector3 a, Vector3 b)
    { a.y = b.y = 0; return Vector3.Distance(a, b); }

    /// <summary>
    /// Fisher–Yates shuffle; the integer upper bound is exclusive, so i + 1 lets an element stay
    /// where it is.
    /// </summary>
    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        { int other = Random.Range(0, i + 1); T value = list[i]; list[i] = list[other]; list[other] = value; }
    }

    /// <summary>
    /// Returning right after Finish is needed because Cleanup clears the list being enumerated.
    /// </summary>
    private void MoveObstacles(S_FirstPersonController player, float dt)
    {
        foreach (Tile tile in obstacles)
        {
            if (tile.root == null) { Finish(PetLogic.ActivityResult.Cancelled); return; }
            // Tiles near the player hold their current offset instead of moving.
            if (FlatDistance(tile.Rest, player.transform.position) < Mathf.Max(0.5f, playerClearance)) continue;
            if (tile.wait > 0) { tile.wait -= dt; continue; }
            float depth = tile.pit ? Mathf.Max(1, pitDepth) : Mathf.Max(0, obstacleHeight);
            // Pits only move down to their depth and stay there; rising tiles swap direction and
            // pause at each end, e.g. speed 1.6 reaches a height of 2 after 1.25 s of scaled time.
            float target = tile.descending ? 0 : depth;
            tile.travel = Mathf.MoveTowards(tile.travel, target, Mathf.Max(0.01f, obstacleSpeed) * dt);
            tile.root.position = tile.Rest + Vector3.up * tile.travel * (tile.pit ? -1 : 1);
            if (!tile.pit && Mathf.Approximately(tile.travel, target)) { tile.descending = !tile.descending; tile.wait = Mathf.Max(0, obstaclePause); }
        }
        // Keeps physics in step with the moved platforms for this frame's queries.
        Physics.SyncTransforms();
    }

    public bool CanInteract(M_ButtonTamagochi button)
    {
        // Refuses when paused, out of time, the player is dead or missing, or the run no longer
        // matches the pet's activity.
        if (!isActiveAndEnabled || !MatchesRequest() || petController == null || !petController.isActiveAndEnabled ||
            petController.Paused || petController.SimulationSpeed <= 0 || timeRemaining <= 0 || objectivePlayer == null || objectivePlayer.IsDead || button == null || !button.isActiveAndEnabled)
            return false;
        // Only the chosen bowl works while finding, and only the target button works while
        // carrying.
        return (phase == FeedPhase.FindingFood && button == ActiveBowl) ||
               (phase == FeedPhase.CarryingFood && carriedBowl != null && button == foodTargetButton);
    }

    public bool TryInteract(M_ButtonTamagochi button)
    {
        if (!CanInteract(button))
            return false;
        if (phase == FeedPhase.FindingFood)
        {
            // Picking up swaps the tile bowl for a camera-held copy; failure to create it cancels
            // the run.
            if (!CreateCarriedBowl()) { Finish(PetLogic.ActivityResult.Cancelled); return false; }
            foodTile.bowl.gameObject.SetActive(false);
            phase = FeedPhase.CarryingFood;
        }
        else
        {
            phase = FeedPhase.Delivering; deliveryElapsed = 0;
            // Detaching keeps the world pose, which becomes the fixed start of the delivery
            // animation.
            carriedBowl.transform.SetParent(null, true);
            deliveryStart = carriedBowl.transform.position;
            deliveryRotation = carriedBowl.transform.rotation;
            deliveryScale = carriedBowl.transform.localScale;
        }
        ShowObjective();
        return true;
    }

    private bool CreateCarriedBowl()
    {
        Camera playerCamera = objectivePlayer.PlayerCamera;
        if (playerCamera == null) return false;
        // Hiding the source first makes the clone start inactive, so its components are switched
        // off before it becomes active.
        foodTile.bowl.gameObject.SetActive(false);
        GameObject visual = Instantiate(foodTile.bowl.gameObject);
        visual.name = "FoodBowl (Carried Visual)";
        // The copy loses colliders, scripts and physics so it cannot block the player or act as a
        // button; every transform moves to layer 2 and is marked non-static.
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (MonoBehaviour behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
        foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true))
        { body.isKinematic = true; body.detectCollisions = false; }
        foreach (Transform transform in visual.GetComponentsInChildren<Transform>(true)) { transform.gameObject.layer = 2; transform.gameObject.isStatic = false; }
        visual.SetActive(true);

        // The wrapper's pivot is placed at the combined renderer bounds centre, so the offset and
        // rotation apply around the visual centre.
        Renderer[] renderers = visual.GetComponentsInChildren<Renderer>();
        Bounds bounds = new Bounds(visual.transform.position, Vector3.zero);
        if (renderers.Length > 0) { bounds = renderers[0].bounds; foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds); }
        float largest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z, 0.001f);
        carriedBowl = new GameObject("Carried Food Bowl");
        carriedBowl.transform.position = bounds.center;
        visual.transform.SetParent(carriedBowl.transform, true);
        carriedBowl.transform.SetParent(playerCamera.transform, false);
        carriedBowl.transform.localPosition = carryOffset;
        carriedBowl.transform.localRotation = Quaternion.Euler(carryRotation);
        // Scales the largest dimension to carrySize, e.g. a 0.9 m bowl with a carrySize of 0.45
        // gets a scale of 0.5.
        carriedBowl.transform.localScale = Vector3.one * (Mathf.Max(0.01f, carrySize) / largest);
        return true;
    }

    private void ShowObjective()
    {
        if (objectivePlayer == null) return;
        string action = phase == FeedPhase.CarryingFood ? "Bring the food to your pet" :
            phase == FeedPhase.Delivering ? "Feeding your pet..." : phase == FeedPhase.BetweenRounds ? "Get ready for the next bowl" : "Find the food bowl";
        // The timer shows only in timed phases, rounded up: 4.2 s displays as 5s.
        bool timed = phase == FeedPhase.FindingFood || phase == FeedPhase.CarryingFood;
        string timer = timed ? $" - {Mathf.CeilToInt(Mathf.Max(0, timeRemaining))}s" : "";
        string text = $"{action}\nRound {completedRounds + 1} / {requiredRounds}" + timer;
        // Unchanged text is not resent to the player.
        if (text == objectiveText) return;
        objectiveText = text; objectivePlayer.SetObjectiveText(text);
    }

    /// <summary>
    /// Hides all bowls, returns every platform to its captured local position, and empties the
    /// round's sets.
    /// </summary>
    private void RestoreRound()
    {
        foreach (Tile tile in tiles)
        {
            if (tile.bowl != null) tile.bowl.gameObject.SetActive(false);
            if (tile.root != null) tile.root.localPosition = tile.restLocal;
        }
        obstacles.Clear(); reserved.Clear(); foodTile = null; Physics.SyncTransforms();
    }

    private void DestroyCarriedBowl()
    {
        // Deactivates at once because Destroy only takes effect at the end of the frame.
        if (carriedBowl != null)
        { carriedBowl.SetActive(false); Destroy(carriedBowl); }
        carriedBowl = null;
    }

    private void Finish(PetLogic.ActivityResult result)
    {
        // The ID and logic are captured before Cleanup zeroes them; the result is reported only if
        // the controller still holds that logic.
        int id = activityId; PetLogic logic = activityLogic;
        Cleanup();
        // Only the current state owner may end it.
        if (petController != null && petController.Logic == logic)
            petController.TryCompleteActivity(id, result);
    }

    private void Cleanup()
    {
        // Tiles are restored and the objective text cleared only when a run or activity ID
        // existed; bindings and the tile cache are always dropped, so the next start re-caches
        // tiles.
        bool cleanedMiniGameState = IsRunning || activityId != 0;
        phase = FeedPhase.Idle;
        activityId = pendingId = 0;
        activityLogic = null;
        DestroyCarriedBowl();
        if (cleanedMiniGameState)
        {
            RestoreRound();
            if (objectivePlayer != null) objectivePlayer.SetObjectiveText(null);
        }
        foreach (Tile tile in tiles) if (tile.button != null) tile.button.BindFoodMiniGame(null, false);
        tiles.Clear(); byCell.Clear();
        if (foodTargetButton != null) foodTargetButton.BindFoodMiniGame(null, true);
        objectivePlayer = null; activityGrid = null;
        objectiveText = null;
    }
}
