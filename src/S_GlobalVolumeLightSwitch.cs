using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Apaga y enciende la luz viendo TODA la escena a traves de un Global Volume.
///
/// Aqui `lightsOn` es solo el acabado visual del Global Volume (postExposure).
///
/// COMO FUNCIONA
/// =============
/// - Se crea en runtime un Global Volume superpuesto, con prioridad mayor que la del volumen
///   objetivo, cuyo perfil solo sobrescribe `postExposure` de ColorAdjustments.
/// - Se apaga cambiando `postExposure`, NO `colorFilter`. Este script no toca las lightmaps.
/// - El apagado se hace como una rampa del weight del overlay.
/// </summary>
[DisallowMultipleComponent]
public sealed class S_GlobalVolumeLightSwitch : MonoBehaviour
{
    [SerializeField] private Volume targetVolume;
    [SerializeField] private bool startLightsOn = true;

    [Tooltip("Exposicion del apagon. Mas negativo = mas oscuro. No modifica las lightmaps.")]
    [Range(-12f, 0f)] [SerializeField] private float offPostExposure = -6f;
    [Min(0f)] [SerializeField] private float transitionDuration = 0.25f;

    private Volume overlay;
    private VolumeProfile runtimeProfile;
    private ColorAdjustments adjustments;
    private bool lightsOn = true;
    private float blackoutAmount;
    private bool manualBrightness;

    public bool IsLightOn => lightsOn;

    /// <summary>1 = apagado, 0 = encendido.</summary>
    public float BlackoutAmount => blackoutAmount;
    /// <summary>Brillo (0 apagado .. 1 encendido).</summary>
    public float Brightness => 1f - blackoutAmount;

    private void OnEnable()
    {
        if (!Application.isPlaying) { return; }
        // With no volume assigned, the one on this GameObject is used; if none is there either,
        // the overlay priority falls back to 100.
        if (targetVolume == null) { targetVolume = GetComponent<Volume>(); }
        lightsOn = startLightsOn;
        manualBrightness = false;
        // Starts already at the target so there is no fade on enable.
        blackoutAmount = lightsOn ? 0f : 1f;
        CreateOverlay();
        Apply();
    }

    private void CreateOverlay()
    {
        runtimeProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        runtimeProfile.name = "Light switch exposure (runtime)";

        // Only postExposure is overridden, so the overlay blends nothing else from the target
        // profile.
        adjustments = runtimeProfile.Add<ColorAdjustments>(false);
        adjustments.postExposure.overrideState = true;

        var go = new GameObject("Blackout Global Volume (runtime)");
        go.transform.SetParent(transform, false);
        // Same layer as the target volume so the same camera volume mask picks up both.
        go.layer = targetVolume != null ? targetVolume.gameObject.layer : gameObject.layer;
        overlay = go.AddComponent<Volume>();
        overlay.isGlobal = true;
        overlay.sharedProfile = runtimeProfile;
    }

    // Avance con unscaledDeltaTime para que el fundido de toda la escena siga avanzando
    // aunque un dialogo, cutscene o pausa use Time.timeScale = 0.
    private void Update() => Advance(Time.unscaledDeltaTime);

    /// <summary>Avanza la rampa `deltaTime` segundos.</summary>
    private void Advance(float deltaTime)
    {
        if (overlay == null) { return; }
        // Manual brightness holds blackoutAmount fixed; the ramp resumes only after SetLights.
        if (manualBrightness) { Apply(); return; }

        float target = lightsOn ? 0f : 1f;
        // Rate is 1/transitionDuration per second: with 0.25 s, a full on-to-off fade takes 0.25 s
        // of unscaled time. Negative deltas are clamped to 0.
        blackoutAmount = transitionDuration <= 0f
            ? target
            : Mathf.MoveTowards(blackoutAmount, target, Mathf.Max(0f, deltaTime) / transitionDuration);
        Apply();
    }

    private void Apply()
    {
        if (overlay == null || adjustments == null) { return; }
        adjustments.postExposure.value = Mathf.Clamp(offPostExposure, -12f, 0f);
        // Priority is reapplied every frame so it stays 10 above the target even if the target's
        // priority changes.
        overlay.priority = targetVolume != null ? targetVolume.priority + 10f : 100f;
        // Weight 0 means lights fully on, 1 means full offPostExposure.
        overlay.weight = blackoutAmount;
    }

    [ContextMenu("Lights/Turn Off")] public void TurnOff() => SetLights(false);
    [ContextMenu("Lights/Turn On")] public void TurnOn() => SetLights(true);
    [ContextMenu("Lights/Toggle")] public void Toggle() => SetLights(!lightsOn);

    public void SetLights(bool on)
    {
        if (!Application.isPlaying) { return; }
        lightsOn = on;
        manualBrightness = false;
        // With no fade duration the change is applied immediately instead of waiting for the next
        // Update.
        if (transitionDuration <= 0f) { Advance(0f); }
    }

    /// <summary>Control externo del brillo (0 apagado .. 1 encendido).</summary>
    public void SetBrightness(float brightness)
    {
        if (!Application.isPlaying || float.IsNaN(brightness) || float.IsInfinity(brightness)) { return; }
        manualBrightness = true;
        brightness = Mathf.Clamp01(brightness);
        blackoutAmount = 1f - brightness;
        // Brightness at or below 0.001 counts as lights off, so a later Toggle turns them on.
        lightsOn = brightness > 0.001f;
        Apply();
    }

    private void OnDisable()
    {
        if (overlay != null)
        {
            overlay.weight = 0f;
            overlay.enabled = false;
            Dispose(overlay.gameObject);
        }

        if (runtimeProfile != null)
        {
            // Components added to a runtime profile are separate objects and must be destroyed
            // along with it.
            foreach (VolumeComponent component in runtimeProfile.components)
            {
                if (component != null) { Dispose(component); }
            }
            Dispose(runtimeProfile);
        }

        overlay = null;
        runtimeProfile = null;
        adjustments = null;
        // Resets so a re-enable recomputes from startLightsOn.
        blackoutAmount = 0f;
    }

    // Destroy solo vale en Play Mode; fuera de el se usa DestroyImmediate.
    private static void Dispose(Object value)
    {
        if (Application.isPlaying) { Destroy(value); }
        else { DestroyImmediate(value); }
    }
}
