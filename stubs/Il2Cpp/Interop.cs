// Stand-in for Il2CppInterop.Runtime and Il2CppSystem.Type, as the Camerium mod calls them. Not
// Il2CppInterop's code: managed objects play the IL2CPP objects, and struct arrays sit in pinned
// memory laid out as IL2CPP lays out an array (a header of 4 pointer sizes, then the elements).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Il2CppSystem
{
    public class Type
    {
        public readonly System.Type Managed;
        public Type(System.Type managed) { Managed = managed; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate as the delegate type T, as the interop layer does for IL2CPP delegates.</summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x10000;
        /// <summary>Unique per object, like the native object's address.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Add(ref _next, 16));

        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        public abstract int Length { get; }
        public abstract T this[int index] { get; set; }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Length; i++) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public T[] ToArray()
        {
            var a = new T[Length];
            for (int i = 0; i < a.Length; i++) a[i] = this[i];
            return a;
        }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        static readonly int Header = 4 * IntPtr.Size;
        // Blittable elements live in pinned memory after the header, so Pointer + Header is the
        // data; elements that hold references (a RaycastHit's collider) are kept in a plain array.
        readonly byte[] _mem;
        readonly T[] _refs;
        readonly int _length;

        public Il2CppStructArray(long length)
        {
            _length = (int)length;
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>()) _refs = new T[_length];
            else _mem = GC.AllocateArray<byte>(Header + _length * Unsafe.SizeOf<T>(), pinned: true);
        }

        public Il2CppStructArray(T[] items) : this(items.Length)
        {
            if (_refs != null) Array.Copy(items, _refs, items.Length);
            else MemoryMarshal.AsBytes(items.AsSpan()).CopyTo(_mem.AsSpan(Header));
        }

        public IntPtr Pointer => _mem == null ? IntPtr.Zero : Marshal.UnsafeAddrOfPinnedArrayElement(_mem, 0);

        public override int Length => _length;

        Span<T> Items => _refs != null ? _refs.AsSpan() : MemoryMarshal.Cast<byte, T>(_mem.AsSpan(Header));

        public override T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        readonly T[] _items;
        public Il2CppReferenceArray(long length) { _items = new T[length]; }
        public Il2CppReferenceArray(T[] items) { _items = (T[])items.Clone(); }
        public override int Length => _items.Length;
        public override T this[int index] { get => _items[index]; set => _items[index] = value; }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        readonly string[] _items;
        public Il2CppStringArray(string[] items) { _items = (string[])items.Clone(); }
        public override int Length => _items.Length;
        public override string this[int index] { get => _items[index]; set => _items[index] = value; }
    }
}
