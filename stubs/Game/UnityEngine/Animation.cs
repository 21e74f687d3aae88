// Stand-in for Unity's Animator: states with a clip length, transitions fired by triggers, a
// normalized time that advances with the clock, and kept bools. Each frame the loop first takes a
// pending trigger's transition out of the current state, then advances the state's time.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        private readonly string _name;

        internal AnimatorStateInfo(string name, float length, float normalizedTime)
        {
            _name = name;
            this.length = length;
            this.normalizedTime = normalizedTime;
        }

        public float length { get; }
        public float normalizedTime { get; }
        public bool IsName(string name) => name == _name;
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public sealed class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimationClip> Clips = new List<AnimationClip>();

        public Il2CppReferenceArray<AnimationClip> animationClips => new Il2CppReferenceArray<AnimationClip>(Clips.ToArray());
    }

    public sealed class Animator : Behaviour
    {
        private sealed class State
        {
            public string Name;
            public AnimationClip Clip;
        }

        private readonly List<State> _states = new List<State>();
        private readonly List<(string From, string Trigger, string To)> _transitions = new List<(string, string, string)>();
        private readonly HashSet<string> _triggers = new HashSet<string>();
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private State _current;
        private float _timeInState;

        public RuntimeAnimatorController runtimeAnimatorController { get; } = new RuntimeAnimatorController();

        protected internal override void Awake() { PlayerLoop.Animators.Add(this); }

        /// <summary>Adds a state playing a clip of the given length; the first state is the entry.</summary>
        public void AddState(string stateName, float clipLength, string clipName = null)
        {
            var clip = new AnimationClip { name = clipName ?? stateName, length = clipLength };
            runtimeAnimatorController.Clips.Add(clip);
            _states.Add(new State { Name = stateName, Clip = clip });
            if (_current == null) _current = _states[0];
        }

        public void AddTransition(string from, string trigger, string to) { _transitions.Add((from, trigger, to)); }

        public string CurrentState => _current?.Name;

        public void SetTrigger(string name) { _triggers.Add(name); }

        public void SetBool(string name, bool value) { _bools[name] = value; }
        public bool GetBool(string name) => _bools.TryGetValue(name, out bool v) && v;

        /// <summary>
        /// layerIndex is ignored, as the stub has a single layer, whereas Unity reports the state
        /// on the given layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (_current == null) return new AnimatorStateInfo(null, 0f, 0f);
            float length = _current.Clip.length;
            return new AnimatorStateInfo(_current.Name, length, length > 0f ? _timeInState / length : 1f);
        }

        /// <summary>
        /// Only trigger transitions fire, and they switch at once, while Unity also leaves states
        /// on exit time and blends over a transition's duration.
        /// </summary>
        internal void Advance(float deltaTime)
        {
            if (_current == null) return;
            foreach (var t in _transitions)
            {
                if (t.From != _current.Name || !_triggers.Contains(t.Trigger)) continue;
                _triggers.Remove(t.Trigger);
                _current = _states.Find(s => s.Name == t.To) ?? _current;
                _timeInState = 0f;
                break;
            }
            _timeInState += deltaTime;
        }
    }
}
