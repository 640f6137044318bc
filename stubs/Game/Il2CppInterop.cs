/*
 * Stand-in for Il2CppInterop, the bridge between the game's compiled objects and .NET: here every
 * object is a plain .NET object, so a cast is an ordinary type test and an array wraps a .NET array.
 */
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : class
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) { _items = items; }
        public int Length { get { return _items.Length; } }
        public T this[int index] { get { return _items[index]; } }
    }
}
