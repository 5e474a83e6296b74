// Stand-in for the game engine's renderer (the engine cannot be had here): renderers, materials, sprites and particles keep their state and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material sharedMaterial;
        [NonSerialized] private Dictionary<string, Color> block;

        internal virtual bool TryLocalBounds(out Bounds local)
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            bool has = filter != null && filter.sharedMesh != null;
            local = has ? filter.sharedMesh.bounds : default;
            return has;
        }

        public Bounds localBounds => TryLocalBounds(out Bounds local) ? local : new Bounds(Vector3.zero, Vector3.zero);

        // World box around the eight corners of the local bounds.
        public Bounds bounds
        {
            get
            {
                if (!TryLocalBounds(out Bounds local)) return new Bounds(transform.position, Vector3.zero);
                Bounds world = default;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (i == 0) world = new Bounds(p, Vector3.zero); else world.Encapsulate(p);
                }
                return world;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) foreach (var pair in block) properties.colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? null : new Dictionary<string, Color>(properties.colors);
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        internal override bool TryLocalBounds(out Bounds local)
        {
            local = sprite != null ? sprite.bounds : default;
            return sprite != null;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = { Vector3.zero, Vector3.forward };
        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Mathf.Max(0, value));
        }
        public Vector3 GetPosition(int index) => positions[index];
        public void SetPositions(Vector3[] newPositions) =>
            Array.Copy(newPositions, positions, Mathf.Min(newPositions.Length, positions.Length));
    }

    public class MaterialPropertyBlock
    {
        /// <summary>
        /// Only colors are kept, so a block here carries no floats, vectors or textures, unlike the
        /// engine's property block.
        /// </summary>
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public void Clear() => colors.Clear();
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        /// <summary>
        /// Width and height are ignored and no pixels are stored; the engine's texture keeps its
        /// size and pixel data.
        /// </summary>
        public Texture2D(int width, int height) { }
        public static Texture2D whiteTexture => white != null ? white : (white = new Texture2D(4, 4) { name = "UnityWhite" });
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Only rect, pivot and pixels per unit are kept, and the texture only lends its name; the
        /// engine's sprite also keeps the texture itself.
        /// </summary>
        private Rect area;
        private Vector2 normalizedPivot;
        private float ppu;
        public Bounds bounds => new Bounds(
            new Vector3((0.5f - normalizedPivot.x) * area.width / ppu, (0.5f - normalizedPivot.y) * area.height / ppu, 0f),
            new Vector3(area.width / ppu, area.height / ppu, 0f));

        // The pivot is given relative to the rect (0..1), as in the engine.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { area = rect, normalizedPivot = pivot, ppu = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public sealed class Shader : Object
    {
        // The host's fixed list of shaders and the properties each one declares.
        private static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            { "Universal Render Pipeline/Particles/Unlit", new[] { "_BaseColor", "_BaseMap" } },
            { "Sprites/Default", new[] { "_Color", "_MainTex" } },
        };
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        private string[] properties = new string[0];

        /// <summary>
        /// The list comes only from the fixed table in known, so a shader here declares just the
        /// two names listed for it.
        /// </summary>
        internal bool HasProperty(string property) => Array.IndexOf(properties, property) >= 0;

        public static Shader Find(string name)
        {
            if (name == null || !known.TryGetValue(name, out string[] props)) return null;
            if (!loaded.TryGetValue(name, out Shader shader) || shader == null)
                loaded[name] = shader = new Shader { name = name, properties = props };
            return shader;
        }
    }

    public class Material : Object
    {
        [Serializable] private class Property { public string name; public Color color; public Texture texture; }
        private List<Property> properties = new List<Property>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            CopyFields(source, this, new Dictionary<Object, Object>());
            name = source.name;
        }

        public bool HasProperty(string name) => shader != null && shader.HasProperty(name);

        private Property Find(string name, bool create)
        {
            Property found = properties.Find(p => p.name == name);
            if (found == null && create) properties.Add(found = new Property { name = name });
            return found;
        }

        public void SetColor(string name, Color value) => Find(name, true).color = value;
        public Color GetColor(string name) => Find(name, false)?.color ?? default;
        public void SetTexture(string name, Texture value) => Find(name, true).texture = value;
        public Texture GetTexture(string name) => Find(name, false)?.texture;
    }

    public static class Gizmos
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public enum FogMode { ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Cone = 4 }
    public enum ParticleSystemRenderMode { Billboard }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
    }

    // No particles are simulated: playing and emitting follow the clock (scaled time) from Play,
    // duration, loop and start lifetime.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        /// <summary>
        /// Only a constant is held: the engine's curve modes, random ranges and curves are absent
        /// here.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>
        /// Likewise only a single color is held, with no gradients or random ranges as in the
        /// engine.
        /// </summary>
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        internal bool loop = true, playOnAwake = true, emissionEnabled = true, shapeEnabled = true, velocityEnabled;
        internal ParticleSystemSimulationSpace simulationSpace, velocitySpace;
        internal float duration = 5f, angle = 25f, radius = 1f;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, rateOverTime = 10f, velX, velY, velZ;
        internal MinMaxGradient startColor = Color.white;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 shapePosition;
        [NonSerialized] private bool playing;
        [NonSerialized] private float playStart, stopTime = float.MaxValue;

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velX; set => s.velX = value; }
            public MinMaxCurve y { get => s.velY; set => s.velY = value; }
            public MinMaxCurve z { get => s.velZ; set => s.velZ = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        private float EmitEnd => Mathf.Min(stopTime, loop ? float.MaxValue : playStart + duration);
        // After emission ends the last particles live on for startLifetime.
        public bool isPlaying => playing && Time.time < EmitEnd + startLifetime.constant;

        private ParticleSystem[] Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                if (!s.isPlaying) s.playStart = Time.time;
                s.playing = true;
                s.stopTime = float.MaxValue;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.playing = false;
                else s.stopTime = Mathf.Min(s.stopTime, Time.time);
            }
        }
    }
}
