using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The plug-in patches the game for the whole process, so every test shares one Load, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TripleInfusion.Tests;

// Plays BepInEx's part once, as BepInEx starts the plug-in, and the game's part for each test.
internal static class Host
{
    internal const SpellType Spell = SpellType.Bolt;   // value 0: a misread has-value flag shows
    internal static readonly List<(LogLevel Level, string Text)> Log = new();
    internal static readonly string ConfigFile;
    internal static readonly string LoadLog;
    internal static readonly (bool, int, bool, int) SettingsAtLoad;
    internal static RunManager Run;

    static Host()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("TripleInfusion").FullName;
        ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        File.WriteAllText(ConfigFile, "[Third Infusion]\nSpellLevel = 500\n");
        var plugin = new Plugin();
        ((BepInEx.Unity.IL2CPP.BasePlugin)plugin).Log.LogEvent += (_, e) => Log.Add((e.Level, e.Data.ToString()));
        plugin.Load();
        LoadLog = string.Join("\n", Log.ConvertAll(l => l.Text));
        SettingsAtLoad = (Plugin.Enabled.Value, Plugin.ThirdInfusionLevel.Value, Plugin.AllowRepeatElements.Value, Plugin.Choices.Value);
    }

    // Ends the last run and its games, then hosts a new run, as the game hosts even single-player,
    // with the default settings and one player whose spell took these infusions.
    internal static PlayerStats NewRun(params ElementType[] infusions)
    {
        foreach (var network in Object.FindObjectsOfType<NetworkManager>()) { network.Shutdown(); Object.Destroy(network); }
        NetworkManager.Singleton = null;
        FrameLoop.Run(0.1f);
        NetworkManager.Singleton = Start(host: true);
        foreach (var old in Object.FindObjectsOfType<NetworkBehaviour>()) Object.Destroy(old);
        Plugin.Enabled.Value = true;
        Plugin.ThirdInfusionLevel.Value = 21;
        Plugin.AllowRepeatElements.Value = true;
        Plugin.Choices.Value = 2;
        Run = new RunManager();
        var player = new PlayerStats();
        foreach (var element in infusions) player.AddInfusion(Spell, element);
        Log.Clear();
        return player;
    }

    internal static bool Offered(int level, SpellType spell = Spell)
        => InfusionStoreAvailabilityChecker.InfusionStoreShouldBeOffered(spell, level);

    internal static NetworkManager Start(bool host)
    {
        var network = new NetworkManager();
        if (host) network.StartHost(); else network.StartClient();
        return network;
    }

    internal static void Send(NetworkManager from, string name, string message)
    {
        using var writer = new FastBufferWriter(2 * message.Length + 64, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(message);
        from.CustomMessagingManager.SendNamedMessageToAll(name, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }
}
