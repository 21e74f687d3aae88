// the bodyguard's bridge to HighAlert, found by reflection at startup. every reflection hit is checked once,
// a missing one switches that single trait off and leaves the rest - and the bodyguard itself - untouched.

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

namespace PelvaBex;

public static class HighAlertBridge
{
    public const bool Fearless = true;
    public const bool Gunslinger = true;
    public const bool WeaponSearch = true;
    public const bool NoSelfHarm = true;
    public const bool CallForBackup = true;

    /// <summary>
    /// reflection names for every HighAlert type, member and blackboard key used below; if
    /// HighAlert renames one, the lookup that uses it comes back null and only the traits that need
    /// it report MISSING.
    /// </summary>
    static class N
    {
        public const string Assembly = "HighAlert";
        public const string ModType = "HighAlert.HighAlertMod";
        public const string VersionField = "Version";
        public const string VoidMind = "HighAlert.MonoBehaviours.VoidMind";
        public const string VoidMindLegs = "HighAlert.MonoBehaviours.VoidMindPowerLegs";
        public const string Helper = "HighAlert.PuppetMasterHelper";
        public const string Interaction = "HighAlert.Interaction.InteractionController";
        public const string Hand = "HighAlert.Interaction.NPCHand";
        public const string Components = "HighAlert.Data.EntityComponents";
        public const string MindCache = "Cache";
        public const string CacheTryGet = "TryGet";
        public const string MindBaseNav = "BaseNav";
        public const string MindTree = "BehaviorTree";
        public const string TreeBlackboard = "Blackboard";
        public const string BlackboardGet = "GetVariable";
        public const string WantsGripKey = "WantsGrip";
        public const string CheckFlee = "CheckFleeCondition";
        public const string CalmAggression = "CalmAggression";
        public const string FindClosestFriend = "FindClosestFriend";
        public const string Investigate = "Investigate";
        public const string ReceiveBroadcast = "ReceiveBroadcast";
        public const string FindGun = "FindGun";
        public const string FindMelee = "FindMeleeWeapon";
        public const string CancelGrip = "CancelGettingGrip";
        public const string TargetGripKey = "TargetGrip";
        public const string MindMuscles = "MuscleController";
        public const string LookDirection = "TargetLookDirection";
        public const string InteractionProp = "InteractionController";
        public const string LeftHand = "LeftHand";
        public const string RightHand = "RightHand";
        public const string HasGrip = "HasAttachedGrip";
        public const string AttachedComponents = "AttachedEntityComponents";
        public const string WeaponType = "WeaponType";
        public const string Entity = "MarrowEntity";
        public const string IgnoreCollision = "IgnoreCollision";
        public const string AgroCondition = "HighAlert.AI.AgroCondition";
        public const string Evaluate = "EvaluateCondition";
        public const string Ports = "HighAlert.AI.CommonAIPorts";
        public const string NavPort = "BehaviourBaseNavPort";
        public const string PortGet = "GetValue";
        public const string InputBlackboard = "Blackboard";
        public const string NodeInput = "HighAlert.Behavior.NodeInput";
        public const string Node = "HighAlert.Behavior.Node";
        public const string NodeTick = "Tick";
        public const string NodeAbort = "Abort";
        public const string AimTask = "HighAlert.AI.Tasks.AimTask";
        public const string SelectGunHand = "HighAlert.AI.SelectGunHandAsUsingTask";
        public const string GunIsLoaded = "HighAlert.AI.GunIsLoadedCondition";
        public const string GunManager = "HighAlert.Combat.NPCGunManager";
        public const string InstantLoad = "InstantLoad";
        public const string ComponentsGun = "Gun";
    }

    /// <summary>true once HighAlert and its mind type were found; each trait reports found/MISSING on its own.</summary>
    public static bool Present { get; private set; }

    /// <summary>
    /// set before the try block, so a failed or partial init is never retried: the first call to
    /// EnsureInit decides everything for the session.
    /// </summary>
    static bool _initDone;

    /// <summary>
    /// public, non-public, instance and static together, so lookups find HighAlert members whatever
    /// their visibility.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// cached reflection handles filled by EnsureInit; any of them may stay null, and every user
    /// below checks the ones it needs before touching them.
    /// </summary>
    static FieldInfo _cacheField;
    static MethodInfo _cacheTryGet;
    static MethodInfo _il2cppCast;
    static Type _mindLegsType;
    static PropertyInfo _tree;
    static PropertyInfo _blackboard;
    static MethodInfo _bbGet;
    static MethodInfo _findGun;
    static MethodInfo _findMelee;
    static MethodInfo _cancelGrip;
    static PropertyInfo _muscles;
    static PropertyInfo _lookDir;
    static PropertyInfo _interaction;
    static PropertyInfo _leftHand;
    static PropertyInfo _rightHand;
    static PropertyInfo _hasGrip;
    static PropertyInfo _attachedComponents;
    static PropertyInfo _weaponType;
    static PropertyInfo _entity;
    static MethodInfo _ignoreCollision;
    static object _navPort;
    static MethodInfo _navPortGet;
    static PropertyInfo _inputBlackboard;

    /// <summary>
    /// runs once: finds the HighAlert assembly, installs the Harmony patches, resolves the
    /// reflection handles the public helpers rely on, then logs one line with the status of each
    /// trait.
    /// </summary>
    public static void EnsureInit(MelonLogger.Instance log)
    {
        if (_initDone) return;
        _initDone = true;
        try
        {
            Assembly asm = null;
            // the assembly is matched by simple name among those already loaded; if HighAlert
            // isn't loaded yet, this returns with Present still false and logs nothing.
            foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
                if (candidate.GetName().Name == N.Assembly) { asm = candidate; break; }
            if (asm == null) return;

            var mindType = asm.GetType(N.VoidMind);
            if (mindType == null)
            {
                log.Msg("[highalert] HighAlert found, but " + N.VoidMind + " is gone - all traits OFF (update the N table)");
                return;
            }
            // Present is set as soon as the mind type exists, so lookups that fail after this
            // point only disable their own trait; only an exception, caught below, clears it
            // again.
            Present = true;

            string version = "?";
            try
            {
                var versionField = asm.GetType(N.ModType)?.GetField(N.VersionField, All);
                // a const field has no storage, so a literal is read through GetRawConstantValue
                // and anything else as a static value; any failure leaves the version as "?".
                object value = versionField == null ? null : versionField.IsLiteral ? versionField.GetRawConstantValue() : versionField.GetValue(null);
                if (value != null) version = value.ToString();
            }
            catch { }

            _mindLegsType = asm.GetType(N.VoidMindLegs);
            var helperType = asm.GetType(N.Helper);
            var interactionType = asm.GetType(N.Interaction);
            var handType = asm.GetType(N.Hand);
            var componentsType = asm.GetType(N.Components);
            var traits = new List<string>();
            var harmony = new Harmony("dell.medigun.highalert");

            // the GetMethod overloads with Type.EmptyTypes match only the parameterless
            // CheckFleeCondition; Hook turns a null target into a "MISSING" entry instead of
            // failing.
            traits.Add(Hook(harmony, mindType.GetMethod(N.CheckFlee, All, null, Type.EmptyTypes, null), nameof(NoFleePrefix), "flee check"));
            traits.Add(Hook(harmony, _mindLegsType?.GetMethod(N.CheckFlee, All, null, Type.EmptyTypes, null), nameof(NoFleePrefix), "flee check (humanoid)"));
            traits.Add(Hook(harmony, mindType.GetMethod(N.CalmAggression, All, null, Type.EmptyTypes, null), nameof(NoCalmPrefix), "calm aggression"));

            // when several overloads share the name, the last one with exactly three parameters
            // found wins.
            MethodInfo findFriend = null;
            if (helperType != null)
                foreach (var m in helperType.GetMethods(All))
                    if (m.Name == N.FindClosestFriend && m.GetParameters().Length == 3) findFriend = m;
            traits.Add(Hook(harmony, findFriend, nameof(NoFriendPrefix), "regroup"));

            MethodInfo investigate = null, receiveBroadcast = null;
            foreach (var m in mindType.GetMethods(All))
            {
                if (m.Name == N.Investigate && m.GetParameters().Length == 1) investigate = m;
                if (m.Name == N.ReceiveBroadcast && m.GetParameters().Length == 1) receiveBroadcast = m;
            }
            traits.Add(Hook(harmony, investigate, nameof(NoInvestigatePrefix), "no investigate (guards+helpers)"));
            traits.Add(Hook(harmony, receiveBroadcast, nameof(NoInvestigatePrefix), "no noise reaction (guards+helpers)"));
            // the same CheckFlee methods get a postfix as well; Harmony still runs postfixes when
            // a prefix skips the original, but then __result is the false that NoFleePrefix wrote,
            // so FleeWatchPostfix does nothing for loyal guards.
            traits.Add(Hook(harmony, mindType.GetMethod(N.CheckFlee, All, null, Type.EmptyTypes, null), nameof(FleeWatchPostfix), "helper: flee watch", true));
            traits.Add(Hook(harmony, _mindLegsType?.GetMethod(N.CheckFlee, All, null, Type.EmptyTypes, null), nameof(FleeWatchPostfix), "helper: flee watch (humanoid)", true));

            var agroType = asm.GetType(N.AgroCondition);
            // CommonAIPorts.BehaviourBaseNavPort is read as a static field; its single-argument
            // GetValue is what GunAgroPostfix uses to turn a blackboard into a nav.
            var navPortField = asm.GetType(N.Ports)?.GetField(N.NavPort, All);
            _navPort = navPortField?.GetValue(null);
            if (_navPort != null)
                foreach (var m in _navPort.GetType().GetMethods(All))
                    if (m.Name == N.PortGet && m.GetParameters().Length == 1) _navPortGet = m;
            // DeclaredOnly keeps the lookup to EvaluateCondition as declared on the agro condition
            // itself; its first parameter's type supplies the Blackboard property.
            var evaluate = agroType?.GetMethod(N.Evaluate, All | BindingFlags.DeclaredOnly);
            if (evaluate != null)
                _inputBlackboard = evaluate.GetParameters()[0].ParameterType.GetProperty(N.InputBlackboard, All);
            // the postfix uses _navPortGet and _inputBlackboard without null checks, so it is only
            // installed when both were found.
            traits.Add(_navPortGet != null && _inputBlackboard != null
                ? Hook(harmony, evaluate, nameof(GunAgroPostfix), "gunslinger: fire while engaged", true)
                : "gunslinger: fire while engaged MISSING");

            _nodeInputType = asm.GetType(N.NodeInput);
            var nodeType = asm.GetType(N.Node);
            _aimType = asm.GetType(N.AimTask);
            _selectType = asm.GetType(N.SelectGunHand);
            _loadedType = asm.GetType(N.GunIsLoaded);
            _nodeTick = nodeType?.GetMethod(N.NodeTick, All);
            _nodeAbort = nodeType?.GetMethod(N.NodeAbort, All);
            _gunProp = componentsType?.GetProperty(N.ComponentsGun, All);
            var gunManagerType = asm.GetType(N.GunManager);
            if (gunManagerType != null)
                foreach (var m in gunManagerType.GetMethods(All))
                    if (m.Name == N.InstantLoad && m.GetParameters().Length == 1) _instantLoad = m;
            // the gun driver needs all seven of these; InstantLoad is optional, and without it
            // DriveGun just never reloads.
            _driverReady = _nodeInputType != null && _aimType != null && _selectType != null && _loadedType != null
                && _nodeTick != null && _nodeAbort != null && _gunProp != null;
            traits.Add("gun driver " + (_driverReady ? "found" : "MISSING") + (_instantLoad != null ? "" : " (no instant reload)"));
            _log = log;

            // the mind cache is a static field (read later with GetValue(null)); for a generic
            // dictionary-like type its first type argument is the key type that MindOf must match.
            _cacheField = mindType.GetField(N.MindCache, All);
            if (_cacheField != null)
            {
                _cacheTryGet = _cacheField.FieldType.GetMethod(N.CacheTryGet, All);
                if (_cacheField.FieldType.IsGenericType) _cacheKeyType = _cacheField.FieldType.GetGenericArguments()[0];
            }
            _tree = mindType.GetProperty(N.MindTree, All);
            _blackboard = _tree?.PropertyType.GetProperty(N.TreeBlackboard, All);
            if (_blackboard != null)
                foreach (var m in _blackboard.PropertyType.GetMethods(All))
                    if (m.Name == N.BlackboardGet && !m.IsGenericMethod && m.GetParameters().Length == 1) _bbGet = m;
            _findGun = _mindLegsType?.GetMethod(N.FindGun, All, null, Type.EmptyTypes, null);
            _findMelee = _mindLegsType?.GetMethod(N.FindMelee, All, null, Type.EmptyTypes, null);
            _cancelGrip = _mindLegsType?.GetMethod(N.CancelGrip, All, null, Type.EmptyTypes, null);
            _muscles = mindType.GetProperty(N.MindMuscles, All);
            _lookDir = _muscles?.PropertyType.GetProperty(N.LookDirection, All);
            _interaction = _mindLegsType?.GetProperty(N.InteractionProp, All);
            _leftHand = interactionType?.GetProperty(N.LeftHand, All);
            _rightHand = interactionType?.GetProperty(N.RightHand, All);
            _hasGrip = handType?.GetProperty(N.HasGrip, All);
            _attachedComponents = handType?.GetProperty(N.AttachedComponents, All);
            _weaponType = componentsType?.GetProperty(N.WeaponType, All);
            _entity = componentsType?.GetProperty(N.Entity, All);
            // the exact (MarrowBody, bool) signature is required, because Protect and IgnoresTick
            // pass those two arguments.
            _ignoreCollision = handType?.GetMethod(N.IgnoreCollision, All, null, new[] { typeof(MarrowBody), typeof(bool) }, null);
            // the generic Il2CppObjectBase.Cast, closed over _cacheKeyType in MindOf when a nav
            // isn't already of the cache's key type.
            _il2cppCast = typeof(Il2CppObjectBase).GetMethod("Cast");

            // handsFound, like the lines after it, only feeds the log; no flag is stored, and each
            // helper checks its own handles again when it runs.
            bool handsFound = _cacheTryGet != null && _interaction != null && _leftHand != null && _rightHand != null
                && _hasGrip != null && _attachedComponents != null && _weaponType != null;
            traits.Add("gunslinger " + (handsFound ? "found" : "MISSING"));
            traits.Add("weapon search " + (handsFound && _findGun != null && _findMelee != null && _bbGet != null ? "found" : "MISSING"));
            traits.Add("no self-harm " + (handsFound && _entity != null && _ignoreCollision != null ? "found" : "MISSING"));
            traits.Add("weapon leash " + (_cancelGrip != null && _bbGet != null ? "found" : "MISSING"));
            traits.Add("look at Dell " + (_muscles != null && _lookDir != null ? "found" : "MISSING"));
            log.Msg("[highalert] HighAlert " + version + " detected - " + string.Join(", ", traits));
        }
        catch (Exception e)
        {
            // patches already installed before the exception stay in place; clearing Present makes
            // every public entry point that tests it return at once.
            Present = false;
            log.Msg("[highalert] couldn't hook HighAlert (" + e.GetType().Name + ") - traits OFF, bodyguard unaffected");
        }
    }

    /// <summary>
    /// the patch method is looked up by name among this class's private statics; any Harmony
    /// failure is reported as MISSING rather than thrown, so one bad hook never stops the others.
    /// </summary>
    static string Hook(Harmony harmony, MethodInfo target, string patch, string label, bool postfix = false)
    {
        if (target == null) return label + " MISSING";
        try
        {
            var method = new HarmonyMethod(typeof(HighAlertBridge).GetMethod(patch, BindingFlags.Static | BindingFlags.NonPublic));
            if (postfix) harmony.Patch(target, null, method);
            else harmony.Patch(target, method);
            return label + " found";
        }
        catch { return label + " MISSING"; }
    }

    /// <summary>
    /// Harmony prefix: for a loyal guard it writes false as the flee result and returns false to
    /// skip HighAlert's own check; any exception falls through to the original method.
    /// </summary>
    static bool NoFleePrefix(object __instance, ref bool __result)
    {
        try { if (Bodyguard.IsLoyal(NavOfMind(__instance))) { __result = false; return false; } } catch { }
        return true;
    }

    /// <summary>
    /// skips calming entirely for loyal guards, so their aggression is kept; the original has no
    /// result to set.
    /// </summary>
    static bool NoCalmPrefix(object __instance)
    {
        try { if (Bodyguard.IsLoyal(NavOfMind(__instance))) return false; } catch { }
        return true;
    }

    /// <summary>
    /// postfix: only a true result (the mind decided to flee) matters, and only helpers are
    /// reported through Bodyguard.HelperFled.
    /// </summary>
    static void FleeWatchPostfix(object __instance, bool __result)
    {
        if (!__result) return;
        try { var nav = NavOfMind(__instance); if (Bodyguard.IsHelper(nav)) Bodyguard.HelperFled(nav); } catch { }
    }

    /// <summary>
    /// __0 is the first argument by position; a loyal guard or a helper gets "no friend found" and
    /// the original search is skipped.
    /// </summary>
    static bool NoFriendPrefix(BehaviourBaseNav __0, ref bool __result)
    {
        try { if (Bodyguard.IsLoyal(__0) || Bodyguard.IsHelper(__0)) { __result = false; return false; } } catch { }
        return true;
    }

    /// <summary>
    /// shared by Investigate and ReceiveBroadcast, so helpers and loyal guards neither walk off to
    /// investigate nor react to broadcast noise.
    /// </summary>
    static bool NoInvestigatePrefix(object __instance)
    {
        try
        {
            var nav = NavOfMind(__instance);
            if (Bodyguard.IsHelper(nav) || Bodyguard.IsLoyal(nav)) return false;
        }
        catch { }
        return true;
    }

    // the agro condition's EvaluateCondition: a shooter's nav, read from the input's blackboard, counts as engaged.
    static void GunAgroPostfix(object __0, ref bool __result)
    {
        // this postfix can only turn a false into a true; it never ends an engagement HighAlert
        // already reports.
        if (__result) return;
        if (!Bodyguard.AnyShooter) return;
        try
        {
            // the input parameter's blackboard is passed to the static nav port, which returns the
            // nav; only a nav registered as a shooter counts as engaged.
            object bb = _inputBlackboard.GetValue(__0);
            var nav = bb == null ? null : _navPortGet.Invoke(_navPort, new[] { bb }) as BehaviourBaseNav;
            if (nav != null && Bodyguard.IsShooter(nav.GetInstanceID())) __result = true;
        }
        catch { }
    }

    // ----- the gun driver (_driverReady) -----
    //
    // each bodyguard gets its own select-hand, aim and gun-loaded nodes, ticked on the mind's blackboard;
    // the trigger is pulled only when the barrel points at the threat, and released on the next tick.

    public const float FireInterval = 0.2f;
    /// <summary>
    /// minimum dot product between the barrel's forward vector and the direction to the threat,
    /// about cos 20 degrees: a barrel 25 degrees off gives 0.906 and holds fire.
    /// </summary>
    public const float AimDot = 0.94f;
    /// <summary>
    /// one rig per nav, keyed by GetInstanceID, created by DriveGun and removed by StopGun or
    /// StopAllGuns.
    /// </summary>
    static readonly Dictionary<int, GunRig> _rigs = new();

    /// <summary>
    /// a guard's own node instances plus its trigger state; the same node objects are ticked on
    /// every DriveGun call for that guard.
    /// </summary>
    sealed class GunRig
    {
        public object Select;
        public object Aim;
        public object Loaded;
        public object Blackboard;
        public float NextShot;
        public bool TriggerDown;
        public int Shots;
        /// <summary>
        /// starts far in the past so the first failed loaded check reloads at once.
        /// </summary>
        public float LastLoad = -999f;
    }

    // instantiated via Activator.CreateInstance(type, blackboard, deltaTime).
    static Type _nodeInputType, _aimType, _selectType, _loadedType;
    static MethodInfo _nodeTick, _nodeAbort, _instantLoad;
    static PropertyInfo _gunProp;
    static MelonLogger.Instance _log;
    static bool _driverReady;

    /// <summary>select the gun hand, reload if needed, aim at the threat and fire when on target.</summary>
    public static void DriveGun(BehaviourBaseNav nav, TriggerRefProxy threat)
    {
        // needs both the HighAlert mind type and every gun-driver handle; every failure after this
        // point is swallowed, so a broken tick just does nothing.
        if (!Present || !_driverReady || nav == null || threat == null) return;
        try
        {
            int id = nav.GetInstanceID();
            // mind, then behavior tree, then blackboard; a nav that has no cached mind has no
            // blackboard and is left alone.
            object mind = MindOf(nav);
            object tree = _tree?.GetValue(mind);
            object bb = tree == null ? null : _blackboard?.GetValue(tree);
            if (bb == null) return;
            if (!_rigs.TryGetValue(id, out var rig))
            {
                rig = new GunRig { Select = Activator.CreateInstance(_selectType), Aim = Activator.CreateInstance(_aimType), Loaded = Activator.CreateInstance(_loadedType) };
                _rigs[id] = rig;
            }
            // refreshed on every call and kept for StopGun, which aborts the aim node with it.
            rig.Blackboard = bb;
            // a fresh NodeInput for every call, carrying this frame's deltaTime.
            var input = Activator.CreateInstance(_nodeInputType, bb, Time.deltaTime);
            var args = new[] { input };
            // the select node runs first so a gun hand is chosen before GunInHands looks for the
            // gun.
            _nodeTick.Invoke(rig.Select, args);
            var gun = GunInHands(nav);
            if (gun == null) return;
            // the loaded node's returned status is compared by its string form; anything other
            // than "Success", null included, counts as needing a reload.
            var loaded = _nodeTick.Invoke(rig.Loaded, args);
            float now = Time.time;
            // e.g. a failed check at t=10.0 reloads, another at 10.3 is skipped (0.3 is not over
            // 0.5), one at 10.6 reloads again.
            if (_instantLoad != null && (loaded == null || loaded.ToString() != "Success") && now - rig.LastLoad > 0.5f)
            {
                rig.LastLoad = now;                             // at most one instant reload per half second
                try { _instantLoad.Invoke(null, new object[] { gun }); } catch { }
            }
            // the aim node is ticked before the trigger logic, so aiming continues on release
            // ticks and cooldown ticks too.
            _nodeTick.Invoke(rig.Aim, args);
            // the trigger is held for exactly one call: the call after a shot releases it and
            // returns without firing.
            if (rig.TriggerDown) { gun.CeaseFire(); rig.TriggerDown = false; return; }
            if (now < rig.NextShot) return;
            var muzzle = gun.firePointTransform;
            if (muzzle == null) return;
            var toTarget = ThreatBook.PositionOf(threat) - muzzle.position;
            // a threat within 1 cm of the muzzle is skipped, so a zero vector is never normalized;
            // otherwise the barrel must be within the AimDot cone.
            if (toTarget.sqrMagnitude < 0.0001f || Vector3.Dot(muzzle.forward, toTarget.normalized) < AimDot) return;
            gun.Fire();
            rig.TriggerDown = true;
            // with FireInterval 0.2 and one tick of release in between, a guard fires at most five
            // shots per second.
            rig.NextShot = now + FireInterval;
            rig.Shots++;
        }
        catch { }
    }

    /// <summary>
    /// removes the guard's rig, aborts its aim node with the last blackboard it saw, and releases
    /// the trigger if it is still held.
    /// </summary>
    public static void StopGun(BehaviourBaseNav nav)
    {
        // with no rigs there is nothing to stop, so no lookups are made.
        if (nav == null || _rigs.Count == 0) return;
        try
        {
            int id = nav.GetInstanceID();
            if (!_rigs.TryGetValue(id, out var rig)) return;
            _rigs.Remove(id);
            if (rig.Blackboard != null) try { _nodeAbort.Invoke(rig.Aim, new[] { rig.Blackboard }); } catch { }
            if (rig.TriggerDown) try { GunInHands(nav)?.CeaseFire(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// forgets every rig; unlike StopGun it calls no Abort or CeaseFire on them.
    /// </summary>
    public static void StopAllGuns() => _rigs.Clear();

    /// <summary>
    /// the left hand is checked first, so a gun in the left hand wins when both hands hold one.
    /// </summary>
    static Gun GunInHands(BehaviourBaseNav nav)
    {
        if (!HandsOf(nav, out var left, out var right)) return null;
        return GunOf(left) ?? GunOf(right);
    }

    static Gun GunOf(object hand)
    {
        try
        {
            // the hand's weapon type string must read "Gun" (the same constant names the Gun
            // property) before the attached Gun component is read.
            if (hand == null || WeaponIn(hand) != N.ComponentsGun) return null;
            var comps = _attachedComponents == null ? null : _attachedComponents.GetValue(hand);
            return comps == null ? null : _gunProp?.GetValue(comps) as Gun;
        }
        catch { return null; }
    }

    /// <summary>the nav a HighAlert mind drives, read from its BaseNav property.</summary>
    static BehaviourBaseNav NavOfMind(object mind)
        => mind?.GetType().GetProperty(N.MindBaseNav, All)?.GetValue(mind) as BehaviourBaseNav;

    /// <summary>true while either hand grips a gun.</summary>
    public static bool HoldsGun(BehaviourBaseNav nav)
    {
        // false when HighAlert is missing or the nav's mind has no interaction controller, i.e.
        // isn't the humanoid legs mind.
        if (!Present || !HandsOf(nav, out var left, out var right)) return false;
        return WeaponIn(left) == N.ComponentsGun || WeaponIn(right) == N.ComponentsGun;
    }

    /// <summary>
    /// reads both hands from the mind's InteractionController; returns true even when either hand
    /// is null, so callers still null-check each hand.
    /// </summary>
    static bool HandsOf(BehaviourBaseNav nav, out object left, out object right)
    {
        left = right = null;
        try
        {
            if (_interaction == null || _leftHand == null || _rightHand == null) return false;
            object mind = MindOf(nav);
            // InteractionController is declared on the humanoid legs mind, so any other mind type
            // yields false here rather than an exception.
            if (mind == null || !_interaction.DeclaringType.IsInstanceOfType(mind)) return false;
            var ic = _interaction.GetValue(mind);
            if (ic == null) return false;
            left = _leftHand.GetValue(ic);
            right = _rightHand.GetValue(ic);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// the weapon type of whatever the hand grips, as a string ("Gun" and "Melee" are compared
    /// against below), or null when the hand grips nothing or a lookup fails.
    /// </summary>
    static string WeaponIn(object hand)
    {
        try
        {
            if (hand == null || _hasGrip == null || !(bool)_hasGrip.GetValue(hand)) return null;
            var comps = _attachedComponents?.GetValue(hand);
            return comps == null ? null : _weaponType?.GetValue(comps)?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// the MarrowEntity of whatever the hand holds, used to tell one weapon from another; it does
    /// not check HasAttachedGrip.
    /// </summary>
    static MarrowEntity EntityIn(object hand)
    {
        try
        {
            var comps = _attachedComponents?.GetValue(hand);
            return comps == null ? null : _entity?.GetValue(comps) as MarrowEntity;
        }
        catch { return null; }
    }

    /// <summary>
    /// looks the nav up in HighAlert's static mind cache through TryGet; null when the cache or its
    /// handles are missing or the nav isn't cached.
    /// </summary>
    static object MindOf(BehaviourBaseNav nav)
    {
        if (nav == null || _cacheField == null || _cacheTryGet == null) return null;
        var cache = _cacheField.GetValue(null);
        if (cache == null) return null;
        object key = nav;
        // a nav that isn't an instance of the cache key type is converted with the Il2Cpp Cast
        // first, otherwise TryGet would reject the key.
        if (_cacheKeyType != null && !_cacheKeyType.IsInstanceOfType(nav))
        {
            if (_il2cppCast == null) return null;
            key = _il2cppCast.MakeGenericMethod(_cacheKeyType).Invoke(nav, null);
        }
        var args = new[] { key, null };
        // reflection writes the out value back into the argument array, so the mind is read from
        // args[1] after the call.
        return (bool)_cacheTryGet.Invoke(cache, args) ? args[1] : null;
    }

    // ----- the weapons -----

    static Type _cacheKeyType;
    /// <summary>
    /// one record per hand and melee weapon whose collision is switched off; IgnoresTick switches
    /// it back once the weapon leaves the hand.
    /// </summary>
    static readonly List<Ignored> _ignored = new();
    public const float WeaponSearchInterval = 3f;
    public const float WeaponPickupRadius = 5f;
    /// <summary>
    /// a single timer shared by every guard, so one guard's search pushes the next search for all
    /// of them WeaponSearchInterval seconds out.
    /// </summary>
    static float _nextSearch;
    /// <summary>
    /// alternates FindGun and FindMelee between successive searches, also shared across guards.
    /// </summary>
    static bool _searchMeleeNext;
    /// <summary>
    /// one flag for all guards, telling LookAt whether a look direction is currently set.
    /// </summary>
    static bool _lookingAtDell;

    /// <summary>keep held melee weapons from colliding with the guard's hands, and, with both hands empty and
    /// Dell close by, let the mind search for a gun or a melee weapon in turn.</summary>
    public static void WeaponTick(AIBrain guard, BehaviourBaseNav nav, bool inCombat, Vector3 dellPos, float guardToDell, MelonLogger.Instance log)
    {
        if (!Present || nav == null || !HandsOf(nav, out var left, out var right)) return;
        string lw = WeaponIn(left), rw = WeaponIn(right);
        // the leash runs on every tick, before the checks that stop a search, so a far-off grip
        // target is cancelled even while hands are full.
        LeashGrip(nav, dellPos);
        if (_ignoreCollision != null)
        {
            // only melee weapons get their collision with the holding hand switched off.
            if (lw == "Melee") Protect(left, guard, log);
            if (rw == "Melee") Protect(right, guard, log);
        }
        // a search starts only with both hands empty and both search methods found.
        if (lw != null || rw != null || _findGun == null || _findMelee == null) return;
        if (Time.time < _nextSearch || WantsGrip(nav)) return;
        // guardToDell is compared against the pickup radius: at 6 m no search starts, at 4 m it
        // may.
        if (guardToDell > WeaponPickupRadius) return;
        // the timer is advanced before the call, so a failing search still waits the full interval
        // before the next try.
        _nextSearch = Time.time + WeaponSearchInterval;
        try
        {
            object mind = MindOf(nav);
            // FindGun and FindMelee are declared on the humanoid legs mind, so other minds are
            // skipped.
            if (mind == null || !_mindLegsType.IsInstanceOfType(mind)) return;
            (_searchMeleeNext ? _findMelee : _findGun).Invoke(mind, null);
            // reached only if the search call did not throw; a failed call keeps the same weapon
            // kind for the next try.
            _searchMeleeNext = !_searchMeleeNext;
        }
        catch { }
    }

    /// <summary>the nav is mid-search (WantsGrip is set on its blackboard).</summary>
    public static bool Reaching(BehaviourBaseNav nav) => Present && nav != null && WantsGrip(nav);

    /// <summary>cancel a pending grip whose target lies farther than WeaponPickupRadius from Dell.</summary>
    static void LeashGrip(BehaviourBaseNav nav, Vector3 dellPos)
    {
        // acts only while the mind is mid-grip, with both the cancel method and the blackboard
        // getter available.
        if (_cancelGrip == null || _bbGet == null || !WantsGrip(nav)) return;
        try
        {
            object mind = MindOf(nav);
            object tree = _tree?.GetValue(mind);
            object bb = tree == null ? null : _blackboard?.GetValue(tree);
            var target = bb == null ? null : _bbGet.Invoke(bb, new object[] { N.TargetGripKey }) as Component;
            if (target == null) return;
            // e.g. a gun lying 7 m from dellPos is cancelled, one 4 m away is still reached for;
            // the mind must be the legs type to own the cancel method.
            if (Vector3.Distance(target.transform.position, dellPos) > WeaponPickupRadius && _mindLegsType.IsInstanceOfType(mind)) _cancelGrip.Invoke(mind, null);
        }
        catch { }
    }

    /// <summary>point the guard's look direction at a point, or hand it back to the game with null.</summary>
    public static void LookAt(BehaviourBaseNav nav, Vector3? point, Vector3 from)
    {
        // a null point hands the look direction back to the game by setting it to null.
        if (!Present || _muscles == null || _lookDir == null || nav == null) return;
        if (point == null && !_lookingAtDell) return;       // nothing to hand back until one has been looking
        try
        {
            object mind = MindOf(nav);
            object muscles = mind == null ? null : _muscles.GetValue(mind);
            if (muscles == null) return;
            Vector3? dir = null;
            // a point within 1 cm of from has no usable direction and is treated like null,
            // handing control back.
            if (point != null) { var to = point.Value - from; if (to.sqrMagnitude > 0.0001f) dir = to.normalized; }
            _lookDir.SetValue(muscles, dir);
            // set from the direction actually written, so handing back clears it and the next null
            // call returns early.
            _lookingAtDell = dir != null;
        }
        catch { }
    }

    /// <summary>
    /// reads the WantsGrip variable from the mind's blackboard; only a boolean true counts, and any
    /// missing handle or failure gives false.
    /// </summary>
    static bool WantsGrip(BehaviourBaseNav nav)
    {
        try
        {
            object mind = MindOf(nav);
            object tree = _tree?.GetValue(mind);
            object bb = tree == null ? null : _blackboard?.GetValue(tree);
            var v = bb == null ? null : _bbGet?.Invoke(bb, new object[] { N.WantsGripKey });
            return v is bool b && b;
        }
        catch { return false; }
    }

    /// <summary>
    /// switches off collision between a hand and every body of the weapon it holds, once per hand
    /// and weapon pair.
    /// </summary>
    static void Protect(object hand, AIBrain guard, MelonLogger.Instance log)
    {
        var entity = EntityIn(hand);
        if (entity == null) return;
        // a pair already recorded is left alone, so this costs only the list scan on each tick.
        for (int i = 0; i < _ignored.Count; i++)
            if (_ignored[i].Hand == hand && _ignored[i].Weapon == entity) return;

        // the record is added even if some bodies failed, so only the bodies actually ignored get
        // restored and the pair isn't retried every tick.
        var rec = new Ignored { Hand = hand, Weapon = entity };
        try
        {
            var bodies = entity.Bodies;
            for (int i = 0; bodies != null && i < bodies.Length; i++)
            {
                var body = bodies[i];
                if (body == null) continue;
                _ignoreCollision.Invoke(hand, new object[] { body, true });
                rec.Bodies.Add(body);
            }
        }
        catch { }
        _ignored.Add(rec);
    }

    /// <summary>once a hand no longer holds the weapon it was protected from, put collision with its bodies back.</summary>
    public static void IgnoresTick()
    {
        // walks backwards so RemoveAt(i) doesn't shift records that are still to be visited.
        for (int i = _ignored.Count - 1; i >= 0; i--)
        {
            var rec = _ignored[i];
            bool stillHeld = false;
            try
            {
                // a weapon is still held only while the hand grips something and that something is
                // the same entity; any failure counts as released.
                if (rec.Hand != null && rec.Weapon != null && _hasGrip != null && (bool)_hasGrip.GetValue(rec.Hand))
                    stillHeld = EntityIn(rec.Hand) == rec.Weapon;
            }
            catch { }
            if (!stillHeld)
            {
                // each recorded body gets its collision with the hand switched back on before the
                // record is dropped.
                for (int j = 0; j < rec.Bodies.Count; j++)
                {
                    try
                    {
                        if (rec.Bodies[j] != null && rec.Hand != null)
                            _ignoreCollision.Invoke(rec.Hand, new object[] { rec.Bodies[j], false });
                    }
                    catch { }
                }
                _ignored.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// a hand, the weapon entity it held, and the weapon bodies whose collision with that hand was
    /// switched off.
    /// </summary>
    sealed class Ignored { public object Hand; public MarrowEntity Weapon; public List<MarrowBody> Bodies = new(); }
}
