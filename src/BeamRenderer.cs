using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace PelvaBex
{
    // An opt-in validation line for the beam, drawn with a single LineRenderer.
    // It is off: Tick only keeps the line object hidden.
    public static class BeamRenderer
    {
        public const bool Enabled = false;

        public const float Width = 0.04f;

        public const bool DimInGrace = true;

        private static GameObject _obj;
        private static LineRenderer _line;
        private static bool _failed;

        public static void Tick(MelonLogger.Instance log)
        {
            // The line is hidden on every tick. With no line object this does nothing.
            Hide();
        }

        // Line setup. Gives up for good once no shader could be found.
        private static bool Create(MelonLogger.Instance log)
        {
            if (_failed)
            {
                return false;
            }

            // Try each candidate shader in order and take the first that resolves.
            Shader sh = null;
            string hit = null;
            for (int i = 0; i < ShaderCandidates.Length; i++)
            {
                sh = Shader.Find(ShaderCandidates[i]);
                if (sh != null)
                {
                    hit = ShaderCandidates[i];
                    break;
                }
            }
            if (sh == null)
            {
                _failed = true;
                log.Error($"BeamRenderer: none of the {ShaderCandidates.Length} candidate shaders resolved. No beam will draw.");
                return false;
            }
            log.Msg($"BeamRenderer: using shader [{hit}]");

            _obj = new GameObject("DellMediGunBeam");
            Object.DontDestroyOnLoad(_obj);

            _line = _obj.AddComponent<LineRenderer>();
            _line.material = new Material(sh);
            _line.positionCount = 2;
            _line.useWorldSpace = true;
            _line.startWidth = Width;
            _line.endWidth = Width;
            _line.numCapVertices = 4;

            _line.shadowCastingMode = ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.lightProbeUsage = LightProbeUsage.Off;
            _line.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return true;
        }

        private static void Hide()
        {
            // The activeSelf check avoids a redundant SetActive call each tick.
            if (_obj != null && _obj.activeSelf)
                _obj.SetActive(false);
        }

        // Destroy the owned line object.
        public static void Cleanup()
        {
            // Object.Destroy is deferred by Unity, but the references are dropped at once.
            if (_obj != null) Object.Destroy(_obj);
            _obj = null;
            _line = null;
            // Resetting _failed lets a later setup search the shaders again.
            _failed = false;
        }

        // Per-team tints.
        private static readonly Color RedTeam = new Color(1f, 0.35f, 0.28f);
        private static readonly Color BluTeam = new Color(0.38f, 0.62f, 1f);

        // Candidate shaders to try, in order.
        private static readonly string[] ShaderCandidates = new string[]
        {
            "Sprites/Default",
            "Universal Render Pipeline/Unlit",
            "Unlit/Color",
            "Particles/Standard Unlit",
            "Legacy Shaders/Particles/Additive",
            "Hidden/Internal-Colored",
        };
    }
}
