/*
 * Loads the mod by binding its settings, registering host-synced configuration, applying the
 * Harmony patch classes and installing diagnostics. Raw reads a nullable int field directly from
 * an IL2CPP object's native memory. FieldOffset finds and memoises the field's byte offset for
 * each owner type and field name. NullableLayout works out once where the has-value flag and the
 * value sit inside Nullable<int>. TryGetNullable4 combines the two and returns the stored int only
 * when the flag is set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;

namespace TripleInfusion
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "minetro.TripleInfusion";
        public const string Name = "TripleInfusion";
        public const string Version = "1.1.3";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> ThirdInfusionLevel;
        internal static ConfigEntry<bool> AllowRepeatElements;
        internal static ConfigEntry<int> Choices;

        public override void Load()
        {
            // Assigned before anything else, since Raw.FieldOffset and the patched methods write
            // through Plugin.Log.
            Log = base.Log;

            // Host-synced settings: the host's values are authoritative on mod-aware clients.
            HostConfig.Init(this, Guid, System.Array.Empty<string>(),
                new System.Collections.Generic.Dictionary<string, string> { ["Third Infusion.Enabled"] = "false" }, null);

            Enabled = Config.Bind("Third Infusion", "Enabled", true,
                "Offer a third infusion for spells that already have two elements.");
            // Values outside 2 to 99 are rejected by the range; the default of 21 is one level
            // step past the vanilla second infusion at 14.
            ThirdInfusionLevel = Config.Bind("Third Infusion", "SpellLevel", 21,
                new ConfigDescription("Spell level for the third infusion (vanilla gives the first at 7 and the second at 14). It's offered at the first level-up at or above this.",
                    new AcceptableValueRange<int>(2, 99)));
            AllowRepeatElements = Config.Bind("Third Infusion", "AllowRepeatElements", true,
                "Allow a third element the spell already has (e.g. Fire + Lightning + Fire). Off = only elements the spell doesn't have yet.");
            Choices = Config.Bind("Third Infusion", "Choices", 2,
                new ConfigDescription("How many elements to choose from in the third infusion shop (vanilla infusion shops offer 2).",
                    new AcceptableValueRange<int>(1, 5)));

            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(InfusionPatches));
            harmony.PatchAll(typeof(HostSettings));
            harmony.PatchAll(typeof(Names));

            Diagnostics.Install();

            Log.LogInfo($"{Name} {Version} ready.");
        }
    }

    internal static partial class Raw
    {
        // field byte offsets in native code; keyed by type+field so same-named fields on different types don't collide.
        private static readonly System.Collections.Generic.Dictionary<string, int> fieldOffsets = new();
        internal static unsafe bool TryGetNullable4<TOwner>(TOwner obj, string field, out int bits) where TOwner : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            bits = 0;
            // A field that cannot be resolved gives -1, so the method returns false before
            // touching memory.
            int offset = FieldOffset<TOwner>(field);
            if (offset < 0 || obj == null) return false;
            // Must run before the reads below, because hasValueAt and valueAt stay at -1 until it
            // resolves them.
            NullableLayout(); // resolves hasValueAt / valueAt
            byte* p = (byte*)obj.Pointer + offset;
            // A zero flag byte means the nullable holds no value; bits keeps 0 and the caller gets
            // false.
            if (*(p + hasValueAt) == 0) return false;
            bits = *(int*)(p + valueAt);
            return true;
        }

        private static int FieldOffset<TOwner>(string field) where TOwner : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            // For example, owner InfusionInventoryGenerator and field "spell" give the
            // namespace-qualified type name followed by ".spell".
            string key = typeof(TOwner).FullName + "." + field; // full name incl. namespace
            if (fieldOffsets.TryGetValue(key, out int off)) return off;
            var fi = IL2CPP.GetIl2CppField(Il2CppInterop.Runtime.Il2CppClassPointerStore<TOwner>.NativeClassPtr, field);
            // A missing field is cached as -1 too, so the error below is logged once per key
            // rather than on every call.
            off = fi == System.IntPtr.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(fi);
            fieldOffsets[key] = off;
            if (off < 0) Plugin.Log.LogError($"Field {key} not found.");
            return off;
        }
        private static int hasValueAt = -1;
        private static int valueAt = -1;

        // .NET's corlib and Unity's order Nullable<T>'s fields differently, so the layout is read from
        // the runtime's own Nullable<int> class. IL2CPP's offsets of a value type's fields count the
        // boxed object's header, which is taken off.
        private static void NullableLayout()
        {
            // The -1 sentinel marks the layout as unresolved; after the first call both offsets
            // are non-negative and later calls return at once.
            if (hasValueAt >= 0) return;
            var nullable = Il2CppClassPointerStore<Il2CppSystem.Nullable<int>>.NativeClassPtr;
            int header = (int)IL2CPP.il2cpp_object_header_size();
            // Subtracting the header converts a boxed-object offset into an offset inside the bare
            // struct, for example 20 minus a 16-byte header gives 4.
            valueAt = (int)IL2CPP.il2cpp_field_get_offset(IL2CPP.GetIl2CppField(nullable, "value")) - header;
            hasValueAt = (int)IL2CPP.il2cpp_field_get_offset(IL2CPP.GetIl2CppField(nullable, "has_value")) - header;
        }
    }

}
