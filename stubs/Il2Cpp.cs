// Stand-in for the Il2Cpp interop layer and Il2CppSystem, which can't be had here: plain managed
// objects, each with a pointer of its own, casts, a list, a GUID, an action and an array wrapper.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Il2CppSystem
{
    public class Object
    {
        private static readonly ConditionalWeakTable<Object, object> Pointers = new();
        private static long _next;

        // Each object gets its own pointer on first use, as each native object has its own address.
        public IntPtr Pointer => (IntPtr)(long)Pointers.GetValue(this, _ => Interlocked.Increment(ref _next));

        public T TryCast<T>() where T : class => this as T;
    }

    public sealed class Guid : Object
    {
        private readonly System.Guid _value;
        public Guid(string value) { _value = System.Guid.Parse(value); }
        public override string ToString() => _value.ToString();
    }

    public sealed class Action : Object
    {
        private readonly System.Action _call;
        public Action(System.Action call) { _call = call; }
        public static Action operator +(Action left, Action right)
            => left == null ? right : right == null ? left : new Action(left._call + right._call);
        public void Invoke() => _call?.Invoke();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Il2CppSystem.Object
            => (T)(Il2CppSystem.Object)new Il2CppSystem.Action((System.Action)@delegate);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int index] => _items[index];
        public static explicit operator T[](Il2CppReferenceArray<T> array) => (T[])array._items.Clone();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
