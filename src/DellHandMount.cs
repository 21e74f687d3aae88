/*
 * Detects whether the player wears an avatar carrying an active object named MediGunMuzzle, and
 * exposes the muzzle, the avatar root, the gun's Animator and a team read from names. Poll is
 * meant to run repeatedly: it keeps the current muzzle while it is active. Otherwise it searches
 * first under a cached rig root and then across every loaded scene, and either clears the state or
 * adopts the new muzzle. On adopting one it recomputes every derived value and then calls
 * DeployConfig.ApplyProfile, which reads AvatarRoot, so the profile follows the worn avatar.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace PelvaBex
{
    /// <summary>The team read from the avatar's names; Unknown when no name says.</summary>
    public enum TeamColor { Unknown, Red, Blu }

    public static class DellHandMount
    {
        public const string MuzzleName = "MediGunMuzzle";
        public const string GunMeshName = "Body.Mech.001";

        private const string RigRootPrefix = "RigManager";

        private static readonly string[] IgnoredRoots = { "ENVIRONMENT", "-----" };

        public static bool IsEquipped { get; private set; }
        public static Transform Muzzle { get; private set; }
        public static Transform AvatarRoot { get; private set; }
        public static Animator GunAnimator { get; private set; }
        public static TeamColor Team { get; private set; }

        public static void Poll(MelonLogger.Instance log)
        {
            // Keep the current muzzle while it is still active.
            if (IsEquipped && Muzzle != null && Muzzle.gameObject.activeInHierarchy)
                return;

            Transform candidate = FindWornMuzzle();
            if (candidate == null)
            {
                if (IsEquipped)
                    Clear();
                return;
            }

            // A search that returns the current muzzle leaves the state and the profile untouched.
            if (IsEquipped && Muzzle != null && Muzzle.GetInstanceID() == candidate.GetInstanceID())
                return;

            Muzzle = candidate;
            // Caching the muzzle's root makes the next search start under that rig.
            _rigRoot = candidate.root;
            AvatarRoot = AvatarOf(candidate);
            Team = DetectTeam(candidate, log);
            GunAnimator = FindGunAnimator(candidate, log);
            IsEquipped = true;
            // Must follow the AvatarRoot assignment, because ApplyProfile picks the profile from
            // the avatar's name.
            DeployConfig.ApplyProfile();

            log.Msg("Dell equipped: " + (AvatarRoot != null
                ? AvatarRoot.name.Replace("(Clone)", "")
                : candidate.root.name));
        }

        private static void Clear()
        {
            IsEquipped = false;
            Muzzle = null;
            AvatarRoot = null;
            GunAnimator = null;
            Team = TeamColor.Unknown;
        }

        private static Transform _rigRoot;

        // The first loaded scene root whose name starts with RigRootPrefix, cached.
        private static Transform RigRoot()
        {
            // Cached after the first hit; FindWornMuzzle clears the cache when no muzzle is found
            // under it.
            if (_rigRoot != null)
                return _rigRoot;

            int n = SceneManager.sceneCount;
            for (int i = 0; i < n; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                if (!s.isLoaded)
                    continue;
                Il2CppArrayBase<GameObject> roots = s.GetRootGameObjects();
                for (int j = 0; j < roots.Length; j++)
                {
                    if (roots[j] == null)
                        continue;
                    // Case-sensitive prefix match, and the first matching root in scene order
                    // wins.
                    if (!roots[j].name.StartsWith(RigRootPrefix))
                        continue;
                    _rigRoot = roots[j].transform;
                    return _rigRoot;
                }
            }
            return null;
        }

        private static Transform FindWornMuzzle()
        {
            Transform root = RigRoot();
            if (root != null)
            {
                Transform m = FindDeep(root, MuzzleName);
                if (m != null)
                    return m;
                // With no active muzzle under the cached rig, the cache is dropped so that the
                // wider search below can find a different rig, whose root Poll then caches.
                _rigRoot = null;
            }
            return FindWornMuzzleEverywhere();
        }

        private static Transform FindWornMuzzleEverywhere()
        {
            int n = SceneManager.sceneCount;
            for (int i = 0; i < n; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                if (!s.isLoaded)
                    continue;
                Il2CppArrayBase<GameObject> roots = s.GetRootGameObjects();
                for (int j = 0; j < roots.Length; j++)
                {
                    // Roots whose upper-cased name contains any IgnoredRoots entry are not
                    // searched.
                    if (roots[j] == null || IsIgnoredRoot(roots[j].name))
                        continue;
                    Transform m = FindDeep(roots[j].transform, MuzzleName);
                    if (m != null)
                        return m;
                }
            }
            return null;
        }

        private static bool IsIgnoredRoot(string rootName)
        {
            string n = rootName.ToUpperInvariant();
            for (int i = 0; i < IgnoredRoots.Length; i++)
                if (n.Contains(IgnoredRoots[i]))
                    return true;
            return false;
        }

        private static Transform FindDeep(Transform parent, string name)
        {
            // The search is depth-first, parent before children. A match must be active in the
            // hierarchy, so nothing below an inactive object can match.
            if (parent.name == name && parent.gameObject.activeInHierarchy)
                return parent;
            int n = parent.childCount;
            for (int i = 0; i < n; i++)
            {
                Transform r = FindDeep(parent.GetChild(i), name);
                if (r != null)
                    return r;
            }
            return null;
        }

        private static Transform AvatarOf(Transform t)
        {
            Transform root = t.root;
            // Walks up to the ancestor directly under the root: for
            // RigManager/Avatar/Hand/MediGunMuzzle it returns Avatar. A transform that is itself
            // the root is returned unchanged.
            while (t.parent != null && t.parent != root)
                t = t.parent;
            return t;
        }

        private static Animator FindGunAnimator(Transform muzzle, MelonLogger.Instance log)
        {
            Transform avatar = AvatarOf(muzzle);
            Transform gun = FindDeep(avatar, GunMeshName);
            if (gun == null)
            {
                log.Warning("Could not find an object named " + GunMeshName);
                return null;
            }
            // The Animator must sit on the gun mesh object itself; a missing object or component
            // is only logged and yields null.
            Animator anim = gun.GetComponent<Animator>();
            if (anim == null)
                log.Warning(GunMeshName + " exists but has no Animator component.");
            return anim;
        }

        private static TeamColor DetectTeam(Transform start, MelonLogger.Instance log)
        {
            Transform t = start;
            // Names are checked from the muzzle upward, so the nearest matching ancestor decides.
            // Within one name BLU is tested before RED, so a name with both counts as Blu.
            // Example: a parent named Medic_Blu_Skin upper-cases to MEDIC_BLU_SKIN and gives Blu.
            while (t != null)
            {
                string n = t.name.ToUpperInvariant();
                if (n.Contains("BLU")) return TeamColor.Blu;
                if (n.Contains("RED")) return TeamColor.Red;
                t = t.parent;
            }

            return TeamColor.Unknown;
        }

        private static string GetPath(Transform t)
        {
            string p = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                p = t.name + "/" + p;
            }
            return p;
        }
    }
}
