// Stand-in for Il2CppInterop (BepInEx's bridge to the game's IL2CPP objects): only what the plug-in calls.
namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A managed wrapper of a game object: here every object is its own, with a unique pointer.</summary>
    public class Il2CppObjectBase
    {
        private static long _next;

        public Il2CppObjectBase() => Pointer = (nint)Interlocked.Increment(ref _next);
        public Il2CppObjectBase(IntPtr ptr) : this() { }

        public nint Pointer { get; }
        public bool WasCollected { get; set; }

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array of blittable values.</summary>
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) => Items = new T[size];

        public T[] Items { get; }
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The game's own dictionary type, as PostEvent takes it.</summary>
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> where TKey : notnull { }
}
