using HarmonyLib;
using Il2CppOutwardModCommon;
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Logging;
using Unity.Netcode;
using BepInEx.Core.Logging.Interpolation;

namespace TripleInfusion
{
    /// Third infusion (three elements per spell): offered through the game's infusion store, recorded per player,
    /// and applied as an extra damage channel on spell hits.
    [HarmonyPatch]
    internal static class InfusionPatches
    {
        // chosen third element per (client, spell) -- the game stores two; the third lives in our own state.
        private static readonly Dictionary<(ulong client, SpellType spell), ElementType> third = new();

        // spells whose third infusion has been offered but not chosen yet.
        private static readonly HashSet<SpellType> pending = new();

        // the game's spell-infusion item pool, cached from GetSpellInfusionItems and filtered for the third-infusion shop.
        private static Il2CppSystem.Collections.Generic.List<StoreItem> allInfusionItems;

        /// <summary>
        /// Cached owner-side PlayerStats. It is re-resolved when the cached wrapper was collected,
        /// because the native object can be destroyed between runs.
        /// </summary>
        private static PlayerStats localStats;
        private static PlayerStats LocalStats
        {
            get
            {
                if (localStats != null && !localStats.WasCollected) return localStats;
                localStats = null;
                try
                {
                    var nm = NetworkManager.Singleton;
                    // With no listening NetworkManager, no stats object reports IsOwner, so the
                    // first PlayerStats found is taken as the local player.
                    bool offline = nm == null || !nm.IsListening; // no network = single player
                    foreach (var p in UnityEngine.Object.FindObjectsOfType<PlayerStats>())
                        if (p != null && (p.IsOwner || offline)) { localStats = p; break; }
                }
                catch { }
                // Null when no matching PlayerStats exists or the search threw; callers treat null
                // as "skip".
                return localStats;
            }
        }

        private static ulong LocalClientId
        {
            // Falls back to 0 when there is no NetworkManager, so single-player keys use client 0.
            get { try { return NetworkManager.Singleton?.LocalClientId ?? 0UL; } catch { return 0; } }
        }

        /// <summary>
        /// Lookup for the element recorded by AddInfusion_Prefix, keyed by the owner's client id.
        /// </summary>
        internal static bool TryGetThird(ulong client, SpellType spell, out ElementType element)
        {
            return third.TryGetValue((client, spell), out element);
        }

        // offer the third infusion at the configured level once the spell already has two elements.
        [HarmonyPatch(typeof(InfusionStoreAvailabilityChecker), nameof(InfusionStoreAvailabilityChecker.InfusionStoreShouldBeOffered))]
        [HarmonyPostfix]
        private static void ShouldOffer_Postfix(SpellType spell, int spellLevel, ref bool __result)
        {
            // Never overrides an offer the game already makes; it only adds one when vanilla says
            // no.
            if (__result || !HostSettings.Enabled || spellLevel < HostSettings.SpellLevel) return;
            try
            {
                var stats = LocalStats;
                if (stats == null) return;
                if (CoreCount(stats.GetElement(spell)) < 2) return;      // needs two elements already
                // Keyed by LocalClientId, matching the OwnerClientId that AddInfusion_Prefix
                // records for the local player.
                if (third.ContainsKey((LocalClientId, spell)) || pending.Contains(spell)) return; // already offered / chosen

                // Marks the offer as live so Generate_Postfix rewrites the shop, and so the next
                // level-up doesn't offer again before a choice is made.
                pending.Add(spell);
                __result = true;
                Plugin.Log.LogInfo($"Third infusion offered for {spell} (level {spellLevel}).");
            }
            catch (Exception e) { Plugin.Log.LogError($"Offer: {e}"); }
        }

        // cache the game's spell infusion item pool on the way through GetSpellInfusionItems (returned untouched).
        [HarmonyPatch(typeof(StoreItemDatabase), nameof(StoreItemDatabase.GetSpellInfusionItems))]
        [HarmonyPostfix]
        private static void CacheInfusionItems(Il2CppSystem.Collections.Generic.List<StoreItem> __result)
        {
            // Empty results are ignored so a later empty call can't wipe a good pool.
            if (__result != null && __result.Count > 0) allInfusionItems = __result;
        }

        // replace the shop's cards with up to Choices random elements for the spell.
        // Runs only while we have a pending third-infusion offer for the shop's spell.
        [HarmonyPatch(typeof(InfusionInventoryGenerator), nameof(InfusionInventoryGenerator.Generate))]
        [HarmonyPostfix]
        private static void Generate_Postfix(InfusionInventoryGenerator __instance, ref Il2CppSystem.Collections.Generic.List<StoreItem> __result)
        {
            if (!HostSettings.Enabled) return;
            try
            {
                // spell is a nullable field read straight from native memory. A null value means
                // there is no spell context, so the shop is left alone.
                if (!Raw.TryGetNullable4(__instance, nameof(InfusionInventoryGenerator.spell), out var spellBits)) return;
                var spell = (SpellType)spellBits;
                if (!pending.Contains(spell)) return;

                var stats = LocalStats;
                if (stats == null || allInfusionItems == null) return;

                var cores = Cores(stats.GetElement(spell));
                if (cores.Count < 2) return;

                // candidates: the spell's infusion items, matched on spell type + element, not already in the spell, not locked.
                var locks = __instance.elementUnlockMap; // null = no lock
                // Holds managed StoreItems; only the first Choices entries are copied back into an
                // IL2CPP list.
                var pool = new List<StoreItem>();
                for (int i = 0; i < allInfusionItems.Count; i++)
                {
                    var item = allInfusionItems[i]?.TryCast<SpellInfusionItem>();
                    if (item == null || item.Configuration == null || item.Configuration.SpellType != spell) continue;
                    var el = item.Element;
                    if (Array.IndexOf(CoreElements, el) < 0) continue;     // not a core element
                    if (!HostSettings.AllowRepeat && cores.Contains(el)) continue; // not a repeat unless the toggle is on
                    // A missing key counts as unlocked; only an explicit false excludes the
                    // element.
                    if (locks != null && locks.ContainsKey(el) && !locks[el]) continue; // locked in vanilla
                    // Several items can share one element. This keeps the first item for each
                    // element, so the shop never shows two cards of the same element.
                    if (pool.Exists(o => o.TryCast<SpellInfusionItem>().Element == el)) continue; // no duplicate card
                    pool.Add(allInfusionItems[i]);
                }
                if (pool.Count == 0)
                {
                    Plugin.Log.LogWarning($"Third infusion for {spell}: no infusion items found, keeping the game's shop.");
                    // Clearing pending lets a later level-up try the offer again.
                    pending.Remove(spell); // nothing to show; keep the game's shop
                    return;
                }

                // Fisher-Yates, take the first N.
                for (int i = pool.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (pool[i], pool[j]) = (pool[j], pool[i]); }
                var result = new Il2CppSystem.Collections.Generic.List<StoreItem>();
                // Choices is clamped by the pool size, e.g. Choices 5 with 3 candidates gives 3
                // cards.
                for (int i = 0; i < Math.Min(HostSettings.Choices, pool.Count); i++) result.Add(pool[i]);
                __result = result;
            }
            catch (Exception e) { Plugin.Log.LogError($"Shop: {e}"); }
        }

        // record the chosen third element instead of letting the game add it to a spell that already has two.
        [HarmonyPatch(typeof(PlayerStats), nameof(PlayerStats.AddInfusion))]
        [HarmonyPrefix]
        private static bool AddInfusion_Prefix(PlayerStats __instance, SpellType spell, ElementType newElement)
        {
            if (!HostSettings.Enabled) return true;
            try
            {
                // The game's own first and second infusions fall through here. At two cores or
                // more, the choice is intercepted instead.
                if (CoreCount(__instance.GetElement(spell)) < 2) return true; // not at the third-infusion threshold; normal rules
                ulong client = __instance.OwnerClientId;
                // Indexer assignment, so picking again overwrites the earlier third element rather
                // than throwing.
                third[(client, spell)] = newElement;
                // Only the owner's instance clears pending, since pending tracks the local
                // player's shop alone; with no listening NetworkManager, the single player's does.
                var nm = NetworkManager.Singleton;
                if (__instance.IsOwner || nm == null || !nm.IsListening) pending.Remove(spell);

                Plugin.Log.LogInfo($"Third infusion: player {client} {spell} + {newElement} (now {__instance.GetElement(spell)} + {newElement}).");
                // Returning false skips the vanilla AddInfusion, so the spell's stored element
                // keeps exactly two cores.
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError($"Choose: {e}"); return true; }
        }

        // core elements eligible for the third-infusion shop.
        private static readonly ElementType[] CoreElements =
        {
            ElementType.Earth, ElementType.Fire, ElementType.Ice, ElementType.Light,
            ElementType.Lightning, ElementType.Life, ElementType.Poison, ElementType.Decay
        };
        // core elements per element, memoised.
        private static readonly Dictionary<ElementType, List<ElementType>> coreCache = new();

        /// <summary>
        /// Tolerant calls ElementCombiner.GetElement itself, which is patched too. Without this
        /// flag, that inner call would re-enter and recurse.
        /// </summary>
        [ThreadStatic] private static bool combining; // re-entrancy guard around our own GetElement calls

        // combine element lists holding three or more core elements into a two-core element instead of the vanilla combination.
        [HarmonyPatch(typeof(ElementCombiner), nameof(ElementCombiner.GetElement))]
        [HarmonyPrefix]
        private static bool GetElement_Prefix(Il2CppSystem.Collections.Generic.List<ElementType> elements, ref ElementType __result)
            => Tolerant(elements, ref __result);

        /// <summary>
        /// Same handling as GetElement, so both combiner entry points agree on three-core inputs.
        /// </summary>
        [HarmonyPatch(typeof(ElementCombiner), nameof(ElementCombiner.GetCombinedElement))]
        [HarmonyPrefix]
        private static bool GetCombinedElement_Prefix(Il2CppSystem.Collections.Generic.List<ElementType> elements, ref ElementType __result)
            => Tolerant(elements, ref __result);

        // returns true = run vanilla (it fit), false = __result set here.
        private static bool Tolerant(Il2CppSystem.Collections.Generic.List<ElementType> elements, ref ElementType __result)
        {
            // Fewer than two inputs, or a call nested inside our own combine, goes straight to
            // vanilla.
            if (combining || elements == null || elements.Count < 2) return true;
            combining = true;
            try
            {
                int total = 0;
                for (int i = 0; i < elements.Count; i++) total += CachedCores(elements[i]).Count;
                // Counts cores across all inputs. For example, Fire plus a Fire/Ice compound is 3
                // cores and is handled here, while Fire plus Ice is 2 and goes to vanilla.
                if (total < 3) return true; // fits a vanilla shape; let the game do it

                ElementType chosen = 0, a = 0, b = 0;
                int found = 0;
                for (int i = 0; i < elements.Count; i++)
                {
                    var cores = CachedCores(elements[i]);
                    if (cores.Count >= 2 && chosen == 0) chosen = elements[i]; // the first compound element wins
                    foreach (var c in cores)
                    {
                        // Only the first two cores are kept, in input order; any further cores are
                        // dropped.
                        if (found == 0) a = c; else if (found == 1) b = c;
                        found++;
                    }
                }
                if (chosen != 0) { __result = chosen; return false; } // keep the compound element

                var pair = new Il2CppSystem.Collections.Generic.List<ElementType>();
                pair.Add(a); pair.Add(b);
                // A nested call; combining is still true, so the prefix lets vanilla handle this
                // two-element list.
                __result = ElementCombiner.GetElement(pair); // let the game combine the first two cores
                return false;
            }
            catch { __result = elements[0]; return false; } // never break gameplay
            finally { combining = false; }
        }

        // core elements of e; an element without cores counts as itself.
        private static List<ElementType> CachedCores(ElementType e)
        {
            if (coreCache.TryGetValue(e, out var c)) return c;
            // Element 0 is cached as having no cores, so it adds nothing to the total.
            c = e == 0 ? new List<ElementType>() : Cores(e);
            // A core element may report no cores; it is counted as one core of itself.
            if (c.Count == 0 && e != 0) c.Add(e);
            coreCache[e] = c;
            return c;
        }

        private static int CoreCount(ElementType element)
        {
            if (element == 0) return 0;
            // A null result counts as 0 cores.
            try { return ElementCombiner.GetCoreElements(element)?.Count ?? 0; }
            catch { return 0; } // combiner can throw on an odd element id
        }

        private static List<ElementType> Cores(ElementType element)
        {
            var list = new List<ElementType>();
            try
            {
                var src = ElementCombiner.GetCoreElements(element);
                if (src != null) for (int i = 0; i < src.Count; i++) list.Add(src[i]);
            }
            catch { }
            // Empty when the combiner throws or returns null.
            return list;
        }

        // spell hit with a recorded third element: run the executor a second time with that element.
        [ThreadStatic] private static bool applyingThird; // re-entrancy guard: the extra Execute below is also a (nested) call into the postfix

        /// <summary>
        /// The recursive Execute replays the same damage value, so a third-infusion hit deals that
        /// damage twice in total.
        /// </summary>
        [HarmonyPatch(typeof(ElementEffectExecutor), nameof(ElementEffectExecutor.Execute))]
        [HarmonyPostfix]
        private static void Execute_Postfix(ElementEffectExecutor __instance, float damage, DamageInfo damageInfo, HealthContainer targetHealthContainer)
        {
            // The third.Count check skips all casting work while nobody has a third infusion.
            if (applyingThird || damageInfo == null || third.Count == 0) return;
            try
            {
                var psdi = damageInfo.TryCast<PlayerSpellDamageInfo>();
                if (psdi == null) return; // only spell hits carry a third infusion
                if (!third.TryGetValue((psdi.OwnerClientId, psdi.Spell), out var e)) return;
                // the target can be torn down before the nested Execute below.
                if (targetHealthContainer == null || targetHealthContainer.WasCollected) return;
                // The hit is cloned so that setting the element doesn't change the original
                // damageInfo that other postfixes may still read.
                var thirdHit = damageInfo.ShallowClone(); // copy of the hit, carrying the third element
                if (thirdHit == null) return;
                thirdHit.Element = e;
                applyingThird = true;
                try { __instance.Execute(damage, thirdHit, targetHealthContainer); }
                finally { applyingThird = false; }
            }
            catch (Exception ex) { Plugin.Log.LogError($"Hit: {ex}"); }
        }

        // drop all per-run state on run end.
        [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnDestroy))]
        [HarmonyPostfix]
        private static void Reset()
        {
            // Both choices and pending offers last one run; localStats is dropped because the
            // player object is rebuilt.
            third.Clear();
            pending.Clear();
            localStats = null;
        }
    }
}
