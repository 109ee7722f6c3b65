/*
 * Adds a third element to spells that already carry two cores. When the game checks whether to
 * offer an infusion shop, a postfix marks an eligible spell as pending and forces the offer. The
 * inventory postfix then swaps that shop for a shuffled set of core infusions the spell may still
 * take, and the card patches rewrite each card's text with a triple name. Choosing one records the
 * core per owner and spell and skips the game's own infusion. Combining prefixes collapse lists
 * worth three or more cores back to a two-core element, and an effect postfix replays matching
 * hits with the stored core.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using Unity.Netcode;

namespace TripleInfusion
{
    // A third infusion keeps the spell's two-core element and records the new core beside it. Any list of
    // elements that adds up to three or more cores still combines to a valid element, and every hit of
    // such a spell is applied a second time with the third element.
    [HarmonyPatch]
    internal static class InfusionPatches
    {
        // (owner, spell) -> the third core chosen for it.
        private static readonly Dictionary<(ulong, SpellType), ElementType> third = new();

        // Spells whose next infusion is a third-infusion shop. Only here does anything differ, so the game's
        // own infusion shops are exactly as they always were.
        private static readonly HashSet<SpellType> pending = new();

        // Core elements only, so the shop offers one of these and nothing else.
        private static readonly ElementType[] CoreElements = {
            ElementType.Fire, ElementType.Lightning, ElementType.Acid, ElementType.Ice, ElementType.Dark
        };

        // Spells already reported as having no new element to offer.
        private static readonly HashSet<SpellType> noNewElement = new();

        /// <summary>
        /// Element to its core list, filled lazily by CachedCores so Tolerant doesn't ask the
        /// combiner on every call.
        /// </summary>
        private static readonly Dictionary<ElementType, List<ElementType>> coreCache = new();

        /// <summary>
        /// Last non-empty infusion item list seen, reused whenever the database returns null or an
        /// empty list.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.List<StoreItem> allInfusionItems;
        /// <summary>
        /// Cached result of the scene search in LocalStats, dropped and searched again once the
        /// native object is collected.
        /// </summary>
        private static PlayerStats localStats;

        /// <summary>
        /// Set while Tolerant runs, because Tolerant itself calls ElementCombiner.GetElement, whose
        /// prefix would otherwise re-enter it. ThreadStatic gives each thread its own flag.
        /// </summary>
        [ThreadStatic] private static bool combining;
        /// <summary>
        /// Set while Execute_Postfix replays a hit, so the nested Execute call's own postfix
        /// returns at once instead of replaying again.
        /// </summary>
        [ThreadStatic] private static bool applyingThird;

        // A third infusion only makes sense if the spell has two elements and we can read them.
        private static int CoreCount(ElementType element)
        {
            // None counts as zero cores without asking the combiner.
            if (element == ElementType.None) return 0;
            try
            {
                // A null list and a thrown exception both give 0, so callers treat an unreadable
                // element as having no cores and leave it to the game.
                return ElementCombiner.GetCoreElements(element)?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        private static List<ElementType> Cores(ElementType element)
        {
            // Copies the combiner's cores into a plain list; any failure leaves it empty rather
            // than throwing.
            var list = new List<ElementType>();
            try
            {
                var cores = ElementCombiner.GetCoreElements(element);
                if (cores != null) for (int i = 0; i < cores.Count; i++) list.Add(cores[i]);
            }
            catch { }
            return list;
        }

        // The owned player, or any player when no network session is running.
        private static PlayerStats LocalStats
        {
            get
            {
                // WasCollected means the native object behind the cached wrapper is gone, so the
                // cache is cleared and the search runs again.
                if (localStats != null && !localStats.WasCollected) return localStats;
                localStats = null;
                try
                {
                    var network = NetworkManager.Singleton;
                    // With no network manager, or one that isn't listening, the first PlayerStats
                    // found is taken even if IsOwner is false.
                    bool offline = network == null || !network.IsListening;
                    foreach (var stats in UnityEngine.Object.FindObjectsOfType<PlayerStats>())
                    {
                        if (stats != null && (stats.IsOwner || offline))
                        {
                            localStats = stats;
                            break;
                        }
                    }
                }
                catch { }
                return localStats;
            }
        }

        private static ulong LocalClientId
        {
            get
            {
                try
                {
                    // Without a network manager the local id is 0, which also matches the id
                    // AddInfusion_Prefix records in that case only if OwnerClientId is 0 there
                    // too.
                    return NetworkManager.Singleton?.LocalClientId ?? 0ul;
                }
                catch
                {
                    return 0ul;
                }
            }
        }

        // The element unlock map of the last generated infusion shop.
        private static Il2CppSystem.Collections.Generic.Dictionary<ElementType, bool> unlockMap;

        /// <summary>
        /// Used by the card patch. True only when the spell is pending, local stats are found and
        /// the spell's current element has two or more cores; pair and cores are handed out for the
        /// card text.
        /// </summary>
        internal static bool IsThirdInfusionShop(SpellType spell, out ElementType pair, out List<ElementType> cores)
        {
            pair = ElementType.None;
            cores = null;
            if (!pending.Contains(spell)) return false;
            var stats = LocalStats;
            if (stats == null) return false;
            pair = stats.GetElement(spell);
            cores = Cores(pair);
            return cores.Count >= 2;
        }

        /// <summary>
        /// Lookup into the per-owner map that AddInfusion_Prefix fills.
        /// </summary>
        internal static bool TryGetThird(ulong client, SpellType spell, out ElementType element)
            => third.TryGetValue((client, spell), out element);

        /// <summary>
        /// Core elements the last shop's unlock map doesn't forbid; the spell's own only with
        /// AllowRepeatElements.
        /// </summary>
        private static List<ElementType> NewElements(List<ElementType> current)
        {
            // Example: spell Fire+Ice, AllowRepeat off, unlock map marking Dark false: Fire and
            // Ice are skipped as already present, Dark as locked, leaving Lightning and Acid.
            var result = new List<ElementType>();
            foreach (var element in CoreElements)
            {
                // With AllowRepeat on, a core already on the spell stays eligible, which is how
                // doubled-core names such as Steamburst can come up.
                if (!HostSettings.AllowRepeat && current.Contains(element)) continue;
                try
                {
                    // Elements absent from the map, a null map or a failed read all count as
                    // allowed; only an explicit false removes one.
                    if (unlockMap != null && unlockMap.ContainsKey(element) && !unlockMap[element]) continue;
                }
                catch { }
                result.Add(element);
            }
            return result;
        }

        [HarmonyPatch(typeof(InfusionStoreAvailabilityChecker), "InfusionStoreShouldBeOffered")]
        [HarmonyPostfix]
        private static void ShouldOffer_Postfix(SpellType spell, int spellLevel, ref bool __result)
        {
            // Only turns a false result into true, never the reverse, and only once the spell has
            // reached the configured level.
            if (__result || !HostSettings.Enabled || spellLevel < HostSettings.SpellLevel) return;
            try
            {
                var stats = LocalStats;
                if (stats == null) return;
                // A spell needs two cores already; a single-core spell goes through the game's own
                // infusion flow.
                if (CoreCount(stats.GetElement(spell)) < 2) return;
                // One third core per spell per local client, and no second offer while one is
                // already pending.
                if (third.ContainsKey((LocalClientId, spell)) || pending.Contains(spell)) return;
                if (NewElements(Cores(stats.GetElement(spell))).Count == 0)
                {
                    // HashSet.Add returns false for a spell already in the set, so this message is
                    // logged once per spell until Reset.
                    if (noNewElement.Add(spell))
                        Plugin.Log.LogInfo($"Third infusion for {spell}: every element you've unlocked is already on it, so there's nothing new to offer.");
                    return;
                }
                // Marked pending before forcing the result so Generate_Postfix, which runs later,
                // recognises this shop as a third-infusion shop.
                pending.Add(spell);
                __result = true;
                Plugin.Log.LogInfo($"Third infusion offered for {spell} (level {spellLevel}).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Offer: {e}");
            }
        }

        private static Il2CppSystem.Collections.Generic.List<StoreItem> InfusionItems(InfusionInventoryGenerator generator)
        {
            try
            {
                // Falls back to the cached list when the database is missing, returns nothing, or
                // throws.
                var items = generator.StoreItemDatabase?.GetSpellInfusionItems();
                if (items != null && items.Count > 0) allInfusionItems = items;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Infusion items: {e.Message}");
            }
            return allInfusionItems;
        }

        [HarmonyPatch(typeof(InfusionInventoryGenerator), "Generate")]
        [HarmonyPostfix]
        private static void Generate_Postfix(InfusionInventoryGenerator __instance, ref Il2CppSystem.Collections.Generic.List<StoreItem> __result)
        {
            if (!HostSettings.Enabled) return;
            try
            {
                try
                {
                    // Taken from every generated shop, the game's own included, so NewElements
                    // filters by the latest unlock state.
                    if (__instance.elementUnlockMap != null) unlockMap = __instance.elementUnlockMap;
                }
                catch { }

                // If the generator's spell field can't be read, the game's shop is left as it is.
                if (!Raw.TryGetNullable4<InfusionInventoryGenerator>(__instance, "spell", out int rawSpell)) return;
                var spell = (SpellType)rawSpell;
                // Shops for spells that aren't pending are returned unchanged.
                if (!pending.Contains(spell)) return;

                var stats = LocalStats;
                var items = InfusionItems(__instance);
                if (stats == null || items == null) return;

                var cores = Cores(stats.GetElement(spell));
                if (cores.Count < 2) return;
                var newElements = NewElements(cores);

                var offers = new List<StoreItem>();
                // Keeps items for this spell whose element is in newElements, and only the first
                // item per element, so each element is offered at most once.
                for (int i = 0; i < items.Count; i++)
                {
                    var infusion = items[i]?.TryCast<SpellInfusionItem>();
                    if (infusion == null || infusion.Configuration == null || infusion.Configuration.SpellType != spell) continue;
                    var element = infusion.Element;
                    // Every entry in offers passed the SpellInfusionItem cast above, so casting it
                    // again here gives a non-null item.
                    if (newElements.Contains(element) && !offers.Exists(o => o.TryCast<SpellInfusionItem>().Element == element))
                        offers.Add(items[i]);
                }

                // With nothing to offer, pending is cleared so the game's shop stands and a later
                // availability check can try again.
                if (offers.Count == 0)
                {
                    Plugin.Log.LogWarning($"Third infusion for {spell}: no new element to offer, keeping the game's shop.");
                    pending.Remove(spell);
                    return;
                }

                // Fisher–Yates shuffle. Range(int, int) excludes its upper bound, hence i + 1.
                // With three offers: i = 2 picks j from 0–2, then i = 1 picks j from 0–1.
                for (int i = offers.Count - 1; i > 0; i--)
                {
                    int j = UnityEngine.Random.Range(0, i + 1);
                    (offers[i], offers[j]) = (offers[j], offers[i]);
                }

                var result = new Il2CppSystem.Collections.Generic.List<StoreItem>();
                // Takes the first Choices items of the shuffled list; with Choices 3 and two
                // offers, both are shown.
                for (int i = 0; i < Math.Min(HostSettings.Choices, offers.Count); i++) result.Add(offers[i]);
                __result = result;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Shop: {e}");
            }
        }

        [HarmonyPatch(typeof(PlayerStats), "AddInfusion")]
        [HarmonyPrefix]
        private static bool AddInfusion_Prefix(PlayerStats __instance, SpellType spell, ElementType newElement)
        {
            if (!HostSettings.Enabled) return true;
            try
            {
                // Fewer than two cores means this is an ordinary infusion, so the game's method
                // runs.
                if (CoreCount(__instance.GetElement(spell)) < 2) return true;

                ulong owner = __instance.OwnerClientId;
                // The indexer overwrites any earlier third core for this owner and spell.
                third[(owner, spell)] = newElement;
                // Every player's stats pass through here. pending is local shop state, so only the
                // owning player's entry is cleared, or the only player's with no network session.
                var network = NetworkManager.Singleton;
                if (__instance.IsOwner || network == null || !network.IsListening) pending.Remove(spell);

                var pair = __instance.GetElement(spell);
                // Null when the combined cores have no entry in the name table; the log then omits
                // the name.
                var name = Names.NameFor(Cores(pair), newElement);
                Plugin.Log.LogInfo($"Third infusion: player {owner} {spell} + {newElement} (now {pair} + {newElement}{(name != null ? " = " + name : "")}).");
                // Returning false skips the game's AddInfusion, so the spell's own element stays
                // the two-core pair and the new core lives only in the map.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Choose: {e}");
                // On any error the game's own infusion runs instead.
                return true;
            }
        }

        private static List<ElementType> CachedCores(ElementType element)
        {
            if (coreCache.TryGetValue(element, out var cores)) return cores;
            // None has no cores. An element whose cores can't be read counts as one core, itself,
            // so it still adds to Tolerant's total.
            cores = element == ElementType.None ? new List<ElementType>() : Cores(element);
            if (cores.Count == 0 && element != ElementType.None) cores.Add(element);
            coreCache[element] = cores;
            return cores;
        }

        /// <summary>
        /// Both combiner entry points go through the same Tolerant logic.
        /// </summary>
        [HarmonyPatch(typeof(ElementCombiner), "GetElement")]
        [HarmonyPrefix]
        private static bool GetElement_Prefix(Il2CppSystem.Collections.Generic.List<ElementType> elements, ref ElementType __result)
            => Tolerant(elements, ref __result);

        [HarmonyPatch(typeof(ElementCombiner), "GetCombinedElement")]
        [HarmonyPrefix]
        private static bool GetCombinedElement_Prefix(Il2CppSystem.Collections.Generic.List<ElementType> elements, ref ElementType __result)
            => Tolerant(elements, ref __result);

        // Three or more cores: keep the first two-core element, or else combine the first two cores.
        private static bool Tolerant(Il2CppSystem.Collections.Generic.List<ElementType> elements, ref ElementType __result)
        {
            // Re-entry, a null list or fewer than two elements fall through to the game's method.
            if (combining || elements == null || elements.Count < 2) return true;
            combining = true;
            try
            {
                int total = 0;
                // Example: [FireIce, Dark] gives 2 + 1 = 3 and is handled here; [Fire, Ice] gives
                // 2 and goes to the game.
                for (int i = 0; i < elements.Count; i++) total += CachedCores(elements[i]).Count;
                if (total < 3) return true;

                var pair = ElementType.None;
                var first = ElementType.None;
                var second = ElementType.None;
                int seen = 0;
                for (int i = 0; i < elements.Count; i++)
                {
                    var cores = CachedCores(elements[i]);
                    // The first element in list order with two or more cores becomes the answer.
                    if (cores.Count >= 2 && pair == ElementType.None) pair = elements[i];
                    foreach (var core in cores)
                    {
                        // Records the first two cores in list order, counting across every
                        // element.
                        if (seen == 0) first = core;
                        else if (seen == 1) second = core;
                        seen++;
                    }
                }

                // Example: [Dark, FireIce] returns FireIce, so the spell keeps its existing
                // two-core element.
                if (pair != ElementType.None)
                {
                    __result = pair;
                    return false;
                }

                // No element had two cores, e.g. [Fire, Ice, Dark]: first is Fire, second Ice, and
                // those two are combined.
                var two = new Il2CppSystem.Collections.Generic.List<ElementType>();
                two.Add(first);
                two.Add(second);
                // combining is still true, so this call's prefix returns at the guard and the
                // game's own combiner handles the two cores.
                __result = ElementCombiner.GetElement(two);
                return false;
            }
            catch
            {
                // Any failure yields the list's first element instead of throwing into the game.
                __result = elements[0];
                return false;
            }
            finally
            {
                // Cleared in finally so a thrown exception can't leave later combines bypassing
                // Tolerant.
                combining = false;
            }
        }

        [HarmonyPatch(typeof(ElementEffectExecutor), "Execute")]
        [HarmonyPostfix]
        private static void Execute_Postfix(ElementEffectExecutor __instance, float damage, DamageInfo damageInfo, HealthContainer targetHealthContainer)
        {
            // Skips replays, missing damage info, and the common case where no third core has been
            // chosen.
            if (applyingThird || damageInfo == null || third.Count == 0) return;
            try
            {
                var spellInfo = damageInfo.TryCast<PlayerSpellDamageInfo>();
                if (spellInfo == null) return;
                // Only spell damage whose owner and spell have a recorded third core is replayed.
                if (!third.TryGetValue((spellInfo.OwnerClientId, spellInfo.Spell), out var element)) return;
                if (targetHealthContainer == null || targetHealthContainer.WasCollected) return;

                // The clone, not the game's damageInfo, gets the third element, and the replay
                // uses the same damage amount.
                var clone = damageInfo.ShallowClone();
                if (clone == null) return;
                clone.Element = element;

                // Set just before the nested call and cleared in finally, so an exception can't
                // block later replays.
                applyingThird = true;
                try
                {
                    __instance.Execute(damage, clone, targetHealthContainer);
                }
                finally
                {
                    applyingThird = false;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Hit: {e}");
            }
        }

        /// <summary>
        /// Runs after the run manager is destroyed, so choices, pending shops and cached objects
        /// don't carry into the next run.
        /// </summary>
        [HarmonyPatch(typeof(RunManager), "OnDestroy")]
        [HarmonyPostfix]
        private static void Reset()
        {
            third.Clear();
            pending.Clear();
            localStats = null;
            allInfusionItems = null;
            unlockMap = null;
            noNewElement.Clear();
        }
    }

    // Names and shop text for third infusions.
    [HarmonyPatch]
    internal static class Names
    {
        /// <summary>
        /// Colour for the triple name on the shop card.
        /// </summary>
        private const string NameColour = "#FFD24A";

        /// <summary>
        /// Sorts the cores' numeric values so order doesn't matter, while duplicates stay: Key(Ice,
        /// Fire) equals Key(Fire, Ice), but Key(Fire, Fire, Ice) is a different key.
        /// </summary>
        private static string Key(params ElementType[] cores)
            => string.Join("+", cores.Select(c => (int)c).OrderBy(i => i));

        internal static string NameFor(List<ElementType> pairCores, ElementType third)
        {
            // Example: pair cores [Fire, Ice] plus Dark looks up Eclipse; [Fire, Fire] plus Fire
            // has no entry and gives null.
            var all = new List<ElementType>(pairCores) { third };
            return TripleNames.TryGetValue(Key(all.ToArray()), out var name) ? name : null;
        }

        /// <summary>
        /// Base effects of the distinct cores, then the bonus for the pair element. FireFire gives
        /// "burns them over time, burns can crit".
        /// </summary>
        private static string PairEffects(ElementType pair, List<ElementType> cores)
        {
            var effects = new List<string>();
            foreach (var core in cores.Distinct())
            {
                if (BaseEffect.TryGetValue(core, out var effect)) effects.Add(effect);
            }
            if (ComboBonus.TryGetValue(pair, out var bonus)) effects.Add(bonus);
            return string.Join(", ", effects);
        }

        /// <summary>
        /// The postfix disables this component on third-infusion cards before writing its own text;
        /// enabling it again here before each setup lets a normal card keep the game's description.
        /// </summary>
        [HarmonyPatch(typeof(SpellInfusionCard), "Setup")]
        [HarmonyPrefix]
        private static void Setup_Prefix(SpellInfusionCard __instance)
        {
            try
            {
                var localized = __instance.localizedDescription;
                if (localized != null && !localized.enabled) localized.enabled = true;
            }
            catch { }
        }

        [HarmonyPatch(typeof(SpellInfusionCard), "Setup")]
        [HarmonyPostfix]
        private static void Setup_Postfix(SpellInfusionCard __instance, StoreItem item)
        {
            if (!HostSettings.Enabled) return;
            try
            {
                var infusion = item?.TryCast<SpellInfusionItem>();
                if (infusion == null || infusion.Configuration == null) return;
                // Only cards for a pending third-infusion shop with a readable pair are rewritten.
                if (!InfusionPatches.IsThirdInfusionShop(infusion.Configuration.SpellType, out var pair, out var cores)) return;

                var element = infusion.Element;
                var name = NameFor(cores, element);
                // Without a triple name or an effect for the added core, the card keeps the game's
                // text.
                if (name == null || !BaseEffect.TryGetValue(element, out var effect)) return;

                var firstName = __instance.FirstElement;
                var firstColour = __instance.FirstElementHexadecimal;
                var secondName = __instance.SecondElement;
                var secondColour = __instance.SecondElementHexadecimal;
                // Empty card fields fall back to the enum name and white.
                if (string.IsNullOrEmpty(firstName)) firstName = pair.ToString();
                if (string.IsNullOrEmpty(secondName)) secondName = element.ToString();
                if (string.IsNullOrEmpty(firstColour)) firstColour = "#FFFFFF";
                if (string.IsNullOrEmpty(secondColour)) secondColour = "#FFFFFF";

                // Rich text for the label: a headline line, then a smaller breakdown of the pair's
                // effects and the added core's effect.
                var text = $"Infuse this <b><color={firstColour}>{firstName}</color></b> Spell with <b><color={secondColour}>{secondName}</color></b> to make <b><color={NameColour}>{name}</color></b>.\n"
                    + $"<size=78%>\n<b><color={firstColour}>{firstName}</color></b>: {PairEffects(pair, cores)}.\n"
                    + $"<b><color={secondColour}>+ {secondName}</color></b>: {effect}.</size>";

                var localized = __instance.localizedDescription;
                if (localized == null) return;
                // Searches the component's own object first, then children, inactive ones
                // included.
                var label = localized.GetComponent<TMP_Text>() ?? localized.GetComponentInChildren<TMP_Text>(true);
                if (label == null) return;
                // Disabled before the text is set; the next Setup_Prefix turns it back on.
                localized.enabled = false;
                label.text = text;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Third infusion card text: {e.Message}");
            }
        }

        /// <summary>
        /// Thirty names keyed by Key: ten for three different cores and twenty for a doubled core
        /// with one other. Three copies of one core have no entry, so NameFor returns null for
        /// them.
        /// </summary>
        private static readonly Dictionary<string, string> TripleNames = new()
        {
            [Key(ElementType.Fire, ElementType.Lightning, ElementType.Acid)] = "Cataclysm",
            [Key(ElementType.Fire, ElementType.Lightning, ElementType.Ice)] = "Tempest",
            [Key(ElementType.Fire, ElementType.Lightning, ElementType.Dark)] = "Doomstorm",
            [Key(ElementType.Fire, ElementType.Acid, ElementType.Ice)] = "Calamity",
            [Key(ElementType.Fire, ElementType.Acid, ElementType.Dark)] = "Pandemonium",
            [Key(ElementType.Fire, ElementType.Ice, ElementType.Dark)] = "Eclipse",
            [Key(ElementType.Lightning, ElementType.Acid, ElementType.Ice)] = "Maelstrom",
            [Key(ElementType.Lightning, ElementType.Acid, ElementType.Dark)] = "Scourge",
            [Key(ElementType.Lightning, ElementType.Ice, ElementType.Dark)] = "Oblivion",
            [Key(ElementType.Acid, ElementType.Ice, ElementType.Dark)] = "Pestilence",
            [Key(ElementType.Fire, ElementType.Fire, ElementType.Lightning)] = "Firestorm",
            [Key(ElementType.Fire, ElementType.Fire, ElementType.Acid)] = "Magma",
            [Key(ElementType.Fire, ElementType.Fire, ElementType.Ice)] = "Steamburst",
            [Key(ElementType.Fire, ElementType.Fire, ElementType.Dark)] = "Hellblaze",
            [Key(ElementType.Lightning, ElementType.Lightning, ElementType.Fire)] = "Sunstrike",
            [Key(ElementType.Lightning, ElementType.Lightning, ElementType.Acid)] = "Acid Rain",
            [Key(ElementType.Lightning, ElementType.Lightning, ElementType.Ice)] = "Blizzard",
            [Key(ElementType.Lightning, ElementType.Lightning, ElementType.Dark)] = "Nightstorm",
            [Key(ElementType.Acid, ElementType.Acid, ElementType.Fire)] = "Meltdown",
            [Key(ElementType.Acid, ElementType.Acid, ElementType.Lightning)] = "Overload",
            [Key(ElementType.Acid, ElementType.Acid, ElementType.Ice)] = "Rimeblight",
            [Key(ElementType.Acid, ElementType.Acid, ElementType.Dark)] = "Plague",
            [Key(ElementType.Ice, ElementType.Ice, ElementType.Fire)] = "Shatter",
            [Key(ElementType.Ice, ElementType.Ice, ElementType.Lightning)] = "Hailstorm",
            [Key(ElementType.Ice, ElementType.Ice, ElementType.Acid)] = "Black Ice",
            [Key(ElementType.Ice, ElementType.Ice, ElementType.Dark)] = "Grave Frost",
            [Key(ElementType.Dark, ElementType.Dark, ElementType.Fire)] = "Abyssfire",
            [Key(ElementType.Dark, ElementType.Dark, ElementType.Lightning)] = "Voidstorm",
            [Key(ElementType.Dark, ElementType.Dark, ElementType.Acid)] = "Decay",
            [Key(ElementType.Dark, ElementType.Dark, ElementType.Ice)] = "Deathchill",
        };

        /// <summary>
        /// One sentence per core, used for the added core and for each of the pair's cores.
        /// </summary>
        private static readonly Dictionary<ElementType, string> BaseEffect = new()
        {
            [ElementType.Fire] = "burns them over time",
            [ElementType.Lightning] = "ricochets to nearby foes",
            [ElementType.Acid] = "makes them take more damage",
            [ElementType.Ice] = "slows them more and more",
            [ElementType.Dark] = "turns them against other monsters",
        };

        /// <summary>
        /// Keyed by the two-core element itself; fifteen entries, five doubled and ten mixed.
        /// </summary>
        private static readonly Dictionary<ElementType, string> ComboBonus = new()
        {
            [ElementType.FireFire] = "burns can crit",
            [ElementType.LightningLightning] = "first hit calls down a lightning strike",
            [ElementType.FireLightning] = "ricochets burn too",
            [ElementType.AcidAcid] = "weakens them (they deal less damage)",
            [ElementType.FireAcid] = "first hit splashes nearby foes",
            [ElementType.LightningAcid] = "ricochets carry Acid",
            [ElementType.IceIce] = "first hit can freeze them for 2 s",
            [ElementType.FireIce] = "first hit knocks them back",
            [ElementType.LightningIce] = "ricochets chill too",
            [ElementType.AcidIce] = "first hit pushes nearby foes away",
            [ElementType.DarkDark] = "corrupted foes spread Dark",
            [ElementType.FireDark] = "corrupted foes spread Fire",
            [ElementType.LightningDark] = "ricochets carry Dark",
            [ElementType.AcidDark] = "corrupted foes spread Acid",
            [ElementType.IceDark] = "corrupted foes spread Ice",
        };
    }
}
