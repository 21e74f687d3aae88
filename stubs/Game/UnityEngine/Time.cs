// Stand-in for UnityEngine.Time and the engine's frame loop. The host steps the loop: each frame
// sets the clock (90 frames a second), advances every Animator, then runs the update callbacks
// (the loader hangs its mods' OnUpdate there).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class PlayerLoop
    {
        public const int FramesPerSecond = 90;

        /// <summary>Runs once a frame, after the clock and the animators.</summary>
        public static event Action Update;

        internal static readonly List<Animator> Animators = new List<Animator>();

        public static void Step()
        {
            Time.frameCount++;
            Time.deltaTime = 1f / FramesPerSecond;
            Time.time = Time.frameCount / (float)FramesPerSecond;
            Time.unscaledTime = Time.time;
            foreach (Animator a in Animators.ToArray())
                if (a != null && a.gameObject.activeInHierarchy) a.Advance(Time.deltaTime);
            Update?.Invoke();
        }

        /// <summary>Steps whole frames until the given number of seconds has passed.</summary>
        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds * FramesPerSecond);
            for (int i = 0; i < frames; i++) Step();
        }

        /// <summary>A fresh world: the clock at 0, no scenes, objects, shader globals or level loads.</summary>
        public static void Reset()
        {
            Update = null;
            SceneManager.Clear();
            Animators.Clear();
            Shader.Globals.Clear();
            Il2CppSLZ.Marrow.SceneStreaming.SceneStreamer.Clear();
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Time.frameCount = 0;
            Time.time = Time.deltaTime = Time.unscaledTime = 0f;
        }
    }
}
