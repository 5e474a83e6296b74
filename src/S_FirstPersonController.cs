/*
 * Drives a first-person player through a CharacterController, with keyboard and mouse read from
 * the Input System. It also handles looking at M_ButtonTamagochi buttons through the screen
 * centre, a death and respawn sequence, and a UI Toolkit HUD built at runtime. Each frame, Update
 * runs either the death animation or look and movement. LateUpdate runs afterwards and picks the
 * interaction target, so the prompt matches the camera after this frame's look. The HUD elements
 * are created lazily by EnsurePlayerUI and destroyed with the component. IsDead gates most paths:
 * Die disables the controller and frees the cursor, while Respawn restores pose, cursor lock and a
 * short invulnerability window.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

[RequireComponent(typeof(CharacterController))]
public class S_FirstPersonController : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so the last instance to wake wins. OnDestroy clears it only if it still
    /// points to this component.
    /// </summary>
    public static S_FirstPersonController instance;

    [Header("Movement")]
    [SerializeField, Min(0f)] private float walkSpeed = 5f;
    [SerializeField, Min(0f)] private float runSpeed = 8f;
    [SerializeField, Min(0f)] private float stealthSpeed = 2.5f;
    /// <summary>
    /// The largest change in horizontal velocity per second while airborne, applied through
    /// MoveTowards in HandleMovement.
    /// </summary>
    [SerializeField, Min(0f)] private float airControl = 20f;

    [Header("Jump and gravity")]
    [SerializeField, Min(0f)] private float jumpHeight = 1.2f;
    /// <summary>
    /// The jump formula takes the square root of jumpHeight * -2 * gravity, so it expects a
    /// negative value. With the defaults this is sqrt(60), about 7.75 units per second.
    /// </summary>
    [SerializeField] private float gravity = -25f;

    [Header("Look")]
    [SerializeField, Min(0f)] private float mouseSensitivity = 0.1f;
    /// <summary>
    /// Symmetric clamp for camera pitch in degrees; HandleLook keeps cameraPitch within plus or
    /// minus this value.
    /// </summary>
    [SerializeField, Range(1f, 89f)] private float lookLimit = 85f;

    [Header("References")]
    [SerializeField] private Camera playerCamera;

    [Header("Interaction (E)")]
    [SerializeField, Min(0.1f)] private float interactionDistance = 3f;
    [Tooltip("Solid layers that block sight of buttons. Interactable is always queried separately.")]
    [SerializeField] private LayerMask interactionBlockingLayers = Physics.DefaultRaycastLayers;
    /// <summary>
    /// Zero when the Interactable layer does not exist; UpdateInteraction then clears the target
    /// every frame.
    /// </summary>
    private int interactableMask;
    private Label interactionLabel;
    private Label objectiveLabel;

    public M_ButtonTamagochi CurrentInteractable { get; private set; }
    public Camera PlayerCamera => playerCamera;
    public float InteractionDistance => Mathf.Max(0.1f, interactionDistance);
    /// <summary>
    /// The same mask the occlusion ray uses, rebuilt with GetMask on each read.
    /// </summary>
    public int InteractionBlockingMask => interactionBlockingLayers.value & ~LayerMask.GetMask("Interactable");

    /// <summary>
    /// When the text is null or empty, the label is only hidden and no HUD is created. Otherwise
    /// the HUD and the label are built once, then the label's text is replaced on every later call.
    /// </summary>
    public void SetObjectiveText(string text)
    {
        if (!Application.isPlaying)
            return;

        if (string.IsNullOrEmpty(text))
        {
            if (objectiveLabel != null)
                objectiveLabel.style.display = DisplayStyle.None;
            return;
        }

        EnsurePlayerUI();
        if (objectiveLabel == null)
        {
            objectiveLabel = new Label { pickingMode = PickingMode.Ignore };
            objectiveLabel.style.position = Position.Absolute;
            objectiveLabel.style.top = 40;
            objectiveLabel.style.left = objectiveLabel.style.right = 30;
            objectiveLabel.style.fontSize = 26;
            objectiveLabel.style.unityTextAlign = TextAnchor.UpperCenter;
            objectiveLabel.style.color = Color.white;
            objectiveLabel.style.backgroundColor = new Color(0f, 0f, 0f, .65f);
            objectiveLabel.style.unityFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            objectiveLabel.style.paddingTop = objectiveLabel.style.paddingBottom = 10;
            // EnsurePlayerUI has already run above, so hudDocument is non-null here. The label
            // sits beside the death overlay, not inside it.
            hudDocument.rootVisualElement.Add(objectiveLabel);
        }
        objectiveLabel.text = text;
        objectiveLabel.style.display = DisplayStyle.Flex;
    }

    [Header("Death and respawn")]
    [SerializeField, Min(0f)] private float deathFallDuration = .8f;
    [SerializeField, Min(0f)] private float cameraFallDistance = 1.3f;
    [SerializeField, Min(0f)] private float cameraGroundClearance = .2f;
    [SerializeField] private Vector3 deathCameraTilt = new Vector3(15f, 0f, 75f);
    [SerializeField] private LayerMask deathGroundLayers = ~0;
    [SerializeField] private Transform respawnPoint;
    [SerializeField, Min(0f)] private float respawnInvulnerability = 1.5f;
    [SerializeField] private UnityEvent onDied = new UnityEvent();
    [SerializeField] private UnityEvent onRespawned = new UnityEvent();

    /// <summary>
    /// The rest pose is captured in Awake; Respawn uses it when respawnPoint is unset, and it
    /// resets the camera's local pose.
    /// </summary>
    private Vector3 initialPosition, cameraRestPosition;
    private Quaternion initialRotation, cameraRestRotation;
    /// <summary>
    /// World-space camera endpoints fixed in Die and interpolated each frame in UpdateDeath.
    /// </summary>
    private Vector3 fallStartPosition, fallEndPosition;
    private Quaternion fallStartRotation, fallEndRotation;
    private float deathElapsed;
    /// <summary>
    /// Compared against unscaled time, so a paused time scale neither shortens nor extends the
    /// window.
    /// </summary>
    private float invulnerableUntil;
    private UIDocument hudDocument;
    private PanelSettings hudPanel;
    private VisualElement deathOverlay;
    private Label respawnLabel;

    public bool IsDead { get; private set; }
    public float WalkingSpeed => Mathf.Max(0f, walkSpeed);

    public event Action Died, Respawned;

    public bool CanRespawn { get; private set; }
    public bool IsInvulnerable => Time.unscaledTime < invulnerableUntil;

    private CharacterController characterController;
    private Vector3 horizontalVelocity;
    private float verticalVelocity;
    private float cameraPitch;

    /// <summary>
    /// Camera fallback: when none is assigned, the first Camera found in the children is used, and
    /// its local pose becomes the rest pose.
    /// </summary>
    private void Awake()
    {
        instance = this;
        characterController = GetComponent<CharacterController>();
        interactableMask = LayerMask.GetMask("Interactable");
        if (interactableMask == 0)
            Debug.LogWarning("Create the Interactable layer to enable player interaction.", this);

        if (playerCamera == null)
        {
            playerCamera = GetComponentInChildren<Camera>();
        }

        initialPosition = transform.position;
        initialRotation = transform.rotation;
        if (playerCamera != null)
        {
            cameraRestPosition = playerCamera.transform.localPosition;
            cameraRestRotation = playerCamera.transform.localRotation;
        }
    }

    /// <summary>
    /// While dead, the cursor stays free for the death screen; Respawn locks it again.
    /// </summary>
    private void OnEnable()
    {
        if (!IsDead)
            LockCursor();
    }

    private void OnDisable()
    {
        ClearInteraction();
        UnlockCursor();
    }

    private void LateUpdate() { UpdateInteraction(); }

    /// <summary>
    /// Interaction needs a locked cursor, so pressing Escape also hides the prompt until the next
    /// click relocks.
    /// </summary>
    private void UpdateInteraction()
    {
        if (!isActiveAndEnabled || IsDead || playerCamera == null || interactableMask == 0 ||
            Cursor.lockState != CursorLockMode.Locked)
        {
            ClearInteraction();
            return;
        }

        Ray ray = playerCamera.ViewportPointToRay(new Vector3(.5f, .5f, 0f));
        // Triggers are included, so a trigger BoxCollider on the Interactable layer counts. A hit
        // on any other collider type is treated as no target.
        if (!Physics.Raycast(ray, out RaycastHit hit, interactionDistance, interactableMask, QueryTriggerInteraction.Collide) ||
            !(hit.collider is BoxCollider buttonCollider))
        {
            ClearInteraction();
            return;
        }
        // The button component may sit on the collider's object or any parent.
        M_ButtonTamagochi button = buttonCollider.GetComponentInParent<M_ButtonTamagochi>();
        // The sight check stops 0.001 short of the button hit: a button hit at 2.0 is checked up
        // to 1.999, so a wall flush with the button does not count as blocking. Mathf.Max keeps
        // the length non-negative when the hit distance is zero.
        if (button == null || !button.CanInteract ||
            Physics.Raycast(
                ray, Mathf.Max(0f, hit.distance - .001f),
                interactionBlockingLayers.value & ~interactableMask, QueryTriggerInteraction.Ignore))
        {
            ClearInteraction();
            return;
        }

        CurrentInteractable = button;
        EnsurePlayerUI();
        interactionLabel.text = button.InteractionPrompt;
        interactionLabel.style.display = DisplayStyle.Flex;

        // Pressing E acts on the target chosen in this same pass.
        if (Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame)
            TryInteract();
    }

    /// <summary>
    /// Public entry point that repeats the gating, so calling it from outside while dead or
    /// unlocked returns false. After a successful use, or when the button stops accepting input,
    /// the prompt is hidden until the next LateUpdate finds the button again.
    /// </summary>
    public bool TryInteract()
    {
        if (IsDead || !isActiveAndEnabled || Cursor.lockState != CursorLockMode.Locked || CurrentInteractable == null)
            return false;

        bool interacted = CurrentInteractable.Interact();
        if (interacted || !CurrentInteractable.CanInteract)
            ClearInteraction();
        return interacted;
    }

    private void ClearInteraction()
    {
        CurrentInteractable = null;
        if (interactionLabel != null)
            interactionLabel.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// The death animation uses unscaled delta time, so it still plays when the time scale is zero.
    /// </summary>
    private void Update()
    {
        if (IsDead)
        {
            UpdateDeath(Time.unscaledDeltaTime);
            return;
        }

        Keyboard keyboard = Keyboard.current;
        Mouse mouse = Mouse.current;
        if (keyboard == null) return;

        // Escape frees the cursor and a left click takes it back. Movement keeps running while the
        // cursor is free; only looking stops.
        if (keyboard.escapeKey.wasPressedThisFrame) UnlockCursor();
        else if (mouse != null && mouse.leftButton.wasPressedThisFrame && Cursor.lockState != CursorLockMode.Locked) LockCursor();

        if (Cursor.lockState == CursorLockMode.Locked) HandleLook(mouse);
        HandleMovement(keyboard);
    }

    [ContextMenu("Test death")]
    public void Die()
    {
        if (!Application.isPlaying || IsDead || IsInvulnerable)
            return;

        IsDead = true;
        ClearInteraction();
        CanRespawn = false;
        deathElapsed = 0f;
        horizontalVelocity = Vector3.zero;
        verticalVelocity = 0f;
        // The controller is disabled so the body stays still while only the camera animates.
        characterController.enabled = false;

        if (playerCamera != null)
        {
            Transform camera = playerCamera.transform;
            fallStartPosition = camera.position;
            fallStartRotation = camera.rotation;
            // Default landing point: the camera drops straight down by cameraFallDistance.
            fallEndPosition = fallStartPosition - Vector3.up * cameraFallDistance;

            // The next solid layer below the camera becomes the landing surface.
            if (Physics.Raycast(fallStartPosition, Vector3.down, out RaycastHit groundHit,
                    cameraFallDistance + cameraGroundClearance, deathGroundLayers, QueryTriggerInteraction.Ignore))
            {
                // Example: camera at y 1.6, ground at 0, defaults 1.3 and 0.2. The 1.5-long ray
                // hits at 0, so the end is min(1.6, 0.2) = 0.2 instead of 0.3. Min stops the
                // camera rising when the ground is within the clearance.
                fallEndPosition.y = Mathf.Min(fallStartPosition.y, groundHit.point.y + cameraGroundClearance);
            }
            // Right-multiplying applies the tilt in the camera's own frame, so the roll follows
            // the direction it faced.
            fallEndRotation = fallStartRotation * Quaternion.Euler(deathCameraTilt);
        }

        ShowDeathOverlay();
        UnlockCursor();
        Died?.Invoke();
        onDied.Invoke();
    }

    private void UpdateDeath(float deltaTime)
    {
        deathElapsed += deltaTime;
        // A zero duration jumps straight to the end pose.
        float t = deathFallDuration <= 0f ? 1f : Mathf.Clamp01(deathElapsed / deathFallDuration);
        if (playerCamera != null)
        {
            // Accelerating fall and a smooth tilt reaching the ground together.
            playerCamera.transform.SetPositionAndRotation(
                Vector3.Lerp(fallStartPosition, fallEndPosition, t * t),
                Quaternion.Slerp(fallStartRotation, fallEndRotation, Mathf.SmoothStep(0f, 1f, t)));
        }

        // Respawn needs CanRespawn on the previous frame too, so a key pressed in the very frame
        // the fall ends does not respawn, and the prompt shows first.
        bool wasReady = CanRespawn;
        CanRespawn = t >= 1f;
        if (respawnLabel != null)
            respawnLabel.text = CanRespawn ? "Press any key to respawn" : "";

        if (wasReady && CanRespawn && RespawnInputPressed())
            Respawn();
    }

    /// <summary>
    /// Any keyboard key, left or right mouse button, or the gamepad's south button counts.
    /// </summary>
    private static bool RespawnInputPressed()
    {
        Keyboard keyboard = Keyboard.current;
        Mouse mouse = Mouse.current;
        return (keyboard != null && keyboard.anyKey.wasPressedThisFrame) ||
               (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)) ||
               (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame);
    }

    [ContextMenu("Respawn")]
    public void Respawn()
    {
        if (!Application.isPlaying || !IsDead)
            return;

        // Disabled before teleporting so the controller does not hold the old position.
        // SyncTransforms pushes the new pose to physics before it is enabled again.
        characterController.enabled = false;
        Vector3 position = respawnPoint != null ? respawnPoint.position : initialPosition;
        // Only the yaw of the respawn point is kept, so the body stays upright even if the marker
        // is tilted.
        Quaternion rotation = respawnPoint != null ? Quaternion.Euler(0f, respawnPoint.eulerAngles.y, 0f) : initialRotation;
        transform.SetPositionAndRotation(position, rotation);
        horizontalVelocity = Vector3.zero;
        verticalVelocity = 0f;

        if (playerCamera != null)
        {
            playerCamera.transform.localPosition = cameraRestPosition;
            playerCamera.transform.localRotation = cameraRestRotation;
            // DeltaAngle maps, for example, 350 to -10, so the pitch sits in the range HandleLook
            // clamps.
            cameraPitch = Mathf.DeltaAngle(0f, cameraRestRotation.eulerAngles.x);
        }

        IsDead = false;
        CanRespawn = false;
        // With the default 1.5, Die is ignored for 1.5 unscaled seconds after respawning.
        invulnerableUntil = Time.unscaledTime + respawnInvulnerability;
        Physics.SyncTransforms();
        characterController.enabled = true;
        if (deathOverlay != null)
            deathOverlay.style.display = DisplayStyle.None;
        LockCursor();
        Respawned?.Invoke();
        onRespawned.Invoke();
    }

    private void ShowDeathOverlay()
    {
        EnsurePlayerUI();
        respawnLabel.text = "";
        deathOverlay.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Builds everything once, keyed on hudDocument being null. The PanelSettings asset is created
    /// at runtime, so OnDestroy destroys it explicitly.
    /// </summary>
    private void EnsurePlayerUI()
    {
        if (hudDocument == null)
        {
            var gameObject = new GameObject("Player HUD");
            gameObject.transform.SetParent(transform, false);
            hudDocument = gameObject.AddComponent<UIDocument>();
            hudPanel = ScriptableObject.CreateInstance<PanelSettings>();
            hudPanel.name = "Player HUD (runtime)";
            // A higher sorting order draws this panel above panels with a lower order.
            hudPanel.sortingOrder = 200;
            hudPanel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            hudPanel.referenceResolution = new Vector2Int(1280, 720);
            hudPanel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("PetDebugTheme");
            hudDocument.panelSettings = hudPanel;

            deathOverlay = new VisualElement { pickingMode = PickingMode.Ignore };
            deathOverlay.style.position = Position.Absolute;
            deathOverlay.style.left = deathOverlay.style.right = 0;
            deathOverlay.style.top = deathOverlay.style.bottom = 0;
            deathOverlay.style.justifyContent = Justify.Center;
            deathOverlay.style.alignItems = Align.Center;
            deathOverlay.style.backgroundColor = new Color(.12f, .01f, .01f, .3f);
            deathOverlay.style.unityFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            var title = new Label("YOU DIED") { pickingMode = PickingMode.Ignore };
            title.style.fontSize = 42;
            title.style.color = new Color(1f, .6f, .55f);
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            deathOverlay.Add(title);

            respawnLabel = new Label { pickingMode = PickingMode.Ignore };
            respawnLabel.style.fontSize = 20;
            respawnLabel.style.color = Color.white;
            respawnLabel.style.marginTop = 16;
            deathOverlay.Add(respawnLabel);

            deathOverlay.style.display = DisplayStyle.None;
            // Every element ignores picking, so the HUD never takes pointer events from the game
            // view.
            hudDocument.rootVisualElement.pickingMode = PickingMode.Ignore;
            hudDocument.rootVisualElement.Add(deathOverlay);

            interactionLabel = new Label { pickingMode = PickingMode.Ignore };
            interactionLabel.style.position = Position.Absolute;
            interactionLabel.style.left = Length.Percent(20);
            interactionLabel.style.right = Length.Percent(20);
            interactionLabel.style.bottom = Length.Percent(15);
            interactionLabel.style.fontSize = 22;
            interactionLabel.style.color = Color.white;
            interactionLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            interactionLabel.style.unityFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            interactionLabel.style.backgroundColor = new Color(.02f, .03f, .02f, .7f);
            interactionLabel.style.paddingTop = interactionLabel.style.paddingBottom = 10;
            interactionLabel.style.borderTopLeftRadius = interactionLabel.style.borderTopRightRadius =
                interactionLabel.style.borderBottomLeftRadius = interactionLabel.style.borderBottomRightRadius = 6;
            interactionLabel.style.display = DisplayStyle.None;
            hudDocument.rootVisualElement.Add(interactionLabel);
        }
    }

    /// <summary>
    /// Removes the HUD child and the runtime panel asset along with the player.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
        if (hudDocument != null)
            Destroy(hudDocument.gameObject);
        if (hudPanel != null)
            Destroy(hudPanel);
    }

    private void HandleMovement(Keyboard keyboard)
    {
        Vector2 input = Vector2.zero;
        if (keyboard.wKey.isPressed) input.y += 1f;
        if (keyboard.sKey.isPressed) input.y -= 1f;
        if (keyboard.dKey.isPressed) input.x += 1f;
        if (keyboard.aKey.isPressed) input.x -= 1f;
        // Keeps diagonals from being faster: (1, 1) has length 1.414 and is scaled to about 0.707
        // on each axis.
        input = Vector2.ClampMagnitude(input, 1f);

        bool stealth = keyboard.leftCtrlKey.isPressed;
        // Stealth wins when Ctrl and Shift are held together.
        bool running = keyboard.leftShiftKey.isPressed && !stealth;
        float moveSpeed = stealth ? stealthSpeed : running ? runSpeed : walkSpeed;
        Vector3 targetVelocity = (transform.right * input.x + transform.forward * input.y) * moveSpeed;

        bool grounded = characterController.isGrounded;
        if (grounded)
        {
            // On the ground, velocity snaps to the input at once. A small downward speed keeps the
            // controller pressed to the ground, so isGrounded stays true on the next Move.
            horizontalVelocity = targetVelocity;
            if (verticalVelocity < 0f) verticalVelocity = -2f;
        }
        else if (input.sqrMagnitude > 0f)
        {
            horizontalVelocity = Vector3.MoveTowards(
                horizontalVelocity, targetVelocity, airControl * Time.deltaTime);
        }

        // Checked after the grounded reset, so the jump replaces the -2 pinning value.
        if (grounded && keyboard.spaceKey.wasPressedThisFrame)
            verticalVelocity = Mathf.Sqrt(jumpHeight * -2f * gravity);

        verticalVelocity += gravity * Time.deltaTime;
        Vector3 velocity = horizontalVelocity + Vector3.up * verticalVelocity;
        // Gravity is added before moving. Velocity is then scaled by the frame time to give this
        // frame's displacement.
        characterController.Move(velocity * Time.deltaTime);
    }

    private void HandleLook(Mouse mouse)
    {
        if (mouse == null || playerCamera == null) return;

        // Mouse delta is scaled by sensitivity into degrees: a delta of 50 with the default 0.1
        // turns 5 degrees.
        Vector2 delta = mouse.delta.ReadValue();
        // Yaw turns the whole body, so movement follows it. Pitch only changes the camera's local
        // rotation.
        transform.Rotate(Vector3.up * (delta.x * mouseSensitivity));
        cameraPitch -= delta.y * mouseSensitivity;
        cameraPitch = Mathf.Clamp(cameraPitch, -lookLimit, lookLimit);
        playerCamera.transform.localRotation = Quaternion.Euler(cameraPitch, 0f, 0f);
    }

    /// <summary>
    /// UpdateInteraction and TryInteract both require this locked state.
    /// </summary>
    private void LockCursor()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private void UnlockCursor()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
}
