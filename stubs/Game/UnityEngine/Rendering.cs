// Stand-in for Unity's effects and rendering objects: particle systems and audio sources that only
// record playing, shader globals kept in a table, and a line renderer that keeps its settings.
// Nothing is drawn or heard.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int PlayCount { get; private set; }

        public void Play() { isPlaying = true; PlayCount++; }
        public void Stop() { isPlaying = false; }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        public int PlayCount { get; private set; }

        public void Play() { isPlaying = true; PlayCount++; }
        public void Stop() { isPlaying = false; }
    }

    public sealed class Shader : Object
    {
        internal static readonly Dictionary<string, float> Globals = new Dictionary<string, float>();

        /// <summary>No shaders are compiled here, so none is found.</summary>
        public static Shader Find(string name) => null;

        public static void SetGlobalFloat(string name, float value) { Globals[name] = value; }
        public static float GetGlobalFloat(string name) => Globals.TryGetValue(name, out float v) ? v : 0f;
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        public int positionCount { get; set; }
        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int numCapVertices { get; set; }
    }
}
