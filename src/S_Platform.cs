/*
 * Drives one platform with two child parts: an emissive light, and a spear that rises on a timer
 * or on demand. Awake finds the children and wires a S_SpearDamage component onto the spear. It
 * also builds the steam particle system and launch audio when they are missing, then pushes the
 * light and resting-spear state. Each launch is one coroutine, tracked in spearRoutine: steam and
 * sound during preparation, a timed upward move with a sweep check every frame, then an optional
 * snap back to the cached origin. The repeating pattern is a second coroutine that calls
 * LaunchSpear at a fixed interval. Settings objects can overwrite the spear and steam fields at
 * runtime, and the steam system is rebuilt after each change.
 */
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class S_Platform : MonoBehaviour
{
    [Header("Child references")]
    [SerializeField] private Transform lightObject;
    [SerializeField] private Transform spearObject;

    [Header("Light")]
    [SerializeField] private bool lightOn = false;
    [SerializeField] private Color lightColor = Color.red;
    [SerializeField, Min(0f)] private float lightIntensity = 1f;

    [Header("Spear")]
    [SerializeField] private PlatformSpearPattern spearPattern;
    [SerializeField, Min(0f)] private float initialPatternDelay = 1f;
    [SerializeField, Min(0f)] private float patternInterval = 3f;
    [SerializeField, Min(0f)] private float preparationTime = 0.75f;
    [SerializeField, Min(0.01f)] private float spearLaunchSpeed = 12f;
    [SerializeField, Min(0f)] private float spearTravelDistance = 20f;
    [SerializeField] private bool teleportSpearToOrigin = true;
    [SerializeField] private bool disableSpearColliderWhileResting = true;

    [Header("Preparation effects")]
    [SerializeField] private ParticleSystem preparationSteam;
    [SerializeField] private bool createSteamAutomatically = true;
    [SerializeField] private Color steamColor = new Color(0.8f, 0.88f, 0.92f, 0.35f);
    [SerializeField, Min(0.01f)] private float steamLifetime = 0.55f;
    [SerializeField, Min(0f)] private float steamStartSpeed = 0.06f;
    [SerializeField, Min(0f)] private float steamStartSize = 0.18f;
    [SerializeField, Min(0f)] private float steamEmissionRate = 8f;
    [SerializeField, Min(0f)] private float steamRiseSpeed = 0.08f;
    [SerializeField, Range(0f, 1f)] private float steamAlpha = 0.25f;
    [SerializeField] private Material steamMaterial;
    [SerializeField] private Texture2D steamTexture;
    [SerializeField] private AudioSource preparationAudio;
    [SerializeField] private AudioSource launchAudio;
    [SerializeField] private bool createLaunchAudioAutomatically = true;
    [SerializeField] private string launchAudioResourceName = "SFX_Sword_Attack";

    [Header("Events")]
    [SerializeField] private UnityEvent onPreparationStarted;
    [SerializeField] private UnityEvent onSpearLaunched;
    [SerializeField] private UnityEvent onSpearReturned;

    /// <summary>
    /// Shared by every light renderer and refilled from each renderer before writing, so only the
    /// emission colour is replaced.
    /// </summary>
    private MaterialPropertyBlock lightPropertyBlock;
    private Renderer[] lightRenderers;
    private Collider[] spearColliders;
    /// <summary>
    /// Resting local position of the spear. Once play mode starts it is captured a single time, so
    /// a spear caught mid-flight in CacheReferences cannot become the new origin.
    /// </summary>
    private Vector3 spearInitialLocalPosition;
    private bool spearInitialPositionCached;
    /// <summary>
    /// Non-null only while a launch is running. LaunchSpear checks it so that launches never
    /// overlap.
    /// </summary>
    private Coroutine spearRoutine;
    private Coroutine patternRoutine;
    private bool spearIsActive;
    private S_SpearDamage spearDamage;

    public bool IsLightOn => lightOn;
    public bool IsSpearActive => spearIsActive;
    public Transform LightObject => lightObject;
    public Transform SpearObject => spearObject;

    /// <summary>
    /// Has no effect until ConfigureSpearDamage has run, because spearDamage is null before then.
    /// </summary>
    public void SetSpearHitboxMultiplier(float value)
    {
        spearDamage?.SetHorizontalHitboxMultiplier(value);
    }

    /// <summary>
    /// Returns false when there is no S_SpearDamage. SpearThreatensHorizontalPosition falls back to
    /// reading the colliders in that case.
    /// </summary>
    public bool SpearHitsHorizontalPosition(Vector3 position, float radius)
    {
        return spearDamage != null && spearDamage.ThreatensHorizontalPosition(position, radius);
    }

    public bool SpearThreatensHorizontalPosition(Vector3 position, float radius)
    {
        if (spearObject == null)
        {
            return false;
        }

        if (spearDamage != null)
        {
            return spearDamage.ThreatensHorizontalPosition(position, radius);
        }

        // Includes inactive colliders. The loop returns true on the first collider that is close
        // enough; an empty array gives false.
        Collider[] colliders = spearObject.GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in colliders)
        {
            Bounds localBounds;
            if (collider is BoxCollider box)
            {
                localBounds = new Bounds(box.center, box.size);
            }
            else if (collider is SphereCollider sphere)
            {
                localBounds = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
            }
            else if (collider is CapsuleCollider capsule)
            {
                Vector3 size = Vector3.one * capsule.radius * 2f;
                // The capsule's long axis is the larger of its diameter and height. For example,
                // radius 0.5 and height 3 on axis 1 give size (1, 3, 1).
                size[capsule.direction] = Mathf.Max(size[capsule.direction], capsule.height);
                localBounds = new Bounds(capsule.center, size);
            }
            else if (collider is MeshCollider mesh && mesh.sharedMesh != null)
            {
                localBounds = mesh.sharedMesh.bounds;
            }
            else
            {
                return true; // Conservative fallback for unknown collider shapes.
            }

            // Projects the oriented local box onto the world X and Z axes by summing the absolute
            // world components of its three half-axes. For example, a box with extents (1, 0.5,
            // 2), no rotation and unit scale gives extentX 1 and extentZ 2.
            Vector3 worldCenter = collider.transform.TransformPoint(localBounds.center);
            Vector3 worldRight = collider.transform.TransformVector(Vector3.right * localBounds.extents.x);
            Vector3 worldUp = collider.transform.TransformVector(Vector3.up * localBounds.extents.y);
            Vector3 worldForward = collider.transform.TransformVector(Vector3.forward * localBounds.extents.z);
            float extentX = Mathf.Abs(worldRight.x) + Mathf.Abs(worldUp.x) + Mathf.Abs(worldForward.x);
            float extentZ = Mathf.Abs(worldRight.z) + Mathf.Abs(worldUp.z) + Mathf.Abs(worldForward.z);
            // This is the distance from the point to that rectangle on each axis, zero inside it,
            // and height is ignored. With extentX 1, a point 3 units off-centre on X gives
            // xDistance 2, so it counts as a hit when radius is at least 2.
            float xDistance = Mathf.Max(0f, Mathf.Abs(position.x - worldCenter.x) - extentX);
            float zDistance = Mathf.Max(0f, Mathf.Abs(position.z - worldCenter.z) - extentZ);
            if (xDistance * xDistance + zDistance * zDistance <= radius * radius)
            {
                return true;
            }
        }

        return false;
    }

    public void ApplySpearSettings(PlatformSpearSettings settings)
    {
        if (settings == null)
        {
            return;
        }

        // These values are copied without clamping; only OnValidate and the Min attributes bound
        // the serialized copies.
        preparationTime = settings.preparationTime;
        spearLaunchSpeed = settings.launchSpeed;
        spearTravelDistance = settings.travelDistance;
        teleportSpearToOrigin = settings.teleportToOrigin;
        spearDamage?.SetHorizontalHitboxMultiplier(settings.horizontalHitboxMultiplier);
        // Called again because the steam duration is derived from preparationTime.
        ApplyCurrentSteamSettings();
    }

    public void ApplySteamSettings(PlatformSteamSettings settings)
    {
        if (settings == null)
        {
            return;
        }

        steamColor = settings.color;
        steamTexture = settings.texture;
        steamMaterial = settings.material;
        steamAlpha = settings.alpha;
        steamLifetime = settings.lifetime;
        steamStartSpeed = settings.startSpeed;
        steamStartSize = settings.startSize;
        steamEmissionRate = settings.emissionRate;
        steamRiseSpeed = settings.riseSpeed;
        ApplyCurrentSteamSettings();
        // Reassigns and re-tints the renderer material so that the new colour, alpha and texture
        // show up. Each call makes a fresh copy when steamMaterial is set.
        ConfigureSteamRenderer(preparationSteam != null ? preparationSteam.GetComponent<ParticleSystemRenderer>() : null);
    }

    private void Awake()
    {
        // Searches the whole hierarchy, including inactive children, and hides every object with
        // this exact name.
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
        {
            if (child.name == "FoodBowl")
            {
                child.gameObject.SetActive(false);
            }
        }

        // Order matters. CacheReferences first fills spearColliders from every spear collider, and
        // ConfigureSpearDamage then narrows it to the damage hitboxes. The steam must exist before
        // its settings and renderer are applied, and ResetSpearImmediate runs last so the
        // colliders end up in their resting state.
        EnsureLightPropertyBlock();
        CacheReferences();
        ConfigureSpearDamage();
        ValidateRequiredReferences();
        CreateSteamIfNeeded();
        CreateLaunchAudioIfNeeded();
        ApplyCurrentSteamSettings();
        ConfigureSteamRenderer(preparationSteam != null ? preparationSteam.GetComponent<ParticleSystemRenderer>() : null);
        ApplyLight();
        ResetSpearImmediate();
    }

    private void OnEnable()
    {
        // The pattern only starts in play mode; StartSpearPattern repeats this check.
        if (!Application.isPlaying)
        {
            return;
        }

        if (spearPattern == PlatformSpearPattern.Repeating)
        {
            StartSpearPattern();
        }
    }

    private void OnDisable()
    {
        // Both coroutines are stopped and the spear is returned to rest. Re-enabling the component
        // starts a fresh pattern, which waits through the initial delay again.
        StopSpearPattern();

        if (spearRoutine != null)
        {
            StopCoroutine(spearRoutine);
            spearRoutine = null;
        }

        ResetSpearImmediate();
    }

    private void OnValidate()
    {
        lightIntensity = Mathf.Max(0f, lightIntensity);
        initialPatternDelay = Mathf.Max(0f, initialPatternDelay);
        patternInterval = Mathf.Max(0f, patternInterval);
        preparationTime = Mathf.Max(0f, preparationTime);
        // Kept above zero because travel time is computed as spearTravelDistance /
        // spearLaunchSpeed.
        spearLaunchSpeed = Mathf.Max(0.01f, spearLaunchSpeed);
        spearTravelDistance = Mathf.Max(0f, spearTravelDistance);
        // In edit mode this also recaptures the spear's resting position, so moving the spear in
        // the editor updates its origin.
        CacheReferences();

        if (!Application.isPlaying)
        {
            ApplyLight();
        }
    }

    public void SetLight(bool enabled)
    {
        lightOn = enabled;
        ApplyLight();
    }

    public void ToggleLight()
    {
        SetLight(!lightOn);
    }

    public void SetLightColor(Color color)
    {
        lightColor = color;
        ApplyLight();
    }

    public void SetLightIntensity(float intensity)
    {
        // Negative values become 0, which gives a black emission even while the light is on.
        lightIntensity = Mathf.Max(0f, intensity);
        ApplyLight();
    }

    public void LaunchSpear()
    {
        // A launch requested while one is running is dropped, not queued.
        if (!Application.isPlaying || spearRoutine != null)
        {
            return;
        }

        if (spearObject == null)
        {
            Debug.LogWarning(name + " no puede lanzar la lanza porque no tiene asignado el hijo Spear.", this);
            return;
        }

        spearObject.gameObject.SetActive(true);
        // A spear left up (teleportSpearToOrigin off) goes back to its origin before it rises again.
        ResetSpearImmediate();
        spearRoutine = StartCoroutine(LaunchSpearRoutine());
    }

    public void StartSpearPattern()
    {
        // Also refuses when a pattern is already running, so repeated calls never stack timers.
        if (!Application.isPlaying || patternRoutine != null || spearPattern != PlatformSpearPattern.Repeating)
        {
            return;
        }

        patternRoutine = StartCoroutine(SpearPatternRoutine());
    }

    public void StopSpearPattern()
    {
        if (patternRoutine == null)
        {
            return;
        }

        StopCoroutine(patternRoutine);
        patternRoutine = null;
    }

    /// <summary>
    /// Unlike ResetSpearImmediate, this also cancels a launch in progress and silences the steam
    /// and both audio sources. onSpearReturned is not raised.
    /// </summary>
    public void ResetSpear()
    {
        if (spearRoutine != null)
        {
            StopCoroutine(spearRoutine);
            spearRoutine = null;
        }

        if (preparationSteam != null)
        {
            preparationSteam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        if (preparationAudio != null)
        {
            preparationAudio.Stop();
        }

        if (launchAudio != null)
        {
            launchAudio.Stop();
        }

        ResetSpearImmediate();
    }

    private System.Collections.IEnumerator SpearPatternRoutine()
    {
        yield return new WaitForSeconds(initialPatternDelay);

        // Each pass calls LaunchSpear, which ignores the call if the previous launch is still
        // running. With the defaults a launch takes 0.75 + 20/12 ≈ 2.42 s, which fits inside the 3
        // s interval.
        while (enabled && gameObject.activeInHierarchy)
        {
            LaunchSpear();
            yield return new WaitForSeconds(patternInterval);
        }

        patternRoutine = null;
    }

    private System.Collections.IEnumerator LaunchSpearRoutine()
    {
        onPreparationStarted?.Invoke();

        if (preparationSteam != null)
        {
            preparationSteam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            preparationSteam.Play();
        }

        if (preparationAudio != null)
        {
            preparationAudio.Play();
        }

        // A preparation time of zero skips the wait, so steam and sound start and stop in the same
        // frame.
        if (preparationTime > 0f)
        {
            yield return new WaitForSeconds(preparationTime);
        }

        if (preparationSteam != null)
        {
            preparationSteam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        spearIsActive = true;
        SetSpearColliders(true);
        // A zero-length check at the rest position lets S_SpearDamage see whatever the spear
        // already overlaps at the moment it becomes active.
        spearDamage?.CheckMovement(spearObject.position, spearObject.position);

        if (launchAudio != null)
        {
            launchAudio.Play();
        }

        onSpearLaunched?.Invoke();

        // With the defaults, 20 / 12 ≈ 1.67 s of travel. The target is straight up in world space
        // from wherever the spear stands after preparation.
        float travelDuration = spearTravelDistance / spearLaunchSpeed;
        Vector3 startPosition = spearObject.position;
        Vector3 targetPosition = startPosition + Vector3.up * spearTravelDistance;

        // A travel distance of zero skips the move entirely, and the spear stays at its start
        // position.
        if (travelDuration > 0f)
        {
            yield return MoveSpear(startPosition, targetPosition, travelDuration);
        }

        // When teleporting is off, the spear stays raised with spearIsActive true and its
        // colliders on until ResetSpear, OnDisable or the next launch.
        if (teleportSpearToOrigin)
        {
            spearObject.localPosition = spearInitialLocalPosition;
            spearIsActive = false;
            SetSpearColliders(!disableSpearColliderWhileResting);
            onSpearReturned?.Invoke();
        }

        // Cleared last, so LaunchSpear accepts a new launch only after the spear has returned or
        // stopped at the top.
        spearRoutine = null;
    }

    private System.Collections.IEnumerator MoveSpear(Vector3 from, Vector3 to, float duration)
    {
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Clamping makes the last frame land exactly on the target. Each step passes the swept
            // segment to S_SpearDamage before the spear moves, so fast frames do not skip over
            // targets.
            float t = Mathf.Clamp01(elapsed / duration);
            Vector3 previousPosition = spearObject.position;
            Vector3 nextPosition = Vector3.LerpUnclamped(from, to, t);
            spearDamage?.CheckMovement(previousPosition, nextPosition);
            spearObject.position = nextPosition;
            yield return null;
        }

        // Repeats the final position in case the loop never ran, for example when the duration is
        // not positive.
        spearObject.position = to;
    }

    private void CacheReferences()
    {
        if (lightObject == null)
        {
            lightObject = FindChild("Light");
        }

        if (spearObject == null)
        {
            spearObject = FindChild("Spear");
        }

        if (lightObject != null)
        {
            lightRenderers = lightObject.GetComponentsInChildren<Renderer>(true);
        }

        if (spearObject != null)
        {
            // When spearDamage exists, only its hitboxes are toggled; otherwise every collider
            // under the spear is toggled.
            spearColliders = spearDamage != null
                ? spearDamage.Hitboxes
                : spearObject.GetComponentsInChildren<Collider>(true);

            if (!Application.isPlaying && !spearIsActive)
            {
                spearInitialLocalPosition = spearObject.localPosition;
                spearInitialPositionCached = true;
            }
            else if (!spearInitialPositionCached)
            {
                spearInitialLocalPosition = spearObject.localPosition;
                spearInitialPositionCached = true;
            }
        }
    }

    private void ConfigureSpearDamage()
    {
        if (spearObject == null)
        {
            return;
        }

        // Non-convex mesh colliders under the spear are switched off for good and never re-enabled
        // here.
        MeshCollider[] meshColliders = spearObject.GetComponentsInChildren<MeshCollider>(true);
        foreach (MeshCollider meshCollider in meshColliders)
        {
            if (!meshCollider.convex)
            {
                meshCollider.enabled = false;
            }
        }

        spearDamage = spearObject.GetComponent<S_SpearDamage>();
        if (spearDamage == null)
        {
            spearDamage = spearObject.gameObject.AddComponent<S_SpearDamage>();
        }

        // spearColliders is replaced after Configure, so later enabling and disabling of colliders
        // uses the hitbox list that Configure produced.
        spearDamage.Configure(this);
        spearColliders = spearDamage.Hitboxes;
    }

    private void ValidateRequiredReferences()
    {
        if (lightObject == null)
        {
            Debug.LogError(name + " requiere un hijo llamado Light o una referencia lightObject válida.", this);
        }

        if (spearObject == null)
        {
            Debug.LogError(name + " requiere un hijo llamado Spear o una referencia spearObject válida.", this);
        }

        if (lightObject != null)
        {
            if (lightRenderers == null || lightRenderers.Length == 0)
            {
                Debug.LogError(name + " tiene Light asignado, pero no contiene ningún Renderer.", this);
            }
        }
    }

    private Transform FindChild(string childName)
    {
        // The direct lookup comes first. The fallback is depth-first in child order and returns
        // the first object with the name.
        Transform direct = transform.Find(childName);
        return direct != null ? direct : FindChildRecursive(transform, childName);
    }

    private static Transform FindChildRecursive(Transform parent, string childName)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == childName)
            {
                return child;
            }

            Transform nested = FindChildRecursive(child, childName);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    private void ApplyLight()
    {
        if (lightObject == null)
        {
            return;
        }

        EnsureLightPropertyBlock();
        if (lightRenderers == null || lightRenderers.Length == 0)
        {
            lightRenderers = lightObject.GetComponentsInChildren<Renderer>(true);
        }

        // Colour is scaled as a whole, alpha included. For example, red at intensity 2 gives (2,
        // 0, 0, 2). When the light is off, the emission is black.
        Color color = lightOn ? lightColor * lightIntensity : Color.black;

        foreach (Renderer r in lightRenderers)
        {
            if (r == null)
            {
                continue;
            }

            r.GetPropertyBlock(lightPropertyBlock);
            lightPropertyBlock.SetColor("_EmissionColor", color);
            r.SetPropertyBlock(lightPropertyBlock);
        }
    }

    private void EnsureLightPropertyBlock()
    {
        if (lightPropertyBlock == null)
        {
            lightPropertyBlock = new MaterialPropertyBlock();
        }
    }

    private void ResetSpearImmediate()
    {
        if (spearObject == null)
        {
            return;
        }

        // Uses the cached origin and sets the colliders to the resting rule: on unless
        // disableSpearColliderWhileResting is set.
        spearObject.localPosition = spearInitialLocalPosition;
        spearIsActive = false;
        SetSpearColliders(!disableSpearColliderWhileResting);
    }

    private void SetSpearColliders(bool enabled)
    {
        if (spearColliders == null)
        {
            return;
        }

        foreach (Collider col in spearColliders)
        {
            if (col != null)
            {
                col.enabled = enabled;
            }
        }
    }

    [ContextMenu("Create preparation steam")]
    public void CreatePreparationSteam()
    {
        if (preparationSteam != null)
        {
            return;
        }

        // Placed at the platform's local origin; the cone below is offset slightly upward.
        GameObject steam = new GameObject("PreparationSteam");
        steam.transform.SetParent(transform, false);
        steam.transform.localPosition = Vector3.zero;

        ParticleSystem particle = steam.AddComponent<ParticleSystem>();
        var main = particle.main;
        main.loop = false;
        main.playOnAwake = false;
        // ApplyCurrentSteamSettings below overwrites several of these values: world space, zero
        // start speed, a cone angle of 0 and a radius of 0.12. Its values are the ones that take
        // effect.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.startLifetime = steamLifetime;
        main.startSpeed = steamStartSpeed;
        main.startSize = steamStartSize;
        main.startColor = steamColor;

        var emission = particle.emission;
        emission.enabled = true;
        emission.rateOverTime = steamEmissionRate;

        var shape = particle.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 18f;
        shape.radius = 0.18f;
        shape.position = Vector3.up * 0.05f;

        ParticleSystemRenderer particleRenderer = steam.GetComponent<ParticleSystemRenderer>();
        particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        ConfigureSteamRenderer(particleRenderer);

        preparationSteam = particle;
        ApplyCurrentSteamSettings();
    }

    private void CreateSteamIfNeeded()
    {
        if (preparationSteam == null && createSteamAutomatically)
        {
            CreatePreparationSteam();
        }
    }

    private void ApplyCurrentSteamSettings()
    {
        if (preparationSteam == null)
        {
            return;
        }

        // Particles are cleared before editing, and the rebuilt system is only played again by
        // LaunchSpearRoutine.
        preparationSteam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = preparationSteam.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // The emission length follows the preparation window, with a floor of 0.01 s when the
        // preparation time is zero.
        main.duration = Mathf.Max(0.01f, preparationTime);
        main.startLifetime = steamLifetime;
        main.startSpeed = 0f;
        main.startSize = steamStartSize;
        main.startColor = steamColor;

        var emission = preparationSteam.emission;
        emission.enabled = true;
        emission.rateOverTime = steamEmissionRate;

        var shape = preparationSteam.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 0f;
        shape.radius = 0.12f;

        // Particles start still and rise only through this constant world-space Y velocity.
        var velocity = preparationSteam.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(0f);
        velocity.y = new ParticleSystem.MinMaxCurve(steamRiseSpeed);
        velocity.z = new ParticleSystem.MinMaxCurve(0f);
    }

    private void ConfigureSteamRenderer(ParticleSystemRenderer particleRenderer)
    {
        if (particleRenderer == null)
        {
            return;
        }

        // Shaders are tried in order: the URP particle shader, then the built-in particle shader,
        // then the sprite shader. If none is found, the renderer keeps its current material.
        Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (shader == null)
        {
            shader = Shader.Find("Particles/Standard Unlit");
        }

        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }

        if (shader == null)
        {
            Debug.LogError("No se encontró un shader compatible para las partículas de PreparationSteam.", this);
            return;
        }

        // An assigned material is copied, so the tint below leaves the shared asset as it is.
        Material material = steamMaterial != null ? new Material(steamMaterial) : particleRenderer.sharedMaterial;
        // Compatibility is decided by shader name only. A steamMaterial on any other shader is
        // replaced by a generated material that uses the shader found above.
        bool hasCompatibleMaterial = material != null
            && material.shader != null
            && material.shader.name == shader.name;

        if (!hasCompatibleMaterial)
        {
            material = new Material(shader)
            {
                name = "PreparationSteamMaterial (Generated)"
            };
        }

        particleRenderer.sharedMaterial = material;
        UpdateSteamMaterial(material);
    }

    private void UpdateSteamMaterial(Material material)
    {
        if (material == null)
        {
            return;
        }

        // steamAlpha replaces the alpha of steamColor. With the defaults, 0.35 becomes 0.25.
        Color tint = steamColor;
        tint.a = steamAlpha;
        // When no texture is assigned, the built-in white texture is used, so particles show as
        // plain tinted quads.
        Texture texture = steamTexture != null ? steamTexture : Texture2D.whiteTexture;

        // Both the URP and the built-in property names are written, whichever exists, so the same
        // code serves either shader family.
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", tint);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", tint);
        }

        if (material.HasProperty("_BaseMap"))
        {
            material.SetTexture("_BaseMap", texture);
        }

        if (material.HasProperty("_MainTex"))
        {
            material.SetTexture("_MainTex", texture);
        }
    }

    private void CreateLaunchAudioIfNeeded()
    {
        if (launchAudio != null || !createLaunchAudioAutomatically || string.IsNullOrWhiteSpace(launchAudioResourceName))
        {
            return;
        }

        // The name is resolved under a Resources folder. If the clip is missing, no audio object
        // is created and launches are silent.
        AudioClip clip = Resources.Load<AudioClip>(launchAudioResourceName);
        if (clip == null)
        {
            return;
        }

        GameObject audioObject = new GameObject("LaunchAudio");
        audioObject.transform.SetParent(transform, false);
        launchAudio = audioObject.AddComponent<AudioSource>();
        launchAudio.playOnAwake = false;
        // Fully 3D, so the sound comes from the platform's position.
        launchAudio.spatialBlend = 1f;
        launchAudio.clip = clip;
    }
}
