/*
 * Builds a runtime debug panel with UI Toolkit on the same GameObject as PetController, so that
 * its PetLogic can be watched and driven by hand. OnEnable builds the element tree in code, and
 * Update rebinds to controller.Logic whenever that reference changes. Update also redraws every
 * label and button state at most ten times per unscaled second. The PetLogic events it subscribes
 * to are written into a rolling history of 40 lines, and each button calls a controller method and
 * then redraws at once. While the panel is visible, it frees the cursor every frame and disables
 * chosen behaviours, and it restores both when the panel is hidden or the component is disabled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

[DisallowMultipleComponent]
[RequireComponent(typeof(PetController), typeof(UIDocument))]
public sealed class PetDebugUI : MonoBehaviour
{
    /// <summary>
    /// Left unassigned, it is filled from the required PetController in OnEnable.
    /// </summary>
    [SerializeField] private PetController controller;
    [Tooltip("Optional player scripts to suspend while the test interface is visible.")]
    [SerializeField] private Behaviour[] disableWhileVisible = System.Array.Empty<Behaviour>();

    private UIDocument document;
    /// <summary>
    /// Non-null only when this component created the PanelSettings itself, so OnDisable destroys
    /// only what it made and leaves an assigned asset alone.
    /// </summary>
    private PanelSettings ownedPanel;
    /// <summary>
    /// The PetLogic whose events are currently subscribed; Update compares it to controller.Logic
    /// every frame to detect a swap.
    /// </summary>
    private PetLogic observed;
    /// <summary>
    /// Snapshot of the balance values shown in card 04, retaken on bind, on every cycle start and
    /// on every happiness change.
    /// </summary>
    private PetLogic.Settings configuration;
    private readonly Queue<string> history = new Queue<string>();
    /// <summary>
    /// Maps each suspended behaviour to the enabled flag it had before suspension, so that
    /// ReleaseInput restores that value rather than forcing true.
    /// </summary>
    private readonly Dictionary<Behaviour, bool> suspended = new Dictionary<Behaviour, bool>();
    private VisualElement screen;
    private Label status, state, need, cycle, timer, activity, miniGame, action, anger, hint;
    private Label needBag, hungerBag, boredomBag, sleepBag, balance, log;
    private ProgressBar happiness;
    private Button feed, play, sleep, success, failure, cancel, step;
    private Toggle pause;
    private Slider speed;
    /// <summary>
    /// Starts true, so the first OnEnable shows the panel and captures input straight away.
    /// </summary>
    private bool visible = true, cursorCaptured;
    /// <summary>
    /// Cursor state saved when input is captured and put back by ReleaseInput.
    /// </summary>
    private CursorLockMode previousLock;
    private bool previousCursorVisible;
    private float nextRefresh;

    private void OnEnable()
    {
        if (controller == null) controller = GetComponent<PetController>();
        document = GetComponent<UIDocument>();
        // A scaling panel is created only when none is assigned; a match of .5 weights width and
        // height equally against the 1280x800 reference.
        if (document.panelSettings == null)
        {
            ownedPanel = ScriptableObject.CreateInstance<PanelSettings>();
            ownedPanel.name = "Pet debug runtime panel";
            ownedPanel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            ownedPanel.referenceResolution = new Vector2Int(1280, 800);
            ownedPanel.match = .5f;
            ownedPanel.sortingOrder = 100;
            ownedPanel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("PetDebugTheme");
            document.panelSettings = ownedPanel;
        }
        // BuildUI has to run first, because ApplyVisibility dereferences screen.
        BuildUI();
        ApplyVisibility();
    }

    private void Update()
    {
        // Keyboard.current is null when no keyboard is present, and F2 toggling is then skipped.
        if (Keyboard.current != null && Keyboard.current.f2Key.wasPressedThisFrame)
        {
            visible = !visible;
            ApplyVisibility();
        }
        // Also fires when Logic becomes null, which unsubscribes from the old instance.
        if (observed != controller.Logic) Bind(controller.Logic);
        // Unscaled time keeps the 0.1 s redraw interval running even when Time.timeScale is 0.
        if (Time.unscaledTime >= nextRefresh)
        {
            Refresh();
            nextRefresh = Time.unscaledTime + .1f;
        }
    }
    private void LateUpdate()
    {
        // LateUpdate runs after every Update in the frame, so this overrides any cursor lock that
        // other scripts set while the panel is shown.
        if (!visible) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
    private void OnDisable()
    {
        // Unsubscribes every handler so the old PetLogic keeps no reference to this component.
        Bind(null);
        ReleaseInput();
        // BuildUI adds a new tree on each OnEnable, so the old tree is removed here to avoid
        // stacking two panels after a re-enable.
        screen?.RemoveFromHierarchy();
        if (ownedPanel != null)
        {
            // The document drops its reference before the created asset is destroyed.
            document.panelSettings = null;
            Destroy(ownedPanel);
            ownedPanel = null;
        }
    }
    private void ApplyVisibility()
    {
        screen.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        if (!visible)
        {
            ReleaseInput();
            return;
        }
        // Without this guard, a second call would save the forced None/visible cursor as the state
        // to restore.
        if (cursorCaptured) return;
        previousLock = Cursor.lockState;
        previousCursorVisible = Cursor.visible;
        cursorCaptured = true;
        foreach (Behaviour target in disableWhileVisible)
        {
            // ContainsKey skips duplicates in the array, so a repeated entry cannot record false
            // over its real original state.
            if (target == null || target == this || target == controller || target == document || suspended.ContainsKey(target)) continue;
            suspended[target] = target.enabled;
            target.enabled = false;
        }
    }
    private void ReleaseInput()
    {
        // Behaviours destroyed in the meantime compare equal to null under Unity's rules and are
        // skipped.
        foreach (KeyValuePair<Behaviour, bool> pair in suspended) if (pair.Key != null) pair.Key.enabled = pair.Value;
        suspended.Clear();
        // Suspended behaviours are restored even when no cursor state was captured.
        if (!cursorCaptured) return;
        Cursor.lockState = previousLock;
        Cursor.visible = previousCursorVisible;
        cursorCaptured = false;
    }

    private void BuildUI()
    {
        screen = new VisualElement { name = "pet-debug" };
        StyleSheet sheet = Resources.Load<StyleSheet>("PetDebugUI");
        if (sheet != null) screen.styleSheets.Add(sheet);
        document.rootVisualElement.Add(screen);

        VisualElement header = new VisualElement();
        header.AddToClassList("header");
        screen.Add(header);
        header.Add(new Label("PET / LABORATORIO DE GAMEPLAY") { name = "title" });
        header.Add(new Label("F2 · mostrar / ocultar  |  Solo interfaz de prueba") { name = "subtitle" });
        status = new Label();
        status.AddToClassList("status");
        header.Add(status);

        // The two card columns sit inside one vertical scroll view, so the panel scrolls when the
        // cards outgrow the screen.
        ScrollView body = new ScrollView(ScrollViewMode.Vertical);
        body.AddToClassList("body-scroll");
        screen.Add(body);
        VisualElement columns = new VisualElement();
        columns.AddToClassList("columns");
        body.Add(columns);
        VisualElement left = new VisualElement();
        left.AddToClassList("column");
        columns.Add(left);
        VisualElement right = new VisualElement();
        right.AddToClassList("column");
        columns.Add(right);

        VisualElement stateCard = Card(left, "01 / Estado de la mascota");
        // Range 0..100 matches the happiness value that Refresh writes.
        happiness = new ProgressBar { lowValue = 0, highValue = 100 };
        stateCard.Add(happiness);
        state = Row(stateCard, "Estado");
        need = Row(stateCard, "Necesidad activa");
        cycle = Row(stateCard, "Ciclo");
        timer = Row(stateCard, "Tiempo del estado");
        anger = Row(stateCard, "Motivo del enojo");
        hint = new Label();
        hint.AddToClassList("hint");
        stateCard.Add(hint);

        VisualElement activityCard = Card(left, "02 / Actividad en ejecución");
        activity = Row(activityCard, "Activity ID");
        miniGame = Row(activityCard, "Minijuego");
        action = Row(activityCard, "Acción");

        VisualElement bags = Card(left, "03 / Bolsas · próximos elementos");
        needBag = Row(bags, "Necesidades"); hungerBag = Row(bags, "Hambre"); boredomBag = Row(bags, "Aburrimiento"); sleepBag = Row(bags, "Sueño");
        bags.Add(Note("Una bolsa vacía se recarga y baraja en la próxima selección."));
        balance = new Label(); balance.AddToClassList("hint"); Card(left, "04 / Balance aplicado").Add(balance);

        VisualElement controls = Card(right, "05 / Elegir una acción");
        controls.Add(Note("Solo Waiting. Una elección incorrecta baja la felicidad y provoca enojo."));
        // Each Control wraps its callback with a Refresh, so buttons enable and disable at once
        // instead of after the next 0.1 s tick.
        feed = Control(controls, "ALIMENTAR", controller.Feed);
        play = Control(controls, "JUGAR", controller.Play);
        sleep = Control(controls, "DORMIR", controller.Sleep);

        VisualElement resolve = Card(right, "06 / Resolver el minijuego");
        resolve.Add(Note("Solo InActivity. Simula el resultado de la actividad actual."));
        success = Control(resolve, "ÉXITO · aplicar recompensa", controller.SimulateSuccess, "positive");
        failure = Control(resolve, "FALLO · enojo y represalia", controller.SimulateFailure, "negative");
        cancel = Control(resolve, "CANCELAR · conservar necesidad", controller.SimulateCancellation);

        VisualElement simulation = Card(right, "07 / Tiempo y nuevo intento");
        pause = new Toggle("Pausar simulación");
        // Redraws right away because the step button and the status text depend on the paused
        // state.
        pause.RegisterValueChangedCallback(evt => { controller.SetPaused(evt.newValue); Refresh(); });
        simulation.Add(pause);
        // Range 0..5; the value goes straight to the controller, and Refresh later resyncs the
        // slider from controller.SimulationSpeed.
        speed = new Slider("Velocidad", 0, 5);
        speed.showInputField = true;
        speed.RegisterValueChangedCallback(evt => controller.SetSimulationSpeed(evt.newValue));
        simulation.Add(speed);
        step = Control(simulation, "AVANZAR 1 SEGUNDO · requiere pausa", controller.AdvanceOneSecond);
        Control(simulation, "REINICIAR MASCOTA", controller.InitializePet, "negative");
        simulation.Add(Note("F2 oculta la interfaz. Ocultarla no pausa la simulación."));

        // Added to the scroll content rather than to a column, so the log spans the full width
        // below both columns.
        VisualElement logCard = Card(body.contentContainer, "08 / Historial de eventos · últimos 40");
        Control(logCard, "LIMPIAR HISTORIAL", () => { history.Clear(); UpdateLog(); });
        log = new Label(); log.AddToClassList("event-log"); logCard.Add(log);
        AddLog("Panel preparado. Esperando inicialización de PetController.");
    }
    private static VisualElement Card(VisualElement parent, string title) { var card = new VisualElement(); card.AddToClassList("card"); parent.Add(card); var label = new Label(title); label.AddToClassList("card-title"); card.Add(label); return card; }
    /// <summary>
    /// Returns only the value label, which starts as a dash until Refresh writes to it.
    /// </summary>
    private static Label Row(VisualElement parent, string title) { var row = new VisualElement(); row.AddToClassList("data-row"); parent.Add(row); var key = new Label(title); key.AddToClassList("data-key"); row.Add(key); var value = new Label("—"); value.AddToClassList("data-value"); row.Add(value); return value; }
    private static Label Note(string text) { var label = new Label(text); label.AddToClassList("note"); return label; }
    /// <summary>
    /// The optional variant adds a second USS class, such as positive or negative, for styling.
    /// </summary>
    private Button Control(VisualElement parent, string title, System.Action callback, string variant = null) { var button = new Button(() => { callback(); Refresh(); }) { text = title }; button.AddToClassList("control"); if (variant != null) button.AddToClassList(variant); parent.Add(button); return button; }

    /// <summary>
    /// Handlers are removed from the old instance before being added to the new one, so no event is
    /// logged twice or from a stale PetLogic.
    /// </summary>
    private void Bind(PetLogic pet)
    {
        if (observed != null)
        {
            observed.StateChanged -= OnState; observed.CycleStarted -= OnCycle;
            observed.HappinessChanged -= OnHappiness; observed.ActivityRequested -= OnActivity;
            observed.ActivityCancellationRequested -= OnCancellation; observed.RetaliationRequested -= OnRetaliation; observed.Victory -= OnVictory;
        }
        observed = pet;
        if (observed == null) return;
        observed.StateChanged += OnState; observed.CycleStarted += OnCycle;
        observed.HappinessChanged += OnHappiness; observed.ActivityRequested += OnActivity;
        observed.ActivityCancellationRequested += OnCancellation; observed.RetaliationRequested += OnRetaliation; observed.Victory += OnVictory;
        configuration = observed.GetSettingsSnapshot();
        AddLog("Conectado a PetLogic. Estado: " + observed.CurrentState);
    }
    private void OnState(PetLogic.State value) => AddLog("Estado → " + value);
    /// <summary>
    /// The snapshot is retaken here, and on happiness changes, so the balance card follows any
    /// change in settings.
    /// </summary>
    private void OnCycle(int number, PetLogic.Need value) { configuration = observed.GetSettingsSnapshot(); AddLog("Ciclo " + number + " · necesidad: " + NeedName(value)); }
    private void OnHappiness(float value) { configuration = observed.GetSettingsSnapshot(); AddLog("Felicidad → " + value.ToString("0.#") + "%"); }
    private void OnActivity(int id, PetLogic.Need needValue, PetLogic.CareAction actionValue, string game) => AddLog("Minijuego solicitado · #" + id + " · " + game + " · " + actionValue);
    private void OnCancellation(int id) => AddLog("Reinicio: cancelar actividad #" + id);
    private void OnRetaliation(PetLogic.AngerReason reason) => AddLog("REPRESALIA solicitada · " + reason);
    private void OnVictory() => AddLog("VICTORIA · apagar máquina y desbloquear tesoro externamente");
    private void Refresh()
    {
        // Refresh can be reached before BuildUI has created the labels; status acts as the marker
        // that they exist.
        if (status == null) return;
        bool initialized = observed != null && observed.IsInitialized;
        // Feed, play and sleep are enabled only in Waiting, and the three outcome buttons only in
        // InActivity.
        bool waiting = initialized && observed.CurrentState == PetLogic.State.Waiting;
        bool active = initialized && observed.CurrentState == PetLogic.State.InActivity;
        feed.SetEnabled(waiting); play.SetEnabled(waiting); sleep.SetEnabled(waiting);
        success.SetEnabled(active); failure.SetEnabled(active); cancel.SetEnabled(active);
        // The WithoutNotify setters stop the toggle and slider callbacks from echoing these values
        // back into the controller.
        pause.SetValueWithoutNotify(controller.Paused); speed.SetValueWithoutNotify(controller.SimulationSpeed);
        // Single-second stepping is offered only while the simulation is paused and the pet has
        // not reached Completed.
        step.SetEnabled(initialized && controller.Paused && observed.CurrentState != PetLogic.State.Completed);
        status.text = !initialized ? "ESPERANDO INICIALIZACIÓN" : observed.CurrentState == PetLogic.State.Completed ? "OBJETIVO COMPLETADO" : controller.Paused ? "SIMULACIÓN PAUSADA" : "SIMULACIÓN EN CURSO";
        if (!initialized) return;
        // Takes a snapshot if none exists yet, so the balance card fills on the first redraw.
        configuration ??= observed.GetSettingsSnapshot();
        happiness.value = observed.Happiness; happiness.title = "FELICIDAD · " + observed.Happiness.ToString("0.#") + " / 100";
        state.text = observed.CurrentState.ToString(); need.text = observed.ActiveNeed.HasValue ? NeedName(observed.ActiveNeed.Value) : "—";
        // Example: in Waiting with 12.34 s left the timer reads "12.3 s"; InActivity shows a
        // wait-for-external-result text, and Completed shows a finished text.
        cycle.text = observed.CycleNumber.ToString(); timer.text = !active && observed.CurrentState != PetLogic.State.Completed ? observed.StateTimeRemaining.ToString("0.0") + " s" : (observed.CurrentState == PetLogic.State.Completed ? "Finalizado" : "Esperando resultado externo");
        activity.text = observed.ActiveActivityId?.ToString() ?? "—"; miniGame.text = observed.ActiveMiniGameId ?? "—"; action.text = observed.ActiveAction?.ToString() ?? "—";
        anger.text = observed.LastAngerReason?.ToString() ?? "—";
        // In Waiting, the hint reveals the correct button for the active need through
        // CorrectAction.
        hint.text = waiting ? "Respuesta correcta (debug): " + CorrectAction(observed.ActiveNeed.Value) : active ? "Elige un resultado en la sección 06. El tiempo de espera está detenido." : (observed.CurrentState == PetLogic.State.Completed ? "Victoria emitida. La lógica ya no acepta acciones." : "La reacción terminará al agotarse el tiempo del estado.");
        // The remaining needs are turned into display names before being joined like the mini-game
        // lists.
        PetLogic.Need[] remaining = observed.GetRemainingNeeds(); string[] names = new string[remaining.Length]; for (int i = 0; i < names.Length; i++) names[i] = NeedName(remaining[i]);
        needBag.text = BagText(names); hungerBag.text = BagText(observed.GetRemainingMiniGames(PetLogic.Need.Hunger)); boredomBag.text = BagText(observed.GetRemainingMiniGames(PetLogic.Need.Boredom)); sleepBag.text = BagText(observed.GetRemainingMiniGames(PetLogic.Need.Sleepiness));
        if (configuration != null) balance.text = "Felicidad inicial: " + configuration.InitialHappiness + " · recompensa: +" + configuration.HappinessReward + "\nError de acción: −" + configuration.WrongActionPenalty + " · fallo: −" + configuration.FailedActivityPenalty + " · timeout: −" + configuration.TimeoutPenalty + "\nEspera: " + configuration.WaitingDuration + " s · feliz: " + configuration.HappyDuration + " s · enojo: " + configuration.AngryDuration + " s · represalia: " + configuration.RetaliationDuration + " s\nHambre: " + string.Join(", ", configuration.HungerMiniGames) + "\nAburrimiento: " + string.Join(", ", configuration.BoredomMiniGames) + "\nSueño: " + string.Join(", ", configuration.SleepinessMiniGames);
    }
    /// <summary>
    /// Each line is stamped with unscaled time, e.g. "[12.0s] ...", and the oldest entries are
    /// dropped once the count passes 40.
    /// </summary>
    private void AddLog(string message) { history.Enqueue("[" + Time.unscaledTime.ToString("0.0") + "s] " + message); while (history.Count > 40) history.Dequeue(); UpdateLog(); }
    private void UpdateLog() { if (log != null) log.text = string.Join("\n", history.ToArray()); }
    /// <summary>
    /// An empty bag shows a note that it refills on the next selection; otherwise items are joined
    /// in order with arrows.
    /// </summary>
    private static string BagText(string[] values) => values.Length == 0 ? "Vacía · recarga en la próxima selección" : string.Join(" → ", values);
    /// <summary>
    /// Any need that is neither Boredom nor Hunger is shown with the sleep name.
    /// </summary>
    private static string NeedName(PetLogic.Need value) => value == PetLogic.Need.Boredom ? "Aburrimiento" : value == PetLogic.Need.Hunger ? "Hambre" : "Sueño";
    /// <summary>
    /// Boredom maps to the play button, Hunger to feed, and anything else to sleep.
    /// </summary>
    private static string CorrectAction(PetLogic.Need value) => value == PetLogic.Need.Boredom ? "JUGAR" : value == PetLogic.Need.Hunger ? "ALIMENTAR" : "DORMIR";
}
