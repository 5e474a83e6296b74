/*
 * Drives the game from text commands. Main reads lines from the file named by the first argument,
 * or from standard input, and passes each line to Run, which picks a helper by the first word.
 * Every helper advances the engine itself through EngineHost.RunFrame with a fixed 1/60 s step, so
 * a command's effect has happened before the next line is read. Ui and Show walk the UI Toolkit
 * trees of the UIDocuments. Menu and SetMember find components by object name and reach their
 * methods and fields through reflection. Show builds a text snapshot of the panels, player, tiles,
 * lighting and pet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The host's part: loads the first scene of the build, runs frames at 60 a second and turns
/// typed lines (standard input or a file) into keyboard, mouse and editor input.
/// Usage: dotnet run --project example [-- commands.txt]
/// </summary>
public static class Program
{
    /// <summary>
    /// The fixed step of every simulated frame, so one second of waiting is 60 RunFrame calls.
    /// </summary>
    private const float Frame = 1f / 60f;

    public static int Main(string[] args)
    {
        // With no argument FirstOrDefault gives null, and commands come from the console instead
        // of a file.
        string file = args.FirstOrDefault();
        TextReader input = file != null ? new StreamReader(file) : Console.In;
        DemoScenes.Register();
        EngineHost.LoadScene(DemoScenes.Menu);
        Console.WriteLine("Scene: " + EngineHost.ActiveScene + " (type 'help' for the commands)");
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with '#' are skipped, so a command file can carry
            // notes.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Only commands read from a file are echoed, so the output reads as a transcript;
            // typed commands are already on screen.
            if (file != null) Console.WriteLine("> " + line);
            if (line == "quit") break;
            // Only these exception types become a message, and the loop goes on: a missing word
            // (IndexOutOfRange) or a bad number (Format) gives 'Could not read'. Any other
            // exception ends the program.
            try { Run(line); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is IndexOutOfRangeException || e is ArgumentException) { Console.WriteLine("Could not read: " + line); }
        }
        return 0;
    }

    /// <summary>Carries out one typed command.</summary>
    public static void Run(string line)
    {
        // Empty entries are removed, so several spaces between words still count as one separator.
        // For 'menu Door Open Lock', rest is 'Door Open Lock', the text after the command word.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = words.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
        // The command word is matched ignoring case; an unknown word prints the help line.
        switch (words[0].ToLowerInvariant())
        {
            case "wait": Wait(Number(words[1])); break;
            case "press": Hold(words[1], 0f); break;
            case "hold": Hold(words[1], Number(words[2])); break;
            // The mouse delta is applied, then one frame runs so scripts read it.
            case "mouse": InputHost.MoveMouse(new Vector2(Number(words[1]), Number(words[2]))); EngineHost.RunFrame(Frame); break;
            case "click": Hold(words.Length > 1 && words[1] == "right" ? "mouseRight" : "mouseLeft", 0f); break;
            case "ui": Console.WriteLine(Ui(rest)); EngineHost.RunFrame(Frame); break;
            // The item is rest minus the object name, so it may contain spaces: 'menu Door Open
            // Lock' runs item 'Open Lock' on object 'Door'.
            case "menu": Console.WriteLine(Menu(words[1], rest.Substring(words[1].Length).Trim())); EngineHost.RunFrame(Frame); break;
            // The value is the fourth word alone, which is why colours and vectors are written
            // 'r,g,b' without spaces.
            case "set": Console.WriteLine(SetMember(words[1], words[2], words[3])); break;
            case "show": Console.Write(Show()); break;
            default: Console.WriteLine("Commands: wait S | press KEY | hold KEY S | mouse DX DY | click [right] | ui TEXT [VALUE] | menu OBJECT ITEM | set OBJECT FIELD VALUE | show | quit"); break;
        }
    }

    /// <summary>
    /// Invariant culture makes '0.5' parse the same on any machine; text that is not a number
    /// throws FormatException, which Main reports.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    public static void Wait(float seconds)
    {
        // Seconds are rounded to whole frames, with at least one frame: 0.5 s gives 30 frames,
        // 0.01 s gives round(0.6) = 1, and 0 also gives 1.
        for (int i = Math.Max(1, (int)Math.Round(seconds / Frame)); i > 0; i--) EngineHost.RunFrame(Frame);
    }

    /// <summary>
    /// Presses keys or buttons joined by '+' ("shift+w") together for one frame, or holds them for
    /// the given seconds, then lets them all go; an unknown name presses nothing.
    /// </summary>
    public static void Hold(string controls, float seconds)
    {
        string[] names = controls.Split('+');
        // Release answers false for an unknown name and changes nothing for a key that is not held.
        string unknown = names.FirstOrDefault(name => !InputHost.Release(name));
        // An unknown name aborts before anything is pressed. Names listed before it have already
        // been released by the check.
        if (unknown != null) { Console.WriteLine("Unknown key: " + unknown); return; }
        foreach (string name in names) InputHost.Press(name);
        // A press (0 s) lasts one frame; 'hold w 0.5' keeps w down for 30 frames.
        Wait(seconds > 0f ? seconds : Frame);
        foreach (string name in names) InputHost.Release(name);
        // One more frame after the release lets scripts see the keys go up before the next
        // command, so a press takes two frames in all.
        EngineHost.RunFrame(Frame);
    }

    /// <summary>Clicks the visible, enabled button whose text starts with TEXT, or sets a toggle or slider ("ui Pausar on", "ui Velocidad 2").</summary>
    public static string Ui(string command)
    {
        // Elements are tried depth-first, document by document, and the first match returns. An
        // earlier control therefore shadows a later one that matches the same text.
        foreach (VisualElement element in Elements().Where(e => e.visibleInHierarchy && e.enabledInHierarchy))
        {
            // A button matches when its text begins with the whole command, ignoring case, so 'ui
            // Sta' clicks a button labelled 'Start'.
            if (element is UnityEngine.UIElements.Button button && Starts(button.text, command))
                return button.Click() ? "Clicked " + button.text : "Not clickable: " + button.text;
            // Toggles and sliders match the other way round: the command must begin with the first
            // word of the label, and the value is taken from the command's last word.
            if (element is Toggle toggle && toggle.label != null && Starts(command, toggle.label.Split(' ')[0]))
            {
                string value = command.Split(' ').Last().ToLowerInvariant();
                // 'on' or 'true' sets the toggle and 'off' or 'false' clears it. Any other last
                // word flips the current value, including the label word itself when no value is
                // given.
                toggle.value = value == "on" || value == "true" || (value != "off" && value != "false" && !toggle.value);
                return toggle.label + " = " + toggle.value;
            }
            if (element is Slider slider && slider.label != null && Starts(command, slider.label.Split(' ')[0]))
            {
                // With no number after the label, the last word is the label word, which fails to
                // parse; Main then prints 'Could not read'.
                slider.value = Number(command.Split(' ').Last());
                return slider.label + " = " + slider.value.ToString(CultureInfo.InvariantCulture);
            }
        }
        return "No visible, enabled control for: " + command;
    }

    /// <summary>
    /// An empty prefix never matches, so 'ui' with no text falls through to the not-found message.
    /// </summary>
    private static bool Starts(string text, string prefix) => text != null && prefix.Length > 0 && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Runs a [ContextMenu] item of a component on the named object, as the editor does.</summary>
    public static string Menu(string objectName, string item)
    {
        // Every object with that name is searched, through each component in order. The first
        // method whose ContextMenu item equals the requested item, ignoring case, runs and ends
        // the search.
        foreach (Component component in ComponentsOf(objectName))
            foreach (MethodInfo method in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (method.GetCustomAttributes<ContextMenu>().Any(m => string.Equals(m.menuItem, item, StringComparison.OrdinalIgnoreCase)))
                {
                    // The method is invoked with no arguments, as a context-menu item takes none.
                    method.Invoke(component, null);
                    return $"Ran {component.GetType().Name}/{item} on {objectName}";
                }
        return $"No menu item '{item}' on '{objectName}'";
    }

    /// <summary>
    /// The editor's inspector: sets a serialized field (a dotted path reaches into nested settings)
    /// or a component's enabled flag on the named object; the path may start with the component's
    /// type name. Colours and vectors are written "r,g,b".
    /// </summary>
    public static string SetMember(string objectName, string path, string value)
    {
        // Components are tried in turn; a component whose members do not fit the path is left and
        // the next one is tried.
        foreach (Component component in ComponentsOf(objectName))
            {
                object target = component;
                string[] parts = path.Split('.');
                // A path may start with the component's type name, e.g. S_Platform.enabled.
                int first = parts.Length > 1 && parts[0] == component.GetType().Name ? 1 : 0;
                // Each step resolves one part of the path. Every part but the last must be a field
                // holding an object; the last part may be a field or a writable public property
                // such as enabled. A missing member, or a null met along the way, ends the walk
                // for this component.
                for (int i = first; target != null; i++)
                {
                    FieldInfo field = DemoScenes.FieldOf(target.GetType(), parts[i]);
                    PropertyInfo property = field == null ? target.GetType().GetProperty(parts[i], BindingFlags.Instance | BindingFlags.Public) : null;
                    if (field == null && (property == null || !property.CanWrite)) break;
                    // A property cannot be stepped through: in the middle of a path field is null,
                    // so target becomes null and the loop ends.
                    if (i < parts.Length - 1) { target = field?.GetValue(target); continue; }
                    object converted = Convert(field != null ? field.FieldType : property.PropertyType, value);
                    if (field != null) field.SetValue(target, converted); else property.SetValue(target, converted);
                    // Example: 'set Tile S_Platform.enabled false' prints 'Tile/S_Platform.enabled
                    // = false'.
                    return $"{objectName}/{component.GetType().Name}.{string.Join(".", parts.Skip(first))} = {value}";
                }
            }
        return $"No field '{path}' on '{objectName}'";
    }

    /// <summary>Every component of every object (active or not) with the given name.</summary>
    private static IEnumerable<Component> ComponentsOf(string objectName) =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(t => t.name == objectName).SelectMany(t => t.GetComponents<Component>());

    private static object Convert(Type type, string value)
    {
        // Colours and vectors are split on commas first: '1,0.5,0' gives Color(1, 0.5, 0, 1), and
        // a fourth number sets the alpha.
        float[] n = type == typeof(Color) || type == typeof(Vector3) ? value.Split(',').Select(Number).ToArray() : null;
        if (type == typeof(Color)) return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f);
        if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
        // Enum member names are matched ignoring case.
        if (type.IsEnum) return Enum.Parse(type, value, true);
        // Every other type goes through ChangeType with the invariant culture, so a bool field
        // takes 'true' or 'False' but not 'on'.
        return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    private static IEnumerable<VisualElement> Elements()
    {
        // This overload leaves inactive objects out, so controls on an inactive UIDocument are
        // never matched.
        foreach (UIDocument document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            foreach (VisualElement element in Walk(document.rootVisualElement)) yield return element;
    }

    /// <summary>
    /// A pre-order walk: an element comes before its children, and the root itself is included.
    /// </summary>
    private static IEnumerable<VisualElement> Walk(VisualElement element)
    {
        yield return element;
        foreach (VisualElement child in element.Children())
            foreach (VisualElement nested in Walk(child)) yield return nested;
    }

    /// <summary>What the screen shows: each panel's visible text, the player and the lit tiles.</summary>
    public static string Show()
    {
        var text = new StringBuilder("== " + EngineHost.ActiveScene + " · t=" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + "s ==\n");
        foreach (UIDocument document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
        {
            var lines = new List<string>();
            Print(document.rootVisualElement, lines);
            // A document with no visible text is left out of the snapshot.
            if (lines.Count > 0) text.Append("[" + document.name + "]\n  " + string.Join("\n  ", lines) + "\n");
        }
        S_FirstPersonController player = S_FirstPersonController.instance;
        // DeltaAngle turns the camera's 0–360 local x angle into a signed pitch: 350 prints as
        // -10°.
        if (player != null)
            text.Append($"Player at {player.transform.position} facing {player.transform.eulerAngles.y:0}°, camera pitch {Mathf.DeltaAngle(0f, player.PlayerCamera.transform.localEulerAngles.x):0}°, cursor {Cursor.lockState}{(player.IsDead ? ", DEAD" : "")}\n");
        S_PlatformGridController grid = S_PlatformGridController.Instance;
        if (grid != null)
        {
            var lit = new List<string>();
            // Every grid cell is visited; a cell without an S_Platform component is skipped.
            for (int row = 0; row < grid.Rows; row++)
                for (int column = 0; column < grid.Columns; column++)
                {
                    S_Platform platform = grid.GetPlatform(row, column)?.GetComponent<S_Platform>();
                    if (platform == null) continue;
                    string state = platform.IsLightOn ? "lit " + Emission(platform) : "";
                    if (platform.IsSpearActive) state += " spear up";
                    foreach (Transform part in platform.GetComponentsInChildren<Transform>())
                        if (part.name == "FoodBowl" || part.name == "Switch") state += " " + part.name;
                    // The ?. together with == true treats a tile without a ParticleSystem as not
                    // steaming.
                    if (platform.GetComponentInChildren<ParticleSystem>()?.isPlaying == true) state += " steam";
                    if (platform.GetComponentInChildren<AudioSource>()?.isPlaying == true) state += " launch sound";
                    // Any vertical offset is shown, so a raised or sunk tile is listed even when
                    // it is dark.
                    if (platform.transform.localPosition.y != 0f) state += $" at y={platform.transform.localPosition.y:0.00}";
                    // A tile is listed when it has any state at all, not only when it is lit, for
                    // example '(2,3) spear up Switch'. 'all dark' means no tile had anything to
                    // report.
                    if (state.Length > 0) lit.Add($"({row},{column}) {state.Trim()}");
                }
            text.Append("Tiles: " + (lit.Count == 0 ? "all dark" : string.Join("; ", lit)) + "\n");
        }
        var lights = UnityEngine.Object.FindFirstObjectByType<S_GlobalVolumeLightSwitch>();
        var volume = lights != null ? lights.GetComponent<UnityEngine.Rendering.Volume>() : null;
        // The profile in use: the volume's own instance when it has one, else the shared profile.
        var profile = volume == null ? null : volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
        // The atmosphere line appears only when the light-switch object has a Volume whose profile
        // holds a ColorAdjustments override.
        if (profile != null && profile.TryGet(out UnityEngine.Rendering.Universal.ColorAdjustments grading))
            text.Append($"Atmosphere: filter {grading.colorFilter.value}, fog {(RenderSettings.fog ? RenderSettings.fogDensity.ToString("0.0000", CultureInfo.InvariantCulture) : "off")}, lights {(lights.IsLightOn ? "on" : "off")} (brightness {lights.Brightness:0.00})\n");
        PetController pet = PetController.instance;
        if (pet != null)
        {
            AudioSource[] sources = pet.GetComponentsInChildren<AudioSource>();
            // A source with no clip reads 'none'; a clip that is not playing is marked
            // '(stopped)'.
            string Playing(AudioSource a) => a.clip == null ? "none" : $"{a.clip.name}{(a.isPlaying ? "" : " (stopped)")} vol {a.volume:0.00}";
            // Expects at least two AudioSources under the pet: the first is reported as music and
            // the second as the effect.
            text.Append($"Pet sprite: {pet.GetComponentInChildren<SpriteRenderer>()?.sprite?.name ?? "none"}; music: {Playing(sources[0])}; effect: {Playing(sources[1])}\n");
        }
        return text.ToString();
    }

    /// <summary>The emission colour that the tile's Light renderer was given.</summary>
    public static Color Emission(S_Platform platform)
    {
        var block = new MaterialPropertyBlock();
        // includeInactive is true, so the renderer is still found while the light object is
        // switched off, and the colour last set can be read.
        platform.LightObject.GetComponentInChildren<Renderer>(true).GetPropertyBlock(block);
        return block.GetColor("_EmissionColor");
    }

    private static void Print(VisualElement element, List<string> lines)
    {
        // An invisible element hides its whole subtree.
        if (!element.visibleInHierarchy) return;
        // Controls print as one line each, and their inner elements are not visited.
        switch (element)
        {
            case UnityEngine.UIElements.Button button: lines.Add("[" + button.text + "]" + (button.enabledInHierarchy ? "" : " (disabled)")); return;
            case Label label: if (!string.IsNullOrEmpty(label.text)) lines.Add(label.text.Replace("\n", "\n  ")); return;
            case Toggle toggle: lines.Add((toggle.value ? "[x] " : "[ ] ") + toggle.label); return;
            case Slider slider: lines.Add(slider.label + ": " + slider.value.ToString("0.##", CultureInfo.InvariantCulture)); return;
            case ProgressBar bar: lines.Add(bar.title); return;
        }
        List<VisualElement> children = element.Children().ToList();
        // A row of plain labels (key and value) reads on one line.
        if (children.Count == 2 && children.All(c => c.GetType() == typeof(Label)))
        {
            // Hidden or empty labels are dropped, so a row with an empty value prints only its
            // key. Only elements whose type is exactly Label form such a row.
            lines.Add(string.Join(": ", children.Where(c => c.visibleInHierarchy && ((Label)c).text != "").Select(c => ((Label)c).text)).Replace("\n", "\n  "));
            return;
        }
        // Any other container is walked into, child by child.
        foreach (VisualElement child in children) Print(child, lines);
    }
}
