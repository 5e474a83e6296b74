/*
 * Runs a PetLogic simulation each frame and mirrors its state onto a sprite animation player, a
 * looping music source with crossfades and a one-shot effects source with per-state delays. Update
 * keeps a fixed order: resolve and hook the player, hook the logic's StateChanged event, tick the
 * logic unless paused, refresh the sprite, then advance music and effects on unscaled time. A
 * StateChanged event or a player death forces a sprite refresh and requeues the state's effect,
 * while music follows the state by polling each frame. Player death makes Paused true and forces
 * the Jump feedback, but keeps both audio sources running; respawn clears the pause and
 * reinitializes the pet.
 */
using System;
using UnityEngine;

/// <summary>
/// Owns the shared state logic and updates the attached presentation character.
/// Only one prefab instance exists in the scene.
/// </summary>
[DisallowMultipleComponent]
public sealed class PetController : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake to the most recently awoken instance and never cleared by this class.
    /// </summary>
    public static PetController instance;

    [SerializeField] private PetLogic.Settings settings = new PetLogic.Settings();
    /// <summary>
    /// Passed to PetLogic.Initialize only when useRandomSeed is true; otherwise null is passed.
    /// </summary>
    [SerializeField] private int randomSeed = 12345;
    [SerializeField, Range(0f, 5f)] private float simulationSpeed = 1f;
    /// <summary>
    /// Created in Awake or InitializePet when still null after deserialization.
    /// </summary>
    [SerializeField]
    private PetLogic pet;
    [SerializeField, Range(0f, 1f)] private float globalVolume = 0.5f;
    [SerializeField] private bool useRandomSeed;
    [SerializeField] private bool paused;

    [Header("Player lifecycle (optional, found automatically)")]
    [SerializeField] private S_FirstPersonController playerController;
    /// <summary>
    /// Player whose Died and Respawned events are currently hooked; each Update compares it with
    /// the freshly resolved player.
    /// </summary>
    private S_FirstPersonController subscribedPlayer;
    /// <summary>
    /// Makes Paused true, blocks AdvanceOneSecond and care actions, and forces the Jump feedback,
    /// yet stops audio from pausing.
    /// </summary>
    private bool playerIsDead;
    /// <summary>
    /// Lets OnEnable hook the player only after Start has run; the first enable leaves that to
    /// Start.
    /// </summary>
    private bool started;

    [Header("Pet presentation (optional)")]
    [SerializeField] private PetCharacter character;
    [SerializeField] private S_SpriteAnimation spriteAnimation;

    [Header("State music (dedicated AudioSource)")]
    [SerializeField] private AudioSource musicSource;
    [SerializeField] private AudioClip angryFloatMusic;
    [SerializeField] private AudioClip happyMusic;
    [SerializeField] private AudioClip jumpMusic;
    [SerializeField] private AudioClip restMusic;
    [SerializeField] private AudioClip sleepMusic;
    [SerializeField] private AudioClip tantrumMusic;
    [SerializeField, Min(0f)] private float fadeOutDuration = 0.5f;
    [SerializeField, Min(0f)] private float fadeInDuration = 0.5f;

    [Header("State sound effects (second dedicated AudioSource)")]
    [SerializeField] private AudioSource effectsSource;
    [SerializeField] private StateSoundEffect angryFloatEffect = new StateSoundEffect();
    [SerializeField] private StateSoundEffect happyEffect = new StateSoundEffect();
    [SerializeField] private StateSoundEffect jumpEffect = new StateSoundEffect();
    [SerializeField] private StateSoundEffect restEffect = new StateSoundEffect();
    [SerializeField] private StateSoundEffect sleepEffect = new StateSoundEffect();
    [SerializeField] private StateSoundEffect tantrumEffect = new StateSoundEffect();
    [SerializeField, Range(0f, 1f)] private float effectsVolume = 1f;

    [Header("Need request effects (Waiting state)")]
    [SerializeField] private StateSoundEffect requestFoodEffect = new StateSoundEffect();
    [SerializeField] private StateSoundEffect requestSleepEffect = new StateSoundEffect();
    [SerializeField] private StateSoundEffect requestPlayEffect = new StateSoundEffect();
    /// <summary>
    /// Source whose clip and playback this component currently manages; UpdateEffects detects when
    /// it differs from the inspector field and swaps.
    /// </summary>
    private AudioSource controlledEffectsSource;
    private AudioClip pendingEffect;
    private float effectDelayRemaining;
    /// <summary>
    /// True while pendingEffect waits for effectDelayRemaining to reach zero.
    /// </summary>
    private bool effectPending;
    private bool effectsPaused;
    /// <summary>
    /// Keeps the shared-source warning to one log until the sources are separated again.
    /// </summary>
    private bool warnedSharedSource;

    private enum MusicPhase { Stopped, FadeOut, FadeIn, Playing }
    private AudioSource controlledMusicSource;
    /// <summary>
    /// Clip the current state asks for; a change starts a new crossfade in UpdateMusic.
    /// </summary>
    private AudioClip requestedMusic;
    private MusicPhase musicPhase;
    /// <summary>
    /// Fade multiplier from 0 to 1; the source volume is globalVolume times this.
    /// </summary>
    private float musicGain;
    private float fadeStartGain;
    private float fadeElapsed;
    private bool musicPaused;
    private PetLogic subscribedLogic;

    // Only change presentation when its selected clip changes.
    private PetCharacter displayedCharacter;
    private S_SpriteAnimation displayedPlayer;
    private PetCharacter.SpriteClip displayedClip;
    private PetCharacter.AnimationId displayedAnimation;
    private bool hasFeedback;

    public PetLogic Logic => pet;
    public bool Paused => paused || playerIsDead;
    public float SimulationSpeed => simulationSpeed;
    public PetCharacter Character => character;
    public float GlobalVolume => globalVolume;

    [Serializable]
    public sealed class StateSoundEffect
    {
        public AudioClip clip;
        [Min(0f)] public float delay;
    }

    private void Awake()
    {
        // Set before any OnEnable or Start so other scripts can reach the controller early.
        instance = this;
        if (pet == null) pet = new PetLogic();
    }

    private void OnEnable()
    {
        // Player lookup waits for Start on the first enable; later re-enables hook it here.
        if (started) SubscribeToPlayer();
        SubscribeToLogic();
        // Forced so a re-enabled component replays its clip even when the selection is unchanged.
        RefreshFeedback(force: true);
        QueueStateEffect();
    }

    private void OnDisable()
    {
        UnsubscribeFromPlayer();
        // Unhooked so a disabled controller receives no state changes.
        if (subscribedLogic != null) subscribedLogic.StateChanged -= OnStateChanged;
        subscribedLogic = null;

        // Leave the artwork showing when the component is disabled in the Editor.
        if (spriteAnimation != null) spriteAnimation.SetPlaybackState(true, simulationSpeed);
        // Releasing stops and clears both sources and resets fade state, so re-enabling starts
        // from silence.
        ReleaseMusicSource();
        ReleaseEffectsSource();
    }

    private void Start()
    {
        started = true;
        // Hooking the player before InitializePet means a player already dead is known before the
        // first feedback is chosen.
        SubscribeToPlayer();
        InitializePet();
    }

    private void Update()
    {
        // In case a player was assigned or created after this component woke up.
        SubscribeToPlayer();
        SubscribeToLogic();
        // Scaled time times the speed multiplier; a speed of 0 ticks with zero time.
        if (!Paused) pet?.Tick(Time.deltaTime * simulationSpeed);
        RefreshFeedback();
        // Audio fades and effect delays use unscaled time, so Time.timeScale does not stretch
        // them.
        UpdateMusic(Time.unscaledDeltaTime);
        UpdateEffects(Time.unscaledDeltaTime);
    }

    public void SetPaused(bool value)
    {
        paused = value;
        // Sprite, music and effects each re-evaluate their own pause rule after the flag changes.
        ApplySpritePlayback();
        ApplyMusicPause();
        ApplyEffectsPause();
    }

    public void SetSimulationSpeed(float value)
    {
        // NaN or infinite values keep the old speed, but the pause rules are still reapplied.
        if (!float.IsNaN(value) && !float.IsInfinity(value))
            simulationSpeed = Mathf.Clamp(value, 0f, 5f);
        ApplySpritePlayback();
        ApplyMusicPause();
        ApplyEffectsPause();
    }

    // Used by the pause-menu step forward. Repeated calls advance repeatedly;
    // pressing play does not skip remaining time.
    public void AdvanceOneSecond()
    {
        // Only works during a user pause; a dead player's pause cannot be stepped.
        if (!Application.isPlaying || !paused || playerIsDead) return;
        // Keep the current frame's remaining life consistent with the one second
        // equally removed from every need, then advance simulation time.
        if (spriteAnimation != null) spriteAnimation.Advance(1f);
        // Counts a pending effect delay down by one second; for a delay of 1.5 s, 0.5 s remains,
        // and a delay that reaches zero plays then pauses at once because effectsPaused is set.
        UpdateEffects(1f, advanceWhilePaused: true);
        pet?.Tick(1f);
    }

    [ContextMenu("Reinitialize Pet")]
    public void InitializePet()
    {
        // Ignored in edit mode, including when called from the context menu.
        if (!Application.isPlaying) return;
        if (pet == null) pet = new PetLogic();
        SubscribeToLogic();
        // Initialization is expected to raise StateChanged through the hooked handler; feedback is
        // still forced afterwards.
        pet.Initialize(settings, useRandomSeed ? randomSeed : null);
        RefreshFeedback(force: true);
    }

    public void SetCharacter(PetCharacter value)
    {
        character = value;
        RefreshFeedback(force: true);
        // The new character can map the state to a different animation, so the effect is requeued.
        QueueStateEffect();
    }

    /// <summary>
    /// Adjusts only this pet's music. It intentionally does not affect any music
    /// owned by the game manager or the global AudioListener volume.
    /// </summary>
    public void SetGlobalVolume(float value)
    {
        // Invalid values are ignored; valid ones are clamped to 0..1 and applied to the current
        // fade gain at once.
        if (float.IsNaN(value) || float.IsInfinity(value)) return;
        globalVolume = Mathf.Clamp01(value);
        ApplyMusicVolume();
    }

    private AudioClip GetStateMusic()
    {
        // Returning null before initialization makes UpdateMusic fade out whatever is playing.
        if (pet == null || !pet.IsInitialized) return null;

        switch (GetFeedbackAnimation())
        {
            case PetCharacter.AnimationId.AngryFloat: return angryFloatMusic;
            case PetCharacter.AnimationId.Happy: return happyMusic;
            case PetCharacter.AnimationId.Jump: return jumpMusic;
            case PetCharacter.AnimationId.Rest: return restMusic;
            case PetCharacter.AnimationId.Sleep: return sleepMusic;
            case PetCharacter.AnimationId.Tantrum: return tantrumMusic;
            default: return null;
        }
    }

    private StateSoundEffect GetStateEffect()
    {
        if (pet == null || !pet.IsInitialized) return null;

        // A Waiting pet uses its need-specific request clip; a need clip left empty falls through
        // to the animation-based effect, and a dead player skips requests entirely.
        if (!playerIsDead && pet.CurrentState == PetLogic.State.Waiting)
        {
            StateSoundEffect specific = null;
            switch (pet.ActiveNeed)
            {
                case PetLogic.Need.Hunger: specific = requestFoodEffect; break;
                case PetLogic.Need.Sleepiness: specific = requestSleepEffect; break;
                case PetLogic.Need.Boredom: specific = requestPlayEffect; break;
            }
            if (specific != null && specific.clip != null) return specific;
        }

        // Uses the same animation as the sprite, so a dead player gets the Jump effect.
        switch (GetFeedbackAnimation())
        {
            case PetCharacter.AnimationId.AngryFloat: return angryFloatEffect;
            case PetCharacter.AnimationId.Happy: return happyEffect;
            case PetCharacter.AnimationId.Jump: return jumpEffect;
            case PetCharacter.AnimationId.Rest: return restEffect;
            case PetCharacter.AnimationId.Sleep: return sleepEffect;
            case PetCharacter.AnimationId.Tantrum: return tantrumEffect;
            default: return null;
        }
    }

    // Every state change restarts its effect once. The pending delay uses
    // unscaled time and does not count down while the simulation is paused.
    private void QueueStateEffect()
    {
        // Cuts off the previous effect at once; a source shared with music is left alone so the
        // music keeps playing.
        if (controlledEffectsSource != null && controlledEffectsSource != musicSource)
        {
            controlledEffectsSource.Stop();
            controlledEffectsSource.clip = null;
        }

        effectsPaused = false;
        var effect = GetStateEffect();
        pendingEffect = effect?.clip;
        // NaN, infinite or negative delays become 0, so for example a delay of -2 plays on the
        // next UpdateEffects.
        effectDelayRemaining = effect == null || float.IsNaN(effect.delay) || float.IsInfinity(effect.delay)
            ? 0f
            : Mathf.Max(0f, effect.delay);
        // An effect entry with no clip queues nothing.
        effectPending = pendingEffect != null;
    }

    private void UpdateEffects(float deltaTime, bool advanceWhilePaused = false)
    {
        // With one source assigned to both roles, effect handling is disabled entirely and music
        // keeps control of it.
        if (effectsSource != null && effectsSource == musicSource)
        {
            if (!warnedSharedSource)
            {
                Debug.LogWarning("Assign different AudioSources to Music Source and Effects Source.", this);
                warnedSharedSource = true;
            }
            // A separate source managed until now is stopped and released; if the managed source
            // is already the music source, only the effect state is cleared so the music is not
            // stopped.
            if (controlledEffectsSource != musicSource) ReleaseEffectsSource();
            else
            {
                controlledEffectsSource = null;
                effectPending = false;
                pendingEffect = null;
                effectsPaused = false;
            }
            return;
        }
        // Reset so that assigning a shared source again later logs the warning again.
        warnedSharedSource = false;

        // Detects a newly assigned or removed effects source, silences the new one and replays the
        // current state's effect on it.
        if (controlledEffectsSource != effectsSource)
        {
            ReleaseEffectsSource();
            controlledEffectsSource = effectsSource;
            if (controlledEffectsSource != null)
            {
                controlledEffectsSource.Stop();
                controlledEffectsSource.clip = null;
                controlledEffectsSource.playOnAwake = false;
                controlledEffectsSource.loop = false;
                QueueStateEffect();
            }
        }
        if (controlledEffectsSource == null) return;

        // Applied every frame so inspector changes take effect live.
        controlledEffectsSource.volume = Mathf.Clamp01(effectsVolume);
        ApplyEffectsPause();
        // A paused source holds its pending delay unless stepped by AdvanceOneSecond.
        if ((effectsPaused && !advanceWhilePaused) || !effectPending) return;

        // Negative frame times are ignored; with a 0.3 s delay and 0.016 s frames, the clip plays
        // on the 19th frame.
        effectDelayRemaining = Mathf.Max(0f, effectDelayRemaining - Mathf.Max(0f, deltaTime));
        if (effectDelayRemaining > 0f) return;

        controlledEffectsSource.clip = pendingEffect;
        pendingEffect = null;
        effectPending = false;
        controlledEffectsSource.Play();
        // Keeps a clip released by a paused step frozen at its start.
        if (effectsPaused) controlledEffectsSource.Pause();
    }

    // Pausing this effect source never touches its separate music source.
    private void ApplyEffectsPause()
    {
        if (controlledEffectsSource == null || controlledEffectsSource == musicSource) return;
        // A dead player never pauses effects, even if a user pause or zero speed is still set.
        bool shouldPause = !playerIsDead && (paused || simulationSpeed <= 0f);
        // Acts only on a change, so Pause and UnPause are not called every frame.
        if (effectsPaused == shouldPause) return;
        effectsPaused = shouldPause;
        if (effectsPaused) controlledEffectsSource.Pause();
        else controlledEffectsSource.UnPause();
    }

    private void ReleaseEffectsSource()
    {
        if (controlledEffectsSource != null && controlledEffectsSource != musicSource)
        {
            controlledEffectsSource.Stop();
            controlledEffectsSource.clip = null;
        }
        controlledEffectsSource = null;
        pendingEffect = null;
        effectDelayRemaining = 0f;
        effectPending = false;
        effectsPaused = false;
    }

    // Restores an empty source if the component is recreated. A complete crossfade:
    // old -> silent, then new -> full, each using a linear unscaled timer.
    private void UpdateMusic(float deltaTime)
    {
        // Detects a newly assigned music source and prepares it silent and looping before any clip
        // is chosen.
        if (controlledMusicSource != musicSource)
        {
            ReleaseMusicSource();
            controlledMusicSource = musicSource;
            if (controlledMusicSource != null)
            {
                controlledMusicSource.Stop();
                controlledMusicSource.clip = null;
                controlledMusicSource.playOnAwake = false;
                controlledMusicSource.loop = true;
                controlledMusicSource.volume = 0f;
            }
        }
        if (controlledMusicSource == null) return;

        AudioClip requested = GetStateMusic();
        // A new request fades out from the current gain only when a clip is audible; otherwise the
        // phase goes to Stopped so the new clip starts at once.
        if (requested != requestedMusic)
        {
            requestedMusic = requested;
            fadeStartGain = musicGain;
            fadeElapsed = 0f;
            // For example, gain 0.6 with a 0.5 s fade out reaches 0.3 after 0.25 s.
            musicPhase = controlledMusicSource.clip != null && musicGain > 0f
                ? MusicPhase.FadeOut
                : MusicPhase.Stopped;
        }

        ApplyMusicPause();
        // While paused, the phase and timer are frozen, but volume changes still apply.
        if (musicPaused)
        {
            // Keep the current volume and clip exactly where they are while the
            // game's simulation is paused. A new state waits until resume.
            ApplyMusicVolume();
            return;
        }

        // Starts the requested clip directly when nothing needed fading out; this moves to FadeIn.
        if (musicPhase == MusicPhase.Stopped && requestedMusic != null) StartRequestedMusic();

        float remaining = Mathf.Max(0f, deltaTime);
        // Two passes let a zero-length fade out continue straight into the fade in.
        for (int pass = 0; pass < 2 && (musicPhase == MusicPhase.FadeOut || musicPhase == MusicPhase.FadeIn); pass++)
        {
            bool fadingOut = musicPhase == MusicPhase.FadeOut;
            float duration = Mathf.Max(0f, fadingOut ? fadeOutDuration : fadeInDuration);
            // Uses no more time than is left in the current fade; the rest carries into the next
            // pass.
            float advance = Mathf.Min(remaining, Mathf.Max(0f, duration - fadeElapsed));
            fadeElapsed += advance;
            remaining -= advance;

            // A zero-length fade completes immediately with progress 1.
            float progress = duration <= 0f ? 1f : Mathf.Clamp01(fadeElapsed / duration);
            // Fade in always starts from 0 because StartRequestedMusic resets fadeStartGain; with
            // a 0.5 s fade in and 0.1 s elapsed, gain is 0.2.
            musicGain = Mathf.Lerp(fadeStartGain, fadingOut ? 0f : 1f, progress);
            if (progress < 1f) break;

            // After a fade out the next clip starts, or the phase becomes Stopped when the request
            // is null; for example, with 0.04 s left of the fade out and a 0.1 s frame, 0.06 s
            // carries into a 0.5 s fade in, giving gain 0.12.
            if (fadingOut) StartRequestedMusic();
            else musicPhase = MusicPhase.Playing;
        }

        ApplyMusicVolume();
    }


    private void StartRequestedMusic()
    {
        controlledMusicSource.Stop();
        controlledMusicSource.clip = requestedMusic;
        musicGain = 0f;
        fadeStartGain = 0f;
        fadeElapsed = 0f;

        // A null request leaves the source stopped, clipless and silent.
        if (requestedMusic == null)
        {
            musicPhase = MusicPhase.Stopped;
            return;
        }

        controlledMusicSource.volume = 0f;
        // Starts at volume 0 so the first frame of the clip is not heard before the fade in
        // begins.
        controlledMusicSource.Play();
        musicPhase = MusicPhase.FadeIn;
    }

    // The pet owns only this source's volume: its one-state fade times the local
    // pet volume. It never modifies the game music or AudioListener.volume.
    private void ApplyMusicVolume()
    {
        if (controlledMusicSource != null)
            controlledMusicSource.volume = Mathf.Clamp01(globalVolume) * musicGain;
    }

    // Uses the source's native Pause/UnPause state instead of Stop, so resuming
    // continues the current clip from its playback position.
    private void ApplyMusicPause()
    {
        if (controlledMusicSource == null) return;
        // A dead player keeps music running even when a user pause or zero speed is set.
        bool shouldPause = !playerIsDead && (paused || simulationSpeed <= 0f);
        if (shouldPause == musicPaused) return;

        musicPaused = shouldPause;
        if (musicPaused) controlledMusicSource.Pause();
        else controlledMusicSource.UnPause();
    }

    /// <summary>
    /// Clears all fade state so the next source starts from Stopped with zero gain.
    /// </summary>
    private void ReleaseMusicSource()
    {
        if (controlledMusicSource != null)
        {
            controlledMusicSource.Stop();
            controlledMusicSource.clip = null;
            controlledMusicSource.volume = 0f;
        }
        controlledMusicSource = null;
        requestedMusic = null;
        musicPhase = MusicPhase.Stopped;
        musicGain = 0f;
        fadeElapsed = 0f;
        musicPaused = false;
    }

    private void SubscribeToLogic()
    {
        // Reference comparison means that replacing the pet instance moves the event hook to the
        // new one.
        if (ReferenceEquals(subscribedLogic, pet)) return;
        if (subscribedLogic != null) subscribedLogic.StateChanged -= OnStateChanged;
        subscribedLogic = pet;
        if (subscribedLogic != null) subscribedLogic.StateChanged += OnStateChanged;
    }

    private void SubscribeToPlayer()
    {
        // Resolved every Update in this order: inspector field, static instance, then a scene
        // search.
        var player = playerController != null
            ? playerController
            : (S_FirstPersonController.instance != null
                ? S_FirstPersonController.instance
                : UnityEngine.Object.FindFirstObjectByType<S_FirstPersonController>());

        // On a player change the old hooks are removed before the new ones are added, so events
        // are never double-hooked.
        if (subscribedPlayer != player)
        {
            UnsubscribeFromPlayer();
            subscribedPlayer = player;
            if (subscribedPlayer != null)
            {
                subscribedPlayer.Died += OnPlayerDied;
                subscribedPlayer.Respawned += OnPlayerRespawned;
            }
        }

        // Catches deaths or respawns that happened while not hooked, by reading the player's
        // current IsDead.
        if (subscribedPlayer != null)
        {
            if (subscribedPlayer.IsDead && !playerIsDead) OnPlayerDied();
            else if (!subscribedPlayer.IsDead && playerIsDead) OnPlayerRespawned();
        }
    }

    private void UnsubscribeFromPlayer()
    {
        if (subscribedPlayer != null)
        {
            subscribedPlayer.Died -= OnPlayerDied;
            subscribedPlayer.Respawned -= OnPlayerRespawned;
        }
        subscribedPlayer = null;
    }

    private void OnPlayerDied()
    {
        // Ignores repeated death events, so feedback and effects restart only once.
        if (playerIsDead) return;

        playerIsDead = true;
        RefreshFeedback(force: true);
        QueueStateEffect();
    }

    private void OnPlayerRespawned()
    {
        if (!playerIsDead) return;

        playerIsDead = false;
        // Respawn clears the user pause and restores speed 1 when it was 0 or below, so the new
        // pet runs at once.
        paused = false;
        if (simulationSpeed <= 0f) simulationSpeed = 1f;
        // Reinitializing forces a new feedback and, through StateChanged, a new effect.
        InitializePet();
    }

    private void ApplySpritePlayback()
    {
        if (spriteAnimation != null)
            spriteAnimation.SetPlaybackState(!playerIsDead && paused, playerIsDead ? 1f : simulationSpeed);
    }

    private PetCharacter.AnimationId GetFeedbackAnimation()
    {
        // Death overrides every pet state with the Jump feedback.
        if (playerIsDead) return PetCharacter.AnimationId.Jump;
        // Without a character, the static default mapping chooses the animation.
        if (character != null) return character.GetFeedback(pet.CurrentState, pet.ActiveNeed, pet.ActiveAction);
        return PetCharacter.GetDefaultFeedback(pet.CurrentState, pet.ActiveNeed, pet.ActiveAction);
    }

    /// <summary>
    /// Every state change, even to the same animation, restarts the clip and its effect.
    /// </summary>
    private void OnStateChanged(PetLogic.State state) { RefreshFeedback(force: true); QueueStateEffect(); }

    private void RefreshFeedback(bool force = false)
    {
        // When the sprite player field changes, the old player is cleared so it does not keep
        // showing the pet.
        if (displayedPlayer != null && displayedPlayer != spriteAnimation)
        {
            displayedPlayer.ClearAnimation();
            displayedPlayer = null;
        }
        ApplySpritePlayback();

        // Any missing piece clears the display and the cache, so the next complete setup draws
        // again.
        if (character == null || spriteAnimation == null || pet == null || !pet.IsInitialized)
        {
            if (hasFeedback && displayedPlayer != null) displayedPlayer.ClearAnimation();
            hasFeedback = false;
            displayedCharacter = null;
            displayedClip = null;
            return;
        }

        var selected = GetFeedbackAnimation();
        var desiredClip = character.GetClip(selected);
        // An animation with no frames falls back to Rest; if Rest also has none, the display is
        // cleared with a warning.
        if (desiredClip == null || !desiredClip.HasFrames)
            desiredClip = character.GetClip(PetCharacter.AnimationId.Rest);

        // Without force, the clip is replayed only when the player, character, animation or clip
        // reference changed.
        if (!force && hasFeedback && displayedPlayer == spriteAnimation &&
            displayedCharacter == character && displayedAnimation == selected && ReferenceEquals(displayedClip, desiredClip))
            return;

        hasFeedback = true;
        displayedCharacter = character;
        displayedPlayer = spriteAnimation;
        displayedAnimation = selected;
        displayedClip = desiredClip;

        if (desiredClip != null && desiredClip.HasFrames)
            spriteAnimation.PlayAnimation(desiredClip.frames, desiredClip.secondsPerFrame,
                playerIsDead || desiredClip.loop);
        else
        {
            spriteAnimation.ClearAnimation();
            Debug.LogWarning($"PetCharacter '{character.name}' has no frames for {selected} or Rest.", this);
        }
    }

    [ContextMenu("Actions/Feed")] public void Feed() => ApplyAction(PetLogic.CareAction.Feed);
    [ContextMenu("Actions/Play")] public void Play() => ApplyAction(PetLogic.CareAction.Play);
    [ContextMenu("Actions/Sleep")] public void Sleep() => ApplyAction(PetLogic.CareAction.Sleep);

    [ContextMenu("Activity Result/Success")] public void SimulateSuccess() => CompleteCurrentActivity(PetLogic.ActivityResult.Success);
    [ContextMenu("Activity Result/Failure")] public void SimulateFailure() => CompleteCurrentActivity(PetLogic.ActivityResult.Failure);
    [ContextMenu("Activity Result/Cancelled")] public void SimulateCancellation() => CompleteCurrentActivity(PetLogic.ActivityResult.Cancelled);

    /// <summary>
    /// Routes care requests through TryCareAction.
    /// </summary>
    private void ApplyAction(PetLogic.CareAction action) { TryCareAction(action); }

    /// <summary>
    /// Accepts Feed, Play, or Sleep only while the pet and its simulation run.
    /// The exact logic result remains available to HUD/debug handlers.
    /// </summary>
    public bool TryCareAction(PetLogic.CareAction action)
    {
        // Short-circuit order means TryAction is reached only while playing, unpaused and with a
        // positive speed.
        return Application.isPlaying && !Paused && simulationSpeed > 0f && pet != null && pet.TryAction(action);
    }

    private void CompleteCurrentActivity(PetLogic.ActivityResult result)
    {
        // Does nothing when no activity is active.
        if (pet != null && pet.ActiveActivityId.HasValue)
            TryCompleteActivity(pet.ActiveActivityId.Value, result);
    }

    /// <summary>
    /// Resolves the activity with the given id while the component is active
    /// and the simulation runs.
    /// </summary>
    public bool TryCompleteActivity(int activityId, PetLogic.ActivityResult result)
    {
        // Unlike TryCareAction, this also requires the component to be active and enabled.
        return Application.isPlaying && isActiveAndEnabled && !Paused && simulationSpeed > 0f && pet != null &&
               pet.CompleteActivity(activityId, result);
    }
}
