// Stand-in for Il2CppInterop's runtime types: the wrapper base every game object derives from, and
// the array wrappers the game hands out. Here they wrap plain managed objects and arrays.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    /// <summary>Placeholder: the mod imports this namespace and uses nothing from it.</summary>
    public static class IL2CPP { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;

        /// <summary>The native object's address; unique per object here.</summary>
        public IntPtr Pointer { get; }

        public Il2CppObjectBase() { Pointer = new IntPtr(System.Threading.Interlocked.Add(ref _nextPointer, 16)); }

        /// <summary>This object as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        /// <summary>This object as T; throws InvalidCastException when it is not one.</summary>
        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException(GetType().Name + " is not a " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items ?? Array.Empty<T>(); }

        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>Placeholder: the mod imports this namespace and uses nothing from it.</summary>
    public sealed class Il2CppReferenceField<T> { }
}
