// Stand-in for the engine's (Unity's) curves and gradients, particle systems (settings only;
// nothing is emitted or drawn), audio clips that hold their samples, audio sources (settings only;
// no sound is output), mixer groups, and UnityEvent/UnityAction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_Keys;
        public AnimationCurve(params Keyframe[] keys) { m_Keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public AnimationCurve() : this(new Keyframe[0]) { }
        public Keyframe[] keys => (Keyframe[])m_Keys.Clone();
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public class Gradient
    {
        // nothing reads the keys back: there is no renderer
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    // ---- particles ----
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh }
    public enum ParticleSystemRenderSpace { View, World }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D }
    public enum ParticleSystemCollisionQuality { High, Medium }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }
        public struct MinMaxGradient
        {
            public Gradient gradient; public Color color;
            public MinMaxGradient(Gradient g) { gradient = g; color = Color.white; }
            public MinMaxGradient(Color c) { gradient = null; color = c; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public Vector3 rotation3D { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
        /// <summary>
        /// The modules here are classes rather than the structs Unity uses. Each module property
        /// therefore returns the same object every time, and that object stores the settings
        /// itself. A chained assignment such as main.loop = false compiles and works here, while
        /// Unity rejects it at compile time.
        /// </summary>
        public class MainModule
        {
            public bool loop = true, playOnAwake = true, startSize3D, startRotation3D;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve gravityModifier, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation;
        }
        public class EmissionModule { public bool enabled = true; }
        public class ShapeModule { public bool enabled = true; }
        public class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality;
            public MinMaxCurve bounce = 1f, dampen, lifetimeLoss;
            public float radiusScale = 1f;
        }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public class LimitVelocityOverLifetimeModule { public bool enabled; public float dampen; public MinMaxCurve limit = 1f; }
        public class TextureSheetAnimationModule { public bool enabled; public int numTilesX = 1, numTilesY = 1, cycleCount = 1; public ParticleSystemAnimationType animation; public MinMaxCurve frameOverTime; }
        public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z; }

        MainModule m_Main = new MainModule();
        EmissionModule m_Emission = new EmissionModule();
        ShapeModule m_Shape = new ShapeModule();
        CollisionModule m_Collision = new CollisionModule();
        SizeOverLifetimeModule m_Size = new SizeOverLifetimeModule();
        ColorOverLifetimeModule m_Color = new ColorOverLifetimeModule();
        LimitVelocityOverLifetimeModule m_Limit = new LimitVelocityOverLifetimeModule();
        TextureSheetAnimationModule m_Sheet = new TextureSheetAnimationModule();
        RotationOverLifetimeModule m_Rot = new RotationOverLifetimeModule();

        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public CollisionModule collision => m_Collision;
        public SizeOverLifetimeModule sizeOverLifetime => m_Size;
        public ColorOverLifetimeModule colorOverLifetime => m_Color;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => m_Limit;
        public TextureSheetAnimationModule textureSheetAnimation => m_Sheet;
        public RotationOverLifetimeModule rotationOverLifetime => m_Rot;

        // there is no renderer: playing, stopping and emitting show nothing
        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { }
        public void Emit(int count) { }
        public void Emit(EmitParams p, int count) { }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Mesh mesh { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    // ---- audio ----
    public enum AudioDataLoadState { Unloaded, Loaded }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        float[] m_Data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels, n = Math.Min(data.Length, m_Data.Length - start);
            if (start < 0 || n < 0) return false;
            Array.Copy(data, 0, m_Data, start, n);
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels, n = Math.Min(data.Length, m_Data.Length - start);
            if (start < 0 || n < 0) return false;
            Array.Copy(m_Data, start, data, 0, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        // there is no audio output: nothing reads the play position back
        public float time { set { } }
        public void Play() { }
        public void Stop() { }
    }

    public class AudioListener : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);

    // runtime listeners are not serialized, so a copied object's event starts empty
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] List<UnityAction> m_Calls;
        List<UnityAction> Calls => m_Calls ??= new List<UnityAction>();
        public void AddListener(UnityAction call) => Calls.Add(call);
        public void Invoke() { foreach (UnityAction a in Calls.ToArray()) a(); }
    }
}
