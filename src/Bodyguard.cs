/*
 * Turns the NPC currently held by the medi-gun beam into a guard that fights whatever threatens
 * the local player, and recruits the guard's own kind as helpers. Tick is the per-frame entry
 * point. It releases a stale guard, runs the afterglow slots (released guards that finish their
 * fight or regroup) and the helper list, then converts a newly healed NPC and steers it through
 * Serve. Each boosted setting is saved before it is changed: speeds, engaged modes, distances, gun
 * stance. Release, EndAfterglow, HelpersReset or Reset put those settings back, so the saved
 * originals must be captured before any Set* call touches a nav. All state is static and shared:
 * there is one guard at a time, plus at most four afterglow slots.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppPuppetMasta;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.MLAgents;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace PelvaBex
{
    public static class Bodyguard
    {
        /// <summary>
        /// Siblings recruited by CallForHelp. Each loop that removes entries walks the list
        /// backwards, so RemoveAt doesn't shift an entry that is still to be visited.
        /// </summary>
        static readonly List<Helper> _helpers = new List<Helper>();
        /// <summary>
        /// Maps a brain instance id to the Time.time until which a former helper still counts as an
        /// ally after its threat went away. Expired entries are only pruned in bulk once more than
        /// 32 accumulate.
        /// </summary>
        static readonly Dictionary<int, float> _excusedUntil = new Dictionary<int, float>();
        /// <summary>
        /// Maps a brain id to the time until which CallForHelp skips that NPC. HelperFled sets it
        /// to now plus FledCooldown, so a helper that fled can't be re-recruited for 15 s.
        /// </summary>
        static readonly Dictionary<int, float> _fledUntil = new Dictionary<int, float>();
        /// <summary>
        /// Reused on each CallForHelp pass so each brain is counted once, because several colliders
        /// found by the overlap can share one AIBrain.
        /// </summary>
        static readonly HashSet<int> _helpSeen = new HashSet<int>();
        /// <summary>
        /// Per-helper state. OrigMode and OrigOmni are the engaged modes read at recruitment. They
        /// stay -1 when the nav isn't that kind, which makes SetChaseMode and SetOmniMode no-ops
        /// for it. The Next* fields are Time.time gates; StuckSince and FarSince use -1 for a timer
        /// that isn't running.
        /// </summary>
        sealed class Helper
        {
            public AIBrain Brain;
            public BehaviourBaseNav Nav;
            public int Id;
            public TriggerRefProxy Threat;
            public bool Fleeing;
            public float FleeStart;
            public int AggroId;
            public int OrigMode = -1;
            public int OrigOmni = -1;
            public float NextOrder, NextPurge, NextOwn;
            /// <summary>
            /// -999 makes the first KeepOnTarget call see the helper as stale, so it runs a full
            /// re-aggro.
            /// </summary>
            public float LastFull = -999f;
            public float StuckSince = -1f;
            public float FarSince = -1f;
        }

        /// <summary>
        /// Helper tuning in metres and seconds: recruitment radius, minimum and maximum flee time,
        /// the distance from the player that may end a flee early, and how long a retired helper
        /// stays excused.
        /// </summary>
        public const float HelpRadius = 30f;
        public const float NoDellMin = 3f;
        public const float FleeMax = 10f;
        public const float FleeDistance = 20f;
        public const float ExcuseSeconds = 10f;
        private static MelonLogger.Instance _helpLog;
        /// <summary>
        /// Recruits the guard's siblings near the guard to fight the same threat. Candidates come
        /// from a HelpRadius (30 m) sphere around the guard. They are filtered, sorted nearest
        /// first, and each gets a new or refreshed Helper pointing at the threat. Any exception
        /// ends the whole call silently.
        /// </summary>
        static void CallForHelp(AIBrain guard, BehaviourBaseNav guardNav, TriggerRefProxy threat, MelonLogger.Instance log)
        {
            // Nothing is recruited unless HighAlertBridge reports itself present and all three
            // inputs exist.
            if (!HighAlertBridge.Present || guard == null || guardNav == null || threat == null) return;
            try
            {
                AIBrain hit = threat.GetComponentInParent<AIBrain>();
                // If the threat itself shares the guard's npc type and movement family, no one is
                // recruited against it.
                if (hit != null && IsSibling(guard, guardNav, hit)) return;
                Vector3 guardPos = PositionOfBrain(guard);
                var near = new List<KeyValuePair<float, AIBrain>>();
                RigManager localRig = LocalRig();
                // The guard's own proxy goes to HostileToDell so NPCs already attacking the guard
                // are excluded too.
                TriggerRefProxy guardSelf = SelfOf(guardNav);
                _helpSeen.Clear();
                var found = Physics.OverlapSphere(guardPos, HelpRadius);
                if (found == null) return;
                for (int i = 0; i < found.Length; i++)
                {
                    AIBrain b;
                    try { b = found[i] != null ? found[i].GetComponentInParent<AIBrain>() : null; }
                    catch { continue; }
                    if (b == null) continue;
                    int bid = b.GetInstanceID();
                    // Add returns false when this brain was already handled through another of its
                    // colliders.
                    if (!_helpSeen.Add(bid)) continue;
                    if (bid == _guardId) continue;
                    if (Reviver.IsDown(b)) continue;
                    // Brains held in an afterglow slot are still serving a released guard's fight
                    // and are left alone.
                    if (AfterglowSlot(bid) >= 0) continue;
                    if (hit != null && bid == hit.GetInstanceID()) continue;
                    float fledUntil;
                    // Skipped while the HelperFled cooldown lasts. After it expires, the entry
                    // stays in the map but no longer blocks.
                    if (_fledUntil.TryGetValue(bid, out fledUntil) && Time.time < fledUntil) continue;
                    if (!IsSibling(guard, guardNav, b)) continue;
                    // An NPC currently fighting the player or the guard that is also a natural
                    // enemy isn't recruited.
                    if (HostileToDell(b, localRig, guardSelf)) continue;
                    // Squared distance is enough for ordering and saves a square root per
                    // candidate.
                    near.Add(new KeyValuePair<float, AIBrain>(
                        (PositionOfBrain(b) - guardPos).sqrMagnitude, b));
                }
                if (near.Count == 0) return;
                near.Sort(delegate(KeyValuePair<float, AIBrain> x, KeyValuePair<float, AIBrain> y) { return x.Key.CompareTo(y.Key); });

                for (int i = 0; i < near.Count; i++)
                {
                    AIBrain b = near[i].Value;
                    // An existing Helper is reused rather than rebuilt. Its nav may already be in
                    // chase mode, so re-reading engaged modes now would save the boosted values as
                    // originals.
                    Helper h = HelperOf(b.GetInstanceID());
                    if (h == null)
                    {
                        h = new Helper
                        {
                            Brain = b,
                            Nav = NavOf(b),
                            Id = b.GetInstanceID()
                        };
                        // Without a nav there is nothing to steer, so this brain is never added.
                        if (h.Nav == null) continue;
                        try
                        {
                            // Only the kind this nav actually is gets a saved mode; the other
                            // field stays -1.
                            var legs = h.Nav.TryCast<BehaviourPowerLegs>();
                            if (legs != null) h.OrigMode = (int)legs.engagedMode;
                            var omni = h.Nav.TryCast<BehaviourOmniwheel>();
                            if (omni != null) h.OrigOmni = (int)omni.engagedMode;
                        }
                        catch { }
                        _helpers.Add(h);
                    }
                    // Recruiting again cancels a flee, lifts the excuse window, restarts the
                    // give-up timer and makes Help ask for ownership on its next tick.
                    h.Threat = threat;
                    h.Fleeing = false;
                    _excusedUntil.Remove(h.Id);
                    h.FarSince = -1f;
                    h.NextOwn = 0f;
                    ThreatBook.Forget(SelfOf(h.Nav));
                }
            }
            catch { }
        }

        /// <summary>
        /// Two brains are siblings when their self proxies have the same npcType and their navs
        /// fall in the same Family. A missing proxy on either side, or any exception, counts as
        /// unrelated.
        /// </summary>
        static bool IsSibling(AIBrain a, BehaviourBaseNav aNav, AIBrain b)
        {
            try
            {
                BehaviourBaseNav bNav = NavOf(b);
                TriggerRefProxy ta = SelfOf(aNav), tb = SelfOf(bNav);
                if (ta == null || tb == null || ta.npcType != tb.npcType) return false;
                return Family(aNav) == Family(bNav);
            }
            catch { return false; }
        }

        /// <summary>
        /// Coarse movement kind: 1 for power legs, 2 for crablet, 3 for omniwheel, 0 for any other
        /// nav and -1 for none. Two null navs would match at -1, but IsSibling already rejects them
        /// because their proxies are missing.
        /// </summary>
        static int Family(BehaviourBaseNav nav)
        {
            if (nav == null) return -1;
            if (nav.TryCast<BehaviourPowerLegs>() != null) return 1;
            if (nav.TryCast<BehaviourCrablet>() != null) return 2;
            if (nav.TryCast<BehaviourOmniwheel>() != null) return 3;
            return 0;
        }

        /// <summary>
        /// Runs once per Tick for every helper. A helper is either helping (chasing its threat
        /// through Help) or fleeing (backing away from the player through BackOff) until a flee
        /// limit removes it.
        /// </summary>
        static void HelpersTick(RigManager rig, TriggerRefProxy dell, MelonLogger.Instance log)
        {
            _helpLog = log;
            float now = Time.time;
            Vector3 dellPos = DellPosition(dell, rig);

            for (int i = _helpers.Count - 1; i >= 0; i--)
            {
                Helper h = _helpers[i];
                // Dead, downed or promoted helpers leave the list. A helper that has become the
                // guard is removed without restoring its modes, since the guard code now drives
                // that nav.
                if (h.Brain == null || h.Nav == null || Reviver.IsDown(h.Brain)
                    || h.Id == _guardId)
                {
                    if (h.Brain != null && h.Id != _guardId) RestoreHelper(h);
                    _helpers.RemoveAt(i);
                    continue;
                }
                SubBehaviourSensors s = SensorsOf(h.Nav);
                // Without sensors no target can be managed, so the helper is dropped as it stands.
                if (s == null) { _helpers.RemoveAt(i); continue; }

                if (!h.Fleeing)
                {
                    // The fight counts as over when the threat is null, ThreatBook reports it
                    // gone, or neither the guard nor any afterglow slot still targets it.
                    bool gone = h.Threat == null || ThreatBook.IsGonePublic(h.Threat)
                        || !StillWanted(h.Threat);
                    // Giving up on an unreachable threat restores modes and drops the helper at
                    // once, with no flee phase and no excuse window.
                    if (!gone && CantReach(h, now))
                    {
                        RestoreHelper(h);
                        _helpers.RemoveAt(i);
                    }
                    else if (gone)
                    {
                        // Switching to the flee phase: the helper stays an ally for ExcuseSeconds,
                        // its chase modes are reverted, and every sensed target, including the
                        // player, is cleared.
                        h.Fleeing = true;
                        h.FleeStart = now;
                        _excusedUntil[h.Id] = now + ExcuseSeconds;
                        ThreatBook.Forget(SelfOf(h.Nav));
                        RestoreHelper(h);
                        PurgeTargets(s, null);
                        try { s.target = null; } catch { }
                    }
                    else Help(h, s, rig, dell, now);
                    continue;
                }

                // The flee ends at FleeMax (10 s), or earlier once the helper is at least
                // FleeDistance (20 m) from the player after NoDellMin (3 s). Example: 4 s fled at
                // 22 m ends it; 2 s fled at 25 m keeps it backing off.
                float fled = now - h.FleeStart;
                float dist = Vector3.Distance(PositionOfBrain(h.Brain), dellPos);
                if (fled >= FleeMax || (dist >= FleeDistance && fled >= NoDellMin))
                {
                    _helpers.RemoveAt(i);
                    continue;
                }
                BackOff(h, s, rig, dell, dellPos, now);
            }

            // Expired excuse entries are removed in bulk only after the map grows past 32.
            // IsHelperOrExcused compares the time anyway, so stale entries do nothing in between.
            if (_excusedUntil.Count > 32)
            {
                var dead = new List<int>();
                foreach (var kv in _excusedUntil) if (now >= kv.Value) dead.Add(kv.Key);
                for (int i = 0; i < dead.Count; i++) _excusedUntil.Remove(dead[i]);
            }
        }

        /// <summary>
        /// True while the guard's current threat, or the threat of an occupied afterglow slot, is
        /// this proxy. Helpers use it to notice that the guard side has moved on.
        /// </summary>
        static bool StillWanted(TriggerRefProxy t)
        {
            if (_guard != null && _threat == t) return true;
            for (int i = 0; i < _agId.Length; i++)
                if (_agId[i] != 0 && _agThreat[i] == t) return true;
            return false;
        }

        /// <summary>
        /// One helping tick: an occasional ownership request, target slot cleanup, a purge of other
        /// sensed targets every 0.3 s, chase modes, aggro upkeep and unsticking. Unstick gets no
        /// protect point, so helpers path straight at the threat rather than intercepting.
        /// </summary>
        static void Help(Helper h, SubBehaviourSensors s, RigManager rig, TriggerRefProxy dell, float now)
        {
            // Ownership is requested at most once per OwnRetry second, and only while DellOwns
            // reports the helper isn't owned locally.
            if (now >= h.NextOwn && !DellOwns(h.Brain))
            {
                h.NextOwn = now + OwnRetry;
                RequestOwnership(h.Brain);
            }
            KeepSlotClean(s, rig, dell, h.Threat);
            if (now >= h.NextPurge) { h.NextPurge = now + 0.3f; PurgeTargets(s, h.Threat); }
            SetChaseMode(h.Nav, true, h.OrigMode, null);
            SetOmniMode(h.Nav, true, h.OrigOmni);
            KeepOnTarget(h.Nav, s, h.Threat, ref h.LastFull, ref h.AggroId);
            Vector3 from = PositionOfBrain(h.Brain);
            Unstick(h.Nav, from, h.Threat, ref h.StuckSince, ref h.NextOrder, ref h.LastFull);
        }

        /// <summary>
        /// True once the helper has stayed at least GiveUpDistance (10 m) from its threat for
        /// GiveUpSeconds (30 s) in a row. Example: first seen 12 m away at t=100 sets FarSince to
        /// 100; still 12 m at t=130 returns true. Dropping under 10 m at any point resets FarSince
        /// to -1. A failure reading positions counts as reachable.
        /// </summary>
        static bool CantReach(Helper h, float now)
        {
            float gap;
            try { gap = Vector3.Distance(PositionOfBrain(h.Brain), ThreatBook.PositionOf(h.Threat)); }
            catch { return false; }
            if (gap < GiveUpDistance) { h.FarSince = -1f; return false; }
            if (h.FarSince < 0f) h.FarSince = now;
            return now - h.FarSince >= GiveUpSeconds;
        }

        /// <summary>
        /// Fleeing tick. The player and any current target are removed from the sensors on every
        /// call, while movement orders go out at most every 0.5 s. The helper walks 15 m along the
        /// horizontal line from the player through itself.
        /// </summary>
        static void BackOff(Helper h, SubBehaviourSensors s, RigManager rig, TriggerRefProxy dell, Vector3 dellPos, float now)
        {
            try
            {
                s.RemoveTarget(dell);
                if (s.target != null) { s.RemoveTarget(s.target); s.target = null; }
            }
            catch { }
            if (now < h.NextOrder) return;
            h.NextOrder = now + 0.5f;
            if (now >= h.NextPurge) { h.NextPurge = now + 0.3f; PurgeTargets(s, null); }
            StandDown(h.Nav);
            Vector3 from = PositionOfBrain(h.Brain);
            Vector3 dir = from - dellPos;
            dir.y = 0f;
            // When helper and player are within 0.1 m horizontally the direction is undefined, so
            // world forward is used instead.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            WalkTo(h.Nav, from + dir.normalized * 15f);
        }

        /// <summary>
        /// Puts the helper's engaged modes back; an original of -1 leaves that kind untouched.
        /// </summary>
        static void RestoreHelper(Helper h)
        {
            try
            {
                SetChaseMode(h.Nav, false, h.OrigMode, null);
                SetOmniMode(h.Nav, false, h.OrigOmni);
            }
            catch { }
        }

        static Helper HelperOf(int id)
        {
            for (int i = 0; i < _helpers.Count; i++)
                if (_helpers[i].Id == id) return _helpers[i];
            return null;
        }

        /// <summary>
        /// Removes the non-fleeing helper whose nav matches, restores it, and blocks re-recruitment
        /// for FledCooldown seconds. A helper already fleeing is left to finish its own flee.
        /// </summary>
        public static void HelperFled(BehaviourBaseNav nav)
        {
            if (nav == null) return;
            try
            {
                int id = nav.GetInstanceID();
                for (int i = _helpers.Count - 1; i >= 0; i--)
                {
                    Helper h = _helpers[i];
                    if (h.Fleeing || h.Nav == null) continue;
                    if (h.Nav.GetInstanceID() != id) continue;
                    RestoreHelper(h);
                    _helpers.RemoveAt(i);
                    _fledUntil[h.Id] = Time.time + FledCooldown;
                }
            }
            catch { }
        }

        /// <summary>
        /// True only for helpers that are still helping. Fleeing helpers don't count here, unlike
        /// in IsAlly.
        /// </summary>
        public static bool IsHelper(BehaviourBaseNav nav)
        {
            if (nav == null) return false;
            try
            {
                int id = nav.GetInstanceID();
                for (int i = 0; i < _helpers.Count; i++)
                {
                    if (_helpers[i].Fleeing || _helpers[i].Nav == null) continue;
                    if (_helpers[i].Nav.GetInstanceID() == id) return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Counts a brain as an ally if it is in the helper list in either phase, or if its excuse
        /// window is still open.
        /// </summary>
        static bool IsHelperOrExcused(int brainId)
        {
            if (HelperOf(brainId) != null) return true;
            float until;
            return _excusedUntil.TryGetValue(brainId, out until) && Time.time < until;
        }
        /// <summary>
        /// True when the brain is fighting (Agroed or Engaged), targets the player or the guard,
        /// and is a natural enemy. Used to keep such NPCs out of the helper pool.
        /// </summary>
        static bool HostileToDell(AIBrain b, RigManager rig, TriggerRefProxy guardSelf)
        {
            try
            {
                BehaviourBaseNav nav = NavOf(b);
                SubBehaviourSensors s = nav != null ? SensorsOf(nav) : null;
                if (s == null || !IsFighting(nav)) return false;
                TriggerRefProxy target = TargetOf(s);
                return target != null && (IsDell(target, rig) || (guardSelf != null && target == guardSelf))
                    && IsNaturalEnemy(b, nav);
            }
            catch { return false; }
        }

        /// <summary>
        /// A helper that turned on the player loses both its helper entry (modes restored) and its
        /// excuse window, so IsAlly stops covering it at once.
        /// </summary>
        static void Betrayed(int brainId)
        {
            DropHelper(brainId);
            _excusedUntil.Remove(brainId);
        }
        /// <summary>
        /// Public form taking the attacker's proxy; the brain is found by walking up the proxy's
        /// parents.
        /// </summary>
        public static void Betrayed(TriggerRefProxy t)
        {
            try
            {
                AIBrain b = t != null ? t.GetComponentInParent<AIBrain>() : null;
                if (b != null) Betrayed(b.GetInstanceID());
            }
            catch { }
        }
        public static bool IsAlly(AIBrain b)
        {
            try { return b != null && IsHelperOrExcused(b.GetInstanceID()); }
            catch { return false; }
        }
        public static bool IsAlly(TriggerRefProxy t) { return IsHelperOrExcused(t); }
        static bool IsHelperOrExcused(TriggerRefProxy t)
        {
            try
            {
                AIBrain b = t != null ? t.GetComponentInParent<AIBrain>() : null;
                return b != null && IsHelperOrExcused(b.GetInstanceID());
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes every entry with this brain id, restoring each one first.
        /// </summary>
        static void DropHelper(int id)
        {
            for (int i = _helpers.Count - 1; i >= 0; i--)
            {
                if (_helpers[i].Id != id) continue;
                RestoreHelper(_helpers[i]);
                _helpers.RemoveAt(i);
            }
        }

        /// <summary>
        /// Restores every helper whose brain still exists, then empties the helper list and both
        /// cooldown maps.
        /// </summary>
        static void HelpersReset()
        {
            for (int i = 0; i < _helpers.Count; i++)
                if (_helpers[i].Brain != null) RestoreHelper(_helpers[i]);
            _helpers.Clear();
            _excusedUntil.Clear();
            _fledUntil.Clear();
        }

        /// <summary>
        /// Last ownership state seen by Serve; each change bumps _ownerFlips. It starts true, so a
        /// guard owned from the start isn't counted as a flip.
        /// </summary>
        static bool _wasOwned = true;
        static void RequestOwnership(AIBrain b)
        {
            // Only attempted when FusionDetect reports the dependency present. Failures are
            // ignored, and Help tries again after OwnRetry.
            if (!FusionDetect.IsPresent || b == null) return;
            try { RequestViaFusion(b); }
            catch { }
        }

        /// <summary>
        /// NoInlining keeps the NpcOwnership reference inside its own method. It is therefore only
        /// resolved when this method runs, inside the caller's try, and not at all when
        /// FusionDetect reports the dependency absent.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void RequestViaFusion(AIBrain b)
        {
            NpcOwnership.RequestFor(b);
        }

        public static bool IsServing { get { return _guard != null; } }
        public static int GuardId { get { return _guard != null ? _guardId : 0; } }

        /// <summary>
        /// True while any shooter entry exists, including expired entries that UnmarkShooter or
        /// Reset haven't removed yet.
        /// </summary>
        public static bool AnyShooter { get { return _shooters.Count > 0; } }

        /// <summary>
        /// Maps a nav instance id to the time until which that nav counts as shooting; MarkShooter
        /// pushes it 0.3 s ahead on each call.
        /// </summary>
        static readonly Dictionary<int, float> _shooters = new Dictionary<int, float>();
        /// <summary>
        /// Maps a nav id to the power-legs values {breakEngagedTargetDistance,
        /// breakEngagedHomeDistance, meleeRange} saved before GunStance changed them.
        /// </summary>
        static readonly Dictionary<int, float[]> _gunSaved = new Dictionary<int, float[]>();
        /// <summary>
        /// Maps a nav id to the omniwheel values {desiredGunDistance, followDistance} saved before
        /// RangedPost changed them.
        /// </summary>
        static readonly Dictionary<int, float[]> _rangedSaved = new Dictionary<int, float[]>();
        static readonly HashSet<string> _rangedLogged = new HashSet<string>();
        /// <summary>
        /// First-seen settings of each brain ever converted, keyed by brain id. A brain converted
        /// again gets these values rather than whatever its nav holds at that moment.
        /// </summary>
        static readonly Dictionary<int, Pristine> _pristine = new Dictionary<int, Pristine>();
        static string _bestWhy = "";
        static readonly HashSet<string> _kindLogged = new HashSet<string>();
        /// <summary>
        /// Snapshot taken at a brain's first conversion. Speeds is a private copy, indexed by the
        /// Sp* constants.
        /// </summary>
        sealed class Pristine
        {
            public AIBrain Brain;
            public int Mode;
            public int OmniMode;
            public float Desired;
            public float Melee;
            public float[] Speeds;
        }
        /// <summary>
        /// A nav counts as shooting only within 0.3 s of its last MarkShooter call, so a guard that
        /// stops being marked drops out without an explicit unmark.
        /// </summary>
        public static bool IsShooter(int navId)
        {
            float until;
            return _shooters.TryGetValue(navId, out until) && Time.time < until;
        }

        static void MarkShooter(BehaviourBaseNav nav, TriggerRefProxy t)
        {
            int id = SafeId(nav);
            if (id == 0) return;
            _shooters[id] = Time.time + 0.3f;
            // Each mark also asks HighAlertBridge to drive the gun at the target.
            HighAlertBridge.DriveGun(nav, t);
        }

        static void UnmarkShooter(BehaviourBaseNav nav)
        {
            int id = SafeId(nav);
            if (id == 0) return;
            // StopGun is only sent when an entry was actually removed.
            if (_shooters.Remove(id)) HighAlertBridge.StopGun(nav);
        }

        /// <summary>
        /// Puts the target on the sensors without SetAgro, so the nav's mental state isn't pushed
        /// into fighting. Used while the guard walks or leashes but should still hold the threat as
        /// its target.
        /// </summary>
        static void SilentTarget(SubBehaviourSensors s, TriggerRefProxy t)
        {
            try { if (s != null && t != null && s.target != t) { s.AddThreat(t, ThreatBoost); s.target = t; } }
            catch { }
        }

        /// <summary>
        /// Gun stance for power legs. Turning it on saves the originals once, then sets both break
        /// distances to 999 and melee range to 0. Turning it off restores the saved values and
        /// forgets them; off with no saved entry does nothing. Navs that aren't power legs are
        /// ignored.
        /// </summary>
        static void GunStance(BehaviourBaseNav nav, bool on)
        {
            int id = SafeId(nav);
            if (id == 0) return;
            try
            {
                var legs = nav.TryCast<BehaviourPowerLegs>();
                if (legs == null) return;
                float[] saved;
                bool had = _gunSaved.TryGetValue(id, out saved);
                if (on)
                {
                    // Saved only when no entry exists, so repeated calls can't overwrite the
                    // originals with 999 and 0.
                    if (!had) _gunSaved[id] = new float[]
                    {
                        legs.breakEngagedTargetDistance, legs.breakEngagedHomeDistance, legs.meleeRange
                    };
                    // Each field is written only when it differs, to avoid rewriting every frame.
                    if (legs.breakEngagedTargetDistance != 999f) legs.breakEngagedTargetDistance = 999f;
                    if (legs.breakEngagedHomeDistance != 999f) legs.breakEngagedHomeDistance = 999f;
                    if (legs.meleeRange != 0f) legs.meleeRange = 0f;
                }
                else if (had)
                {
                    legs.breakEngagedTargetDistance = saved[0];
                    legs.breakEngagedHomeDistance = saved[1];
                    legs.meleeRange = saved[2];
                    _gunSaved.Remove(id);
                }
            }
            catch { }
        }

        /// <summary>
        /// Holds position and shoots: gun stance on, ground-distance-shoot mode, any context attack
        /// stopped, target kept and shooter mark renewed. An Agroed nav is dropped to Engaged and
        /// its path is cleared.
        /// </summary>
        static void GunHold(BehaviourBaseNav nav, SubBehaviourSensors s, TriggerRefProxy t, ref float lastFull, ref int aggroId)
        {
            GunStance(nav, true);
            SetEngagedMode(nav, BehaviourPowerLegs.EngagedMode.GroundDistanceShoot);
            StopContext(nav);
            KeepOnTarget(nav, s, t, ref lastFull, ref aggroId);
            MarkShooter(nav, t);
            try
            {
                if (nav.mentalState == BehaviourBaseNav.MentalState.Agroed)
                {
                    nav.SwitchMentalState(BehaviourBaseNav.MentalState.Engaged);
                    nav.ClearPath();
                }
            }
            catch { }
        }

        /// <summary>
        /// Undoes every gun-related change on a nav: shooter mark, legs gun stance and omniwheel
        /// ranged distances.
        /// </summary>
        static void GunOff(BehaviourBaseNav nav)
        {
            UnmarkShooter(nav);
            GunStance(nav, false);
            RangedOff(nav);
        }

        /// <summary>
        /// Only omniwheels that carry a gun and aren't NULL_RAT count as ranged shooters.
        /// </summary>
        static bool IsRangedShooter(BehaviourBaseNav nav)
        {
            try
            {
                var omni = nav != null ? nav.TryCast<BehaviourOmniwheel>() : null;
                if (omni == null || IsNullRat(nav)) return false;
                return omni.gun != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Guard tick for an armed omniwheel with a threat. Its original distances are saved once
        /// per nav. It then either walks back toward the player while silently targeting, or holds
        /// its post with its shooting and follow distances set to the current gap to the threat.
        /// </summary>
        static void RangedPost(SubBehaviourSensors sensors, Vector3 dellPos, float now, MelonLogger.Instance log)
        {
            var omni = _nav.TryCast<BehaviourOmniwheel>();
            if (omni == null) return;
            int oid = SafeId(_nav);
            if (oid != 0 && !_rangedSaved.ContainsKey(oid))
            {
                try { _rangedSaved[oid] = new float[] { _nav.desiredGunDistance, omni.followDistance }; }
                catch { }
            }

            float guardToDell = Vector3.Distance(PositionOfBrain(_guard), dellPos);
            // Same hysteresis band as the armed branch of Serve: walking starts beyond 3 m from
            // the player and ends inside 1.5 m.
            if (!_gunWalking && guardToDell > GunPostRadius) _gunWalking = true;
            else if (_gunWalking && guardToDell <= GunPostRadius - GunPostSettle) _gunWalking = false;

            if (_gunWalking)
            {
                StandDown(_nav);
                SilentTarget(sensors, _threat);
                if (now >= _nextOrder)
                {
                    _nextOrder = now + OrderInterval;
                    WalkTo(_nav, dellPos);
                }
                return;
            }

            try
            {
                if (omni.engagedMode != BehaviourOmniwheel.EngagedMode.GroundDistanceShoot)
                    omni.engagedMode = BehaviourOmniwheel.EngagedMode.GroundDistanceShoot;
                float gap = Vector3.Distance(PositionOfBrain(_guard), ThreatBook.PositionOf(_threat));
                // The 0.05 tolerance keeps the fields from being rewritten for tiny changes.
                // Example: gap 7.02 against desired 7.00 is left alone; gap 7.10 updates it.
                if (Mathf.Abs(_nav.desiredGunDistance - gap) > 0.05f) _nav.desiredGunDistance = gap;
                if (Mathf.Abs(omni.followDistance - gap) > 0.05f) omni.followDistance = gap;
            }
            catch { }
            KeepOnTarget(_nav, sensors, _threat, ref _lastFullAggro, ref _aggroId);
            if (now >= _nextOrder)
            {
                // Clearing the path every 0.1 s keeps the omniwheel from following a path while it
                // holds its post.
                _nextOrder = now + 0.1f;
                try { _nav.ClearPath(); } catch { }
            }
        }

        /// <summary>
        /// Restores the saved omniwheel distances and removes the entry. Navs with no saved entry
        /// are untouched.
        /// </summary>
        static void RangedOff(BehaviourBaseNav nav)
        {
            int id = SafeId(nav);
            float[] saved;
            if (id == 0 || !_rangedSaved.TryGetValue(id, out saved)) return;
            _rangedSaved.Remove(id);
            try
            {
                nav.desiredGunDistance = saved[0];
                var omni = nav.TryCast<BehaviourOmniwheel>();
                if (omni != null) omni.followDistance = saved[1];
            }
            catch { }
        }
        /// <summary>
        /// Switches power legs to the wanted engaged mode through SwitchEngagedState, and writes
        /// the field directly if the switch didn't take. Other navs, and legs already in that mode,
        /// are skipped.
        /// </summary>
        static void SetEngagedMode(BehaviourBaseNav nav, BehaviourPowerLegs.EngagedMode want)
        {
            try
            {
                var legs = nav.TryCast<BehaviourPowerLegs>();
                if (legs == null || legs.engagedMode == want) return;
                legs.SwitchEngagedState(want, true);
                if (legs.engagedMode != want) legs.engagedMode = want;
            }
            catch { }
        }

        /// <summary>
        /// Instance id of the nav, or 0 for null or on failure. Callers treat 0 as a reason to do
        /// nothing.
        /// </summary>
        static int SafeId(BehaviourBaseNav nav)
        {
            try { return nav != null ? nav.GetInstanceID() : 0; }
            catch { return 0; }
        }

        public static TriggerRefProxy GuardTrp { get { return _guard != null ? SelfOf(_nav) : null; } }

        /// <summary>
        /// For a victim whose own proxy is the guard's current threat, adds the guard to the
        /// victim's threat list and makes it the victim's target. At most once per AggroCooldown (3
        /// s) it also calls SetAgro on the victim's sensors and nav. Each call that passes these
        /// checks counts toward _hitsLanded.
        /// </summary>
        public static void GuardLanded(AIBrain victim)
        {
            try
            {
                if (_guard == null || _threat == null || victim == null) return;
                BehaviourBaseNav vNav = victim.behaviour;
                SubBehaviourSensors s = vNav != null ? vNav.sensors : null;
                TriggerRefProxy me = SelfOf(_nav);
                if (s == null || me == null || s.selfTrp != _threat) return;
                _hitsLanded++;
                try { s.AddThreat(me, ThreatBoost); } catch { }
                try { s.target = me; } catch { }
                if (Time.time - _lastTauntShout >= AggroCooldown)
                {
                    _lastTauntShout = Time.time;
                    try { s.SetAgro(me); } catch { }
                    try { vNav.SetAgro(me); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Per-frame entry point; it does nothing unless the hand mount is equipped. Order matters:
        /// a stale guard is released before afterglow and helpers tick, and a newly healed NPC is
        /// converted only after the old guard is gone.
        /// </summary>
        public static void Tick(MelonLogger.Instance log)
        {
            _log = log;
            if (!DellHandMount.IsEquipped) return;

            AIBrain healed = HealedNpc();
            // The guard is released as soon as the beam stops or moves to a different NPC; the
            // reason string is passed to Release.
            if (_guard != null && (healed == null || healed.GetInstanceID() != _guardId))
                Release(log, healed == null ? "beam stopped" : "beam moved");

            RigManager rig = LocalRig();
            TriggerRefProxy dell = DellProxy(rig);
            // Without the local rig and its proxy nothing else runs this frame, including
            // afterglow.
            if (rig == null || dell == null) return;
            HighAlertBridge.EnsureInit(log);
            // Afterglow slots and helpers are ticked whether or not anything is being healed.
            AfterglowTick(rig, dell, log);
            HelpersTick(rig, dell, log);
            if (_guard != null)
            {
                Vector3 dp = DellPosition(dell, rig);
                HighAlertBridge.WeaponTick(_guard, _nav, _threat != null,
                    dp, Vector3.Distance(PositionOfBrain(_guard), dp), log);
            }
            HighAlertBridge.IgnoresTick();
            if (healed == null) return;

            // If the guard was released above because the beam moved, the new target is converted
            // in the same frame.
            if (_guard == null) Convert(healed, log);
            // Convert returns early when the brain has no nav, leaving _nav null, which stops the
            // frame here.
            if (_nav == null) return;

            var sensors = SensorsOf(_nav);
            if (sensors != null) Serve(sensors, rig, dell, log);
        }

        /// <summary>
        /// Makes the brain the guard and resets all per-guard state. If the brain holds an
        /// afterglow slot, its originals come from that slot, which is freed and its threat
        /// resumed. Otherwise they are read from the nav itself. ApplyPristine may then replace
        /// both with the first snapshot taken for this brain.
        /// </summary>
        static void Convert(AIBrain brain, MelonLogger.Instance log)
        {
            BehaviourBaseNav nav = NavOf(brain);
            if (nav == null) return;

            // A helper being promoted is removed and restored before the guard code takes it over.
            DropHelper(brain.GetInstanceID());
            _guard = brain;
            _nav = nav;
            _guardId = brain.GetInstanceID();
            _threat = null;
            _leashing = false;
            _nextDiag = _nextOrder = _nextScan = 0f; _stuckSince = -1f; _idleInRangeSince = -1f;
            _lastForcedSwing = 0f; _forcedSwings = 0;
            _wasOwned = true; _ownerFlips = 0;
            _lungePunches = 0; _lungeAt = -1f; _lungeHits = 0;
            _gunWalking = false;
            _hitsLanded = 0; _threatLastTime = -1f; _threatVel = Vector3.zero;
            _contextOn = false;
            _lastLunge = 0f;
            _lungedOnce = false;
            _hadGun = false;
            // The slot's saved originals are used because the nav may still carry the boosted
            // chase settings from its afterglow, and reading them now would save those values.
            int ag = AfterglowSlot(_guardId);
            if (ag >= 0)
            {
                _threat = _agThreat[ag];
                _lastFullAggro = _agLastFull[ag];
                _aggroId = _agAggroId[ag];
                _origMode = _agOrigMode[ag];
                _origDesired = _agOrigDesired[ag];
                _origDesiredMelee = _agOrigDesiredMelee[ag];
                _origSpeeds = _agSpeeds[ag];
                // A slot that was still regrouping hands over its regroup start, so the leash
                // keeps counting from the original time.
                if (_agRegroup[ag] >= 0f) { _leashing = true; _regroupStart = _agRegroup[ag]; }
                DropAfterglow(ag);
            }
            else
            {
                _lastFullAggro = -999f;
                _aggroId = 0;
                _origSpeeds = ReadSpeeds(nav);
                _origMode = -1;
                // NaN marks the distances as unknown, which makes SetCloseIn skip this nav.
                _origDesired = _origDesiredMelee = float.NaN;
                try
                {
                    var legs = nav.TryCast<BehaviourPowerLegs>();
                    if (legs != null)
                    {
                        _origMode = (int)legs.engagedMode;
                        _origDesired = legs.desiredDistance;
                        _origDesiredMelee = legs.desiredMeleeDistance;
                    }
                }
                catch { }
            }
            _origOmniMode = -1;
            try
            {
                var omni = nav.TryCast<BehaviourOmniwheel>();
                if (omni != null) _origOmniMode = (int)omni.engagedMode;
            }
            catch { }
            // Must run after the originals above are read, because a first conversion snapshots
            // whatever they hold at that point.
            ApplyPristine(brain, log);
            try
            {
                // Home position and post flag are saved so Release can put them back. If reading
                // them fails, the brain's current position is saved with post off.
                _homeBefore = nav.homePosition;
                _homeWasPost = nav.homeIsPost;
            }
            catch
            {
                _homeBefore = PositionOfBrain(brain);
                _homeWasPost = false;
            }
            NavCheck(brain, log);
            // A crablet clinging to the player is made to let go as soon as it becomes the guard.
            LetGoOfDell(nav, LocalRig(), log);
            // Every sensed target except the resumed threat is purged, and a current target other
            // than it is cleared. With no threat, everything is cleared.
            PurgeTargets(SensorsOf(nav), _threat);
            try
            {
                var s = SensorsOf(nav);
                if (s != null && s.target != null && s.target != _threat) s.target = null;
            }
            catch { }
        }

        /// <summary>
        /// On a brain's first conversion, stores a snapshot of the originals just read. On later
        /// conversions, copies the snapshot back into the _orig* fields and returns. Speeds are
        /// cloned in both directions, so later edits to one array can't change the other.
        /// </summary>
        static void ApplyPristine(AIBrain brain, MelonLogger.Instance log)
        {
            int id = brain.GetInstanceID();
            Pristine p;
            if (_pristine.TryGetValue(id, out p) && p.Brain != null)
            {
                _origMode = p.Mode;
                _origOmniMode = p.OmniMode;
                _origDesired = p.Desired;
                _origDesiredMelee = p.Melee;
                _origSpeeds = (float[])p.Speeds.Clone();
                return;
            }
            // Entries for destroyed brains are pruned only when the cache holds more than 128.
            if (_pristine.Count > 128)
            {
                var dead = new List<int>();
                foreach (var kv in _pristine)
                    if (kv.Value.Brain == null) dead.Add(kv.Key);
                for (int i = 0; i < dead.Count; i++) _pristine.Remove(dead[i]);
            }
            _pristine[id] = new Pristine
            {
                Brain = brain,
                Mode = _origMode,
                OmniMode = _origOmniMode,
                Desired = _origDesired,
                Melee = _origDesiredMelee,
                Speeds = _origSpeeds != null ? (float[])_origSpeeds.Clone() : ReadSpeeds(_nav)
            };
        }

        /// <summary>
        /// True for the current guard's nav, and for any afterglow nav that still has a threat.
        /// Afterglow navs only waiting out their overheal window don't count.
        /// </summary>
        public static bool IsLoyal(BehaviourBaseNav nav)
        {
            if (nav == null) return false;
            try
            {
                int id = nav.GetInstanceID();
                if (_nav != null && _nav.GetInstanceID() == id) return true;
                for (int i = 0; i < _agId.Length; i++)
                    if (_agId[i] != 0 && _agNav[i] != null && _agThreat[i] != null
                        && _agNav[i].GetInstanceID() == id) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same test as IsLoyal for a sound component, matched by native pointer rather than by
        /// wrapper reference. Returns false early when there is no guard and no afterglow slot.
        /// </summary>
        public static bool IsLoyalSfx(SubBehaviourSfx sfx)
        {
            if (sfx == null || (_nav == null && !AnyAfterglow())) return false;
            try
            {
                IntPtr p = sfx.Pointer;
                if (_nav != null && _nav.sfx != null && _nav.sfx.Pointer == p) return true;
                for (int i = 0; i < _agId.Length; i++)
                    if (_agId[i] != 0 && _agNav[i] != null && _agThreat[i] != null
                        && _agNav[i].sfx != null && _agNav[i].sfx.Pointer == p) return true;
            }
            catch { }
            return false;
        }

        static bool AnyAfterglow()
        {
            for (int i = 0; i < _agId.Length; i++)
                if (_agId[i] != 0) return true;
            return false;
        }

        /// <summary>
        /// Whether the local side owns this brain. Ownership is assumed when the dependency is
        /// absent or asking it throws.
        /// </summary>
        public static bool DellOwns(AIBrain brain)
        {
            if (brain == null) return false;
            if (!FusionDetect.IsPresent) return true;
            try { return OwnsViaFusion(brain); }
            catch { return true; }
        }

        /// <summary>
        /// Called every Serve frame while the dependency is present. It installs its hook,
        /// publishes the guard's entity id (0 for no guard), and quietly takes the guard back when
        /// it isn't owned locally.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void GuardLockFusion(AIBrain guard, bool owned)
        {
            FusionGuardLock.EnsureHooked(_log);
            FusionGuardLock.GuardEntityId = guard != null ? NpcOwnership.EntityIdOf(guard) : 0;
            if (guard != null && !owned) NpcOwnership.RetakeQuiet(guard);
        }

        /// <summary>
        /// Clears the published guard id; called from Release and Reset.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void GuardUnlockFusion()
        {
            FusionGuardLock.GuardEntityId = 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool OwnsViaFusion(AIBrain brain)
        {
            return NpcOwnership.Owns(brain);
        }

        /// <summary>
        /// Per-frame guard behaviour. Shared upkeep runs first: speed boost, body, ownership,
        /// target slot, crablet handling, ground fight and the threat scan. Then one of four modes
        /// runs: leashing back to the player, ranged omniwheel post, fighting the threat with gun
        /// or melee, or escorting when there is no threat.
        /// </summary>
        static void Serve(SubBehaviourSensors sensors, RigManager rig, TriggerRefProxy dell, MelonLogger.Instance log)
        {
            float now = Time.time;
            Vector3 dellPos = DellPosition(dell, rig);

            // The speed boost is re-applied every frame, writing only values that drifted from
            // original times SpeedMultiplier.
            SetSpeed(_nav, true, _origSpeeds);
            GuardBody.Tick(_guard, log);

            bool owned = DellOwns(_guard);
            if (FusionDetect.IsPresent) { try { GuardLockFusion(_guard, owned); } catch { } }
            if (owned != _wasOwned) { _wasOwned = owned; _ownerFlips++; }

            KeepSlotClean(sensors, rig, dell, _threat);
            LetGoOfDell(_nav, rig, log);
            CrabBite(_nav, rig);
            GroundFight(now, log);

            // Threat selection and the target purge run every ScanInterval (0.3 s), not every
            // frame.
            if (now >= _nextScan)
            {
                _nextScan = now + ScanInterval;
                ChooseThreat(rig, dell, dellPos, log);
                PurgeTargets(sensors, _threat);
            }

            // Leashing starts when TargetFinder reports its in-range grace. It ends only after
            // RegroupSeconds (5 s) and once within RegroupRadius (2 m) of the player; a guard 3 m
            // away at 6 s keeps walking.
            if (!_leashing && TargetFinder.InRangeGrace) { _leashing = true; _regroupStart = now; }
            if (_leashing)
            {
                float gapHome = Vector3.Distance(PositionOfBrain(_guard), dellPos);
                if (now - _regroupStart >= RegroupSeconds && gapHome <= RegroupRadius) _leashing = false;
            }

            if (_leashing)
            {
                StopForcedAttack(_nav);
                StandDown(_nav);
                GunStance(_nav, false);
                // While leashing, an armed guard keeps a live threat as a silent target and stays
                // marked as a shooter. Otherwise its target slot is emptied and the shooter mark
                // dropped.
                if (_threat != null && !ThreatBook.IsGonePublic(_threat) && HighAlertBridge.HoldsGun(_nav))
                {
                    SilentTarget(sensors, _threat);
                    MarkShooter(_nav, _threat);
                }
                else
                {
                    ClearSlot(sensors);
                    UnmarkShooter(_nav);
                }
                // Movement orders go out every 0.1 s while leashing, faster than the OrderInterval
                // used elsewhere.
                if (now >= _nextOrder) { _nextOrder = now + 0.1f; WalkTo(_nav, dellPos); }
            }
            else if (_threat != null && IsRangedShooter(_nav))
            {
                HighAlertBridge.LookAt(_nav, null, PositionOfBrain(_guard));
                RangedPost(sensors, dellPos, now, log);
            }
            else if (_threat != null)
            {
                RangedOff(_nav);
                SetOmniMode(_nav, true, _origOmniMode);
                HighAlertBridge.LookAt(_nav, null, PositionOfBrain(_guard));
                bool armed = HighAlertBridge.HoldsGun(_nav);
                // Any change between armed and unarmed resets the gun-walk state. Losing the gun
                // also undoes gun settings and clears the aggro id, stuck timer and pending lunge,
                // so melee starts fresh.
                if (armed != _hadGun)
                {
                    _hadGun = armed;
                    _gunWalking = false;
                    if (!armed) { GunOff(_nav); _aggroId = 0; _stuckSince = -1f; _lungeAt = -1f; }
                }
                if (armed)
                {
                    StopForcedAttack(_nav);
                    _lungeAt = -1f;
                    float distG = Vector3.Distance(PositionOfBrain(_guard), dellPos);
                    // Hysteresis: walking starts beyond GunPostRadius (3 m) from the player and
                    // stops only at GunPostRadius - GunPostSettle = 1.5 m. Between the two the
                    // guard keeps its current state.
                    if (!_gunWalking && distG > GunPostRadius) _gunWalking = true;
                    else if (_gunWalking && distG <= GunPostRadius - GunPostSettle) _gunWalking = false;

                    if (_gunWalking)
                    {
                        GunStance(_nav, false);
                        StandDown(_nav);
                        SilentTarget(sensors, _threat);
                        MarkShooter(_nav, _threat);
                        if (now >= _nextOrder) { _nextOrder = now + OrderInterval; WalkTo(_nav, dellPos); }
                    }
                    else
                    {
                        GunHold(_nav, sensors, _threat, ref _lastFullAggro, ref _aggroId);
                        return;
                    }
                }
                else
                {
                    // Melee fight: gun settings undone, chase mode and close-in distance on, aggro
                    // kept, and Unstick given the player position so its paths can aim at an
                    // intercept point. PushAttack then forces swings.
                    GunOff(_nav);
                    _gunWalking = false;
                    SetChaseMode(_nav, true, _origMode, log);
                    SetCloseIn(_nav, true, _origDesired, _origDesiredMelee);
                    KeepOnTarget(_nav, sensors, _threat, ref _lastFullAggro, ref _aggroId);
                    Unstick(_nav, PositionOfBrain(_guard), _threat, ref _stuckSince, ref _nextOrder, ref _lastFullAggro, dellPos);
                    PushAttack(log);
                    return;
                }
            }
            else
            {
                // No threat: every fighting setting is reverted and the guard escorts the player,
                // looking at a point 0.4 m above the player position.
                GunOff(_nav);
                SetChaseMode(_nav, false, _origMode, log);
                SetOmniMode(_nav, false, _origOmniMode);
                SetCloseIn(_nav, false, _origDesired, _origDesiredMelee);
                StopForcedAttack(_nav);
                StandDown(_nav);
                if (now >= _nextOrder) { _nextOrder = now + OrderInterval; Escort(dellPos); }
                HighAlertBridge.LookAt(_nav, dellPos + Vector3.up * 0.4f, PositionOfBrain(_guard));
            }
        }

        /// <summary>
        /// Picks the guard's threat. The current one is dropped if gone or farther than
        /// RememberedRadius (30 m) from the player. A new candidate replaces a current one only if
        /// it is at least SwitchMargin (1 m) closer to the player. Example: current threat at 5 m;
        /// a candidate at 4.5 m keeps the current one, a candidate at 3.9 m wins.
        /// </summary>
        static void ChooseThreat(RigManager rig, TriggerRefProxy dell, Vector3 dellPos, MelonLogger.Instance log)
        {
            float bestD;
            TriggerRefProxy best = FindThreat(rig, dell, dellPos, out bestD);

            if (_threat != null && !StillThreat(_threat, dellPos))
            {
                Forget(SensorsOf(_nav), _threat);
                _threat = null;
            }

            if (best == null || best == _threat)
            {
                _wasInCombat = _threat != null;
                return;
            }
            if (_threat != null)
            {
                float gap = Vector3.Distance(ThreatBook.PositionOf(_threat), dellPos);
                if (bestD + SwitchMargin >= gap) return;
                Forget(SensorsOf(_nav), _threat);
            }

            _threat = best;
            _wasInCombat = true;
            // Only a newly chosen threat triggers recruiting; keeping the same threat doesn't call
            // CallForHelp again.
            CallForHelp(_guard, _nav, best, log);
            _stuckSince = -1f; _idleInRangeSince = -1f;
        }

        /// <summary>
        /// Warns once per map name when no navmesh lies within 3 m of the guard; any failure is
        /// ignored.
        /// </summary>
        static void NavCheck(AIBrain brain, MelonLogger.Instance log)
        {
            try
            {
                NavMeshHit hit;
                bool here = NavMesh.SamplePosition(PositionOfBrain(brain), out hit, 3f, NavMesh.AllAreas);
                string map = SceneManager.GetActiveScene().name;
                if (!here && _noNavLogged != map)
                {
                    _noNavLogged = map;
                    log.Warning("[guard] NO NAVMESH where " + brain.name + " stands (map: " + map + ") - NPCs can't walk on this map, so the guard can't follow, regroup or chase here. It can still fight what comes into reach. Not something the mod can add to a map.");
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the threat nearest the player and its distance (float.MaxValue when there is
        /// none). Live fighters within ThreatRadius (15 m) are checked first. Remembered attackers
        /// from ThreatBook within RememberedRadius (30 m) then win only if strictly closer.
        /// Comparisons use squared distances, and the root is taken once at the end.
        /// </summary>
        static TriggerRefProxy FindThreat(RigManager rig, TriggerRefProxy dell, Vector3 dellPos, out float bestD)
        {
            TriggerRefProxy best = null;
            float bestSq = float.MaxValue;

            TriggerRefProxy guardSelf = SelfOf(_nav);
            _seen.Clear();
            Collider[] found = null;
            try { found = Physics.OverlapSphere(dellPos, ThreatRadius); } catch { }
            if (found != null)
            {
                for (int i = 0; i < found.Length; i++)
                {
                    AIBrain other;
                    try { other = found[i] != null ? found[i].GetComponentInParent<AIBrain>() : null; }
                    catch { continue; }
                    if (other == null) continue;
                    int oid = other.GetInstanceID();
                    if (oid == _guardId) continue;
                    if (!_seen.Add(oid)) continue;
                    if (AfterglowSlot(oid) >= 0) continue;
                    if (Reviver.IsDown(other)) continue;
                    BehaviourBaseNav nav = NavOf(other);
                    SubBehaviourSensors sensors = nav != null ? SensorsOf(nav) : null;
                    if (sensors == null || !IsFighting(nav)) continue;
                    TriggerRefProxy target = TargetOf(sensors);
                    bool attacksDell = target != null && (IsDell(target, rig) || (guardSelf != null && target == guardSelf));
                    bool natural = IsNaturalEnemy(other, nav);
                    // A helper or excused ally is only considered when it attacks the player or
                    // the guard and is a natural enemy. It is then stripped of ally status and
                    // judged below like any other NPC.
                    bool helper = IsHelperOrExcused(oid);
                    if (helper)
                    {
                        if (!attacksDell || !natural) continue;
                        Betrayed(oid);
                    }
                    // A candidate must be a natural enemy whose current target is hostile: the
                    // player, the guard, or another player-type proxy that ThreatBook doesn't
                    // hold.
                    if (!natural || !IsHostile(target, rig, guardSelf)) continue;
                    TriggerRefProxy trp = SelfOf(nav);
                    if (trp == null) continue;
                    float d = (ThreatBook.PositionOf(trp) - dellPos).sqrMagnitude;
                    if (d < bestSq)
                    {
                        bestSq = d;
                        best = trp;
                        _bestWhy = IsDell(target, rig) ? "fighting Dell"
                                 : (guardSelf != null && target == guardSelf) ? "fighting the guard"
                                 : "fighting a player";
                    }
                }
            }

            var remembered = ThreatBook.Live();
            float rememberedBest = RememberedRadius * RememberedRadius;
            for (int i = 0; i < remembered.Count; i++)
            {
                TriggerRefProxy t = remembered[i];
                if (t == null || t == guardSelf || t == dell) continue;
                // The player, afterglow NPCs and allies are skipped as remembered threats.
                if (IsDell(t, rig) || IsAfterglowNpc(t)) continue;
                if (IsHelperOrExcused(t)) continue;
                float d = (ThreatBook.PositionOf(t) - dellPos).sqrMagnitude;
                // Remembered entries outside 30 m, or not closer than the best so far, are
                // skipped.
                if (d > rememberedBest || d >= bestSq) continue;
                bestSq = d;
                best = t;
                _bestWhy = "remembered attacker";
            }

            bestD = best != null ? Mathf.Sqrt(bestSq) : float.MaxValue;
            return best;
        }

        /// <summary>
        /// True if the NPC has any way to do harm: melee per MeleeBoost, a throw attack, a held
        /// gun, or a turret nav.
        /// </summary>
        static bool CanHarm(AIBrain b, BehaviourBaseNav nav)
        {
            try
            {
                if (MeleeBoost.CanMelee(b)) return true;
                if (nav != null && nav.enableThrowAttack) return true;
                if (HighAlertBridge.HoldsGun(nav)) return true;
                if (nav != null)
                {
                    if (nav.TryCast<BehaviourBaseTurret>() != null
                        || nav.TryCast<BehaviourStationaryTurret>() != null) return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// A natural enemy can do harm and has health aggression of at least 0.5. Unreadable
        /// aggression counts as 0, which fails the test.
        /// </summary>
        static bool IsNaturalEnemy(AIBrain b, BehaviourBaseNav nav)
        {
            float agg = 0f;
            try
            {
                var health = nav != null ? nav.health : null;
                if (health != null) agg = health.aggression;
            }
            catch { }
            return CanHarm(b, nav) && agg >= NaturalEnemyAggression;
        }
        static string KindName(BehaviourBaseNav nav)
        {
            try
            {
                TriggerRefProxy t = SelfOf(nav);
                return t != null ? t.npcType.ToString() : "?";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// A target counts as hostile when it is the player or the guard, or any other player-type
        /// proxy that ThreatBook doesn't hold.
        /// </summary>
        static bool IsHostile(TriggerRefProxy target, RigManager rig, TriggerRefProxy guardSelf)
        {
            if (target == null) return false;
            if (IsDell(target, rig) || (guardSelf != null && target == guardSelf)) return true;
            if (ThreatBook.Contains(target)) return false;
            try { return target.triggerType == TriggerRefProxy.TriggerType.PLAYER; }
            catch { return false; }
        }

        static bool StillThreat(TriggerRefProxy t, Vector3 dellPos)
        {
            if (t == null || ThreatBook.IsGonePublic(t)) return false;
            return (ThreatBook.PositionOf(t) - dellPos).sqrMagnitude <= RememberedRadius * RememberedRadius;
        }

        /// <summary>
        /// Keeps the sensors and nav locked on t. A full re-aggro (threat boost, SetAgro on sensors
        /// and nav, target set) runs when the target changed, or when the nav has been out of
        /// fighting for at least ReAggroInterval (0.25 s) since the last full re-aggro. Otherwise
        /// only the target slot is corrected. lastFull and lastId are passed by reference, so the
        /// guard, each helper and each afterglow slot keep their own.
        /// </summary>
        static void KeepOnTarget(BehaviourBaseNav nav,
            SubBehaviourSensors s, TriggerRefProxy t, ref float lastFull, ref int lastId)
        {
            int id = 0;
            // A null or destroyed target leaves id at 0.
            try { id = t.GetInstanceID(); } catch { }
            bool switched = id != lastId;
            bool stale = !IsFighting(nav) && Time.time - lastFull >= ReAggroInterval;
            // Power legs that are off their feet aren't re-aggroed just for being stale; a target
            // switch still goes through.
            if (stale && !switched
                && nav.TryCast<BehaviourPowerLegs>() != null && !OnItsFeet(nav)) stale = false;

            if (switched || stale)
            {
                lastId = id;
                lastFull = Time.time;
                try { s.AddThreat(t, ThreatBoost); } catch { }
                try { s.SetAgro(t); } catch { }
                try { s.target = t; } catch { }
                try { nav.SetAgro(t); } catch { }
                return;
            }

            try
            {
                if (s.target != t)
                {
                    s.AddThreat(t, ThreatBoost);
                    s.target = t;
                }
            }
            catch { }
        }

        /// <summary>
        /// Repaths a nav that hasn't closed in on its target. Power legs use a body-adjusted gap
        /// and pause while falling or mid-melee; omniwheels, crablets and turrets are left alone.
        /// After StuckDelay out of reach, it sets a path at most every OrderInterval, toward an
        /// intercept point when protect is given, and may move Engaged to Agroed.
        /// </summary>
        static void Unstick(BehaviourBaseNav nav, Vector3 from, TriggerRefProxy t, ref float stuckSince, ref float nextOrder, ref float lastFull, Vector3? protect = null)
        {
            try
            {
                float reach = 1.2f;
                var legs = nav.TryCast<BehaviourPowerLegs>();
                if (legs != null)
                {
                    // Off its feet, or mid-melee just below, resets the stuck timer so the delay
                    // starts over.
                    if (!OnItsFeet(nav)) { stuckSince = -1f; return; }
                    reach = 0.49999997f;
                    if (legs._meleeActiveUntilTime > Time.time) { stuckSince = -1f; return; }
                }
                else if (nav.TryCast<BehaviourOmniwheel>() != null
                    || nav.TryCast<BehaviourCrablet>() != null
                    || nav.TryCast<BehaviourBaseTurret>() != null) return;

                Vector3 there = ThreatBook.PositionOf(t);
                float gap = Vector3.Distance(from, there);
                // Legs subtract BodyAllowance (0.6 m) first. Example: legs 1.4 m away give 0.8,
                // within 0.5 + 0.4, so they aren't stuck. Any other nav counts as in reach within
                // 1.2 + 0.4 = 1.6 m.
                if ((legs != null ? Mathf.Max(0f, gap - BodyAllowance) : gap) <= reach + StuckMargin) { stuckSince = -1f; _intercepting = false; return; }

                // Inside its throw range the NPC isn't treated as stuck.
                if (nav.enableThrowAttack && gap >= nav.throwMinRange && gap <= nav.throwMaxRange) { stuckSince = -1f; return; }

                float now = Time.time;
                if (stuckSince < 0f) stuckSince = now;
                if (now - stuckSince < StuckDelay || now < nextOrder) return;
                nextOrder = now + OrderInterval;

                nav.SetPath(protect.HasValue ? InterceptPoint(from, there, protect.Value) : there);
                // An Engaged nav is moved to Agroed at most once per AggroCooldown (3 s), timed
                // with the same lastFull that KeepOnTarget uses.
                if (nav.mentalState == BehaviourBaseNav.MentalState.Engaged && now - lastFull >= AggroCooldown)
                {
                    lastFull = now;
                    nav.SwitchMentalState(BehaviourBaseNav.MentalState.Agroed);
                }
            }
            catch { }
        }
        /// <summary>
        /// Intercept tuning: how far ahead of the threat to aim, the margin by which the guard must
        /// be farther from the player than the threat is, and the minimum threat-to-player distance
        /// for intercepting at all.
        /// </summary>
        public const float InterceptLead = 1.0f;
        public const float InterceptBehindMargin = 0.3f;
        public const float InterceptMinRoom = 1.2f;
        /// <summary>
        /// Set by InterceptPoint, and cleared by Unstick once the target is in reach.
        /// </summary>
        static bool _intercepting;
        /// <summary>
        /// Returns a point on the horizontal line from the threat toward the player, so the guard
        /// paths between them. It falls back to the threat position when the threat is within 1.2 m
        /// of the player, or when the guard isn't at least 0.3 m farther from the player than the
        /// threat is.
        /// </summary>
        static Vector3 InterceptPoint(Vector3 guard, Vector3 at, Vector3 dell)
        {
            Vector3 away = dell - at;
            away.y = 0f;
            float dellDist = away.magnitude;
            float stopShort = dellDist;
            float guardToDell = Vector3.Distance(new Vector3(guard.x, 0f, guard.z), new Vector3(dell.x, 0f, dell.z));
            if (dellDist < InterceptMinRoom || guardToDell < stopShort + InterceptBehindMargin)
            {
                _intercepting = false;
                return at;
            }
            _intercepting = true;
            // Example: threat 4 m from the player and guard 6 m away; 6 ≥ 4.3, so the point is 1 m
            // from the threat toward the player (the lesser of 1 and 4 × 0.5). With the threat at
            // 1.6 m the lead is 0.8 m.
            return at + (away / dellDist) * Mathf.Min(InterceptLead, dellDist * 0.5f);
        }
        /// <summary>
        /// Escort order. Home follows the player on every call. The guard walks only when more than
        /// EscortRadius (2.5 m) away and otherwise has its path cleared, unless HighAlertBridge
        /// reports it reaching.
        /// </summary>
        static void Escort(Vector3 dellPos)
        {
            try
            {
                _nav.SetHomePosition(dellPos, false, false);
                if (HighAlertBridge.Reaching(_nav)) return;
                if (Vector3.Distance(PositionOfBrain(_guard), dellPos) > EscortRadius)
                    WalkTo(_nav, dellPos);
                else _nav.ClearPath();
            }
            catch { }
        }

        /// <summary>
        /// Sets home and path to p, and crablets also get a ballistic hop toward it. Each part has
        /// its own try, so a path failure doesn't skip the hop.
        /// </summary>
        static void WalkTo(BehaviourBaseNav nav, Vector3 p)
        {
            try { nav.SetHomePosition(p, true, false); nav.SetPath(p); }
            catch { }
            try
            {
                if (nav.TryCast<BehaviourCrablet>() != null) CrabHopTo(nav, p);
            }
            catch { }
        }
        /// <summary>
        /// Maps a brain id to its last hop time. The whole map is cleared past 32 entries, which
        /// also forgets cooldowns still running.
        /// </summary>
        static readonly Dictionary<int, float> _lastHop = new Dictionary<int, float>();
        /// <summary>
        /// Hops a crablet toward p with a ballistic launch. At most one hop per CrabHopInterval
        /// (0.5 s) per brain, and only when on its feet. It lands CrabHopStopShort (1 m) short of p
        /// and covers at most CrabHopMax (4 m) along the ground.
        /// </summary>
        static void CrabHopTo(BehaviourBaseNav nav, Vector3 p)
        {
            try
            {
                if (!OnItsFeet(nav)) return;
                AIBrain b = nav.GetComponentInParent<AIBrain>();
                if (b == null) return;
                int id = b.GetInstanceID();
                float last;
                if (_lastHop.TryGetValue(id, out last) && Time.time - last < CrabHopInterval) return;
                Vector3 from = PositionOfBrain(b);
                Vector3 to = new Vector3(p.x - from.x, 0f, p.z - from.z);
                float dist = to.magnitude;
                if (dist <= CrabHopStopShort + 0.2f) return;
                // Example: 6 m away gives a flight of min(5, 4) = 4 m over clamp(0.48, 0.3, 0.55)
                // = 0.48 s. 2 m away gives 1 m over 0.3 s. Within 1.2 m there is no hop.
                float flight = Mathf.Min(dist - CrabHopStopShort, CrabHopMax);
                Vector3 land = from + (to / dist) * flight;
                float t = Mathf.Clamp(flight * LungeHitFraction, CrabMinFlight, 0.55f);
                _lastHop[id] = Time.time;
                if (_lastHop.Count > 32) _lastHop.Clear();
                b.SetVelocity(Ballistic(from, land, t));
            }
            catch { }
        }

        /// <summary>
        /// Drops Agroed, Engaged or Investigate to Roam; other states are left as they are.
        /// </summary>
        static void StandDown(BehaviourBaseNav nav)
        {
            try
            {
                var cur = nav.mentalState;
                if (cur == BehaviourBaseNav.MentalState.Agroed
                    ||cur == BehaviourBaseNav.MentalState.Engaged
                    ||cur == BehaviourBaseNav.MentalState.Investigate)
                    nav.SwitchMentalState(BehaviourBaseNav.MentalState.Roam);
            }
            catch { }
        }

        /// <summary>
        /// Reused scratch list. Targets are copied into it first because RemoveTarget changes
        /// TrpList while that list is being walked.
        /// </summary>
        static readonly List<TriggerRefProxy> _purge = new List<TriggerRefProxy>();
        /// <summary>
        /// Removes every sensed target except keep; with keep null, all of them are removed. A
        /// failing removal doesn't stop the rest.
        /// </summary>
        static void PurgeTargets(SubBehaviourSensors s, TriggerRefProxy keep)
        {
            if (s == null) return;
            try
            {
                var list = s.TrpList;
                if (list == null || list.Count == 0) return;
                _purge.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    TriggerRefProxy t = list[i];
                    if (t != null && t != keep) _purge.Add(t);
                }
                for (int i = 0; i < _purge.Count; i++)
                {
                    try { s.RemoveTarget(_purge[i]); }
                    catch { }
                }
                _purge.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Removes the player from the sensors, and empties the target slot when it holds the
        /// player or anything other than keep. With keep null, any target is cleared.
        /// </summary>
        static void KeepSlotClean(SubBehaviourSensors s, RigManager rig, TriggerRefProxy dell, TriggerRefProxy keep)
        {
            try
            {
                s.RemoveTarget(dell);
                TriggerRefProxy cur = s.target;
                if (cur != null && (IsDell(cur, rig) || cur != keep))
                {
                    s.RemoveTarget(cur);
                    s.target = null;
                }
            }
            catch { }
        }

        static void ClearSlot(SubBehaviourSensors s)
        {
            try { if (s.target != null) s.target = null; }
            catch { }
        }

        static void Forget(SubBehaviourSensors s, TriggerRefProxy t)
        {
            if (s == null || t == null) return;
            try { s.RemoveTarget(t); }
            catch { }
            try { if (s.target == t) s.target = null; }
            catch { }
        }

        /// <summary>
        /// Distance to the threat minus BodyAllowance (0.6 m), never below 0. Example: 1.3 m
        /// between positions gives a gap of 0.7.
        /// </summary>
        static float GapTo(Vector3 from, TriggerRefProxy t)
        {
            return Mathf.Max(0f, Vector3.Distance(from, ThreatBook.PositionOf(t)) - BodyAllowance);
        }

        /// <summary>
        /// Boosted speeds are the originals times 2; the indices below address the saved speeds
        /// array.
        /// </summary>
        public const float SpeedMultiplier = 2.0f;
        private const int SpAgroed = 0, SpAgroedAng = 1, SpRoam = 2, SpRoamAng = 3, SpEngaged = 4, SpCount = 5;

        /// <summary>
        /// Snapshot of the nav's speeds. Entries that can't be read, and the engaged speed of any
        /// nav that isn't power legs, stay NaN, and SetSpeed skips them.
        /// </summary>
        static float[] ReadSpeeds(BehaviourBaseNav nav)
        {
            var v = new float[SpCount];
            for (int i = 0; i < SpCount; i++) v[i] = float.NaN;
            try
            {
                v[SpAgroed] = nav.agroedSpeed;
                v[SpAgroedAng] = nav.agroedAngSpeed;
                v[SpRoam] = nav.roamSpeed;
                v[SpRoamAng] = nav.roamAngSpeed;
                var legs = nav.TryCast<BehaviourPowerLegs>();
                if (legs != null) v[SpEngaged] = legs.engagedSpeed;
            }
            catch { }
            return v;
        }

        /// <summary>
        /// Writes originals times SpeedMultiplier when on, or the originals when off, and only
        /// where the current value differs. Example: an original roam speed of 1.5 becomes 3.0
        /// while boosted and 1.5 afterwards. A null snapshot does nothing.
        /// </summary>
        static void SetSpeed(BehaviourBaseNav nav, bool on, float[] orig)
        {
            if (nav == null || orig == null) return;
            float mult = on ? SpeedMultiplier : 1.0f;
            try
            {
                if (!float.IsNaN(orig[SpAgroed]) && nav.agroedSpeed != orig[SpAgroed] * mult)
                    nav.agroedSpeed = orig[SpAgroed] * mult;
                if (!float.IsNaN(orig[SpAgroedAng]) && nav.agroedAngSpeed != orig[SpAgroedAng] * mult)
                    nav.agroedAngSpeed = orig[SpAgroedAng] * mult;
                if (!float.IsNaN(orig[SpRoam]) && nav.roamSpeed != orig[SpRoam] * mult)
                    nav.roamSpeed = orig[SpRoam] * mult;
                if (!float.IsNaN(orig[SpRoamAng]) && nav.roamAngSpeed != orig[SpRoamAng] * mult)
                    nav.roamAngSpeed = orig[SpRoamAng] * mult;
                if (!float.IsNaN(orig[SpEngaged]))
                {
                    var legs = nav.TryCast<BehaviourPowerLegs>();
                    if (legs != null && legs.engagedSpeed != orig[SpEngaged] * mult)
                        legs.engagedSpeed = orig[SpEngaged] * mult;
                }
            }
            catch { }
        }

        /// <summary>
        /// Power legs only, and only when the originals are known (not NaN). On sets
        /// desiredDistance to CloseInDistance (0.3); off restores it. desiredMeleeDistance is set
        /// back to its original in both cases.
        /// </summary>
        static void SetCloseIn(BehaviourBaseNav nav, bool on, float origDesired, float origMelee)
        {
            if (float.IsNaN(origDesired)) return;
            try
            {
                var legs = nav.TryCast<BehaviourPowerLegs>();
                if (legs == null) return;
                float want = on ? CloseInDistance : origDesired;
                float wantMelee = origMelee;
                if (legs.desiredDistance != want) legs.desiredDistance = want;
                if (legs.desiredMeleeDistance != wantMelee) legs.desiredMeleeDistance = wantMelee;
            }
            catch { }
        }
        /// <summary>
        /// Chasing puts power legs in Walking engaged mode; otherwise the original mode is
        /// restored. origMode below 0 means no original was read, so nothing changes. The field is
        /// written directly if SwitchEngagedState didn't apply the mode.
        /// </summary>
        static void SetChaseMode(BehaviourBaseNav nav, bool chase, int origMode, MelonLogger.Instance log)
        {
            if (origMode < 0) return;
            try
            {
                var legs = nav.TryCast<BehaviourPowerLegs>();
                if (legs == null) return;
                var want = chase ? BehaviourPowerLegs.EngagedMode.Walking : (BehaviourPowerLegs.EngagedMode)origMode;
                if (legs.engagedMode == want) return;
                legs.SwitchEngagedState(want, true);
                if (legs.engagedMode != want) legs.engagedMode = want;
            }
            catch { }
        }

        /// <summary>
        /// Forces melee for the guard. Guards without power legs branch by kind: crablets leap,
        /// NULL_RATs pounce, and others lunge only when MeleeBoost says they can't melee. Power
        /// legs swing when close, or lunge-punch toward the threat's predicted position and then
        /// swing. A short window afterwards lets contact count as a hit.
        /// </summary>
        static void PushAttack(MelonLogger.Instance log)
        {
            BehaviourPowerLegs legs = null;
            try { legs = _nav.TryCast<BehaviourPowerLegs>(); } catch { }
            if (legs == null)
            {
                BehaviourBaseNav nav = _nav;
                if (nav.TryCast<BehaviourCrablet>() != null) { CrabLeap(_guard, nav, _threat, log); return; }
                if (IsNullRat(nav)) { RatPounce(_guard, _threat, log); return; }
                if (!MeleeBoost.CanMelee(_guard)) Lunge(_guard, PositionOfBrain(_guard), _threat, log);
                return;
            }
            try
            {
                float now = Time.time;
                Vector3 from = PositionOfBrain(_guard);
                float gap = GapTo(from, _threat);

                // Velocity is sampled on every call so the lunge lead has fresh data.
                TrackThreatVelocity(now);
                // While a lunge-punch is in flight (up to LungeHitWindow, 0.45 s), only contact is
                // checked. Reaching a gap of 0.25 deals one LungeHit and closes the window.
                if (_lungeAt > 0f)
                {
                    if (now - _lungeAt > LungeHitWindow) { _lungeAt = -1f; }
                    else
                    {
                        if (gap <= LungeContactGap) { _lungeAt = -1f; LungeHit(from, log); }
                        return;
                    }
                }

                // Beyond SwingReach (a gap of 1) no attack is forced.
                if (gap > SwingReach) { _idleInRangeSince = -1f; return; }
                if (!OnItsFeet(_nav)) return;

                // The pause is the larger of the nav's melee cooldown and ChaseSlack. The nav's
                // own melee must have ended at least that long ago, and so must the last forced
                // swing.
                float pause = Mathf.Max(legs.meleeCooldown, ChaseSlack);
                if (legs._meleeActiveUntilTime > now - pause) return;
                if (now - _lastForcedSwing < pause) return;

                // Within a gap of 0.4 the guard swings in place. Between 0.4 and 1 it
                // lunge-punches, at most once per LungePunchInterval (1 s).
                if (gap <= LungePunchMinGap)
                {
                    Swing(legs, now, log);
                    return;
                }

                if (now - _lastLungePunch < LungePunchInterval) return;
                // Aims at where the threat will be after LungePunchLead (0.35 s) at its smoothed
                // velocity. Example: a threat moving 2 m/s sideways shifts the aim by 0.7 m.
                Vector3 dir = ThreatBook.PositionOf(_threat) + _threatVel * LungePunchLead - from;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f) return;
                _lastLungePunch = now;
                _lungePunches++;
                _lungeAt = now;
                try { _guard.SetVelocity(dir.normalized * LungePunchSpeed + Vector3.up * LungePunchUp); }
                catch { }
                Swing(legs, now, log);
            }
            catch { }
        }

        /// <summary>
        /// Clears the melee cooldown, then fires both the context attack and the trigger attack.
        /// _contextOn records the context attack so StopForcedAttack knows to end it.
        /// </summary>
        static void Swing(BehaviourPowerLegs legs, float now, MelonLogger.Instance log)
        {
            _lastForcedSwing = now;
            _forcedSwings++;
            try { legs._cooldownMelee = 0f; }
            catch { }
            try { legs.ContextAttack(); _contextOn = true; }
            catch { }
            try { legs.TriggerAttack(); }
            catch { }
        }

        /// <summary>
        /// Ends a context attack only if Swing started one since the last stop.
        /// </summary>
        static void StopForcedAttack(BehaviourBaseNav nav)
        {
            if (!_contextOn) return;
            _contextOn = false;
            StopContext(nav);
        }
        static void StopContext(BehaviourBaseNav nav)
        {
            try { var l = nav.TryCast<BehaviourPowerLegs>(); if (l != null) l.StopContextAttack(); }
            catch { }
        }
        /// <summary>
        /// Launch velocity that carries a body from `from` to `to` in t seconds under
        /// Physics.gravity. The offset over t gives the straight-line part, and subtracting half of
        /// gravity times t adds the lift. Example with gravity -9.81: 2 m level in 0.4 s gives 5
        /// m/s forward and about 1.96 m/s up.
        /// </summary>
        static Vector3 Ballistic(Vector3 from, Vector3 to, float t)
        {
            return (to - from) / t - 0.5f * Physics.gravity * t;
        }

        /// <summary>
        /// Crablet guard attack: an attack-jump at the threat's head, between ChaseSlack (0.2 m)
        /// and CrabLeapRange (6 m) of horizontal distance. It needs the crablet on its feet and not
        /// already clinging, and the longer of its own jump cooldown and CrabMinInterval must have
        /// passed.
        /// </summary>
        static void CrabLeap(AIBrain brain, BehaviourBaseNav nav, TriggerRefProxy threat, MelonLogger.Instance log)
        {
            if (brain == null || threat == null) return;
            try
            {
                var crab = nav.TryCast<BehaviourCrablet>();
                if (crab == null || IsClinging(crab)) return;
                if (!OnItsFeet(nav)) return;
                float rest = Mathf.Max(crab.jumpCooldown, CrabMinInterval);
                if (Time.time - _lastLunge < rest) return;
                Vector3 from = PositionOfBrain(brain);
                Vector3 target = HeadOf(threat);
                Vector3 flat = new Vector3(target.x - from.x, 0f, target.z - from.z);
                float d = flat.magnitude;
                if (d > CrabLeapRange || d < ChaseSlack) return;
                // Flight time grows with distance: 3 m gives clamp(0.42, 0.3, 0.8) = 0.42 s, while
                // 1 m hits the 0.3 s floor.
                float t = Mathf.Clamp(d * CrabSecondsPerMetre, CrabMinFlight, CrabMaxFlight);
                _lastLunge = Time.time;
                try { crab.jumpType = BehaviourCrablet.JumpType.Attack; } catch { }
                try { crab._jumpAttacking = true; } catch { }
                try { crab.Jump(BehaviourCrablet.JumpType.Attack); } catch { }
                brain.SetVelocity(Ballistic(from, target, t));
            }
            catch { }
        }

        /// <summary>
        /// Clinging means mounted on a head or holding a face joint.
        /// </summary>
        static bool IsClinging(BehaviourCrablet crab)
        {
            try { return crab._headMounted || crab._faceJoint != null; }
            catch { return false; }
        }

        /// <summary>
        /// On its feet means grounded (when sensors exist) and walking or standing; any failure
        /// counts as not.
        /// </summary>
        static bool OnItsFeet(BehaviourBaseNav nav)
        {
            try
            {
                var s = nav.sensors;
                if (s != null && !s.isGrounded) return false;
                var st = nav.locoState;
                return st == BehaviourBaseNav.LocoState.Walking || st == BehaviourBaseNav.LocoState.Standing;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tells a clinging crablet whether to stay attached. Only the guard crablet, or an
        /// afterglow crablet with a threat, qualifies. It must also be active and not downed, and
        /// clinging to a target that isn't the local player and that ThreatBook doesn't report
        /// gone. The answer is false during a deliberate detach.
        /// </summary>
        public static bool ShouldHoldOn(BehaviourCrablet crab)
        {
            if (_detachingOnPurpose || crab == null) return false;
            try
            {
                int id = crab.GetInstanceID();
                bool mine = _nav != null && _nav.GetInstanceID() == id;
                if (!mine)
                    for (int i = 0; i < _agId.Length; i++)
                        if (_agId[i] != 0 && _agNav[i] != null && _agThreat[i] != null
                            && _agNav[i].GetInstanceID() == id) { mine = true; break; }
                if (!mine) return false;
                if (!crab.isActiveAndEnabled || !crab.gameObject.activeInHierarchy) return false;
                AIBrain guard = crab.GetComponentInParent<AIBrain>();
                if (guard != null && Reviver.IsDown(guard)) return false;

                TriggerRefProxy clung = crab._grappleTarget;
                if (clung == null || IsDell(clung, LocalRig())) return false;
                return !ThreatBook.IsGonePublic(clung);
            }
            catch { return false; }
        }

        /// <summary>
        /// Set only around the DetachFromFace calls made here, so ShouldHoldOn answers false while
        /// they run; the finally blocks clear it even when the detach throws.
        /// </summary>
        static bool _detachingOnPurpose;
        static float _lastLetGo = -999f;
        /// <summary>
        /// Makes the guard crablet drop off the player if it grabbed them, at most once per 0.5 s.
        /// </summary>
        static void LetGoOfDell(BehaviourBaseNav nav, RigManager rig, MelonLogger.Instance log)
        {
            try
            {
                var crab = nav.TryCast<BehaviourCrablet>();
                if (crab == null || !IsClinging(crab) || !IsDell(crab._grappleTarget, rig)) return;
                if (Time.time - _lastLetGo < 0.5f) return;
                _lastLetGo = Time.time;
                _detachingOnPurpose = true;
                try { crab.DetachFromFace(); }
                finally { _detachingOnPurpose = false; }
            }
            catch { }
        }
        /// <summary>
        /// Ground fight tuning: reach to the threat, swing duration, gap between swings, punch
        /// velocity, hit radius, allowed consecutive misses and the total time cap.
        /// </summary>
        public const float GroundReach = 1.3f;
        public const float GroundSwingTime = 0.45f;
        public const float GroundSwingGap = 0.25f;
        public const float GroundPunchSpeed = 7f;
        public const float GroundHitRadius = 0.45f;
        public const int GroundMissLimit = 2;
        public const float GroundMaxSeconds = 4f;
        static int _groundGuardId;
        static bool _groundDone;
        static int _groundMisses;
        static int _groundHand;
        static float _groundNextAt;
        static float _groundSwingAt = -1f;
        static float _groundSince = -1f;
        static bool _groundLanded;
        /// <summary>
        /// Lets a melee power-legs guard lying on the ground punch a threat within GroundReach (1.3
        /// m). Hands alternate, and each swing is one velocity impulse. For GroundSwingTime (0.45
        /// s) after it, the hand counts as landing if it comes within 0.45 m of the threat or its
        /// head. Two misses in a row, a missing hand or 4 s overall end the fight until the guard
        /// stands again or another guard is taken.
        /// </summary>
        static void GroundFight(float now, MelonLogger.Instance log)
        {
            try
            {
                if (_guard == null || _nav == null) return;
                int gid = _guard.GetInstanceID();
                // A new guard starts with fresh ground-fight state.
                if (gid != _groundGuardId)
                {
                    _groundGuardId = gid;
                    GroundReset();
                }
                if (_nav.TryCast<BehaviourPowerLegs>() == null) return;
                if (!MeleeBoost.CanMelee(_guard)) return;
                if (HighAlertBridge.HoldsGun(_nav)) return;
                // Standing up resets everything, including an earlier stop.
                if (!GuardBody.IsLying(_guard))
                {
                    GroundReset();
                    return;
                }
                // Once stopped, or with no live threat, the stand hold is released and no swings
                // follow.
                if (_groundDone || _threat == null || ThreatBook.IsGonePublic(_threat))
                {
                    GuardBody.ReleaseStand();
                    return;
                }
                Vector3 guard = PositionOfBrain(_guard);
                Vector3 there = ThreatBook.PositionOf(_threat);
                if (Vector3.Distance(guard, there) > GroundReach)
                {
                    GuardBody.ReleaseStand();
                    return;
                }
                if (_groundSince < 0f) _groundSince = now;
                if (now - _groundSince > GroundMaxSeconds)
                {
                    GroundStop();
                    return;
                }

                // The stand hold is refreshed on every frame of the fight.
                GuardBody.HoldStand(_guard, CrabMaxFlight);

                Rigidbody[] hands = GuardBody.Hands(_guard);
                if (hands == null || hands.Length == 0)
                {
                    GroundStop();
                    return;
                }

                // A swing in progress checks for contact, and a hit counts once per swing.
                if (_groundSwingAt > 0f)
                {
                    Rigidbody swinging = hands[_groundHand % hands.Length];
                    if (!_groundLanded && swinging != null)
                    {
                        Vector3 tip = swinging.position;
                        Vector3 head = HeadOf(_threat);
                        if (Vector3.Distance(tip, there) <= GroundHitRadius
                            || Vector3.Distance(tip, head) <= GroundHitRadius)
                        {
                            _groundLanded = true;
                            LungeHit(guard, log);
                        }
                    }

                    // After the swing window, a landed hit resets the miss count and a miss adds
                    // one.
                    if (now - _groundSwingAt < GroundSwingTime) return;
                    if (_groundLanded) _groundMisses = 0;
                    else _groundMisses++;
                    _groundSwingAt = -1f;
                    _groundNextAt = now + GroundSwingGap;
                    if (_groundMisses >= GroundMissLimit)
                    {
                        GroundStop();
                        return;
                    }
                }

                if (now < _groundNextAt) return;
                // The hand index advances before use, so consecutive swings alternate. With two
                // hands the order is 1, 0, 1, 0.
                _groundHand++;
                Rigidbody rb = hands[_groundHand % hands.Length];
                if (rb == null)
                {
                    GroundStop();
                    return;
                }
                // Aims halfway between the threat's position and its head.
                Vector3 aim = Vector3.Lerp(there, HeadOf(_threat), 0.5f) - rb.position;
                if (aim.sqrMagnitude < 0.0001f) aim = Vector3.up;
                rb.AddForce(aim.normalized * GroundPunchSpeed, ForceMode.VelocityChange);
                _groundSwingAt = now;
                _groundLanded = false;
            }
            catch { }
        }
        /// <summary>
        /// Latches the stop until GroundReset runs.
        /// </summary>
        static void GroundStop()
        {
            _groundDone = true;
            _groundSwingAt = -1f;
            GuardBody.ReleaseStand();
        }
        static void GroundReset()
        {
            _groundDone = false;
            _groundMisses = 0;
            _groundSwingAt = -1f;
            _groundNextAt = 0f;
            _groundSince = -1f;
            _groundLanded = false;
            GuardBody.ReleaseStand();
        }
        /// <summary>
        /// Bite tuning: one bite per 0.5 s per crablet, dealing 8% of an NPC's max hit points or 6%
        /// of a player's max health.
        /// </summary>
        public const float CrabBiteInterval = 0.5f;
        public const float CrabBiteNpcFraction = 0.08f;
        public const float CrabBitePlayerFraction = 0.06f;
        static readonly Dictionary<int, float> _nextBite = new Dictionary<int, float>();
        /// <summary>
        /// Bites whatever a clinging crablet holds, unless it is the local player or gone. Player
        /// victims take the damage on their head receiver. NPC victims take it on the chest's
        /// collision broadcaster, falling back through its parents and then the root's children.
        /// </summary>
        static void CrabBite(BehaviourBaseNav nav, RigManager dellRig)
        {
            try
            {
                var crab = nav != null ? nav.TryCast<BehaviourCrablet>() : null;
                if (crab == null || !IsClinging(crab)) return;
                TriggerRefProxy clung = crab._grappleTarget;
                if (clung == null || IsDell(clung, dellRig) || ThreatBook.IsGonePublic(clung)) return;

                int id = nav.GetInstanceID();
                float now = Time.time;
                float next;
                if (_nextBite.TryGetValue(id, out next) && now < next) return;
                _nextBite[id] = now + CrabBiteInterval;
                // Clearing past 16 entries also drops cooldowns still running for other crablets.
                if (_nextBite.Count > 16) _nextBite.Clear();
                Vector3 from = crab.transform.position;
                Vector3 at = HeadOf(clung);
                Vector3 dir = at - from;
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.down;
                dir.Normalize();
                var hit = new Attack();
                hit.attackType = AttackType.Piercing;
                hit.origin = from;
                hit.direction = dir;
                hit.normal = -dir;
                hit.backFacing = false;
                hit.proxy = SelfOf(nav);
                // A RigManager above the clung proxy marks a player, and only then is the head
                // receiver used.
                RigManager victimRig = clung.GetComponentInParent<RigManager>();
                if (victimRig != null)
                {
                    PlayerDamageReceiver head = null;
                    foreach (var r in victimRig.GetComponentsInChildren<PlayerDamageReceiver>(true))
                        if (r != null && r.bodyPart.ToString() == "Head") { head = r; break; }
                    if (head == null) return;
                    // 10 is used when Player_Health can't be read, giving a bite of 0.6. A
                    // readable max of 100 gives 6.
                    float maxHp = 10f;
                    try
                    {
                        var ph = victimRig.health != null ? victimRig.health.TryCast<Il2CppSLZ.Marrow.Player_Health>() : null;
                        if (ph != null) maxHp = Mathf.Max(ph.max_Health, 0.01f);
                    }
                    catch { }
                    hit.damage = maxHp * CrabBitePlayerFraction;
                    hit.collider = head.GetComponent<Collider>();
                    head.ReceiveAttack(hit);
                    return;
                }
                AIBrain npc = clung.GetComponentInParent<AIBrain>();
                if (npc == null || Reviver.IsDown(npc)) return;
                SubBehaviourHealth health = npc.behaviour != null ? npc.behaviour.health : null;
                if (health == null) return;
                Transform chest = null;
                try { chest = clung.chestTran; } catch { }
                if (chest == null) chest = ChestFinder.Of(npc);
                MuscleCollisionBroadcaster take = null;
                if (chest != null)
                {
                    take = chest.GetComponent<MuscleCollisionBroadcaster>();
                    if (take == null) take = chest.GetComponentInParent<MuscleCollisionBroadcaster>();
                }
                // Last resort: any broadcaster under the NPC's root.
                if (take == null) take = npc.transform.root.GetComponentInChildren<MuscleCollisionBroadcaster>();
                if (take == null) return;
                float npcMaxHp = 1f;
                try { npcMaxHp = Mathf.Max(health.maxHitPoints, 0.01f); } catch { }
                hit.damage = npcMaxHp * CrabBiteNpcFraction;
                hit.collider = take.GetComponent<Collider>();
                take.ReceiveAttack(hit);
            }
            catch { }
        }

        /// <summary>
        /// Used when a crablet goes away. It releases the crablet as guard, ends any afterglow slot
        /// using it, forgets its bite cooldown and detaches it if it is clinging.
        /// </summary>
        public static void Forsake(BehaviourCrablet crab)
        {
            if (crab == null) return;
            try
            {
                int crabId = crab.GetInstanceID();
                if (_nav != null && _nav.GetInstanceID() == crabId)
                    Release(_log, "despawned");
                for (int i = 0; i < _agId.Length; i++)
                    if (_agId[i] != 0 && _agNav[i] != null && _agNav[i].GetInstanceID() == crabId)
                        EndAfterglow(i, null);
                _nextBite.Remove(crabId);
                if (IsClinging(crab))
                {
                    _detachingOnPurpose = true;
                    try { crab.DetachFromFace(); }
                    finally { _detachingOnPurpose = false; }
                }
            }
            catch { }
        }

        static bool IsNullRat(BehaviourBaseNav nav)
        {
            try
            {
                TriggerRefProxy prox = SelfOf(nav);
                return prox != null && prox.npcType == TriggerRefProxy.NpcType.NULL_RAT;
            }
            catch { return false; }
        }

        /// <summary>
        /// NULL_RAT guard attack: a ballistic pounce of RatPounceFlight (0.4 s) onto the threat
        /// within 3.5 m, at most every 1.2 s. It shares _lastLunge with CrabLeap and Lunge.
        /// </summary>
        static void RatPounce(AIBrain brain, TriggerRefProxy threat, MelonLogger.Instance log)
        {
            if (brain == null || threat == null || Time.time - _lastLunge < RatPounceInterval) return;
            try
            {
                Vector3 from = PositionOfBrain(brain);
                Vector3 target = ThreatBook.PositionOf(threat);
                if (Vector3.Distance(from, target) > RatPounceRange) return;
                _lastLunge = Time.time;
                brain.SetVelocity(Ballistic(from, target, RatPounceFlight));
            }
            catch { }
        }

        /// <summary>
        /// Head position of the proxy, or its ThreatBook position raised by 0.35 m when there is no
        /// head transform.
        /// </summary>
        static Vector3 HeadOf(TriggerRefProxy t)
        {
            try { if (t.targetHead != null) return t.targetHead.position; }
            catch { }
            return ThreatBook.PositionOf(t) + Vector3.up * LungePunchLead;
        }

        /// <summary>
        /// Chasing sets omniwheels to GroundCharge; otherwise the original mode is restored. An
        /// original below 0 leaves the nav untouched.
        /// </summary>
        static void SetOmniMode(BehaviourBaseNav nav, bool chase, int origMode)
        {
            if (origMode < 0) return;
            try
            {
                var omni = nav.TryCast<BehaviourOmniwheel>();
                if (omni == null) return;
                var want = chase ? BehaviourOmniwheel.EngagedMode.GroundCharge : (BehaviourOmniwheel.EngagedMode)origMode;
                if (omni.engagedMode != want) omni.engagedMode = want;
            }
            catch { }
        }

        /// <summary>
        /// Lunge-punch tuning: minimum gap for lunging instead of swinging in place, interval,
        /// horizontal and upward speed, contact window, contact gap, and the hit's share of max hit
        /// points.
        /// </summary>
        public const float LungePunchMinGap = 0.4f;
        public const float LungePunchInterval = 1.0f;
        public const float LungePunchSpeed = 3.0f;
        public const float LungePunchUp = 0.5f;
        public const float LungeHitWindow = 0.45f;
        public const float LungeContactGap = 0.25f;
        public const float LungeHitFraction = 0.12f;
        static int _lungeHits;
        /// <summary>
        /// Deals the guard's scripted hit to the threat's NPC: a blunt attack worth
        /// LungeHitFraction (12%) of max hit points, sent through the same broadcaster lookup as
        /// CrabBite. Example: 50 max hit points gives 6 damage. Threats without an AIBrain, health
        /// or broadcaster take nothing.
        /// </summary>
        static void LungeHit(Vector3 guardPos, MelonLogger.Instance log)
        {
            try
            {
                AIBrain t = _threat.GetComponentInParent<AIBrain>();
                if (t == null) return;
                SubBehaviourHealth health = t.behaviour != null ? t.behaviour.health : null;
                if (health == null) return;

                Transform chest = null;
                try { chest = _threat.chestTran; } catch { }
                if (chest == null) chest = ChestFinder.Of(t);
                MuscleCollisionBroadcaster take = null;
                if (chest != null)
                {
                    take = chest.GetComponent<MuscleCollisionBroadcaster>();
                    if (take == null) take = chest.GetComponentInParent<MuscleCollisionBroadcaster>();
                }
                if (take == null) take = t.transform.root.GetComponentInChildren<MuscleCollisionBroadcaster>();
                if (take == null) return;

                Vector3 dir = ThreatBook.PositionOf(_threat) - guardPos;
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
                dir.Normalize();

                float before = health.cur_hp;
                float maxHp = 1f;
                try { maxHp = Mathf.Max(health.maxHitPoints, 0.01f); }
                catch { }
                var hit = new Attack();
                hit.damage = LungeHitFraction * maxHp;
                hit.attackType = AttackType.Blunt;
                hit.origin = guardPos;
                hit.direction = dir;
                hit.normal = -dir;
                hit.backFacing = false;
                hit.proxy = SelfOf(_nav);
                hit.collider = take.GetComponent<Collider>();
                take.ReceiveAttack(hit);

                float after = health.cur_hp;
                if (after > 0f && before - after > LungeHitFraction * 1.5f)
                {
                    health.cur_hp = before - LungeHitFraction;
                    after = health.cur_hp;
                }
                _lungeHits++;
            }
            catch { }
        }

        /// <summary>
        /// Time of the last lunge-punch launch, or -1 while no hit window is open.
        /// </summary>
        static float _lungeAt = -1f;
        static float _threatLastTime = -1f;
        /// <summary>
        /// Smoothed threat velocity for lunge aiming. A sample is used only when the previous one
        /// is between 1 ms and 0.5 s old; otherwise the velocity resets to zero. Raw speed is
        /// capped at 6 m/s and blended in with factor ChaseSlack. Example: 0.1 m in 0.05 s is 2
        /// m/s, which moves a zero estimate to 0.4 m/s.
        /// </summary>
        static void TrackThreatVelocity(float now)
        {
            try
            {
                Vector3 p = ThreatBook.PositionOf(_threat);
                if (_threatLastTime > 0f && now - _threatLastTime > 0.001f && now - _threatLastTime < 0.5f)
                {
                    Vector3 v = (p - _threatLastPos) / (now - _threatLastTime);
                    v = Vector3.ClampMagnitude(v, 6f);
                    _threatVel = Vector3.Lerp(_threatVel, v, ChaseSlack);
                }
                else _threatVel = Vector3.zero;
                _threatLastPos = p;
                _threatLastTime = now;
            }
            catch { }
        }
        /// <summary>
        /// Used by PushAttack for guards without power legs that MeleeBoost says can't melee. It
        /// jumps toward the threat at LungeSpeed horizontally plus LungeUp, from 0.3 to 5 m away,
        /// at most every 1.5 s. Turrets and security cameras are skipped.
        /// </summary>
        static void Lunge(AIBrain brain, Vector3 from, TriggerRefProxy threat, MelonLogger.Instance log)
        {
            if (brain == null || threat == null || Time.time - _lastLunge < LungeInterval) return;
            try
            {
                var nav = brain.behaviour;
                if (nav == null
                    || nav.TryCast<BehaviourBaseTurret>() != null
                    || nav.TryCast<BehaviourStationaryTurret>() != null
                    || nav.TryCast<BehaviourSecurityCam>() != null) return;
                Vector3 to = ThreatBook.PositionOf(threat) - from;
                float dist = to.magnitude;
                if (dist > LungeRange || dist < 0.3f) return;
                _lastLunge = Time.time;
                brain.SetVelocity(new Vector3(to.x, 0f, to.z).normalized * LungeSpeed + Vector3.up * LungeUp);
            }
            catch { }
        }

        /// <summary>
        /// Lets go of the guard. The state needed afterwards is copied to locals first, since the
        /// shared fields are cleared before the restore steps use them. When brain and nav exist,
        /// home is restored. Fighting settings are reverted at once only when there was no threat,
        /// and the brain then enters afterglow, which finishes the fight and restores the rest
        /// later.
        /// </summary>
        static void Release(MelonLogger.Instance log, string why)
        {
            AIBrain brain = _guard;
            BehaviourBaseNav nav = _nav;
            TriggerRefProxy threat = _threat;
            int origMode = _origMode;
            float origDesired = _origDesired;
            float origMelee = _origDesiredMelee;
            float[] origSpeeds = _origSpeeds;
            bool contextOn = _contextOn;
            // A leashing guard passes its regroup start on; -1 means no regroup.
            float regroup = _leashing ? _regroupStart : -1f;
            int origOmni = _origOmniMode;

            if (nav != null && brain != null)
                HighAlertBridge.LookAt(nav, null, PositionOfBrain(brain));

            _guard = null;
            _nav = null;
            _guardId = 0;
            _threat = null;
            _leashing = false;
            _contextOn = false;
            _wasInCombat = false;

            if (FusionDetect.IsPresent) { try { GuardUnlockFusion(); } catch { } }

            if (brain == null || nav == null) return;
            try { nav.SetHomePosition(_homeBefore, false, _homeWasPost); }
            catch { }

            if (threat == null)
            {
                if (contextOn) StopContext(nav);
                GunOff(nav);
                SetCloseIn(nav, false, origDesired, origMelee);
                SetSpeed(nav, false, origSpeeds);
                SetOmniMode(nav, false, origOmni);
                GuardBody.Restore(brain);
            }

            // StartAfterglow reads _lastFullAggro and _aggroId, which Release leaves untouched, so
            // the slot continues the guard's aggro timing.
            StartAfterglow(brain, nav, threat, origMode, origDesired, origMelee, origSpeeds);
            int i = AfterglowSlot(brain.GetInstanceID());
            if (i >= 0)
            {
                // Regroup start and omni mode are set here because StartAfterglow doesn't take
                // them.
                _agRegroup[i] = regroup;
                _agOmniMode[i] = origOmni;
            }
        }

        /// <summary>
        /// Afterglow limits: a released guard fights for at most 30 s after release and drops its
        /// threat beyond 30 m.
        /// </summary>
        public const float AfterglowFightCap = 30f;
        public const float AfterglowFightRange = 30f;
        public const bool Verbose = false;
        public const bool Diagnostics = false;
        private static bool _contextOn;

        /// <summary>
        /// Up to four released guards are tracked in parallel arrays indexed by slot; an id of 0
        /// marks a free slot.
        /// </summary>
        const int MaxAfterglow = 4;
        static readonly AIBrain[] _agBrain = new AIBrain[MaxAfterglow];
        static readonly BehaviourBaseNav[] _agNav = new BehaviourBaseNav[MaxAfterglow];
        static readonly int[] _agId = new int[MaxAfterglow];
        static readonly TriggerRefProxy[] _agThreat = new TriggerRefProxy[MaxAfterglow];
        static readonly int[] _agOrigMode = new int[MaxAfterglow];
        static readonly float[] _agOrigDesired = new float[MaxAfterglow];
        static readonly float[] _agOrigDesiredMelee = new float[MaxAfterglow];
        static readonly float[][] _agSpeeds = new float[MaxAfterglow][];
        static readonly float[] _agRegroup = new float[MaxAfterglow];
        static readonly int[] _agOmniMode = new int[MaxAfterglow];
        static readonly float[] _agStart = new float[MaxAfterglow];
        static readonly float[] _agOverhealEnds = new float[MaxAfterglow];
        static readonly float[] _agStuck = new float[MaxAfterglow];
        static readonly float[] _agNextOrder = new float[MaxAfterglow];
        static readonly float[] _agLastFull = new float[MaxAfterglow];
        static readonly int[] _agAggroId = new int[MaxAfterglow];

        /// <summary>
        /// Fills a free slot, or evicts the slot started earliest when all four are in use. The
        /// overheal window ends GraceSeconds plus DecaySeconds from MediGunProfile after now.
        /// </summary>
        static void StartAfterglow(AIBrain brain, BehaviourBaseNav nav,
            TriggerRefProxy threat, int orig, float origDesired, float origMelee, float[] speeds)
        {
            int slot = -1, oldest = 0;
            for (int i = 0; i < MaxAfterglow; i++)
            {
                if (_agId[i] == 0) { slot = i; break; }
                if (_agStart[i] < _agStart[oldest]) oldest = i;
            }
            // Eviction fully ends the old slot, restoring its nav before the slot is reused.
            if (slot < 0) { EndAfterglow(oldest, null); slot = oldest; }

            MediGunProfile prof = MediGunProfile.Current;
            _agBrain[slot] = brain;
            _agNav[slot] = nav;
            _agId[slot] = brain.GetInstanceID();
            _agThreat[slot] = threat;
            _agOrigMode[slot] = orig;
            _agOrigDesired[slot] = origDesired;
            _agOrigDesiredMelee[slot] = origMelee;
            _agSpeeds[slot] = speeds;
            _agStart[slot] = Time.time;
            _agOverhealEnds[slot] = Time.time + prof.GraceSeconds + prof.DecaySeconds;
            _agStuck[slot] = -1f;
            _agNextOrder[slot] = 0f;
            _agLastFull[slot] = _lastFullAggro;
            _agAggroId[slot] = _aggroId;
        }

        /// <summary>
        /// Runs each released guard. A slot first regroups to the player if asked to. It then
        /// fights its threat until the threat is gone, the 30 s cap passes or it gets beyond 30 m.
        /// Without a threat it waits out its overheal window, keeping the player out of its target.
        /// A slot with no threat and an expired window ends here.
        /// </summary>
        static void AfterglowTick(RigManager rig, TriggerRefProxy dell, MelonLogger.Instance log)
        {
            float now = Time.time;
            for (int i = 0; i < MaxAfterglow; i++)
            {
                if (_agId[i] == 0) continue;
                AIBrain brain = _agBrain[i];
                BehaviourBaseNav nav = _agNav[i];
                SubBehaviourSensors sensors = nav != null ? SensorsOf(nav) : null;
                // A destroyed brain only has its slot cleared; a live brain that is downed or has
                // no sensors is restored first.
                if (brain == null || sensors == null || Reviver.IsDown(brain))
                {
                    if (brain != null) EndAfterglow(i, null);
                    else DropAfterglow(i);
                    continue;
                }

                if (_agRegroup[i] >= 0f)
                {
                    Vector3 home = DellPosition(dell, rig);
                    float gapHome = Vector3.Distance(PositionOfBrain(brain), home);
                    // Parsed as (regroup time done and near the player) or (fight cap passed).
                    // Either one ends regrouping and falls through to the fight logic.
                    if (now - _agRegroup[i] >= RegroupSeconds && gapHome <= RegroupRadius
                        || now - _agStart[i] > AfterglowFightCap)
                    {
                        _agRegroup[i] = -1f;
                    }
                    else
                    {
                        // Regrouping keeps the speed boost, clears the player and any target every
                        // frame, and walks home every 0.1 s.
                        SetSpeed(nav, true, _agSpeeds[i]);
                        GuardBody.Tick(brain, log);
                        try { sensors.RemoveTarget(dell); sensors.target = null; } catch { }
                        StandDown(nav);
                        if (now >= _agNextOrder[i])
                        {
                            _agNextOrder[i] = now + 0.1f;
                            WalkTo(nav, home);
                        }
                        continue;
                    }
                }

                TriggerRefProxy threat = _agThreat[i];
                if (threat != null)
                {
                    if (ThreatBook.IsGonePublic(threat) || now - _agStart[i] > AfterglowFightCap
                        || Vector3.Distance(PositionOfBrain(brain), ThreatBook.PositionOf(threat)) > AfterglowFightRange)
                    {
                        threat = null;
                        _agThreat[i] = null;
                        GunOff(nav);
                        SetChaseMode(nav, false, _agOrigMode[i], null);
                        SetCloseIn(nav, false, _agOrigDesired[i], _agOrigDesiredMelee[i]);
                        SetSpeed(nav, false, _agSpeeds[i]);
                        SetOmniMode(nav, false, _agOmniMode[i]);
                        GuardBody.Restore(brain);
                    }
                    else
                    {
                        SetSpeed(nav, true, _agSpeeds[i]);
                        GuardBody.Tick(brain, log);
                        CrabBite(nav, rig);
                        bool gun = HighAlertBridge.HoldsGun(nav);
                        KeepSlotClean(sensors, rig, dell, threat);
                        // Purges run whenever the slot's order gate is open; Unstick below
                        // advances that gate.
                        if (now >= _agNextOrder[i]) { PurgeTargets(sensors, threat); }

                        // An armed slot holds and shoots with its original close-in distances. An
                        // unarmed slot chases and unsticks without a protect point.
                        if (gun)
                        {
                            SetCloseIn(nav, false, _agOrigDesired[i], _agOrigDesiredMelee[i]);
                            GunHold(nav, sensors, threat, ref _agLastFull[i], ref _agAggroId[i]);
                        }
                        else
                        {
                            GunOff(nav);
                            SetChaseMode(nav, true, _agOrigMode[i], null);
                            SetCloseIn(nav, true, _agOrigDesired[i], _agOrigDesiredMelee[i]);
                            KeepOnTarget(nav, sensors, threat, ref _agLastFull[i], ref _agAggroId[i]);
                            Unstick(nav, PositionOfBrain(brain), threat, ref _agStuck[i], ref _agNextOrder[i], ref _agLastFull[i]);
                        }
                    }
                }

                if (now < _agOverhealEnds[i])
                {
                    if (threat == null)
                    {
                        try
                        {
                            sensors.RemoveTarget(dell);
                            if (IsDell(sensors.target, rig)) sensors.target = null;
                        }
                        catch { }
                    }
                }
                else if (threat == null)
                {
                    EndAfterglow(i, log);
                }
            }
        }

        /// <summary>
        /// Reverts every change on a slot's nav and body, then frees the slot.
        /// </summary>
        static void EndAfterglow(int i, MelonLogger.Instance log)
        {
            BehaviourBaseNav nav = _agNav[i];
            AIBrain brain = _agBrain[i];
            if (nav != null)
            {
                GunOff(nav);
                SetChaseMode(nav, false, _agOrigMode[i], null);
                SetCloseIn(nav, false, _agOrigDesired[i], _agOrigDesiredMelee[i]);
                SetSpeed(nav, false, _agSpeeds[i]);
                SetOmniMode(nav, false, _agOmniMode[i]);
                StopContext(nav);
            }
            if (brain != null) GuardBody.Restore(brain);
            DropAfterglow(i);
        }

        /// <summary>
        /// Slot index holding this brain id, or -1. Id 0 returns -1, since 0 marks free slots.
        /// </summary>
        static int AfterglowSlot(int id)
        {
            if (id == 0) return -1;
            for (int i = 0; i < MaxAfterglow; i++)
                if (_agId[i] == id) return i;
            return -1;
        }

        static bool IsAfterglowNpc(TriggerRefProxy t)
        {
            try
            {
                AIBrain b = t.GetComponentInParent<AIBrain>();
                return b != null && AfterglowSlot(b.GetInstanceID()) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Resets a slot to its empty values: id 0, modes -1, distances NaN, and timers -1 or 0.
        /// </summary>
        static void DropAfterglow(int i)
        {
            _agBrain[i] = null;
            _agNav[i] = null;
            _agId[i] = 0;
            _agThreat[i] = null;
            _agOrigMode[i] = -1;
            _agOrigDesired[i] = _agOrigDesiredMelee[i] = float.NaN;
            _agSpeeds[i] = null;
            _agRegroup[i] = -1f;
            _agOmniMode[i] = -1;
            _agStart[i] = _agOverhealEnds[i] = 0f;
            _agStuck[i] = -1f;
            _agNextOrder[i] = 0f;
            _agLastFull[i] = -999f;
            _agAggroId[i] = 0;
        }

        /// <summary>
        /// Full teardown. It restores the guard's nav, clears guard state and the ownership lock,
        /// and ends every afterglow slot, dropping a slot if ending it throws. It then restores all
        /// bodies and clears shooters, saved gun values, helpers and ThreatBook.
        /// </summary>
        public static void Reset()
        {
            if (_guard != null && _nav != null)
            {
                try
                {
                    GunOff(_nav);
                    SetChaseMode(_nav, false, _origMode, null);
                    SetOmniMode(_nav, false, _origOmniMode);
                    SetCloseIn(_nav, false, _origDesired, _origDesiredMelee);
                    SetSpeed(_nav, false, _origSpeeds);
                    StopContext(_nav);
                    HighAlertBridge.LookAt(_nav, null, PositionOfBrain(_guard));
                }
                catch { }
            }

            _guard = null;
            _nav = null;
            _guardId = 0;
            _threat = null;
            _leashing = false;
            _contextOn = false;
            _wasInCombat = false;
            if (FusionDetect.IsPresent) { try { GuardUnlockFusion(); } catch { } }
            for (int i = 0; i < MaxAfterglow; i++)
            {
                if (_agId[i] == 0) continue;
                try { EndAfterglow(i, null); }
                catch { DropAfterglow(i); }
            }
            GuardBody.RestoreAll();
            _shooters.Clear();
            _gunSaved.Clear();
            _rangedSaved.Clear();
            HighAlertBridge.StopAllGuns();
            HelpersReset();
            ThreatBook.Clear();
        }

        // ---------- shared helpers ----------

        static AIBrain HealedNpc()
        {
            // The NPC under the beam counts only while the gun fires and the beam is active on an
            // NPC, and only if that NPC isn't downed.
            if (!MediGunCore.IsFiring || !BeamController.IsActive || !BeamTarget.IsNpc) return null;
            AIBrain brain = TargetFinder.Current;
            if (brain == null || Reviver.IsDown(brain)) return null;
            return brain;
        }

        /// <summary>
        /// The local player's proxy: a player-type trigger under the given rig's transform. Proxies
        /// of other players fail the child test.
        /// </summary>
        static bool IsDell(TriggerRefProxy t, RigManager rig)
        {
            if (t == null || rig == null) return false;
            try
            {
                return t.triggerType == TriggerRefProxy.TriggerType.PLAYER
                       && t.transform.IsChildOf(rig.transform);
            }
            catch { return false; }
        }

        static bool IsFighting(BehaviourBaseNav nav)
        {
            try
            {
                var cur = nav.mentalState;
                return cur == BehaviourBaseNav.MentalState.Agroed
                    || cur == BehaviourBaseNav.MentalState.Engaged;
            }
            catch { return false; }
        }

        static string MentalOf(BehaviourBaseNav nav)
        {
            try { return nav.mentalState.ToString(); }
            catch { return "?"; }
        }

        static TriggerRefProxy TargetOf(SubBehaviourSensors s)
        {
            try { return s.target; }
            catch { return null; }
        }

        static TriggerRefProxy SelfOf(BehaviourBaseNav nav)
        {
            try { return nav != null && nav.sensors != null ? nav.sensors.selfTrp : null; }
            catch { return null; }
        }

        static BehaviourBaseNav NavOf(AIBrain b)
        {
            try { return b.behaviour; }
            catch { return null; }
        }

        static SubBehaviourSensors SensorsOf(BehaviourBaseNav nav)
        {
            try { return nav.sensors; }
            catch { return null; }
        }

        static RigManager LocalRig()
        {
            try { return BoneLib.Player.RigManager; }
            catch { return null; }
        }

        private static TriggerRefProxy _proxy;
        private static int _proxyRigId;

        /// <summary>
        /// Cached proxy of the local rig. It is looked up again when the rig instance changes or
        /// the cached one was destroyed.
        /// </summary>
        static TriggerRefProxy DellProxy(RigManager rig)
        {
            if (rig == null) return null;
            try
            {
                int id = rig.GetInstanceID();
                if (_proxy != null && id == _proxyRigId) return _proxy;
                _proxyRigId = id;
                _proxy = rig.GetComponentInChildren<TriggerRefProxy>(true);
                return _proxy;
            }
            catch { return null; }
        }

        /// <summary>
        /// Chest position of the player's proxy, falling back to the rig's own position.
        /// </summary>
        static Vector3 DellPosition(TriggerRefProxy dell, RigManager rig)
        {
            try
            {
                if (dell != null && dell.chestTran != null) return dell.chestTran.position;
            }
            catch { }
            return rig.transform.position;
        }

        /// <summary>
        /// Chest position when ChestFinder finds one, otherwise the brain's transform.
        /// </summary>
        static Vector3 PositionOfBrain(AIBrain b)
        {
            Transform chest = ChestFinder.Of(b);
            if (chest != null) return chest.position;
            return b.transform.position;
        }

        static string NameOf(TriggerRefProxy t)
        {
            return ThreatBook.NameOf(t);
        }

        /// <summary>
        /// Shared tuning, in metres and seconds unless noted.
        /// </summary>
        public const float OwnRetry = 1.0f;
        public const float GiveUpDistance = 10f;
        public const float GiveUpSeconds = 30f;
        public const float FledCooldown = 15f;
        public const float ThreatRadius = 15f;
        public const float RememberedRadius = 30f;
        public const float ScanInterval = 0.3f;
        public const float SwitchMargin = 1.0f;
        public const float EscortRadius = 2.5f;
        public const float OrderInterval = 0.25f;
        public const float LeashGrace = 5f;
        public const float RegroupSeconds = 5f;
        public const float RegroupRadius = 2f;
        /// <summary>
        /// The amount passed to AddThreat whenever code here forces a target onto sensors.
        /// </summary>
        public const float ThreatBoost = 1000f;
        public const float StuckMargin = 0.4f;
        public const float StuckDelay = 0.25f;
        public const float GunPostRadius = 3f;
        public const float GunPostSettle = 1.5f;
        public const float NaturalEnemyAggression = 0.5f;
        public const float AggroCooldown = 3f;
        public const float ReAggroInterval = 0.25f;
        public const float CrabHopInterval = 0.5f;
        public const float CrabHopMax = 4f;
        public const float CrabHopStopShort = 1f;
        public const float CloseInDistance = 0.3f;
        public const float AttackRange = 0.7f;
        public const float ChaseSlack = 0.2f;
        public const float SwingReach = 1f;
        public const float BodyAllowance = 0.6f;
        public const float CrabLeapRange = 6f;
        public const float CrabSecondsPerMetre = 0.14f;
        public const float CrabMinFlight = 0.3f;
        public const float CrabMaxFlight = 0.8f;
        public const float CrabMinInterval = 0.4f;
        public const float RatPounceRange = 3.5f;
        public const float RatPounceInterval = 1.2f;
        public const float RatPounceFlight = 0.4f;
        public const float LungePunchLead = 0.35f;
        public const float LungeRange = 5f;
        public const float LungeInterval = 1.5f;
        public const float LungeSpeed = 6f;
        public const float LungeUp = 3.5f;

        /// <summary>
        /// Current guard, null while no one is being served; _guardId is then 0.
        /// </summary>
        static AIBrain _guard;
        static BehaviourBaseNav _nav;
        static int _guardId;
        static float[] _origSpeeds;
        static TriggerRefProxy _threat;
        static Vector3 _homeBefore;
        static bool _homeWasPost;
        static float _lastLungePunch;
        static int _lungePunches;
        static Vector3 _threatLastPos;
        static Vector3 _threatVel;
        static int _hitsLanded;
        static MelonLogger.Instance _log;
        static bool _gunWalking;
        static string _noNavLogged;
        static bool _wasInCombat;
        static int _ownerFlips;
        static float _lastTauntShout = -999f;

        /// <summary>
        /// Originals of the current guard. -1 and NaN mean unknown, and the matching Set* call then
        /// leaves that setting alone.
        /// </summary>
        static int _origMode = -1;
        static float _origDesired = float.NaN;
        static float _origDesiredMelee = float.NaN;
        static int _origOmniMode = -1;
        static float _stuckSince = -1f;
        static float _nextScan;
        static float _nextOrder;
        static float _nextDiag;
        static bool _leashing;
        static float _regroupStart = -1f;
        static bool _hadGun;
        static int _aggroId;
        static float _lastFullAggro = -999f;
        static float _lastForcedSwing;
        static int _forcedSwings;
        static float _idleInRangeSince = -1f;
        static float _lastLunge;
        static bool _lungedOnce;

        /// <summary>
        /// Scratch set for FindThreat, cleared on each scan so each brain is judged once.
        /// </summary>
        private static readonly HashSet<int> _seen = new HashSet<int>();
    }
}
