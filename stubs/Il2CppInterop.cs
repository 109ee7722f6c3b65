// Stand-in for Il2CppInterop, the IL2CPP runtime as BepInEx presents it, and for the Il2CppSystem
// types the plug-in uses. Every object has native memory behind Pointer: the header IL2CPP puts
// first (class and monitor pointers), then the fields of its class. A class is a table of fields
// and their offsets, which count the header as IL2CPP's do, value types' included. Nullable<T> is
// laid out as Unity's IL2CPP corlib lays it out: value, then has_value.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        private static readonly List<(IntPtr klass, string name, uint offset)> fields = new();
        private static readonly List<uint> instanceSizes = new() { il2cpp_object_header_size() };  // class 0: no fields

        // The stand-ins register their classes here; a class pointer is its index in this table.
        internal static IntPtr RegisterClass(uint instanceSize, params (string name, uint offset)[] classFields)
        {
            var klass = (IntPtr)instanceSizes.Count;
            instanceSizes.Add(instanceSize);
            foreach (var (name, offset) in classFields) fields.Add((klass, name, offset));
            return klass;
        }

        public static IntPtr il2cpp_object_new(IntPtr klass)
        {
            int size = (int)instanceSizes[(int)klass];
            var pointer = Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++) Marshal.WriteByte(pointer, i, 0);
            Marshal.WriteIntPtr(pointer, klass);
            return pointer;
        }

        // A field pointer is its index in the table plus one; zero when the class has no such field.
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
            => (IntPtr)(fields.FindIndex(f => f.klass == clazz && f.name == fieldName) + 1);

        public static uint il2cpp_field_get_offset(IntPtr field) => fields[(int)field - 1].offset;

        public static uint il2cpp_object_header_size() => (uint)(2 * IntPtr.Size);
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr;

        // A class registers itself when its static constructor runs.
        static Il2CppClassPointerStore() => RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase() : this(IL2CPP.il2cpp_object_new(IntPtr.Zero)) { }

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        public IntPtr Pointer { get; }

        // The stand-in's native objects live as long as their wrappers.
        public bool WasCollected => false;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppSystem
{
    public sealed class Nullable<T> : Il2CppObjectBase where T : new()
    {
        internal static readonly uint ValueAt = IL2CPP.il2cpp_object_header_size();
        internal static readonly uint HasValueAt = ValueAt + (uint)Unsafe.SizeOf<T>();

        static Nullable() => Il2CppClassPointerStore<Nullable<T>>.NativeClassPtr
            = IL2CPP.RegisterClass(HasValueAt + 4, ("value", ValueAt), ("has_value", HasValueAt));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppObjectBase
    {
        private readonly System.Collections.Generic.List<T> items = new();

        public int Count => items.Count;

        public T this[int index] => items[index];

        public void Add(T item) => items.Add(item);
    }

    public class Dictionary<TKey, TValue> : Il2CppObjectBase
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();

        public bool ContainsKey(TKey key) => items.ContainsKey(key);

        public TValue this[TKey key]
        {
            get => items[key];
            set => items[key] = value;
        }
    }
}
