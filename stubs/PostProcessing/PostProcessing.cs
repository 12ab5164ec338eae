// Stand-in for Unity's Post Processing Stack v2 (Unity package, not rebuilt): plain holders of the effect settings, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// This holds only the value, while Post Processing's ParameterOverride also has an
    /// overrideState flag, and changing a value here affects no rendering.
    /// </summary>
    public class ParameterOverride<T>
    {
        public T value;
    }

    public sealed class FloatParameter : ParameterOverride<float>
    {
    }

    public sealed class BoolParameter : ParameterOverride<bool>
    {
    }

    public sealed class ColorParameter : ParameterOverride<Color>
    {
    }

    public class PostProcessEffectSettings : Object
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = true };
    }

    public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter saturation = new FloatParameter();
        public FloatParameter temperature = new FloatParameter();
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public ColorParameter color = new ColorParameter { value = Color.black };
    }

    // Stands for the game's profile, which holds every effect the code asks for: a missing one is added on first request.
    public sealed class PostProcessProfile : Object
    {
        private readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = (T)settings.Find(s => s is T);
            if (outSetting == null)
            {
                outSetting = (T)Activator.CreateInstance(typeof(T));
                settings.Add(outSetting);
            }
            return true;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        [SerializeField] private PostProcessProfile m_Profile;

        public PostProcessProfile profile
        {
            get { return m_Profile ?? (m_Profile = new PostProcessProfile()); }
            set { m_Profile = value; }
        }
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing
        {
            None,
            FastApproximateAntialiasing,
            SubpixelMorphologicalAntialiasing,
            TemporalAntialiasing
        }

        /// <summary>
        /// This is only stored: no anti-aliasing is applied to any camera, unlike Post Processing's
        /// PostProcessLayer.
        /// </summary>
        public Antialiasing antialiasingMode;
    }
}
