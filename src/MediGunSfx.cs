/*
 * Plays Medi-Gun audio from AudioSources under a MediGunSFX object in the bound avatar. Bind finds
 * up to five named sources; other classes call BeamOn/BeamOff and Deploy/Retract to play them.
 * Tick plays the no-target sound when a fire press brings no beam within a short grace. Missing
 * sources stay null and are skipped.
 */
using MelonLoader;
using UnityEngine;

namespace PelvaBex;

/// <summary>
/// Medi-Gun sounds found under the avatar's MediGunSFX object.
/// </summary>
public static class MediGunSfx
{
    public const string RootName = "MediGunSFX";

    private const float NoTargetGrace = 0.15f;

    private static AudioSource _start;
    private static AudioSource _stop;
    private static AudioSource _noTarget;
    private static AudioSource _deploy;
    private static AudioSource _retract;
    private static bool _wasFiring;

    private static bool _lockedSincePress;
    public static bool IsBound { get; private set; }

    private static Transform _boundRoot;

    public static void Bind(Transform avatarRoot, MelonLogger.Instance log)
    {
        if (avatarRoot == null) return;
        // The same root keeps its sources; a new root unbinds first, which stops the old start
        // sound.
        if (IsBound && _boundRoot == avatarRoot) return;
        Unbind();
        _boundRoot = avatarRoot;

        Transform home = FindDeep(avatarRoot, RootName);
        // Without MediGunSFX the class still counts as bound, with every source null.
        if (home != null)
        {
            _start   = Src(home, "SFX_BeamStart");
            _stop    = Src(home, "SFX_BeamStop");
            _noTarget = Src(home, "SFX_NoTarget");
            _deploy   = Src(home, "SFX_Deploy");
            _retract  = Src(home, "SFX_Retract");
        }
        IsBound = true;
    }

    public static void Unbind()
    {
        Stop(_start);
        _start = _stop = _noTarget = _deploy = _retract = null;
        _boundRoot = null;
        _wasFiring = false;
        _missCheckAt = -1f;
        IsBound = false;
    }

    public static void BeamOn()
    {
        _lockedSincePress = true;
        Play(_start);
    }

    public static void BeamOff()
    {
        Stop(_start);
        Play(_stop);
    }

    public static void Deploy()  => Play(_deploy);
    public static void Retract() => Play(_retract);

    public static void Tick()
    {
        if (!IsBound) return;

        bool firing = MediGunCore.IsFiring;

        // Rising edge of firing arms the no-target check 0.15 s ahead and notes whether the beam
        // is already up.
        if (firing && !_wasFiring)
        {
            _missCheckAt = Time.time + NoTargetGrace;
            _lockedSincePress = BeamController.IsActive;

        }
        _wasFiring = firing;

        if (BeamController.IsActive) _lockedSincePress = true;

        // E.g. a press at t=2.00 with no beam by 2.15 plays the no-target sound once; a beam at
        // any point before then suppresses it.
        if (_missCheckAt > 0f && Time.time >= _missCheckAt)
        {
            _missCheckAt = -1f;
            if (!_lockedSincePress) Play(_noTarget);
        }
    }

    private static AudioSource Src(Transform root, string child)
    {
        // Sources must be direct children of MediGunSFX, unlike the deep search that finds
        // MediGunSFX itself.
        Transform t = root.Find(child);
        if (t == null) return null;
        try { return t.GetComponent<AudioSource>(); }
        catch { return null; }
    }

    private static int Count()
    {
        int n = 0;
        if (_start != null) n++;
        if (_stop != null) n++;
        if (_noTarget != null) n++;
        if (_deploy != null) n++;
        if (_retract != null) n++;
        return n;
    }

    private static void Play(AudioSource s)
    {
        if (s == null) return;
        try { s.Play(); } catch { }
    }

    private static void Stop(AudioSource s)
    {
        if (s == null) return;
        try { s.Stop(); } catch { }
    }

    /// <summary>
    /// Depth-first search for a descendant by name.
    /// </summary>
    private static Transform FindDeep(Transform parent, string name)
    {
        // Each child is checked and then its subtree, before the next sibling.
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform c = parent.GetChild(i);
            if (c.name == name) return c;
            Transform r = FindDeep(c, name);
            if (r != null) return r;
        }
        return null;
    }

    private static float _missCheckAt = -1f;
}
