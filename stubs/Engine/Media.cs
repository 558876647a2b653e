// Stand-in for the engine's (Unity's) curves and gradients, particle systems (settings and emitted
// counts; nothing is drawn), audio clips that hold their samples, audio sources that play in
// simulated time (no sound is output), mixer groups, and UnityEvent/UnityAction.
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

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_Keys;
        public AnimationCurve(params Keyframe[] keys) { m_Keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public AnimationCurve() : this(new Keyframe[0]) { }
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public int length => m_Keys.Length;
        public Keyframe this[int i] => m_Keys[i];
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe k) { var l = m_Keys.ToList(); l.Add(k); m_Keys = l.OrderBy(x => x.time).ToArray(); return Array.IndexOf(m_Keys, k); }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => new AnimationCurve(new Keyframe(t0, v), new Keyframe(t1, v));

        // cubic Hermite between keys, clamped outside them
        public float Evaluate(float t)
        {
            if (m_Keys.Length == 0) return 0f;
            if (t <= m_Keys[0].time) return m_Keys[0].value;
            Keyframe last = m_Keys[m_Keys.Length - 1];
            if (t >= last.time) return last.value;
            int i = 0;
            while (t > m_Keys[i + 1].time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float u = (t - a.time) / dt, u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * a.value + (u3 - 2 * u2 + u) * dt * a.outTangent + (-2 * u3 + 3 * u2) * b.value + (u3 - u2) * dt * b.inTangent;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Color.Clone(); set => m_Color = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alpha.Clone(); set => m_Alpha = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float t)
        {
            Color c = Pick(m_Color.Select(k => (k.time, k.color)).ToArray(), t, Color.Lerp);
            float a = Pick(m_Alpha.Select(k => (k.time, k.alpha)).ToArray(), t, Mathf.Lerp);
            c.a = a;
            return c;
        }
        T Pick<T>((float time, T v)[] keys, float t, Func<T, T, float, T> lerp)
        {
            if (keys.Length == 0) return default;
            if (t <= keys[0].time) return keys[0].v;
            for (int i = 0; i + 1 < keys.Length; i++)
                if (t <= keys[i + 1].time)
                    return mode == GradientMode.Fixed ? keys[i + 1].v : lerp(keys[i].v, keys[i + 1].v, (t - keys[i].time) / Mathf.Max(1e-6f, keys[i + 1].time - keys[i].time));
            return keys[keys.Length - 1].v;
        }
    }

    // ---- particles ----
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Mesh, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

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
            public float constant { get => constantMax; set { constantMin = constantMax = value; mode = ParticleSystemCurveMode.Constant; } }
            public float Evaluate(float t) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(t) * curveMultiplier : Mathf.Lerp(constantMin, constantMax, t);
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }
        public struct MinMaxGradient
        {
            public Gradient gradient; public Color color;
            public MinMaxGradient(Gradient g) { gradient = g; color = Color.white; }
            public MinMaxGradient(Color c) { gradient = null; color = c; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public Vector3 rotation3D { get; set; }
            public float rotation { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
        public class MainModule
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true, startSize3D, startRotation3D;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve gravityModifier, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, startDelay;
            public MinMaxGradient startColor = Color.white;
            public float simulationSpeed = 1f;
        }
        public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance; }
        public class ShapeModule { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f, angle = 25f; }
        public class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality;
            public MinMaxCurve bounce = 1f, dampen, lifetimeLoss;
            public float radiusScale = 1f;
            public LayerMask collidesWith = -1;
        }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public class LimitVelocityOverLifetimeModule { public bool enabled; public float dampen; public MinMaxCurve limit = 1f; }
        public class TextureSheetAnimationModule { public bool enabled; public int numTilesX = 1, numTilesY = 1, cycleCount = 1; public ParticleSystemAnimationType animation; public MinMaxCurve frameOverTime; }
        public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve x, y, z; }
        public class VelocityOverLifetimeModule { public bool enabled; public MinMaxCurve x, y, z; }

        MainModule m_Main = new MainModule();
        EmissionModule m_Emission = new EmissionModule();
        ShapeModule m_Shape = new ShapeModule();
        CollisionModule m_Collision = new CollisionModule();
        SizeOverLifetimeModule m_Size = new SizeOverLifetimeModule();
        ColorOverLifetimeModule m_Color = new ColorOverLifetimeModule();
        LimitVelocityOverLifetimeModule m_Limit = new LimitVelocityOverLifetimeModule();
        TextureSheetAnimationModule m_Sheet = new TextureSheetAnimationModule();
        RotationOverLifetimeModule m_Rot = new RotationOverLifetimeModule();
        VelocityOverLifetimeModule m_Vel = new VelocityOverLifetimeModule();
        bool m_Playing = true;
        int m_Count;

        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public CollisionModule collision => m_Collision;
        public SizeOverLifetimeModule sizeOverLifetime => m_Size;
        public ColorOverLifetimeModule colorOverLifetime => m_Color;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => m_Limit;
        public TextureSheetAnimationModule textureSheetAnimation => m_Sheet;
        public RotationOverLifetimeModule rotationOverLifetime => m_Rot;
        public VelocityOverLifetimeModule velocityOverLifetime => m_Vel;

        public bool isPlaying => m_Playing;
        public bool isStopped => !m_Playing;
        public bool isEmitting => m_Playing && m_Emission.enabled;
        // live particles are capped by maxParticles; nothing is simulated or drawn
        public int particleCount => m_Count;
        public void Play() => Play(true);
        public void Play(bool withChildren) { m_Playing = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { m_Playing = false; if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Count = 0; }
        public void Clear() { m_Count = 0; }
        public void Pause() { m_Playing = false; }
        public void Emit(int count) => m_Count = Math.Min(m_Main.maxParticles, m_Count + Math.Max(0, count));
        public void Emit(EmitParams p, int count) => Emit(count);
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Mesh mesh { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Material trailMaterial { get; set; }
    }

    // ---- audio ----
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] m_Data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool preloadAudioData => true;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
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
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        float m_Started = -1f;
        public float time { get => m_Started < 0 || clip == null ? 0f : (loop ? Mathf.Repeat((Time.time - m_Started) * pitch, clip.length) : Mathf.Min(clip.length, (Time.time - m_Started) * pitch)); set { } }
        // a source plays for its clip's length in simulated time (for ever when looping)
        public bool isPlaying => m_Started >= 0 && clip != null && enabled && gameObject.activeInHierarchy && (loop || (Time.time - m_Started) * Mathf.Abs(pitch) < clip.length);
        public void Play() { m_Started = Time.time; }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void Stop() { m_Started = -1f; }
        public void Pause() { m_Started = -1f; }
        public void UnPause() { }
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) { }
    }

    public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);
    public delegate void UnityAction<T0, T1, T2>(T0 a, T1 b, T2 c);

    // runtime listeners are not serialized, so a copied object's event starts empty
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] List<UnityAction> m_Calls;
        List<UnityAction> Calls => m_Calls ??= new List<UnityAction>();
        public void AddListener(UnityAction call) => Calls.Add(call);
        public void RemoveListener(UnityAction call) => Calls.Remove(call);
        public void RemoveAllListeners() => Calls.Clear();
        public int GetPersistentEventCount() => 0;
        public void Invoke() { foreach (UnityAction a in Calls.ToArray()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] List<UnityAction<T0>> m_Calls;
        List<UnityAction<T0>> Calls => m_Calls ??= new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Calls.Remove(call);
        public void RemoveAllListeners() => Calls.Clear();
        public void Invoke(T0 a) { foreach (UnityAction<T0> c in Calls.ToArray()) c(a); }
    }
}
