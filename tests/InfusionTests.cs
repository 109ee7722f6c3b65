/*
 * Runs the plug-in's third-infusion rules against the game's types in one process. Each test
 * starts with Host.NewRun and the player's two core elements, then drives the game through
 * Host.Offered (level-up offers), InfusionShop (the cards), AddInfusion (picks), and
 * ElementEffectExecutor (hits), checking the results and Host.Log. Tests that need it change the
 * plug-in's ConfigEntry values directly. The last test moves FrameLoop time forward to check how
 * often exceptions are reported.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using static ElementType;
using static TripleInfusion.Tests.Host;

namespace TripleInfusion.Tests;

public class InfusionTests
{
    /// <summary>
    /// Every element passed in is mapped to false, and the tests treat any element not in the map
    /// as unlocked: for example, Unlocked(Acid) keeps only Acid out of the shop.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.Dictionary<ElementType, bool> Unlocked(params ElementType[] locked)
    {
        var map = new Il2CppSystem.Collections.Generic.Dictionary<ElementType, bool>();
        foreach (var element in locked) map[element] = false;
        return map;
    }

    /// <summary>
    /// Assumes every card holds a SpellInfusionItem; any other item would make TryCast return null
    /// and the lookup throw.
    /// </summary>
    private static ElementType[] Elements(InfusionShop shop)
        => shop.Cards.Select(c => c.Item.TryCast<SpellInfusionItem>().Element).ToArray();

    private static string LogText => string.Join("\n", Log.Select(l => l.Text));

    [Fact]
    public void Load_binds_the_settings_from_the_cfg_file_and_says_ready()
    {
        // The file's SpellLevel of 500 does not change DefaultValue, which the next line still
        // checks is 21.
        Assert.Equal((true, 99, true, 2), SettingsAtLoad);   // SpellLevel 500 in the file, clamped
        Assert.Equal(21, Plugin.ThirdInfusionLevel.DefaultValue);
        Assert.Contains("TripleInfusion 1.1.3 ready.", LoadLog);
        // Load must create exactly one HostConfigRunner, no more.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<HostConfigRunner>());
    }

    [Fact]
    public void Offer_comes_once_at_the_spell_level_for_a_two_core_spell()
    {
        var player = NewRun(Fire, Lightning);
        Assert.False(Offered(20));
        Assert.True(Offered(21));
        Assert.Contains("Third infusion offered for Bolt (level 21).", LogText);
        // Offered(21) left the shop open, so the next level-up offers nothing.
        Assert.False(Offered(22));   // its shop is pending
        player.AddInfusion(Spell, Ice);
        Assert.False(Offered(23));   // picked
    }

    [Fact]
    public void Offer_is_refused_for_one_core_or_when_disabled_and_the_game_answers_stay()
    {
        var player = NewRun(Fire);
        // With only one core the offer is refused, yet levels 7 and 14 still return true, so a
        // refusal leaves the game's own answer in place.
        Assert.False(Offered(21));
        Assert.True(Offered(7) && Offered(14));
        player.AddInfusion(Spell, Lightning);
        Plugin.Enabled.Value = false;
        Assert.False(Offered(21));
    }

    [Fact]
    public void Shop_holds_choices_of_eligible_elements_one_each()
    {
        // Five elements are in play: Fire, Lightning, Acid, Ice and Dark. Acid is locked in both
        // shops.
        var player = NewRun(Fire, Lightning);
        Plugin.Choices.Value = 3;
        Offered(21);
        var shop = new InfusionShop(player, Spell, new StoreItemDatabase(), Unlocked(Acid));
        Assert.Equal(3, shop.Cards.Count);
        Assert.All(shop.Cards, c => Assert.Equal(Spell, c.Item.TryCast<SpellInfusionItem>().Configuration.SpellType));
        Assert.Equal(3, Elements(shop).Distinct().Count());
        Assert.DoesNotContain(Acid, Elements(shop));

        // With repeats off, Fire and Lightning are already on the spell and Acid is locked, so
        // only Dark and Ice remain: 2 cards although Choices is 5.
        Plugin.AllowRepeatElements.Value = false;
        Plugin.Choices.Value = 5;
        shop = new InfusionShop(player, Spell, new StoreItemDatabase(), Unlocked(Acid));
        Assert.Equal(new[] { Dark, Ice }, Elements(shop).OrderByDescending(e => e));
    }

    [Fact]
    public void Shop_keeps_the_games_items_when_not_pending_without_a_spell_or_with_nothing_eligible()
    {
        var player = NewRun(Fire, Lightning);
        var database = new StoreItemDatabase();
        Plugin.Choices.Value = 1;
        // With no offer pending, the game's own two items are shown even though Choices is 1.
        Assert.Equal(2, new InfusionShop(player, Spell, database).Cards.Count);   // no offer pending

        Offered(21);
        var noSpell = new InfusionInventoryGenerator { StoreItemDatabase = database, spell = null };
        Assert.Equal(0, noSpell.Generate().Count);

        // With all five elements locked nothing is eligible, so the shop is empty and a warning is
        // logged.
        var unlocks = Unlocked(Fire, Lightning, Acid, Ice, Dark);
        Assert.Empty(new InfusionShop(player, Spell, database, unlocks).Cards);
        Assert.Contains(Log, l => l.Level == LogLevel.Warning && l.Text.Contains("no new element to offer"));
        // An empty shop does not use up the offer: once Ice is unlocked, the next level offers
        // again.
        unlocks[Ice] = true;
        Assert.True(Offered(22));
    }

    [Fact]
    public void Card_names_the_triple_until_an_ordinary_shop_sets_it_up_again()
    {
        var player = NewRun(Fire, Lightning);
        Offered(21);
        // Four of the five elements are locked, so Ice is the only card and the name Tempest
        // follows from FireLightning plus Ice.
        var shop = new InfusionShop(player, Spell, new StoreItemDatabase(), Unlocked(Fire, Lightning, Acid, Dark));
        var card = Assert.Single(shop.Cards);
        Assert.Matches(@"^Infuse this .*FireLightning.* Spell with .*Ice.* to make .*Tempest.*\.\n", card.Text);
        Assert.Contains("ricochets burn too", card.Text);
        Assert.Contains("slows them more and more", card.Text);
        // While the card shows the triple text its localized description is off. Setup with an
        // ordinary item turns it back on, as checked below.
        Assert.False(card.localizedDescription.enabled);

        shop.Pick(0);
        var ordinary = new StoreItemDatabase().GetSpellInfusionItems()[0];
        card.Setup(ordinary);
        Assert.True(card.localizedDescription.enabled);
        Assert.Equal("Infuse your Bolt with Fire.", card.Text);
    }

    [Fact]
    public void Choose_records_the_third_element_and_keeps_the_pair()
    {
        var player = NewRun(Fire, Lightning);
        player.AddInfusion(Spell, Ice);
        // The spell's element stays the pair FireLightning, and the third element is stored apart
        // under owner 0.
        Assert.Equal(FireLightning, player.GetElement(Spell));
        Assert.True(InfusionPatches.TryGetThird(0, Spell, out var third) && third == Ice);
        Assert.Contains("= Tempest", LogText);

        player.AddInfusion(SpellType.Nova, Fire);
        player.AddInfusion(SpellType.Nova, Ice);
        // A spell with only two infusions gets an ordinary pair (Fire plus Ice gives FireIce) and
        // no third.
        Assert.Equal(FireIce, player.GetElement(SpellType.Nova));

        // Single-player with no listening network manager: the pick ends the offer too.
        player = NewRun(Fire, Lightning);
        Unity.Netcode.NetworkManager.Singleton.Shutdown();
        Assert.True(Offered(21));
        new InfusionShop(player, Spell, new StoreItemDatabase()).Pick(0);
        // After the pick the next shop shows an ordinary "Infuse your Bolt" card, so no offer is
        // pending.
        Assert.StartsWith("Infuse your Bolt", new InfusionShop(player, Spell, new StoreItemDatabase()).Cards[0].Text);
    }

    [Fact]
    public void Combine_resolves_three_cores_at_both_entry_points()
    {
        NewRun();
        static Il2CppSystem.Collections.Generic.List<ElementType> List(params ElementType[] elements)
        {
            var list = new Il2CppSystem.Collections.Generic.List<ElementType>();
            foreach (var element in elements) list.Add(element);
            return list;
        }
        foreach (var combine in new Func<Il2CppSystem.Collections.Generic.List<ElementType>, ElementType>[]
                     { ElementCombiner.GetElement, ElementCombiner.GetCombinedElement })
        {
            // Both combiners give the same results. A pair plus a third keeps the pair. Fire, Ice
            // and Dark give FireIce. Ice then Fire also gives FireIce.
            Assert.Equal(FireLightning, combine(List(FireLightning, Ice)));
            Assert.Equal(FireIce, combine(List(Fire, Ice, Dark)));
            Assert.Equal(FireIce, combine(List(Ice, Fire)));
        }
    }

    /// <summary>
    /// Deals 10 damage from the given owner and spell and returns every hit the target received, in
    /// order.
    /// </summary>
    private static (float, ElementType)[] Hit(ulong owner, SpellType spell, ElementType element)
    {
        var target = new HealthContainer();
        new ElementEffectExecutor().Execute(10f, new PlayerSpellDamageInfo { OwnerClientId = owner, Spell = spell, Element = element }, target);
        return target.Hits.ToArray();
    }

    [Fact]
    public void Hit_of_a_third_infused_spell_is_dealt_again_as_the_third_element()
    {
        var player = NewRun(Fire, Lightning);
        player.AddInfusion(Spell, Ice);
        // Only owner 0's Spell, which was picked for Ice, gets the extra 10-damage Ice hit. Owner
        // 1, or the Orb spell, gets the single hit.
        Assert.Equal(new[] { (10f, FireLightning), (10f, Ice) }, Hit(0, Spell, FireLightning));
        Assert.Single(Hit(1, Spell, FireLightning));
        Assert.Single(Hit(0, SpellType.Orb, FireLightning));
    }

    [Fact]
    public void Run_end_clears_picks_and_pending_offers()
    {
        var player = NewRun(Fire, Lightning);
        player.AddInfusion(SpellType.Nova, Fire);
        player.AddInfusion(SpellType.Nova, Dark);
        Assert.True(Offered(21, SpellType.Nova));
        player.AddInfusion(Spell, Ice);
        // Ending the run drops the Ice pick and Nova's pending offer, so Nova is offered again at
        // 22.
        UnityEngine.Object.Destroy(Run);
        Assert.Single(Hit(0, Spell, FireLightning));
        Assert.True(Offered(22, SpellType.Nova));
        Assert.True(Offered(22));
    }

    private static void Fail() => throw new NotImplementedException();

    [Fact]
    public void Diagnostics_reports_NotImplementedException_with_its_stack_at_most_five_times_5_s_apart()
    {
        NewRun();
        void LogFailure()
        {
            try { Fail(); }
            catch (Exception e) { Debug.LogException(e); }
        }
        string[] Reports() => Log.Where(l => l.Text.StartsWith("Where the game's")).Select(l => l.Text).ToArray();

        // Timeline: report 1 at t=0. The failures at t=0 and t=4 are inside the 5 s gap. At t=5.1
        // an InvalidOperationException is not reported. The loop's failures at t=5.1, 10.2, 15.3
        // and 20.4 give reports 2 to 5. The one at 25.5 would be a sixth, so the cap keeps it out.
        LogFailure();
        Assert.Contains(nameof(Fail), Assert.Single(Reports()));
        LogFailure();
        FrameLoop.Run(4f);
        LogFailure();
        Assert.Single(Reports());
        FrameLoop.Run(1.1f);
        Debug.LogError("InvalidOperationException: something else");
        Assert.Single(Reports());
        for (int i = 0; i < 5; i++)
        {
            LogFailure();
            FrameLoop.Run(5.1f);
        }
        Assert.Equal(5, Reports().Length);
    }
}
