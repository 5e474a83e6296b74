/*
 * Drives a URP volume's color filter, and optionally the scene's exponential-squared fog, from the
 * state and happiness of the pet logic that a PetController exposes. Each frame, Update rebinds
 * the volume and the pet source if either changed, captures or restores the global fog settings as
 * controlFog flips, recomputes the target atmosphere, and eases the current values toward it. The
 * volume's profile components are cloned into a new runtime profile, so edits land only on the
 * copy. OnDisable puts back the previous profile and fog values. Targets are recomputed from logic
 * events and also every frame, and a target that hasn't changed leaves the running transition
 * alone.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[DisallowMultipleComponent]
public sealed class PetLightingController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private PetController petController;
    [SerializeField] private Volume targetVolume;

    [Header("Transitions")]
    [SerializeField, Min(0f)] private float transitionDuration = 2f;

    [Header("State atmosphere (subtle defaults)")]
    [SerializeField] private Mood waiting = new Mood();
    [SerializeField] private Mood inActivity = new Mood(
        new Color(0.97f, 1.00f, 0.97f), new Color(0.48f, 0.52f, 0.49f), 0.005f);
    [SerializeField] private Mood happy = new Mood(
        new Color(1.00f, 0.98f, 0.94f), new Color(0.56f, 0.54f, 0.47f), 0.003f);
    [SerializeField] private Mood sleeping = new Mood(
        new Color(0.90f, 0.93f, 1.00f), new Color(0.37f, 0.42f, 0.54f), 0.012f);
    [SerializeField] private Mood angry = new Mood(
        new Color(1.00f, 0.90f, 0.87f), new Color(0.53f, 0.35f, 0.32f), 0.012f);
    [SerializeField] private Mood retaliating = new Mood(
        new Color(1.00f, 0.84f, 0.81f), new Color(0.55f, 0.29f, 0.27f), 0.018f);
    [SerializeField] private Mood completed = new Mood(
        new Color(1.00f, 1.00f, 0.97f), new Color(0.58f, 0.57f, 0.50f), 0.002f);

    [Header("Low happiness (blended on top of the state)")]
    [SerializeField, Range(1f, 100f)] private float lowHappinessThreshold = 40f;
    [SerializeField] private Color lowHappinessFilter = new Color(1.00f, 0.65f, 0.62f);
    [SerializeField] private Color lowHappinessFogColor = new Color(0.52f, 0.23f, 0.22f);
    [SerializeField, Min(0f)] private float lowHappinessFogDensity = 0.025f;

    [Header("Optional scene fog")]
    [Tooltip("Controls RenderSettings fog using Exponential Squared. Use one fog controller per scene.")]
    [SerializeField] private bool controlFog = true;

    /// <summary>
    /// The PetLogic whose events are currently subscribed; it is replaced whenever the controller's
    /// Logic changes.
    /// </summary>
    private PetLogic observed;
    private Volume boundVolume;
    /// <summary>
    /// previousProfile is the instantiated profile the volume had before binding and is restored on
    /// unbind; null means the volume was using its shared profile.
    /// </summary>
    private VolumeProfile previousProfile, runtimeProfile;
    private ColorAdjustments adjustments;
    /// <summary>
    /// The color filter the source profile already had; mood filters are multiplied onto it rather
    /// than replacing it.
    /// </summary>
    private Color baseFilter = Color.white;
    /// <summary>
    /// Each start/target/current triplet describes one transition: start is captured when a new
    /// target is set, and current is eased from start toward target.
    /// </summary>
    private Color currentFilter, startFilter, targetFilter;
    private Color currentFogColor, startFogColor, targetFogColor;
    private float currentDensity, startDensity, targetDensity;
    private float elapsed;
    /// <summary>
    /// Cleared whenever the volume or fog is rebound, so the next RefreshTargets starts a
    /// transition even if the computed target matches the old one.
    /// </summary>
    private bool hasTarget;
    /// <summary>
    /// True between CaptureFog and RestoreFog; the original* fog fields hold meaningful values only
    /// while it is set.
    /// </summary>
    private bool ownsFog;
    private bool originalFog;
    private Color originalFogColor;
    private float originalFogDensity, originalFogStart, originalFogEnd;
    private FogMode originalFogMode;
    /// <summary>
    /// Throttles the controller search to at most once per second of unscaled time while no
    /// controller is assigned.
    /// </summary>
    private float nextControllerSearch;

    [Serializable]
    public sealed class Mood
    {
        public Color colorFilter = Color.white;
        public Color fogColor = new Color(0.48f, 0.50f, 0.52f);
        [Min(0f)] public float fogDensity = 0.006f;

        public Mood() { }

        public Mood(Color filter, Color fog, float density)
        {
            colorFilter = filter;
            fogColor = fog;
            fogDensity = density;
        }
    }

    private void OnEnable()
    {
        // Binding is skipped outside play mode. When no volume is assigned, a Volume on the same
        // GameObject is used.
        if (!Application.isPlaying) return;
        if (targetVolume == null) targetVolume = GetComponent<Volume>();
        BindVolume();
        BindPet();
    }

    private void Update()
    {
        BindVolume();
        BindPet();
        // Toggling controlFog at runtime takes effect here: turning it on snapshots the current
        // fog, and turning it off puts that snapshot back.
        if (controlFog && !ownsFog) CaptureFog();
        else if (!controlFog && ownsFog) RestoreFog();
        RefreshTargets();
        AdvanceAtmosphere(Time.unscaledDeltaTime);
    }

    private void OnDisable()
    {
        Unsubscribe();
        RestoreVolume();
        RestoreFog();
        // Ensures that re-enabling starts a fresh transition instead of comparing against a stale
        // target.
        hasTarget = false;
    }

    private void BindPet()
    {
        // The static instance is preferred. The timestamp advances even when nothing is found, so
        // a missing controller costs one search per second.
        if (petController == null && Time.unscaledTime >= nextControllerSearch)
        {
            petController = PetController.instance != null
                ? PetController.instance : FindFirstObjectByType<PetController>();
            nextControllerSearch = Time.unscaledTime + 1f;
        }
        PetLogic source = petController != null ? petController.Logic : null;
        // When the controller or its logic goes away, source becomes null and this path
        // unsubscribes from the old logic.
        if (observed == source) return;
        Unsubscribe();
        observed = source;
        if (observed != null)
        {
            observed.StateChanged += OnStateChanged;
            observed.HappinessChanged += OnHappinessChanged;
        }
        RefreshTargets();
    }

    private void Unsubscribe()
    {
        if (observed == null) return;
        observed.StateChanged -= OnStateChanged;
        observed.HappinessChanged -= OnHappinessChanged;
        observed = null;
    }

    private void OnStateChanged(PetLogic.State state) => RefreshTargets();
    private void OnHappinessChanged(float happiness) => RefreshTargets();

    private void BindVolume()
    {
        // Returns early when already bound to the assigned volume, so assigning a different
        // targetVolume triggers a rebind on the next frame.
        if (boundVolume == targetVolume && runtimeProfile != null) return;
        RestoreVolume();
        if (targetVolume == null) return;

        boundVolume = targetVolume;
        // An existing instantiated profile becomes both the copy source and the profile restored
        // later; otherwise the shared profile is copied and nothing extra is kept.
        previousProfile = boundVolume.HasInstantiatedProfile() ? boundVolume.profile : null;
        VolumeProfile source = previousProfile != null ? previousProfile : boundVolume.sharedProfile;
        runtimeProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        runtimeProfile.name = "Pet atmosphere (runtime)";
        if (source != null)
            foreach (VolumeComponent component in source.components)
                if (component != null) runtimeProfile.components.Add(Instantiate(component));

        // A ColorAdjustments component is added when the source has none, with its parameter
        // overrides off.
        if (!runtimeProfile.TryGet(out adjustments))
            adjustments = runtimeProfile.Add<ColorAdjustments>(false);
        // The existing filter is kept as the base only when the component is active and actually
        // overrides colorFilter; otherwise the base is white.
        baseFilter = adjustments.active && adjustments.colorFilter.overrideState
            ? adjustments.colorFilter.value : Color.white;
        // An inactive component gets all of its overrides cleared before it is activated, so
        // switching it on changes only the color filter.
        if (!adjustments.active)
            foreach (VolumeParameter parameter in adjustments.parameters) parameter.overrideState = false;
        adjustments.active = true;
        adjustments.colorFilter.overrideState = true;
        adjustments.colorFilter.value = baseFilter;
        boundVolume.profile = runtimeProfile;
        currentFilter = baseFilter;
        // The filter restarts from the base, and the next RefreshTargets begins a transition from
        // there.
        hasTarget = false;
    }

    private void RestoreVolume()
    {
        // The previous profile is put back only if the volume still uses the runtime profile; if
        // something else has replaced it, that replacement is left alone.
        if (boundVolume != null && runtimeProfile != null && boundVolume.HasInstantiatedProfile()
            && boundVolume.profile == runtimeProfile)
            boundVolume.profile = previousProfile;
        if (runtimeProfile != null)
        {
            // The cloned components are destroyed together with the runtime profile.
            foreach (VolumeComponent component in runtimeProfile.components) Dispose(component);
            Dispose(runtimeProfile);
        }
        runtimeProfile = null;
        adjustments = null;
        previousProfile = null;
        boundVolume = null;
    }

    private void CaptureFog()
    {
        originalFog = RenderSettings.fog;
        originalFogColor = RenderSettings.fogColor;
        originalFogDensity = RenderSettings.fogDensity;
        originalFogMode = RenderSettings.fogMode;
        originalFogStart = RenderSettings.fogStartDistance;
        originalFogEnd = RenderSettings.fogEndDistance;
        currentFogColor = originalFogColor;
        // When fog was off, the eased density starts at 0, so the mood fog fades in from nothing
        // instead of jumping.
        currentDensity = originalFog ? originalFogDensity : 0f;
        ownsFog = true;
        hasTarget = false;
    }

    private void RestoreFog()
    {
        // Without a prior capture there is no snapshot to restore, so nothing is written.
        if (!ownsFog) return;
        RenderSettings.fog = originalFog;
        RenderSettings.fogColor = originalFogColor;
        RenderSettings.fogDensity = originalFogDensity;
        RenderSettings.fogMode = originalFogMode;
        RenderSettings.fogStartDistance = originalFogStart;
        RenderSettings.fogEndDistance = originalFogEnd;
        ownsFog = false;
    }

    private Mood GetMood()
    {
        switch (observed.CurrentState)
        {
            case PetLogic.State.InActivity:
                // An activity uses the sleeping mood when its action is Sleep, and the general
                // activity mood otherwise.
                return observed.ActiveAction == PetLogic.CareAction.Sleep ? sleeping : inActivity;
            case PetLogic.State.Happy: return happy;
            case PetLogic.State.Angry: return angry;
            case PetLogic.State.Retaliating: return retaliating;
            case PetLogic.State.Completed: return completed;
            default: return waiting;
        }
    }

    private void RefreshTargets()
    {
        if (observed == null || !observed.IsInitialized) return;
        Mood mood = GetMood() ?? waiting;
        if (mood == null) return;
        // Example: with threshold 40 and happiness 10, unhappiness is 1 - 10/40 = 0.75; with
        // happiness of 40 or more it clamps to 0. Max(1, ...) keeps the divisor at least 1.
        float unhappiness = Mathf.Clamp01(1f - observed.Happiness / Mathf.Max(1f, lowHappinessThreshold));
        Color filter = baseFilter * Color.Lerp(mood.colorFilter, lowHappinessFilter, unhappiness);
        // Alpha is pinned to 1 whatever the base and mood colors carry.
        filter.a = 1f;
        Color fogColor = Color.Lerp(mood.fogColor, lowHappinessFogColor, unhappiness);
        float density = Mathf.Max(0f, Mathf.Lerp(mood.fogDensity, lowHappinessFogDensity, unhappiness));
        // An identical target keeps the transition running, so the per-frame call and the event
        // calls don't restart the easing.
        if (hasTarget && targetFilter == filter && targetFogColor == fogColor
            && Mathf.Approximately(targetDensity, density)) return;
        // A new transition starts from the current eased values, so a change mid-transition
        // continues smoothly instead of snapping.
        startFilter = currentFilter;
        startFogColor = currentFogColor;
        startDensity = currentDensity;
        targetFilter = filter;
        targetFogColor = fogColor;
        targetDensity = density;
        elapsed = 0f;
        hasTarget = true;
    }

    private void AdvanceAtmosphere(float deltaTime)
    {
        if (!hasTarget || observed == null || !observed.IsInitialized) return;
        // While the pet is paused or its speed is zero or below, the transition freezes; elapsed
        // doesn't advance.
        if (petController != null && (petController.Paused || petController.SimulationSpeed <= 0f)) return;
        elapsed += Mathf.Max(0f, deltaTime);
        // A zero duration jumps straight to the target.
        float t = transitionDuration <= 0f ? 1f : Mathf.Clamp01(elapsed / transitionDuration);
        // Smoothstep easing: t = 0.25 becomes 0.15625, 0.5 stays 0.5, and 0 and 1 are unchanged.
        t = t * t * (3f - 2f * t);
        currentFilter = Color.Lerp(startFilter, targetFilter, t);
        currentFogColor = Color.Lerp(startFogColor, targetFogColor, t);
        currentDensity = Mathf.Lerp(startDensity, targetDensity, t);
        if (adjustments != null) adjustments.colorFilter.value = currentFilter;
        if (ownsFog)
        {
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = currentFogColor;
            RenderSettings.fogDensity = currentDensity;
            // Fog is switched off entirely once the density is effectively zero.
            RenderSettings.fog = currentDensity > 0.00001f;
        }
    }

    private static void Dispose(UnityEngine.Object obj)
    {
        if (obj == null) return;
        // DestroyImmediate is used outside play mode, where Destroy is not allowed.
        if (Application.isPlaying) Destroy(obj);
        else DestroyImmediate(obj);
    }
}
