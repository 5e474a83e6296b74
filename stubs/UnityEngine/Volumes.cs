// Stand-in for the game engine's post-processing volumes (the engine cannot be had here): volumes, profiles and parameters keep their values, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority, weight = 1f;
        public VolumeProfile sharedProfile;
        [NonSerialized] private VolumeProfile instance;

        public bool HasInstantiatedProfile() => instance != null;

        // Reading it the first time clones the shared profile (and each of its components), so
        // changes made through it never reach the shared asset.
        public VolumeProfile profile
        {
            get
            {
                if (instance != null) return instance;
                instance = sharedProfile != null ? Object.Instantiate(sharedProfile) : ScriptableObject.CreateInstance<VolumeProfile>();
                if (sharedProfile != null)
                {
                    instance.name = sharedProfile.name;
                    instance.components = new List<VolumeComponent>();
                    foreach (VolumeComponent component in sharedProfile.components)
                        instance.components.Add(component != null ? Object.Instantiate(component) : null);
                }
                return instance;
            }
            set => instance = value;
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet(out T _)) throw new InvalidOperationException("Component already exists in the volume");
            T component = ScriptableObject.CreateInstance<T>();
            foreach (VolumeParameter parameter in component.parameters) parameter.overrideState = overrides;
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
                if (c != null && c.GetType() == typeof(T)) { component = (T)c; return true; }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        // Found anew on each read from the instance's fields, so a clone lists its own parameters.
        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                for (Type t = GetType(); t != typeof(VolumeComponent); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list.AsReadOnly();
            }
        }
    }

    [Serializable]
    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        [SerializeField] protected T m_Value;
        protected VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public T value { get => m_Value; set => m_Value = value; }
    }

    [Serializable]
    public class ColorParameter : VolumeParameter<Color>
    {
        private ColorParameter() { }
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    [Serializable]
    public class FloatParameter : VolumeParameter<float>
    {
        protected FloatParameter() { }
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// URP's ColorAdjustments also declares contrast, hueShift and saturation; this stub keeps only
    /// postExposure and colorFilter, so its parameters list has two entries.
    /// </summary>
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
    }
}
