using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppPuppetMasta;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    public static partial class GuardBody
    {
        /// <summary>
        /// One guard's body parts: his nav, his BehaviourPuppet and his PuppetMaster. The last two
        /// are found under his root and cached by brain id; a destroyed cached entry compares
        /// equal to null and is looked up again. True when the nav and the PuppetMaster exist;
        /// the puppet may be null. A guard without them is reported once.
        /// </summary>
        static bool Parts(AIBrain brain, out BehaviourBaseNav nav, out BehaviourPuppet puppet, out PuppetMaster pm)
        {
            nav = null;
            puppet = null;
            pm = null;
            if (brain == null) { return false; }
            try
            {
                int id = brain.GetInstanceID();
                nav = brain.behaviour;
                Transform root = brain.transform.root;
                if (!_pmCache.TryGetValue(id, out pm) || pm == null)
                {
                    pm = root.GetComponentInChildren<PuppetMaster>(true);
                    _pmCache[id] = pm;
                }
                if (!_puppetCache.TryGetValue(id, out puppet) || puppet == null)
                {
                    puppet = root.GetComponentInChildren<BehaviourPuppet>(true);
                    _puppetCache[id] = puppet;
                }
                if (nav != null && pm != null) { return true; }
                if (_reportedMissing.Add(id))
                {
                    MelonLogger.Warning("[guard] " + brain.name + " has no " + (nav == null ? "behaviour" : "PuppetMaster") + " - his body is left to the game");
                }
                return false;
            }
            catch { return false; }
        }
    }
}
