// Stand-in for the game engine's UI toolkit (the engine cannot be had here): a plain tree of
// elements that keeps what the scripts set (text, values, classes, style); nothing is laid out or
// drawn. The host reads the tree from UIDocument.rootVisualElement and clicks buttons with Click().
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum TextAnchor { UpperCenter = 1, MiddleCenter = 4 }
    public enum FontStyle { Bold = 1 }
}

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Position { Absolute = 1 }
    public enum PickingMode { Ignore = 1 }
    public enum Justify { Center = 1 }
    public enum Align { Center = 2 }
    public enum PanelScaleMode { ScaleWithScreenSize = 2 }
    public enum ScrollViewMode { Vertical }
    public enum LengthUnit { Pixel, Percent }

    /// <summary>Shows a tree of elements; its root exists from the first read on.</summary>
    public class UIDocument : Behaviour
    {
        private VisualElement root;
        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement => root ??= new VisualElement { name = "rootVisualElement", document = this };
    }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public float match { get; set; }
        public float sortingOrder { get; set; }
        public ThemeStyleSheet themeStyleSheet { get; set; }
    }

    /// <summary>A style sheet found as a .uss file (nothing reads its rules).</summary>
    public class StyleSheet : ScriptableObject, IResourceFile
    {
        protected virtual string extension => ".uss";
        bool IResourceFile.LoadFile(string path) => string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A theme read from a .tss file.</summary>
    public class ThemeStyleSheet : StyleSheet { protected override string extension => ".tss"; }

    public sealed class VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> sheets = new List<StyleSheet>();
        public void Add(StyleSheet sheet) { if (sheet == null) throw new ArgumentNullException(nameof(sheet)); if (!sheets.Contains(sheet)) sheets.Add(sheet); }
    }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value { get; }
        public LengthUnit unit { get; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    public struct StyleLength
    {
        public StyleLength(Length value) { this.value = value; }
        public Length value { get; }
        public static implicit operator StyleLength(float value) => new StyleLength(value);
        public static implicit operator StyleLength(Length value) => new StyleLength(value);
    }

    /// <summary>An enum style value: compare with `style.display == DisplayStyle.None` or read `.value`.</summary>
    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T value) { this.value = value; }
        public T value { get; }
        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
    }

    public struct StyleColor
    {
        public StyleColor(Color value) { this.value = value; }
        public Color value { get; }
        public static implicit operator StyleColor(Color value) => new StyleColor(value);
    }

    public struct StyleFont
    {
        public StyleFont(Font value) { this.value = value; }
        public Font value { get; }
        public static implicit operator StyleFont(Font value) => new StyleFont(value);
    }

    /// <summary>The engine's inline style (IStyle): stores what is set.</summary>
    public sealed class InlineStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength top { get; set; }
        public StyleLength left { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleFont unityFont { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
    }

    public class VisualElement
    {
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        internal UIDocument document; // set on a document's root only

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        /// <summary>Where Add puts children: the element itself, or an inner element (ScrollView).</summary>
        public virtual VisualElement contentContainer => this;
        public InlineStyle style { get; } = new InlineStyle();
        public VisualElementStyleSheetSet styleSheets { get; } = new VisualElementStyleSheetSet();
        public PickingMode pickingMode { get; set; }

        /// <summary>The element's own (hierarchy) children, in order.</summary>
        public IEnumerable<VisualElement> Children() => children.AsReadOnly();

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (contentContainer != this) { contentContainer.Add(child); return; }
            AddToHierarchy(child);
        }
        private protected void AddToHierarchy(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            children.Add(child);
        }
        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;

        /// <summary>Stand-in helper: false when this element or an ancestor has display None, or when
        /// the tree's document is disabled, inactive or destroyed.</summary>
        public bool visibleInHierarchy =>
            style.display != DisplayStyle.None &&
            (parent != null ? parent.visibleInHierarchy : document is null || (document != null && document.isActiveAndEnabled));
    }

    public abstract class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public Button(Action clickEvent) { if (clickEvent != null) clicked += clickEvent; }
        public event Action clicked;

        /// <summary>Stand-in host method: a click as the user makes it. The callbacks run only when the
        /// button is enabled and visible in the hierarchy; returns whether they ran.</summary>
        public bool Click()
        {
            if (!enabledInHierarchy || !visibleInHierarchy) return false;
            clicked?.Invoke();
            return true;
        }
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class ChangeEvent<T>
    {
        public ChangeEvent(T newValue) { this.newValue = newValue; }
        public T newValue { get; }
    }

    /// <summary>A labelled value: setting value fires the change callbacks when it changes;
    /// SetValueWithoutNotify fires nothing.</summary>
    public abstract class BaseField<T> : VisualElement
    {
        private readonly List<EventCallback<ChangeEvent<T>>> callbacks = new List<EventCallback<ChangeEvent<T>>>();
        private T current;
        protected BaseField(string label) { this.label = label; }
        public string label { get; }

        public T value
        {
            get => current;
            set
            {
                T next = Coerce(value);
                if (EqualityComparer<T>.Default.Equals(current, next)) return;
                var change = new ChangeEvent<T>(next);
                current = next;
                foreach (EventCallback<ChangeEvent<T>> callback in callbacks.ToArray()) callback(change);
            }
        }
        public void SetValueWithoutNotify(T newValue) => current = Coerce(newValue);
        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<T>> callback) { if (callback != null && !callbacks.Contains(callback)) callbacks.Add(callback); }
        private protected virtual T Coerce(T candidate) => candidate;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label) : base(label) { }
    }

    /// <summary>A float between start and end (either order); values are clamped.</summary>
    public class Slider : BaseField<float>
    {
        private float low, high;
        public Slider(string label, float start = 0f, float end = 10f) : base(label) { low = start; high = end; SetValueWithoutNotify(value); }
        public bool showInputField { get; set; }
        private protected override float Coerce(float candidate) => Math.Clamp(candidate, Math.Min(low, high), Math.Max(low, high));
    }

    public class ProgressBar : VisualElement
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public float value { get; set; }
        public string title { get; set; }
    }

    /// <summary>Children added to a ScrollView go into its inner content container.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement content = new VisualElement { name = "unity-content-container" };
        public ScrollView(ScrollViewMode scrollViewMode) { mode = scrollViewMode; AddToHierarchy(content); }
        public ScrollViewMode mode { get; }
        public override VisualElement contentContainer => content;
    }
}
