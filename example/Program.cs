// The start. BepInEx's part: create the plug-in with its config file in this program's folder, call
// Load, and run the frames that drive it. The game's part: one short single-player run, hosted as
// the game hosts it: a spell infused at levels 7 and 14 in the game's own shops, levelled up to 21,
// its shop and a pick, one hit on a target, and the run's end.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using TripleInfusion;
using Unity.Netcode;
using UnityEngine;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Console.WriteLine($"Config: {Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg")}");
new Plugin().Load();

var network = new NetworkManager();
NetworkManager.Singleton = network;
network.StartHost();
var run = new RunManager();
run.OnNetworkSpawn();
run.StartRunOnServerRpc();
FrameLoop.Run(1f);

var player = new PlayerStats();
var database = new StoreItemDatabase();
const SpellType spell = SpellType.Bolt;
for (int level = 2; level <= 21; level++)
{
    FrameLoop.Run(0.5f);
    if (!InfusionStoreAvailabilityChecker.InfusionStoreShouldBeOffered(spell, level)) continue;
    Console.WriteLine($"{spell} reached level {level}: the infusion shop opens.");
    var shop = new InfusionShop(player, spell, database);
    foreach (var card in shop.Cards) Console.WriteLine($"  Card: {card.Text}");
    shop.Pick(0);
    Console.WriteLine($"  Picked the first card. {spell}'s element: {player.GetElement(spell)}");
}

var target = new HealthContainer();
var hit = new PlayerSpellDamageInfo { OwnerClientId = player.OwnerClientId, Spell = spell, Element = player.GetElement(spell) };
new ElementEffectExecutor().Execute(10f, hit, target);
Console.WriteLine($"One hit of {spell} for 10 damage. Damage taken by element: "
    + string.Join(", ", target.Hits.GroupBy(h => h.Element).Select(g => $"{g.Key} {g.Sum(h => h.Damage)}")));

UnityEngine.Object.Destroy(run);
network.Shutdown();
FrameLoop.Run(0.1f);
Console.WriteLine("The run is over.");
