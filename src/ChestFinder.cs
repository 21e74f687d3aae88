using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;

namespace PelvaBex
{
    // The aim target for an AI: a body bone found under its root, cached per brain.
    public static class ChestFinder
    {
        private static int _cachedId;
        private static Transform _cached;

        // Tried in order against the rigidbodies under the brain's root.
        private static readonly string[] Names = { "chest", "spine", "pelvis", "hip", "root" };

        /// <summary>
        /// Only one brain is cached; alternating between two brains runs the search again on every
        /// switch.
        /// </summary>
        public static Transform Of(AIBrain brain)
        {
            if (brain == null)
                return null;

            int id;
            // Any failure reading the id gives null instead of propagating.
            try { id = brain.GetInstanceID(); }
            catch { return null; }

            // A destroyed cached transform compares equal to null, so it is searched again. A
            // brain with no match stores null and is searched on every call.
            if (id == _cachedId && _cached != null)
                return _cached;

            _cachedId = id;
            _cached = Search(brain);
            return _cached;
        }

        private static Transform Search(AIBrain brain)
        {
            try
            {
                Transform root = brain.transform.root;
                if (root == null)
                    return null;

                Il2CppArrayBase<Rigidbody> bodies
                    = root.GetComponentsInChildren<Rigidbody>(true);
                if (bodies == null)
                    return null;

                // Name priority is the outer loop, so a "chest" body later in the array still
                // beats a "spine" body listed first. Matching is a lowercase substring test.
                for (int i = 0; i < Names.Length; i++)
                {
                    for (int j = 0; j < bodies.Length; j++)
                    {
                        if (bodies[j] == null)
                            continue;
                        if (bodies[j].name.ToLowerInvariant().Contains(Names[i]))
                            return bodies[j].transform;
                    }
                }

                // No body object with a bone name - fall back to the eyes.
                BehaviourBaseNav nav = brain.behaviour;
                if (nav != null && nav.eyeTran != null)
                    return nav.eyeTran;
                return null;
            }
            catch { return null; }
        }
    }
}
