/*
 * Drives a grid of S_Platform tiles taken from S_PlatformGridController.Instance, switching their
 * lights, spears and steam settings for three behaviours: a pet retaliation mode, a looping test
 * routine (a spear wave or a lit walking path), and a public walking-path API that an outside
 * caller steps through itself. In retaliation mode, Update polls PetController, keeps one
 * subscription to the current PetLogic's StateChanged event, and starts PetRetaliationRoutine once
 * per retaliation cycle. Each retaliation wave picks a refuge cell, lights spears that spare it,
 * and launches them. Both coroutines share the single testRoutine handle, so only one can run at a
 * time, and StopTestRoutine is the common cleanup point. Cells are Vector2Int with x as column and
 * y as row, while GetPlatform takes row first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class S_PlatformLogic : MonoBehaviour
{
    /// <summary>
    /// When true, OnEnable does not start the test routine and Update drives the retaliation waves;
    /// when false, Update returns at once.
    /// </summary>
    [Tooltip("Ejecuta las lanzas solamente durante Retaliating. Desactivalo para usar las rutinas de prueba anteriores.")]
    [SerializeField] private bool useAsPetRetaliation = true;
    /// <summary>
    /// Chance, clamped to 0..1, that an eligible platform which is not forced to fire gets a spear
    /// in a retaliation wave.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float attackDensity = 0.6f;
    /// <summary>
    /// Becomes the spears' preparation time in retaliation, and is also floored to 0.5 wherever it
    /// is read.
    /// </summary>
    [SerializeField, Min(0.5f)] private float warningDuration = 1.5f;
    /// <summary>
    /// Also floored to 0.1 where it is used, both after a wave and when a wave had no targets.
    /// </summary>
    [Tooltip("Pausa exclusiva de la represalia; no modifica la rutina de camino.")]
    [SerializeField, Min(0.1f)] private float retaliationWavePause = 0.5f;
    /// <summary>
    /// Subtracted from the warning time to get the seconds left for walking to a moving refuge.
    /// </summary>
    [Tooltip("Tiempo reservado para reconocer el nuevo refugio antes de comenzar a caminar.")]
    [SerializeField, Min(0.1f)] private float refugeReactionTime = 0.35f;
    /// <summary>
    /// Scales the walking radius in TryChooseMovingRefuge and is clamped again to 0.25..0.9 there.
    /// </summary>
    [Tooltip("Usa solo esta fraccion del alcance caminando para dejar margen al jugador.")]
    [SerializeField, Range(0.25f, 0.9f)] private float refugeWalkingBudget = 0.75f;
    /// <summary>
    /// Layers hit by the capsule cast, the overlap test and the ground rays in CanWalkToRefuge.
    /// </summary>
    [SerializeField] private LayerMask refugeObstacleLayers = Physics.DefaultRaycastLayers;
    /// <summary>
    /// Added to the player's scaled body radius to get the clearance that no spear may threaten
    /// around the refuge.
    /// </summary>
    [SerializeField, Min(0f)] private float safetyMargin = 0.35f;
    [SerializeField] private Color attackWarningColor = new Color(1f, 0.2f, 0.05f);
    [SerializeField] private Color safeLaneColor = new Color(0.15f, 0.8f, 0.35f);
    /// <summary>
    /// If left empty, it is filled from PetController.instance on the next Update.
    /// </summary>
    [SerializeField] private PetController petController;
    /// <summary>
    /// The pet whose StateChanged event is hooked right now; it must be unhooked before it is
    /// replaced or the component is disabled.
    /// </summary>
    private PetLogic subscribedPet;
    /// <summary>
    /// CycleNumber of the pet for which a retaliation routine was already started; -1 means none,
    /// so each cycle starts at most one routine.
    /// </summary>
    private int handledRetaliationCycle = -1;
    /// <summary>
    /// Platforms whose spears were launched in the current wave, kept so ClearRetaliationTargets
    /// can reset them.
    /// </summary>
    private readonly List<S_Platform> retaliationTargets = new List<S_Platform>();
    /// <summary>
    /// Wave counter within one retaliation: wave 0 keeps the refuge under the player, and every
    /// later wave requires a move.
    /// </summary>
    private int retaliationWaveIndex;
    /// <summary>
    /// The refuge of the last wave; TryChooseMovingRefuge skips it so the player is not sent
    /// straight back.
    /// </summary>
    private Vector2Int previousRefugeCell;
    private bool hasPreviousRefuge;
    /// <summary>
    /// Planned refuge cell and world position, written by BuildRetaliationTargets and
    /// TryChooseMovingRefuge and read through the properties below.
    /// </summary>
    private Vector2Int plannedRefugeCell;
    private Vector3 plannedRefugePosition;
    private bool plannedRequiresMovement;
    /// <summary>
    /// Makes the "no reachable refuge" warning log once per run of failed waves instead of once per
    /// attempt.
    /// </summary>
    private bool warnedUnavailableRefuge;
    /// <summary>
    /// Cache for RefreshSpearHitboxWidth; the NaN start value never equals a real multiplier, so
    /// the first check always pushes widths to the grid.
    /// </summary>
    private S_PlatformGridController hitboxGrid;
    private int hitboxPlatformCount;
    private float appliedHitboxMultiplier = float.NaN;
    public Vector3 CurrentRefugePosition => plannedRefugePosition;
    public bool RefugeRequiresMovement => plannedRequiresMovement;

    [Header("Test routine")]
    [SerializeField] private bool playOnStart = true;
    [SerializeField, Min(0f)] private float initialDelay = 1f;
    [SerializeField, Min(0f)] private float pauseBetweenPatterns = 1f;
    [SerializeField] private bool loop = true;
    [Tooltip("Activo: rutina de lanzas. Desactivado: rutina de path.")]
    [SerializeField] private bool runSpearRoutine = true;

    /// <summary>
    /// The FormerlySerializedAs entries let values saved under the older field names load into this
    /// field.
    /// </summary>
    [Header("Walking light path")]
    [FormerlySerializedAs("walkingPathSteps")]
    [FormerlySerializedAs("maximumVisiblePathSteps")]
    [SerializeField, Min(1)] private int maximumPathSteps = 7;
    [FormerlySerializedAs("minimumVisiblePathSteps")]
    [SerializeField, Min(1)] private int minimumPathSteps = 3;
    [Tooltip("Si está activo, cada recorrido tendrá una longitud aleatoria entre Minimum Path Steps y Maximum Path Steps.")]
    [SerializeField] private bool randomizePathLength = false;
    [SerializeField, Min(0.01f)] private float walkingStepInterval = 1f;
    /// <summary>
    /// Measured as Chebyshev distance between the path's start and end cells, and clamped in
    /// GenerateRandomPath to at most path length minus one.
    /// </summary>
    [SerializeField, Min(0)] private int minimumStartEndDistance = 4;
    /// <summary>
    /// Number of random endpoints tried for each start cell before moving on to the next start.
    /// </summary>
    [SerializeField, Min(1)] private int pathGenerationAttempts = 100;
    /// <summary>
    /// How many of the newest path cells stay lit; older cells go dark.
    /// </summary>
    [SerializeField, Min(1)] private int illuminatedTrailLength = 5;
    /// <summary>
    /// Each older cell keeps (1 - falloff) of the intensity of the cell after it.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float illuminationFalloffPerTile = 0.25f;
    [SerializeField, Min(0f)] private float minimumPathIntensity = 0.05f;
    [SerializeField, Min(0f)] private float maximumPathIntensity = 2f;
    [SerializeField] private Color pathColor = Color.green;

    [Header("Player path validation")]
    [SerializeField] private bool startPathAtPlayerCell = true;
    [SerializeField] private bool validatePlayerPosition = true;
    /// <summary>
    /// Squared before comparison in TryGetClosestPlayerCell and IsPlayerOnLitPath, so 2.5 becomes
    /// 6.25.
    /// </summary>
    [Tooltip("Radio horizontal de tolerancia alrededor del jugador. Un valor mayor que la separación entre casillas permite cubrir mejor los desplazamientos diagonales.")]
    [SerializeField, Min(0.01f)] private float playerCellDetectionRadius = 2.5f;
    [SerializeField] private Color failureColor = Color.red;
    [SerializeField, Min(0f)] private float failureIntensity = 2f;
    [SerializeField, Min(0f)] private float failureAlarmDuration = 2f;
    [SerializeField] private AudioSource failureAlarmAudio;
    [Header("Path step feedback")]
    [SerializeField] private AudioSource pathStepAudio;
    [SerializeField, Min(0.01f)] private float pathStepStartPitch = 0.65f;
    [SerializeField, Min(0.01f)] private float pathStepEndPitch = 1.35f;

    /// <summary>
    /// The test spear wave stops once the summed delays reach this many seconds.
    /// </summary>
    [SerializeField, Min(0f)] private float spearWaveDuration = 6f;
    [SerializeField, Min(0f)] private float delayBetweenSpears = 0.2f;
    [SerializeField] private bool launchRowsInAlternatingDirection = false;

    [SerializeField] private PlatformSteamSettings steamSettings = new PlatformSteamSettings();

    [SerializeField] private PlatformSpearSettings spearSettings = new PlatformSpearSettings();

    /// <summary>
    /// Handle of whichever coroutine is active, test routine or retaliation; null means idle and
    /// makes IsRunning false.
    /// </summary>
    private Coroutine testRoutine;

    /// <summary>
    /// Keeps the minimum path length between 1 and the maximum, and the radius, alarm and pitch
    /// values within their floors, when edited in the inspector.
    /// </summary>
    private void OnValidate()
    {
        maximumPathSteps = Mathf.Max(1, maximumPathSteps);
        minimumPathSteps = Mathf.Clamp(minimumPathSteps, 1, maximumPathSteps);
        playerCellDetectionRadius = Mathf.Max(0.01f, playerCellDetectionRadius);
        failureIntensity = Mathf.Max(0f, failureIntensity);
        failureAlarmDuration = Mathf.Max(0f, failureAlarmDuration);
        pathStepStartPitch = Mathf.Max(0.01f, pathStepStartPitch);
        pathStepEndPitch = Mathf.Max(0.01f, pathStepEndPitch);
    }

    public bool IsRunning => testRoutine != null;
    public float WalkingStepInterval => Mathf.Max(0.01f, walkingStepInterval);
    public float PathFailureAlarmDuration => Mathf.Max(0f, failureAlarmDuration);

    /// <summary>
    /// Builds a path for an outside caller. With no start, it uses the platform closest to the
    /// player, but only within the detection radius. It returns false when there is no grid, no
    /// player cell, or fewer than two cells. If randomizePathLength is on, it trims the tail to a
    /// random length: with 7 cells and minimumPathSteps 3, Random.Range(3, 8) keeps 3 to 7 cells.
    /// The minimum is clamped to at least 2, so the trimmed path still has a move.
    /// </summary>
    public bool TryCreatePlayPath(Vector2Int? start, out List<Vector2Int> path)
    {
        path = null;
        S_PlatformGridController grid = S_PlatformGridController.Instance;

        if (grid == null || grid.Rows == 0 || grid.Columns == 0)
        {
            return false;
        }

        if (!start.HasValue)
        {
            if (!TryGetClosestPlayerCell(grid, out Vector2Int playerCell, requireDetectionRadius: true))
            {
                return false;
            }

            start = playerCell;
        }

        path = GenerateRandomPath(grid, start);

        // GenerateRandomPath returns an empty list on failure, and a single cell when
        // maximumPathSteps or the grid allows only one, so both cases are rejected here.
        if (path.Count < 2)
        {
            return false;
        }

        if (randomizePathLength)
        {
            int desiredLength = Random.Range(Mathf.Clamp(minimumPathSteps, 2, path.Count), path.Count + 1);

            if (desiredLength < path.Count)
            {
                path.RemoveRange(desiredLength, path.Count - desiredLength);
            }
        }

        return true;
    }

    /// <summary>
    /// Converts a cell (x column, y row) to its platform's world position, or Vector3.zero if there
    /// is no grid.
    /// </summary>
    public Vector3 GetWalkingCellPosition(Vector2Int cell)
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;
        return grid != null ? grid.GetPlatform(cell.y, cell.x).transform.position : Vector3.zero;
    }

    /// <summary>
    /// True when the player stands within the detection radius of any lit platform, so it depends
    /// on the lights set by ApplyContinuousWalkingTrail.
    /// </summary>
    public bool IsPlayerInsideWalkingTrail()
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;
        return grid != null && IsPlayerOnLitPath(grid);
    }

    /// <summary>
    /// Trims the caller's trail list in place from the front, so only the newest
    /// illuminatedTrailLength entries (at least 1) remain at the end. It then lights each of those
    /// cells by age and darkens all other lit platforms. With falloff 0.25 the multiplier is 0.75,
    /// so at maximum 2 the intensities are 2 for the newest cell, 1.125 for age 2 and about 0.633
    /// for age 4, floored at minimumPathIntensity. The sound pitch then follows visibleSteps within
    /// the path.
    /// </summary>
    public void ApplyContinuousWalkingTrail(List<Vector2Int> trail, List<Vector2Int> path, int visibleSteps)
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;

        if (grid == null)
        {
            return;
        }

        while (trail.Count > Mathf.Max(1, illuminatedTrailLength))
        {
            trail.RemoveAt(0);
        }

        float multiplier = 1f - Mathf.Clamp01(illuminationFalloffPerTile);

        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);

                if (platform == null)
                {
                    continue;
                }

                // LastIndexOf makes a cell that appears twice take the age of its newest visit.
                int trailIndex = trail.LastIndexOf(new Vector2Int(column, row));

                if (trailIndex < 0)
                {
                    // Only lit platforms are switched off, which avoids repeated SetLight calls on
                    // dark tiles each step.
                    if (platform.IsLightOn)
                    {
                        platform.SetLight(false);
                    }

                    continue;
                }

                int age = trail.Count - 1 - trailIndex;
                float intensity = maximumPathIntensity * Mathf.Pow(multiplier, age);
                platform.SetLightColor(pathColor);
                platform.SetLightIntensity(Mathf.Max(minimumPathIntensity, intensity));
                if (!platform.IsLightOn)
                {
                    platform.SetLight(true);
                }
            }
        }
        PlayPathStepFeedback(pathStepAudio, path, visibleSteps);
    }

    /// <summary>
    /// Floods every platform with the failure colour and starts the alarm. Unlike
    /// TriggerPathFailure it neither waits nor clears, so the caller ends it with
    /// StopPlayPathFeedback.
    /// </summary>
    public void ShowPlayPathFailure()
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;

        if (grid == null)
        {
            return;
        }

        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);

                if (platform == null)
                {
                    continue;
                }

                platform.SetLightColor(failureColor);
                platform.SetLightIntensity(failureIntensity);
                platform.SetLight(true);
            }
        }
        if (failureAlarmAudio != null)
        {
            failureAlarmAudio.Play();
        }
    }

    public void StopPlayPathFeedback()
    {
        if (failureAlarmAudio != null)
        {
            failureAlarmAudio.Stop();
        }
        if (pathStepAudio != null)
        {
            pathStepAudio.Stop();
        }
        // Checked first because TurnAllLightsOff logs an error when no grid exists.
        if (S_PlatformGridController.Instance != null)
        {
            TurnAllLightsOff();
        }
    }

    /// <summary>
    /// The test routine starts by itself only in play mode and only when pet retaliation mode is
    /// off.
    /// </summary>
    private void OnEnable()
    {
        if (Application.isPlaying && playOnStart && !useAsPetRetaliation)
        {
            StartTestRoutine();
        }
    }

    /// <summary>
    /// Unhooks the pet event so it no longer calls this component, then stops any routine and
    /// resets its spears.
    /// </summary>
    private void OnDisable()
    {
        if (subscribedPet != null)
        {
            subscribedPet.StateChanged -= OnPetStateChanged;
        }
        subscribedPet = null;
        StopTestRoutine();
    }

    /// <summary>
    /// Runs every frame in pet mode. It refreshes hitbox widths, resolves the controller, and
    /// rebinds to a new or lost pet. It then stops any routine unless the simulation is running and
    /// the pet is Retaliating; otherwise it tries to start one. OnPetStateChanged calls the same
    /// start method, and the cycle guard in TryStartRetaliation keeps the two from starting
    /// duplicates.
    /// </summary>
    private void Update()
    {
        if (!useAsPetRetaliation)
        {
            return;
        }
        RefreshSpearHitboxWidth();
        if (petController == null)
        {
            petController = PetController.instance;
        }
        // A pet counts only while its controller is active and enabled; otherwise the result is
        // null, which unhooks the old pet below.
        PetLogic currentPet = petController != null && petController.isActiveAndEnabled ? petController.Logic : null;
        if (currentPet != subscribedPet)
        {
            if (subscribedPet != null)
            {
                subscribedPet.StateChanged -= OnPetStateChanged;
            }
            StopTestRoutine();
            subscribedPet = currentPet;
            // Reset so a newly bound pet can retaliate even if its CycleNumber matches the old
            // pet's.
            handledRetaliationCycle = -1;
            if (subscribedPet != null)
            {
                // Stops patterns and resets spears on the whole grid, so spears left over from
                // before the pet switch are cleared.
                ResetGridSpears();
            }
            if (subscribedPet != null)
            {
                subscribedPet.StateChanged += OnPetStateChanged;
            }
        }
        // Pausing or a zero speed stops the running wave. handledRetaliationCycle is not cleared
        // here, so the same cycle does not restart after unpausing.
        if (currentPet == null || petController.Paused || petController.SimulationSpeed <= 0f || currentPet.CurrentState != PetLogic.State.Retaliating)
        {
            StopTestRoutine();
            return;
        }
        TryStartRetaliation();
    }

    /// <summary>
    /// Pushes the spear hitbox multiplier to every platform, but only when the grid instance, its
    /// platform count or the multiplier differs from the cached values, so the per-frame call is
    /// usually just a comparison.
    /// </summary>
    private void RefreshSpearHitboxWidth()
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;
        if (grid == null || spearSettings == null)
        {
            return;
        }
        float multiplier = spearSettings.horizontalHitboxMultiplier;
        if (hitboxGrid == grid && hitboxPlatformCount == grid.PlatformCount && appliedHitboxMultiplier == multiplier)
        {
            return;
        }
        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                GetPlatform(grid, row, column)?.SetSpearHitboxMultiplier(multiplier);
            }
        }
        hitboxGrid = grid;
        hitboxPlatformCount = grid.PlatformCount;
        appliedHitboxMultiplier = multiplier;
    }

    /// <summary>
    /// Leaving Retaliating clears the handled cycle so the next retaliation can start. Entering it
    /// starts the routine at once instead of waiting for Update.
    /// </summary>
    private void OnPetStateChanged(PetLogic.State state)
    {
        if (!useAsPetRetaliation)
        {
            return;
        }
        if (state != PetLogic.State.Retaliating)
        {
            StopTestRoutine();
            handledRetaliationCycle = -1;
            return;
        }
        TryStartRetaliation();
    }

    /// <summary>
    /// Skips the start while paused, at zero speed, with no pet, while any routine runs, or when
    /// this cycle already had its routine.
    /// </summary>
    private void TryStartRetaliation()
    {
        if (petController == null || petController.Paused || petController.SimulationSpeed <= 0f ||
            subscribedPet == null || testRoutine != null ||
            handledRetaliationCycle == subscribedPet.CycleNumber)
        {
            return;
        }
        // Recorded before the coroutine starts, so later calls in the same cycle are turned away
        // even after the routine ends.
        handledRetaliationCycle = subscribedPet.CycleNumber;
        testRoutine = StartCoroutine(PetRetaliationRoutine());
    }

    /// <summary>
    /// Runs waves while the pet stays Retaliating and the controller is not paused. Each wave
    /// darkens the grid, reapplies the base spear settings, picks targets, launches them, then
    /// waits for warning plus travel plus 0.1 seconds and a pause. When StopTestRoutine stops it,
    /// the cleanup at the end does not run, and StopTestRoutine does that work instead.
    /// </summary>
    private IEnumerator PetRetaliationRoutine()
    {
        // Waits one frame before touching the grid.
        yield return null;
        ApplySteamSettingsToGrid();
        bool launchedAny = false;
        while (subscribedPet != null && subscribedPet.CurrentState == PetLogic.State.Retaliating &&
               petController != null && !petController.Paused)
        {
            S_PlatformGridController grid = S_PlatformGridController.Instance;
            S_FirstPersonController player = S_FirstPersonController.instance;
            if (grid == null || player == null || player.IsDead)
            {
                break;
            }
            TurnAllLightsOff();
            ApplySpearSettingsToGrid();
            List<S_Platform> focusedSpears = BuildRetaliationTargets(grid, player);
            // No targets, from a missing player cell or no safe refuge, means no launch; the wave
            // index is not advanced and the next try comes after the pause.
            if (focusedSpears.Count == 0)
            {
                TurnAllLightsOff();
                yield return Wait(Mathf.Max(0.1f, retaliationWavePause));
                continue;
            }
            float warning = Mathf.Max(0.5f, warningDuration);
            // Travel time in seconds: travelDistance 4 at launchSpeed 8 gives 0.5 s.
            float spearTravel = Mathf.Max(0f, spearSettings.travelDistance) / Mathf.Max(0.01f, spearSettings.launchSpeed);
            // StateTimeRemaining divided by SimulationSpeed gives real seconds left. With warning
            // 1.5 and travel 0.5, the wave needs 2.1 s, so 3 units remaining at speed 2 (1.5 s)
            // ends the routine. The warning is logged only if no wave was launched yet.
            if (subscribedPet.StateTimeRemaining / Mathf.Max(0.001f, petController.SimulationSpeed) < warning + spearTravel + 0.1f)
            {
                if (launchedAny)
                {
                    break;
                }
                Debug.LogWarning("Retaliation Duration es demasiado corta para el aviso y recorrido de las lanzas. Aumenta su duracion en PetController.", this);
                break;
            }
            // A per-wave copy that sets preparationTime to the warning, so spears hold for the
            // full warning before moving; the shared spearSettings object is left unchanged.
            PlatformSpearSettings targetedSpearSettings = new PlatformSpearSettings
            {
                horizontalHitboxMultiplier = spearSettings.horizontalHitboxMultiplier,
                preparationTime = warning,
                launchSpeed = Mathf.Max(0.01f, spearSettings.launchSpeed),
                travelDistance = Mathf.Max(0f, spearSettings.travelDistance),
                teleportToOrigin = true
            };
            // Each launched platform is recorded so ClearRetaliationTargets can reset exactly
            // these spears after the wave.
            foreach (S_Platform platform in focusedSpears)
            {
                platform.StopSpearPattern();
                platform.ApplySpearSettings(targetedSpearSettings);
                retaliationTargets.Add(platform);
                platform.LaunchSpear();
            }
            launchedAny = true;
            // This wave's refuge becomes the cell to avoid next time, and the index increase makes
            // the next wave require a move.
            previousRefugeCell = plannedRefugeCell;
            hasPreviousRefuge = true;
            retaliationWaveIndex += 1;
            // Matches the time checked above, so every spear finishes its run before being reset.
            yield return Wait(warning + spearTravel + 0.1f);
            ClearRetaliationTargets();
            TurnAllLightsOff();
            yield return Wait(Mathf.Max(0.1f, retaliationWavePause));
        }
        ClearRetaliationTargets();
        TurnAllLightsOff();
        // Clearing the handle lets TryStartRetaliation run again, though the cycle guard still
        // blocks the same cycle.
        testRoutine = null;
    }

    /// <summary>
    /// Finds the player's cell without the radius limit and derives the body radius from the
    /// CharacterController scaled by the larger horizontal lossy scale (0.5 if there is none). With
    /// radius 0.5 at scale 1 and margin 0.35, safeRadius is 0.85. Wave 0 uses the player's own cell
    /// and centre as the refuge; later waves must find a neighbour refuge or return no targets.
    /// Each platform then fires only if its spear spares the refuge, and is forced to fire when it
    /// would cross the player's current position in a moving wave.
    /// </summary>
    private List<S_Platform> BuildRetaliationTargets(S_PlatformGridController grid, S_FirstPersonController player)
    {
        List<S_Platform> targets = new List<S_Platform>();
        if (!TryGetClosestPlayerCell(grid, out Vector2Int refuge, false))
        {
            return targets;
        }
        // The body centre, not the feet, is used, and it is also stored as the refuge position for
        // wave 0.
        CharacterController playerBody = player.GetComponent<CharacterController>();
        float bodyRadius = playerBody != null
            ? playerBody.radius * Mathf.Max(Mathf.Abs(player.transform.lossyScale.x), Mathf.Abs(player.transform.lossyScale.z))
            : 0.5f;
        float safeRadius = bodyRadius + Mathf.Max(0f, safetyMargin);
        Vector3 playerCenter = playerBody != null
            ? player.transform.TransformPoint(playerBody.center) : player.transform.position;
        plannedRefugeCell = refuge;
        plannedRefugePosition = playerCenter;
        plannedRequiresMovement = retaliationWaveIndex > 0;
        if (plannedRequiresMovement && !TryChooseMovingRefuge(
            grid, player, refuge, playerCenter, bodyRadius, safeRadius))
        {
            if (!warnedUnavailableRefuge)
            {
                Debug.LogWarning("No hay un refugio vecino alcanzable y seguro durante el aviso. Se omite la oleada de lanzas.", this);
            }
            warnedUnavailableRefuge = true;
            return targets;
        }
        warnedUnavailableRefuge = false;

        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);
                if (platform == null)
                {
                    continue;
                }
                // The refuge platform never fires, and neither does any spear that comes within
                // safeRadius of the refuge position.
                bool isRefuge = row == plannedRefugeCell.y && column == plannedRefugeCell.x;
                bool threatensNewRefuge = isRefuge ||
                    platform.SpearThreatensHorizontalPosition(plannedRefugePosition, safeRadius);
                // In moving waves, spears that hit the player's current spot are forced on, so
                // staying put gets the player hit.
                bool crossesCurrentPosition = plannedRequiresMovement &&
                    platform.SpearHitsHorizontalPosition(playerCenter, bodyRadius);
                bool spawnsSpear = !threatensNewRefuge &&
                    platform.SpearObject != null &&
                    (crossesCurrentPosition || Random.value < Mathf.Clamp01(attackDensity));
                // Firing platforms glow in the warning colour. The refuge glows in the safe
                // colour, and other platforms stay dark because SetLight gets false.
                platform.SetLightColor(spawnsSpear ? attackWarningColor : safeLaneColor);
                platform.SetLightIntensity(1f);
                platform.SetLight(spawnsSpear || isRefuge);
                if (spawnsSpear)
                {
                    targets.Add(platform);
                }
            }
        }
        // Randomizes the launch order, although the routine launches them all in the same frame.
        Shuffle(targets);
        return targets;
    }

    /// <summary>
    /// Tries the four orthogonal neighbours in random order. Walking time is the warning (at least
    /// 0.5) minus the reaction time (at least 0.1), scaled by speed and budget: warning 1.5,
    /// reaction 0.35, speed 4 and budget 0.75 give 1.15 × 4 × 0.75 = 3.45 units. A candidate must
    /// be in the grid, not the last refuge, active, within that radius, and reachable by
    /// CanWalkToRefuge. The first that passes is written to the planned fields.
    /// </summary>
    private bool TryChooseMovingRefuge(S_PlatformGridController grid, S_FirstPersonController player,
        Vector2Int currentCell, Vector3 playerCenter, float bodyRadius, float safeRadius)
    {
        List<Vector2Int> candidates = new List<Vector2Int>
        {
            currentCell + Vector2Int.left, currentCell + Vector2Int.right,
            currentCell + Vector2Int.up, currentCell + Vector2Int.down
        };
        Shuffle(candidates);
        float walkingTime = Mathf.Max(0f, Mathf.Max(0.5f, warningDuration) - Mathf.Max(0.1f, refugeReactionTime));
        float walkingRadius = player.WalkingSpeed * walkingTime * Mathf.Clamp(refugeWalkingBudget, 0.25f, 0.9f);
        foreach (Vector2Int candidate in candidates)
        {
            if (candidate.x < 0 || candidate.y < 0 || candidate.x >= grid.Columns || candidate.y >= grid.Rows ||
                (hasPreviousRefuge && candidate == previousRefugeCell))
            {
                continue;
            }
            S_Platform platform = GetPlatform(grid, candidate.y, candidate.x);
            if (platform == null || !platform.gameObject.activeInHierarchy)
            {
                continue;
            }
            Vector3 destination = platform.transform.position;
            // Distance is measured at the player's centre height, so the platform's own height
            // does not count.
            destination.y = playerCenter.y;
            if (Vector3.Distance(playerCenter, destination) > walkingRadius ||
                !CanWalkToRefuge(player, playerCenter, destination))
            {
                continue;
            }
            // Requires at least one other spear that hits the player's current spot but spares the
            // destination, so moving to this refuge actually matters; otherwise the candidate is
            // skipped.
            bool currentHasExactReach = false;
            for (int row = 0; row < grid.Rows && !currentHasExactReach; row++)
            {
                for (int column = 0; column < grid.Columns && !currentHasExactReach; column++)
                {
                    S_Platform candidatePlatform = GetPlatform(grid, row, column);
                    currentHasExactReach = candidatePlatform != null &&
                        candidatePlatform != platform &&
                        candidatePlatform.SpearObject != null &&
                        candidatePlatform.SpearHitsHorizontalPosition(playerCenter, bodyRadius) &&
                        !candidatePlatform.SpearThreatensHorizontalPosition(destination, safeRadius);
                }
            }
            if (!currentHasExactReach)
            {
                continue;
            }
            plannedRefugeCell = candidate;
            plannedRefugePosition = destination;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tests whether the player's capsule can move from one centre point to another. It sweeps the
    /// scaled capsule, lifted 0.08 and shrunk by the skin width (at least 0.05), along the route,
    /// checks for overlap at the end, and samples ground every 0.25 units. Hits on the player's own
    /// colliders are ignored. A disabled or missing CharacterController counts as blocked.
    /// </summary>
    private bool CanWalkToRefuge(S_FirstPersonController player, Vector3 from, Vector3 to)
    {
        CharacterController body = player.GetComponent<CharacterController>();
        if (body == null || !body.enabled)
        {
            return false;
        }
        float lossyScale = Mathf.Max(Mathf.Abs(player.transform.lossyScale.x), Mathf.Abs(player.transform.lossyScale.z));
        float radius = body.radius * lossyScale;
        // Height is at least twice the radius: radius 0.5 and height 2 put the capsule ends 0.5
        // above and below the lifted centre.
        float height = Mathf.Max(radius * 2f, body.height * Mathf.Abs(player.transform.lossyScale.y));
        float castRadius = Mathf.Max(0.05f, radius - body.skinWidth * lossyScale);
        Vector3 top = from + Vector3.up * 0.08f + Vector3.up * (height * 0.5f - radius);
        Vector3 bottom = from + Vector3.up * 0.08f - Vector3.up * (height * 0.5f - radius);
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        foreach (RaycastHit hit in Physics.CapsuleCastAll(top, bottom, castRadius,
            delta.normalized, distance, refugeObstacleLayers,
            QueryTriggerInteraction.Ignore))
        {
            if (!hit.collider.transform.IsChildOf(player.transform))
            {
                return false;
            }
        }
        foreach (Collider collider in Physics.OverlapCapsule(top + delta, bottom + delta,
            castRadius, refugeObstacleLayers, QueryTriggerInteraction.Ignore))
        {
            if (!collider.transform.IsChildOf(player.transform))
            {
                return false;
            }
        }
        // Distance 2.0 gives 8 intervals and 9 ground samples, including both ends.
        int samples = Mathf.Max(1, Mathf.CeilToInt(distance / 0.25f));
        // Foot height is half the capsule below `from`, so `from` must be the body centre, not the
        // feet.
        float footY = from.y - height * 0.5f;
        for (int index = 0; index <= samples; index++)
        {
            Vector3 horizontal = Vector3.Lerp(from, to, (float)index / samples);
            Vector3 origin = new Vector3(horizontal.x, footY + 0.2f, horizontal.z);
            RaycastHit? ground = null;
            foreach (RaycastHit candidateGround in Physics.RaycastAll(origin, Vector3.down, 0.4f, refugeObstacleLayers, QueryTriggerInteraction.Ignore))
            {
                if (!candidateGround.collider.transform.IsChildOf(player.transform) &&
                    (!ground.HasValue || candidateGround.distance < ground.Value.distance))
                {
                    ground = candidateGround;
                }
            }
            // Each sample needs the nearest non-player ground within the slope limit and within
            // 0.15 of foot height; a gap, a steep slope or a step fails the whole route.
            if (!ground.HasValue || Vector3.Angle(ground.Value.normal, Vector3.up) > body.slopeLimit ||
                Mathf.Abs(ground.Value.point.y - footY) > 0.15f)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Public wrapper for callers that have feet positions. It adds the CharacterController centre,
    /// converted by TransformVector for rotation and scale, to both ends and then runs
    /// CanWalkToRefuge.
    /// </summary>
    public bool IsWalkingRouteClear(S_FirstPersonController player, Vector3 fromFeet, Vector3 toFeet)
    {
        CharacterController body = player != null ? player.GetComponent<CharacterController>() : null;
        if (body == null)
        {
            return false;
        }
        Vector3 center = player.transform.TransformVector(body.center);
        return CanWalkToRefuge(player, fromFeet + center, toFeet + center);
    }

    /// <summary>
    /// Resets only the spears launched this wave. The null check skips platforms that have been
    /// destroyed since.
    /// </summary>
    private void ClearRetaliationTargets()
    {
        foreach (S_Platform platform in retaliationTargets)
        {
            if (platform != null)
            {
                platform.ResetSpear();
            }
        }
        retaliationTargets.Clear();
    }

    /// <summary>
    /// Stops patterns and resets spears on every platform, unlike ClearRetaliationTargets, which
    /// covers only tracked targets.
    /// </summary>
    private void ResetGridSpears()
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;
        if (grid == null)
        {
            return;
        }
        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);
                if (platform != null)
                {
                    platform.StopSpearPattern();
                    platform.ResetSpear();
                }
            }
        }
    }

    /// <summary>
    /// Does nothing outside play mode or while any routine, including retaliation, holds the shared
    /// handle. Spear settings are pushed only for the spear routine.
    /// </summary>
    [ContextMenu("Start test routine")]
    public void StartTestRoutine()
    {
        if (!Application.isPlaying || testRoutine != null)
        {
            return;
        }

        ApplySteamSettingsToGrid();
        if (runSpearRoutine)
        {
            ApplySpearSettingsToGrid();
        }
        testRoutine = StartCoroutine(TestRoutine());
    }

    /// <summary>
    /// Resets the retaliation wave state and the tracked spears on every call, even when nothing
    /// runs, so the next retaliation starts again at wave 0. Lights are cleared only when a
    /// coroutine was actually stopped.
    /// </summary>
    [ContextMenu("Stop test routine")]
    public void StopTestRoutine()
    {
        retaliationWaveIndex = 0;
        hasPreviousRefuge = false;
        plannedRequiresMovement = false;
        warnedUnavailableRefuge = false;
        ClearRetaliationTargets();
        if (testRoutine == null)
        {
            return;
        }
        StopCoroutine(testRoutine);
        testRoutine = null;
        TurnAllLightsOff();
    }

    /// <summary>
    /// Switches mode and restarts, so the new routine takes effect at once during play.
    /// </summary>
    [ContextMenu("Use spear routine")]
    public void UseSpearRoutine()
    {
        runSpearRoutine = true;
        if (Application.isPlaying)
        {
            StopTestRoutine();
            StartTestRoutine();
        }
    }

    [ContextMenu("Use path routine")]
    public void UsePathRoutine()
    {
        runSpearRoutine = false;
        if (Application.isPlaying)
        {
            StopTestRoutine();
            StartTestRoutine();
        }
    }

    /// <summary>
    /// Logs an error when no grid exists, which is why some callers check the instance first.
    /// </summary>
    public void TurnAllLightsOff()
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;

        if (grid == null)
        {
            Debug.LogError($"{name} no encuentra un S_PlatformGridController activo.", this);
            return;
        }

        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);
                platform?.SetLight(false);
            }
        }
    }

    /// <summary>
    /// Every platform gets the same steamSettings object.
    /// </summary>
    public void ApplySteamSettingsToGrid()
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;

        if (grid == null)
        {
            return;
        }

        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);
                platform?.ApplySteamSettings(steamSettings);
            }
        }
    }

    /// <summary>
    /// Every platform gets the shared spearSettings, the base that retaliation waves later replace
    /// on their targets.
    /// </summary>
    public void ApplySpearSettingsToGrid()
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;

        if (grid == null)
        {
            return;
        }

        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);
                platform?.ApplySpearSettings(spearSettings);
            }
        }
    }

    /// <summary>
    /// Waits the initial delay once, then runs one pattern with a dark pause before and after it;
    /// with loop off it runs a single pass. Clearing the handle at the end makes IsRunning false.
    /// </summary>
    private IEnumerator TestRoutine()
    {
        if (initialDelay > 0f)
        {
            yield return new WaitForSeconds(initialDelay);
        }

        do
        {
            TurnAllLightsOff();
            yield return Wait(pauseBetweenPatterns);

            if (runSpearRoutine)
            {
                yield return SpearWavePattern();
            }
            else
            {
                yield return WalkingPathPattern();
            }

            TurnAllLightsOff();
            yield return Wait(pauseBetweenPatterns);
        }
        while (loop);

        testRoutine = null;
    }

    /// <summary>
    /// Lights a growing path one step per interval and, when validation is on and a player exists,
    /// checks the player both right after each step and on every frame of the wait. The first miss
    /// triggers the alarm and ends the pattern. The path starts at the player's nearest cell when
    /// that option is on and one is found, with no radius limit.
    /// </summary>
    private IEnumerator WalkingPathPattern()
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;
        if (grid == null || grid.Columns == 0 || grid.Rows == 0)
        {
            yield break;
        }

        TurnAllLightsOff();

        bool playerFound = TryGetClosestPlayerCell(grid, out Vector2Int playerCell, requireDetectionRadius: false);
        Vector2Int? requestedStart = startPathAtPlayerCell && playerFound ? playerCell : null;
        List<Vector2Int> path = GenerateRandomPath(grid, requestedStart);

        if (path.Count == 0)
        {
            Debug.LogError("No se pudo generar un path válido entre dos puntos alejados.", this);
            yield break;
        }
        int minimumLength = Mathf.Clamp(minimumPathSteps, 1, path.Count);
        // With 7 cells and minimumPathSteps 3, randomizing shows 3 to 7 steps.
        int visiblePathLength = randomizePathLength ? Random.Range(minimumLength, path.Count + 1) : path.Count;

        for (int step = 0; step < visiblePathLength; step++)
        {
            ApplyWalkingTrail(grid, path, step + 1);

            if (validatePlayerPosition && HasPlayerReference() && !IsPlayerOnLitPath(grid))
            {
                yield return TriggerPathFailure(grid);
                yield break;
            }

            // No wait follows the last step, so the pattern ends as soon as the final cell lights.
            if (step < visiblePathLength - 1)
            {
                float elapsed = 0f;

                while (elapsed < walkingStepInterval)
                {
                    if (validatePlayerPosition && HasPlayerReference() && !IsPlayerOnLitPath(grid))
                    {
                        yield return TriggerPathFailure(grid);
                        yield break;
                    }

                    elapsed += Time.deltaTime;
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Darkens the grid, then lights only the newest trailLength cells of the first
    /// visiblePathLength path cells. With 6 visible and trail 5, indices 1 to 5 light up: index 5
    /// at full intensity and index 1 at four falloff steps, floored at the minimum.
    /// </summary>
    private void ApplyWalkingTrail(S_PlatformGridController grid, List<Vector2Int> path, int visiblePathLength)
    {
        TurnAllLightsOff();

        int trailLength = Mathf.Clamp(illuminatedTrailLength, 1, visiblePathLength);
        int illuminatedStartIndex = visiblePathLength - trailLength;
        float multiplier = 1f - Mathf.Clamp01(illuminationFalloffPerTile);

        for (int step = illuminatedStartIndex; step < visiblePathLength; step++)
        {
            Vector2Int cell = path[step];
            S_Platform platform = GetPlatform(grid, cell.y, cell.x);

            if (platform == null)
            {
                continue;
            }

            int distanceFromCurrentStep = visiblePathLength - 1 - step;
            float intensity = maximumPathIntensity * Mathf.Pow(multiplier, distanceFromCurrentStep);
            intensity = Mathf.Max(minimumPathIntensity, intensity);

            platform.SetLightColor(pathColor);
            platform.SetLightIntensity(intensity);
            platform.SetLight(true);
        }
        PlayPathStepFeedback(pathStepAudio, path, visiblePathLength);
    }

    /// <summary>
    /// Sets pitch by progress along the path and plays the clip; it does nothing without a source
    /// or a clip. With 7 cells, step 4 gives progress 0.5, so pitch 1.0 at the default 0.65 to
    /// 1.35.
    /// </summary>
    private void PlayPathStepFeedback(AudioSource audioSource, List<Vector2Int> path, int currentStep)
    {
        if (audioSource == null || audioSource.clip == null)
        {
            return;
        }
        float progress = path.Count <= 1 ? 1f : (currentStep - 1f) / (path.Count - 1f);
        audioSource.pitch = Mathf.Lerp(pathStepStartPitch, pathStepEndPitch, Mathf.Clamp01(progress));
        audioSource.Play();
    }

    /// <summary>
    /// Returns a path of exactly pathLength distinct, 8-connected cells, or an empty list. A path
    /// of n cells can reach at most n-1 Chebyshev steps away, so endpoints are limited to that;
    /// with 7 cells and a minimum of 4, endpoints lie 4 to 6 away. If no cell fits, any other cell
    /// becomes a candidate. A given start is the only one tried; otherwise every cell is tried in
    /// shuffled order, each with up to pathGenerationAttempts random endpoints.
    /// </summary>
    private List<Vector2Int> GenerateRandomPath(S_PlatformGridController grid, Vector2Int? preferredStart)
    {
        int gridCellCount = grid.Rows * grid.Columns;
        int pathLength = Mathf.Clamp(maximumPathSteps, 1, gridCellCount);
        int maximumEndpointDistance = Mathf.Max(0, pathLength - 1);
        int minimumEndpointDistance = Mathf.Clamp(minimumStartEndDistance, 0, maximumEndpointDistance);
        List<Vector2Int> starts = new List<Vector2Int>();

        if (preferredStart.HasValue)
        {
            starts.Add(preferredStart.Value);
        }
        else
        {
            for (int row = 0; row < grid.Rows; row++)
            {
                for (int column = 0; column < grid.Columns; column++)
                {
                    starts.Add(new Vector2Int(column, row));
                }
            }

            Shuffle(starts);
        }

        foreach (Vector2Int start in starts)
        {
            // A one-cell path needs no endpoint search.
            if (pathLength == 1)
            {
                return new List<Vector2Int> { start };
            }

            List<Vector2Int> endpointCandidates = new List<Vector2Int>();

            for (int row = 0; row < grid.Rows; row++)
            {
                for (int column = 0; column < grid.Columns; column++)
                {
                    Vector2Int candidate = new Vector2Int(column, row);
                    int distance = ChebyshevDistance(start, candidate);

                    if (distance >= minimumEndpointDistance && distance <= maximumEndpointDistance && candidate != start)
                    {
                        endpointCandidates.Add(candidate);
                    }
                }
            }

            Shuffle(endpointCandidates);

            if (endpointCandidates.Count == 0)
            {
                for (int row = 0; row < grid.Rows; row++)
                {
                    for (int column = 0; column < grid.Columns; column++)
                    {
                        Vector2Int candidate = new Vector2Int(column, row);
                        if (candidate != start && !endpointCandidates.Contains(candidate))
                        {
                            endpointCandidates.Add(candidate);
                        }
                    }
                }

                Shuffle(endpointCandidates);
            }

            int attempts = Mathf.Max(1, pathGenerationAttempts);

            for (int attempt = 0; attempt < attempts; attempt++)
            {
                if (endpointCandidates.Count == 0)
                {
                    break;
                }

                // Endpoints are drawn with replacement, so the same endpoint can be tried more
                // than once.
                Vector2Int endpoint = endpointCandidates[Random.Range(0, endpointCandidates.Count)];
                var candidatePath = new List<Vector2Int> { start };

                if (TryBuildPath(grid, endpoint, candidatePath, pathLength))
                {
                    return candidatePath;
                }
            }
        }

        return new List<Vector2Int>();
    }

    private bool HasPlayerReference()
    {
        return S_FirstPersonController.instance != null;
    }

    /// <summary>
    /// Finds the platform nearest the player on the XZ plane, ignoring height. With
    /// requireDetectionRadius, it also fails when that platform is farther than the radius; the out
    /// value is still set to the nearest cell.
    /// </summary>
    private bool TryGetClosestPlayerCell(S_PlatformGridController grid, out Vector2Int closestCell, bool requireDetectionRadius = true)
    {
        closestCell = default;

        if (!HasPlayerReference())
        {
            return false;
        }

        Vector3 playerPosition = S_FirstPersonController.instance.transform.position;
        float closestDistanceSquared = float.PositiveInfinity;
        bool found = false;

        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);

                if (platform == null)
                {
                    continue;
                }

                Vector3 platformPosition = platform.transform.position;
                Vector2 playerPlanarPosition = new Vector2(playerPosition.x, playerPosition.z);
                Vector2 platformPlanarPosition = new Vector2(platformPosition.x, platformPosition.z);
                float distanceSquared = (playerPlanarPosition - platformPlanarPosition).sqrMagnitude;

                if (distanceSquared < closestDistanceSquared)
                {
                    closestDistanceSquared = distanceSquared;
                    closestCell = new Vector2Int(column, row);
                    found = true;
                }
            }
        }

        return found && (!requireDetectionRadius || closestDistanceSquared <= playerCellDetectionRadius * playerCellDetectionRadius);
    }

    /// <summary>
    /// True if any lit platform is within the radius on the XZ plane. Only the path is lit during a
    /// path pattern, so a radius larger than the tile spacing also accepts standing next to a lit
    /// cell.
    /// </summary>
    private bool IsPlayerOnLitPath(S_PlatformGridController grid)
    {
        if (!HasPlayerReference())
        {
            return false;
        }

        Vector3 playerPosition = S_FirstPersonController.instance.transform.position;
        float toleranceSquared = playerCellDetectionRadius * playerCellDetectionRadius;

        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);

                if (platform == null || !platform.IsLightOn)
                {
                    continue;
                }

                Vector3 platformPosition = platform.transform.position;
                Vector2 playerPlanarPosition = new Vector2(playerPosition.x, playerPosition.z);
                Vector2 platformPlanarPosition = new Vector2(platformPosition.x, platformPosition.z);

                if ((playerPlanarPosition - platformPlanarPosition).sqrMagnitude <= toleranceSquared)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Logs, floods every platform with the failure colour, plays the alarm for
    /// failureAlarmDuration seconds counted with Time.deltaTime, then stops the sound and darkens
    /// the grid.
    /// </summary>
    private IEnumerator TriggerPathFailure(S_PlatformGridController grid)
    {
        Debug.LogWarning("El jugador salió del camino iluminado. Se activa el estado de alarma.", this);

        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                S_Platform platform = GetPlatform(grid, row, column);

                if (platform == null)
                {
                    continue;
                }

                platform.SetLightColor(failureColor);
                platform.SetLightIntensity(failureIntensity);
                platform.SetLight(true);
            }
        }
        if (failureAlarmAudio != null)
        {
            failureAlarmAudio.Play();
        }

        if (failureAlarmDuration > 0f)
        {
            float elapsed = 0f;

            while (elapsed < failureAlarmDuration)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
        }
        if (failureAlarmAudio != null)
        {
            failureAlarmAudio.Stop();
        }

        TurnAllLightsOff();
    }

    /// <summary>
    /// Depth-first backtracking that extends the path through shuffled 8-neighbours until it holds
    /// pathLength cells ending at the endpoint. Visited cells are skipped, the last step must be
    /// the endpoint, and other steps must stay within remainingSteps - 1 of it. With pathLength 4
    /// and one cell so far, a neighbour is kept only if the endpoint is at most 2 steps away. A
    /// dead end removes the added cell and tries the next neighbour.
    /// </summary>
    private bool TryBuildPath(S_PlatformGridController grid, Vector2Int endpoint, List<Vector2Int> path, int pathLength)
    {
        if (path.Count == pathLength)
        {
            return path[path.Count - 1] == endpoint;
        }

        int remainingSteps = pathLength - path.Count;
        Vector2Int current = path[path.Count - 1];
        List<Vector2Int> neighbors = new List<Vector2Int>();

        for (int rowOffset = -1; rowOffset <= 1; rowOffset++)
        {
            for (int columnOffset = -1; columnOffset <= 1; columnOffset++)
            {
                if (rowOffset == 0 && columnOffset == 0)
                {
                    continue;
                }

                Vector2Int candidate = new Vector2Int(current.x + columnOffset, current.y + rowOffset);

                if (candidate.x < 0 || candidate.x >= grid.Columns || candidate.y < 0 || candidate.y >= grid.Rows)
                {
                    continue;
                }

                bool isLastStep = remainingSteps == 1;
                bool canStillReachEndpoint = ChebyshevDistance(candidate, endpoint) <= remainingSteps - 1;

                if (path.Contains(candidate) || (isLastStep && candidate != endpoint) || (!isLastStep && !canStillReachEndpoint))
                {
                    continue;
                }

                neighbors.Add(candidate);
            }
        }

        Shuffle(neighbors);

        foreach (Vector2Int neighbor in neighbors)
        {
            path.Add(neighbor);

            if (TryBuildPath(grid, endpoint, path, pathLength))
            {
                return true;
            }

            path.RemoveAt(path.Count - 1);
        }

        return false;
    }

    /// <summary>
    /// Steps needed when diagonal moves count as one: from (2,5) to (5,3) is max(3, 2) = 3.
    /// </summary>
    private static int ChebyshevDistance(Vector2Int from, Vector2Int to)
    {
        return Mathf.Max(Mathf.Abs(from.x - to.x), Mathf.Abs(from.y - to.y));
    }

    /// <summary>
    /// Fisher–Yates shuffle in place. Random.Range's int upper bound is exclusive, so index + 1
    /// lets an element stay where it is.
    /// </summary>
    private static void Shuffle<T>(List<T> values)
    {
        for (int index = values.Count - 1; index > 0; index--)
        {
            int swapIndex = Random.Range(0, index + 1);
            (values[index], values[swapIndex]) = (values[swapIndex], values[index]);
        }
    }

    /// <summary>
    /// Launches spears row by row, reversing odd rows if configured, and adds the delay after each
    /// launch. The wave ends as soon as the sum reaches spearWaveDuration, so a delay of 0.2 with a
    /// duration of 6 gives about 30 launches, and a duration of 0 stops after the first.
    /// </summary>
    private IEnumerator SpearWavePattern()
    {
        S_PlatformGridController grid = S_PlatformGridController.Instance;

        if (grid == null || grid.Columns == 0 || grid.Rows == 0)
        {
            yield break;
        }

        float elapsed = 0f;

        for (int row = 0; row < grid.Rows; row++)
        {
            bool reverse = launchRowsInAlternatingDirection && row % 2 == 1;

            for (int step = 0; step < grid.Columns; step++)
            {
                int column = reverse ? grid.Columns - 1 - step : step;
                S_Platform platform = GetPlatform(grid, row, column);
                platform?.LaunchSpear();

                float delay = Mathf.Max(0f, delayBetweenSpears);
                elapsed += delay;

                if (elapsed >= spearWaveDuration)
                {
                    yield break;
                }

                yield return Wait(delay);
            }
        }
    }

    /// <summary>
    /// Grid lookup takes row then column. The S_Platform is searched on the cell, then in its
    /// children including inactive ones. A missing cell or component is logged and returns null,
    /// which callers skip.
    /// </summary>
    private static S_Platform GetPlatform(S_PlatformGridController grid, int row, int column)
    {
        GameObject gridCell = grid.GetPlatform(row, column);

        if (gridCell == null)
        {
            Debug.LogError($"No existe la plataforma de la fila {row}, columna {column}.", grid);
            return null;
        }

        S_Platform platform = gridCell.GetComponent<S_Platform>();
        platform = platform != null ? platform : gridCell.GetComponentInChildren<S_Platform>(true);

        if (platform == null)
        {
            Debug.LogError($"La plataforma {gridCell.name} no tiene un componente S_Platform en su jerarquía.", gridCell);
        }

        return platform;
    }

    /// <summary>
    /// Negative durations are clamped to zero.
    /// </summary>
    private static YieldInstruction Wait(float seconds)
    {
        return new WaitForSeconds(Mathf.Max(0f, seconds));
    }
}
