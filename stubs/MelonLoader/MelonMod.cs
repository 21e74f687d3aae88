// Stand-in for MelonLoader.MelonMod: the base class of a mod, with the callbacks the loader runs.
namespace MelonLoader
{
    public abstract class MelonMod
    {
        /// <summary>Set by the loader before OnInitializeMelon; named by MelonInfo's Name.</summary>
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public MelonInfoAttribute Info { get; internal set; }

        /// <summary>Runs once, after the loader has applied the mod's Harmony patches.</summary>
        public virtual void OnInitializeMelon() { }

        /// <summary>Runs once a frame, from the engine's PlayerLoop.</summary>
        public virtual void OnUpdate() { }

        /// <summary>Runs once when the game quits.</summary>
        public virtual void OnDeinitializeMelon() { }
    }
}
