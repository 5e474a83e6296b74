/*
 * Moves a platform between its rest pose and a raised height taken from a marker child, and lets a
 * spear's trigger box kill the first-person player. S_SleepPlatform.Initialize records the rest
 * pose and switch state that the other members use, and Restore, also run on disable, puts them
 * back. While raised, eligible box colliders give way to non-convex mesh colliders built from the
 * same mesh. S_SpearDamage kills only after Configure and while its platform reports
 * IsSpearActive, through trigger callbacks or the overlap and sweep checks in CheckMovement.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class S_SleepPlatform : MonoBehaviour
{
    /// <summary>
    /// Slots filled from children named SwitchPosition1 to SwitchPosition4 into indices 0 to 3; the
    /// side argument of the methods below indexes this array.
    /// </summary>
    private readonly Transform[] positions = new Transform[4];
    private Transform heightMarker;
    private Transform switchObject;
    private Vector3 restLocalPosition;
    private Vector3 switchLocalPosition;
    private Quaternion switchLocalRotation;
    private bool switchWasActive;
    private bool initialized;
    private M_ButtonTamagochi button;
    /// <summary>
    /// Parallel lists sharing one index: each eligible box, its enabled flag at Initialize, and its
    /// mesh collider, which stays null until the first BeginRaise.
    /// </summary>
    private readonly System.Collections.Generic.List<Collider> boxes = new System.Collections.Generic.List<Collider>();
    private readonly System.Collections.Generic.List<bool> boxEnabled = new System.Collections.Generic.List<bool>();
    private readonly System.Collections.Generic.List<MeshCollider> cavityColliders = new System.Collections.Generic.List<MeshCollider>();

    /// <summary>
    /// Requires RaiseDistance above 0.01, so a height marker at or above the rest height leaves the
    /// platform not ready even after a successful scan.
    /// </summary>
    public bool IsReady => initialized && heightMarker != null && switchObject != null && positions[0] != null && positions[1] != null && positions[2] != null && positions[3] != null && RaiseDistance > 0.01f;
    public Vector3 RestPosition => transform.parent != null ? transform.parent.TransformPoint(restLocalPosition) : restLocalPosition;
    public Vector3 RaisedPosition => RestPosition + Vector3.up * RaiseDistance;
    public float RaiseDistance { get; private set; }
    public M_ButtonTamagochi Button => button;
    public Transform SwitchObject => switchObject;
    public Transform HeightMarker => heightMarker;

    public bool Initialize()
    {
        // After one successful run the scan is not repeated; a run that finds no marker or switch
        // returns false before setting initialized, so the next call scans again.
        if (initialized) return IsReady;
        restLocalPosition = transform.localPosition;
        foreach (Transform candidate in GetComponentsInChildren<Transform>(true))
        {
            if (candidate.name == "Switch Height") heightMarker = candidate;
            else if (candidate.name == "Switch") switchObject = candidate;
            else for (int i = 0; i < positions.Length; i++) if (candidate.name == "SwitchPosition" + (i + 1)) positions[i] = candidate;
        }
        if (heightMarker == null || switchObject == null) return false;
        switchLocalPosition = switchObject.localPosition;
        switchLocalRotation = switchObject.localRotation;
        switchWasActive = switchObject.gameObject.activeSelf;
        // World height from rest down to the marker, floored at zero: rest y 2.0 with the marker
        // at y 0.5 gives 1.5.
        RaiseDistance = Mathf.Max(0f, RestPosition.y - heightMarker.position.y);
        button = switchObject.GetComponent<M_ButtonTamagochi>();
        if (button == null) button = switchObject.gameObject.AddComponent<M_ButtonTamagochi>();
        button.BindLightMiniGame(null);
        int interactable = LayerMask.NameToLayer("Interactable");
        foreach (Transform child in switchObject.GetComponentsInChildren<Transform>(true))
            if (interactable >= 0) child.gameObject.layer = interactable;
        BoxCollider trigger = switchObject.GetComponent<BoxCollider>();
        if (trigger == null) trigger = switchObject.gameObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        // Collects boxes that are outside the switch, not part of a spear, backed by a mesh filter
        // with a mesh, and not already paired with a mesh collider.
        foreach (BoxCollider box in GetComponentsInChildren<BoxCollider>(true))
        {
            if (box.transform.IsChildOf(switchObject) || box.GetComponentInParent<S_SpearDamage>() != null) continue;
            MeshFilter filter = box.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null || box.GetComponent<MeshCollider>() != null) continue;
            boxes.Add(box);
            boxEnabled.Add(box.enabled);
            cavityColliders.Add(null);
        }
        initialized = true;
        return IsReady;
    }

    public void Prepare()
    {
        Restore();
        if (switchObject != null) switchObject.gameObject.SetActive(false);
    }

    /// <summary>
    /// Adds the offset still left between the current and raised positions, so the result is the
    /// raised slot position from any point of the travel: slot at y 2.0, platform at rest and
    /// RaiseDistance 1.5 give y 3.5.
    /// </summary>
    public Vector3 RaisedSwitchPosition(int side) => positions[side].position + (RaisedPosition - transform.position);
    public Vector3 SideForward(int side) => positions[side].forward;

    /// <summary>
    /// Swaps each collected box for a non-convex mesh collider built from the same mesh, so
    /// contacts follow the mesh shape; each mesh collider is created once and re-enabled on later
    /// calls.
    /// </summary>
    public void BeginRaise()
    {
        for (int i = 0; i < boxes.Count; i++)
        {
            if (boxes[i] != null && cavityColliders[i] == null)
            {
                MeshCollider cavity = boxes[i].gameObject.AddComponent<MeshCollider>();
                cavity.sharedMesh = boxes[i].GetComponent<MeshFilter>().sharedMesh;
                cavity.convex = false;
                cavityColliders[i] = cavity;
            }
            if (boxes[i] != null) boxes[i].enabled = false;
            if (cavityColliders[i] != null) cavityColliders[i].enabled = true;
        }
    }

    public bool Move(bool raised, float speed, float dt)
    {
        // Speed is floored at 0.01 and a negative dt is treated as zero: 1.5 units at speed 0.5
        // and dt 0.02 take 150 calls.
        transform.position = Vector3.MoveTowards(transform.position, raised ? RaisedPosition : RestPosition, Mathf.Max(0.01f, speed) * Mathf.Max(0f, dt));
        return Vector3.SqrMagnitude(transform.position - (raised ? RaisedPosition : RestPosition)) < 0.000001f;
    }

    public void RevealSwitch(int side, S_PetSleepMiniGame owner)
    {
        // Out-of-range sides are clamped to 0 to 3; the switch takes the slot's world position and
        // rotation before it is bound and shown.
        Transform slot = positions[Mathf.Clamp(side, 0, positions.Length - 1)];
        switchObject.SetPositionAndRotation(slot.position, slot.rotation);
        button.BindLightMiniGame(owner);
        switchObject.gameObject.SetActive(true);
    }

    public void HideSwitch()
    {
        if (button != null) button.BindLightMiniGame(null);
        if (switchObject != null) switchObject.gameObject.SetActive(false);
    }

    public void Restore()
    {
        if (!initialized) return;
        transform.localPosition = restLocalPosition;
        if (button != null) button.BindLightMiniGame(null);
        if (switchObject != null)
        {
            switchObject.localPosition = switchLocalPosition;
            switchObject.localRotation = switchLocalRotation;
            switchObject.gameObject.SetActive(switchWasActive);
        }
        // Mesh colliders are disabled rather than destroyed so BeginRaise can reuse them, and each
        // box returns to the enabled state recorded at Initialize.
        for (int i = 0; i < boxes.Count; i++)
        {
            if (cavityColliders[i] != null) cavityColliders[i].enabled = false;
            if (boxes[i] != null) boxes[i].enabled = boxEnabled[i];
        }
    }

    /// <summary>
    /// Disabling the component mid-raise still returns the platform, switch and colliders to their
    /// recorded state.
    /// </summary>
    private void OnDisable() => Restore();
}

[DisallowMultipleComponent, RequireComponent(typeof(Rigidbody))]
public sealed class S_SpearDamage : MonoBehaviour
{
    [SerializeField] private LayerMask playerLayers = ~0;
    [Tooltip("Multiplica el ancho y profundidad del impacto; no modifica la altura ni el modelo.")]
    [SerializeField, Min(2f)] private float horizontalHitboxMultiplier = 2f;
    [SerializeField, HideInInspector] private BoxCollider damageHitbox;
    private S_Platform platform;
    private readonly Collider[] overlaps = new Collider[32];
    private readonly RaycastHit[] sweepHits = new RaycastHit[32];
    /// <summary>
    /// Local center and size of the hitbox before widening, so each refresh scales from these
    /// values instead of compounding the multiplier.
    /// </summary>
    [SerializeField, HideInInspector] private Bounds originalColliderBounds;
    [SerializeField, HideInInspector] private bool originalBoundsCached;

    public Collider[] Hitboxes { get; private set; } = new Collider[0];
    private void GetWorldBox(out Vector3 center, out Vector3 extents, out Quaternion rotation)
    {
        center = transform.TransformPoint(damageHitbox.center);
        Vector3 lossy = transform.lossyScale;
        extents = Vector3.Scale(damageHitbox.size * 0.5f, new Vector3(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
        extents = Vector3.Max(extents, Vector3.one * 0.005f);
        rotation = transform.rotation;
    }
    private void OnValidate()
    {
        RefreshHitboxSize();
    }

    /// <summary>
    /// Widens the two local axes least aligned with world up and keeps the most aligned one at its
    /// original size: with local z pointing up, size (0.2, 0.2, 3) and multiplier 2 become (0.4,
    /// 0.4, 3).
    /// </summary>
    private void RefreshHitboxSize()
    {
        if (damageHitbox == null || !originalBoundsCached) return;
        float horizontal = float.IsNaN(horizontalHitboxMultiplier) || float.IsInfinity(horizontalHitboxMultiplier) ? 2f : Mathf.Max(2f, horizontalHitboxMultiplier);
        // World up expressed in local space; its largest absolute component picks the vertical
        // axis, and ties go to the earlier axis.
        Vector3 verticalAxis = Quaternion.Inverse(transform.rotation) * Vector3.up;
        int vertical = Mathf.Abs(verticalAxis.y) > Mathf.Abs(verticalAxis.x) ? 1 : 0;
        if (Mathf.Abs(verticalAxis.z) > Mathf.Abs(verticalAxis[vertical])) vertical = 2;
        Vector3 multiplier = Vector3.one * horizontal;
        multiplier[vertical] = 1f;
        damageHitbox.center = originalColliderBounds.center;
        damageHitbox.size = Vector3.Max(Vector3.Scale(originalColliderBounds.size, multiplier), Vector3.one * 0.01f);
    }

    public void SetHorizontalHitboxMultiplier(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return;
        horizontalHitboxMultiplier = Mathf.Max(2f, value);
        RefreshHitboxSize();
    }

    /// <summary>
    /// Makes the body kinematic without gravity, then uses the BoxCollider on this object or builds
    /// one around all child renderers, and turns it into the single trigger hitbox.
    /// </summary>
    public void Configure(S_Platform owner)
    {
        platform = owner;
        Rigidbody body = GetComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

        BoxCollider hitbox = GetComponent<BoxCollider>();
        if (damageHitbox != null && damageHitbox != hitbox) damageHitbox.enabled = false;
        if (hitbox == null)
        {
            hitbox = gameObject.AddComponent<BoxCollider>();
            bool found = false;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 0.2f);
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                Bounds local = renderer.localBounds;
                Matrix4x4 toHitbox = transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose the sign on x, y and z, giving all eight
                    // corners of the local bounds.
                    Vector3 p = local.center + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 transformed = toHitbox.MultiplyPoint3x4(p);
                    if (!found) { bounds = new Bounds(transformed, Vector3.zero); found = true; }
                    else bounds.Encapsulate(transformed);
                }
            }
            hitbox.center = bounds.center;
            hitbox.size = bounds.size;
        }
        // Capturing only on the first run or for a new hitbox stops a repeat Configure from
        // recording an already widened size as the original.
        if (!originalBoundsCached || damageHitbox != hitbox)
        {
            originalColliderBounds = new Bounds(hitbox.center, hitbox.size);
            originalBoundsCached = true;
        }
        damageHitbox = hitbox;
        // Every other collider in the hierarchy is disabled, leaving the trigger as the only
        // contact source.
        foreach (Collider collider in GetComponentsInChildren<Collider>(true)) if (collider != damageHitbox) collider.enabled = false;
        RefreshHitboxSize();
        damageHitbox.isTrigger = true;
        Hitboxes = new Collider[] { damageHitbox };
    }

    private void OnTriggerEnter(Collider other) => TryKill(other);
    private void OnTriggerStay(Collider other) => TryKill(other);
    /// <summary>Horizontal predicate computed from the hitbox without depending on a kinematic body's Unity overlap cache.</summary>
    public bool ThreatensHorizontalPosition(Vector3 position, float radius)
    {
        if (damageHitbox == null) return false;
        GetWorldBox(out Vector3 c, out Vector3 e, out Quaternion r);
        // Summing the absolute x and z parts of the three rotated half axes gives the box's world
        // half widths, and height is ignored: an unrotated box at the origin with extents 1 and
        // position (2.5, 5, 0) gives dx 1.5, so radius 1 fails and radius 2 passes.
        Vector3 x = r * (Vector3.right * e.x), y = r * (Vector3.up * e.y), z = r * (Vector3.forward * e.z);
        float dx = Mathf.Max(0f, Mathf.Abs(position.x - c.x) - Mathf.Abs(x.x) - Mathf.Abs(y.x) - Mathf.Abs(z.x));
        float dz = Mathf.Max(0f, Mathf.Abs(position.z - c.z) - Mathf.Abs(x.z) - Mathf.Abs(y.z) - Mathf.Abs(z.z));
        return dx * dx + dz * dz <= radius * radius;
    }
    private void TryKill(Collider other)
    {
        // Contacts outside an active spear phase, or before Configure has set a platform, kill
        // nobody.
        if (platform == null || !platform.IsSpearActive || other == null) return;
        S_FirstPersonController player = other.GetComponentInParent<S_FirstPersonController>();
        if (player != null) player.Die();
    }

    public void CheckMovement(Vector3 from, Vector3 to)
    {
        if (platform == null || !platform.IsSpearActive || damageHitbox == null) return;
        RefreshHitboxSize();
        GetWorldBox(out Vector3 center, out Vector3 extents, out Quaternion rotation);

        int count = Physics.OverlapBoxNonAlloc(center, extents, overlaps, rotation, playerLayers, QueryTriggerInteraction.Collide);
        // A full buffer may have dropped hits, so the allocating query is run again and all its
        // results are handled.
        if (count == overlaps.Length)
            foreach (Collider collider in Physics.OverlapBox(center, extents, rotation, playerLayers, QueryTriggerInteraction.Collide)) TryKill(collider);
        else for (int i = 0; i < count; i++) TryKill(overlaps[i]);

        Vector3 step = to - from;
        float distance = step.magnitude;
        if (distance <= 0.00001f) return;
        count = Physics.BoxCastNonAlloc(center, extents, step / distance, sweepHits, rotation, distance, playerLayers, QueryTriggerInteraction.Collide);
        if (count == sweepHits.Length)
            foreach (RaycastHit hit in Physics.BoxCastAll(center, extents, step / distance, rotation, distance, playerLayers, QueryTriggerInteraction.Collide)) TryKill(hit.collider);
        else for (int i = 0; i < count; i++) TryKill(sweepHits[i].collider);
    }
}
