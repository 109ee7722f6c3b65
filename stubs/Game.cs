// Stand-in for the game's own classes (its assembly through Il2CppInterop): the members the plug-in
// calls, with the vanilla behaviour its comments describe, and the game's infusion shop screen
// (InfusionShop) for the host's part. Methods the plug-in patches are kept from being inlined, so
// the game's calls really go through the patches.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization.Components;

public enum ElementType
{
    None, Fire, Lightning, Acid, Ice, Dark,
    FireFire, LightningLightning, FireLightning, AcidAcid, FireAcid, LightningAcid, IceIce, FireIce,
    LightningIce, AcidIce, DarkDark, FireDark, LightningDark, AcidDark, IceDark,
}

public enum SpellType { Bolt, Orb, Nova }

public class ElementCombiner : Il2CppObjectBase
{
    internal static readonly ElementType[] Cores =
        { ElementType.Fire, ElementType.Lightning, ElementType.Acid, ElementType.Ice, ElementType.Dark };

    // A core is its own core; a two-core element is named after its two cores.
    public static List<ElementType> GetCoreElements(ElementType element)
    {
        var cores = new List<ElementType>();
        var name = element.ToString();
        foreach (var core in Cores)
        {
            var coreName = core.ToString();
            if (!name.StartsWith(coreName)) continue;
            cores.Add(core);
            if (name.Length > coreName.Length) cores.Add(Enum.Parse<ElementType>(name[coreName.Length..]));
            break;
        }
        return cores;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ElementType GetElement(List<ElementType> elements) => Combine(elements);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ElementType GetCombinedElement(List<ElementType> elements) => Combine(elements);

    // The element whose cores these are; no element has more than two.
    private static ElementType Combine(List<ElementType> elements)
    {
        var cores = new System.Collections.Generic.List<ElementType>();
        for (int i = 0; i < elements.Count; i++) cores.AddRange(Sorted(elements[i]));
        if (cores.Count > 2) throw new ArgumentException($"{cores.Count} cores make no element.");
        cores.Sort();
        foreach (var element in Enum.GetValues<ElementType>())
            if (System.Linq.Enumerable.SequenceEqual(Sorted(element), cores)) return element;
        throw new ArgumentException("No such element.");
    }

    private static System.Collections.Generic.List<ElementType> Sorted(ElementType element)
    {
        var cores = GetCoreElements(element);
        var list = new System.Collections.Generic.List<ElementType>();
        for (int i = 0; i < cores.Count; i++) list.Add(cores[i]);
        list.Sort();
        return list;
    }
}

public class PlayerStats : NetworkBehaviour
{
    private readonly System.Collections.Generic.Dictionary<SpellType, ElementType> elements = new();

    public ElementType GetElement(SpellType spell) => elements.TryGetValue(spell, out var element) ? element : ElementType.None;

    // Vanilla: the new element combines with the spell's own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInfusion(SpellType spell, ElementType newElement)
    {
        var combined = new List<ElementType>();
        if (GetElement(spell) != ElementType.None) combined.Add(GetElement(spell));
        combined.Add(newElement);
        elements[spell] = ElementCombiner.GetElement(combined);
    }
}

public class InfusionStoreAvailabilityChecker : Il2CppObjectBase
{
    // Vanilla: the first infusion at spell level 7, the second at 14.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InfusionStoreShouldBeOffered(SpellType spell, int spellLevel) => spellLevel == 7 || spellLevel == 14;
}

public class StoreItem : Il2CppObjectBase { }

public class SpellConfiguration : Il2CppObjectBase
{
    public SpellType SpellType;
}

public class SpellInfusionItem : StoreItem
{
    public SpellConfiguration Configuration;
    public ElementType Element;
}

public class StoreItemDatabase : Il2CppObjectBase
{
    private readonly List<StoreItem> infusions = new();

    // An infusion item for every spell and core element.
    public StoreItemDatabase()
    {
        foreach (var spell in Enum.GetValues<SpellType>())
        {
            var configuration = new SpellConfiguration { SpellType = spell };
            foreach (var core in ElementCombiner.Cores) infusions.Add(new SpellInfusionItem { Configuration = configuration, Element = core });
        }
    }

    public List<StoreItem> GetSpellInfusionItems() => infusions;
}

public class StoreInventoryGenerator : Il2CppObjectBase
{
    public StoreInventoryGenerator(IntPtr pointer) : base(pointer) { }

    public StoreItemDatabase StoreItemDatabase;
}

public class InfusionInventoryGenerator : StoreInventoryGenerator
{
    // spell is a Nullable<SpellType> in the object's native memory, its first field.
    private static readonly int SpellAt = (int)IL2CPP.il2cpp_object_header_size();
    private static readonly int HasValueAt = SpellAt + (int)(Il2CppSystem.Nullable<int>.HasValueAt - Il2CppSystem.Nullable<int>.ValueAt);

    static InfusionInventoryGenerator() => Il2CppClassPointerStore<InfusionInventoryGenerator>.NativeClassPtr
        = IL2CPP.RegisterClass((uint)HasValueAt + 4, ("spell", (uint)SpellAt));

    public InfusionInventoryGenerator() : base(IL2CPP.il2cpp_object_new(Il2CppClassPointerStore<InfusionInventoryGenerator>.NativeClassPtr)) { }

    public SpellType? spell
    {
        get => Marshal.ReadByte(Pointer, HasValueAt) == 0 ? null : (SpellType)Marshal.ReadInt32(Pointer, SpellAt);
        set
        {
            Marshal.WriteInt32(Pointer, SpellAt, (int)value.GetValueOrDefault());
            Marshal.WriteByte(Pointer, HasValueAt, value.HasValue ? (byte)1 : (byte)0);
        }
    }

    // An element that maps to false is locked.
    public Dictionary<ElementType, bool> elementUnlockMap;

    // Vanilla: two random infusions of unlocked elements for the shop's spell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<StoreItem> Generate()
    {
        var items = StoreItemDatabase.GetSpellInfusionItems();
        var eligible = new System.Collections.Generic.List<StoreItem>();
        for (int i = 0; i < items.Count; i++)
        {
            var infusion = items[i].TryCast<SpellInfusionItem>();
            if (infusion == null || infusion.Configuration.SpellType != spell) continue;
            if (elementUnlockMap == null || !elementUnlockMap.ContainsKey(infusion.Element) || elementUnlockMap[infusion.Element]) eligible.Add(infusion);
        }
        var shop = new List<StoreItem>();
        while (shop.Count < 2 && eligible.Count > 0)
        {
            int pick = UnityEngine.Random.Range(0, eligible.Count);
            shop.Add(eligible[pick]);
            eligible.RemoveAt(pick);
        }
        return shop;
    }
}

public class SpellInfusionCard : MonoBehaviour
{
    private static readonly System.Collections.Generic.Dictionary<ElementType, string> Colours = new()
    {
        [ElementType.Fire] = "#FF6A2A", [ElementType.Lightning] = "#FFE34D", [ElementType.Acid] = "#8CE03A",
        [ElementType.Ice] = "#7FD8FF", [ElementType.Dark] = "#A56CFF",
    };

    public LocalizeStringEvent localizedDescription;
    public string FirstElement, FirstElementHexadecimal, SecondElement, SecondElementHexadecimal;
    public PlayerStats player;   // whose shop this is

    public SpellInfusionCard()
    {
        var description = new GameObject();
        description.AddComponent<TMP_Text>();
        localizedDescription = description.AddComponent<LocalizeStringEvent>();
    }

    public StoreItem Item { get; private set; }

    public string Text => localizedDescription.GetComponent<TMP_Text>().text;

    // Vanilla: names the spell's element and the new one and shows the localized description.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(StoreItem item)
    {
        Item = item;
        var infusion = item.TryCast<SpellInfusionItem>();
        var spell = infusion.Configuration.SpellType;
        var current = player.GetElement(spell);
        FirstElement = current == ElementType.None ? "" : current.ToString();
        FirstElementHexadecimal = current == ElementType.None ? "" : Colours[ElementCombiner.GetCoreElements(current)[0]];
        SecondElement = infusion.Element.ToString();
        SecondElementHexadecimal = Colours[ElementCombiner.GetCoreElements(infusion.Element)[0]];
        localizedDescription.StringReference = $"Infuse your {spell} with {SecondElement}.";
        localizedDescription.RefreshString();
    }
}

// The game's infusion shop screen: generates the shop of a spell, sets up a card for each item, and
// buys the infusion of the card picked.
public class InfusionShop
{
    private readonly PlayerStats player;

    public InfusionShop(PlayerStats player, SpellType spell, StoreItemDatabase database, Dictionary<ElementType, bool> unlocked = null)
    {
        this.player = player;
        Generator = new InfusionInventoryGenerator { StoreItemDatabase = database, spell = spell, elementUnlockMap = unlocked };
        var items = Generator.Generate();
        for (int i = 0; i < items.Count; i++)
        {
            var card = new GameObject().AddComponent<SpellInfusionCard>();
            card.player = player;
            card.Setup(items[i]);
            Cards.Add(card);
        }
    }

    public InfusionInventoryGenerator Generator { get; }
    public System.Collections.Generic.List<SpellInfusionCard> Cards { get; } = new();

    public void Pick(int card)
    {
        var infusion = Cards[card].Item.TryCast<SpellInfusionItem>();
        player.AddInfusion(infusion.Configuration.SpellType, infusion.Element);
    }
}

public class DamageInfo : Il2CppObjectBase
{
    public ElementType Element;

    public DamageInfo ShallowClone() => (DamageInfo)MemberwiseClone();
}

public class PlayerSpellDamageInfo : DamageInfo
{
    public ulong OwnerClientId;
    public SpellType Spell;
}

public class HealthContainer : Il2CppObjectBase
{
    // Every hit taken, with its element.
    public System.Collections.Generic.List<(float Damage, ElementType Element)> Hits { get; } = new();

    public void TakeDamage(float damage, ElementType element) => Hits.Add((damage, element));
}

public class ElementEffectExecutor : Il2CppObjectBase
{
    // Vanilla: deals the hit's damage as its element.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Execute(float damage, DamageInfo damageInfo, HealthContainer targetHealthContainer)
        => targetHealthContainer.TakeDamage(damage, damageInfo.Element);
}

public class RunManager : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNetworkSpawn() { }

    // Netcode's ServerRpc: the caller's call is the send stage; on a host, Netcode then runs it again at
    // the server stage, where the game starts the run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRunOnServerRpc()
    {
        if (__rpc_exec_stage == __RpcExecStage.Server || NetworkManager.Singleton is not { IsServer: true }) return;
        __rpc_exec_stage = __RpcExecStage.Server;
        try { StartRunOnServerRpc(); }
        finally { __rpc_exec_stage = __RpcExecStage.None; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
}
