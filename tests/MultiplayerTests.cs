/*
 * Checks how the host's settings reach a joining player, using networked NetworkManagers that
 * Host.Start creates and Host.Send delivers to. One message goes out when the run starts and holds
 * for that run. The other, HostConfig, is sent every 1.5 s and replaces a joiner's values only in
 * memory, until the joiner leaves. Time is moved forward with FrameLoop.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static ElementType;
using static TripleInfusion.Tests.Host;

namespace TripleInfusion.Tests;

public class MultiplayerTests
{
    /// <summary>
    /// The name of the message sent once when the run starts; ConfigMessage is the periodic
    /// HostConfig message.
    /// </summary>
    private const string SettingsMessage = "mellara_mods.TripleInfusion.Settings";
    private const string ConfigMessage = Plugin.Guid + ".HostConfig";

    /// <summary>
    /// Registers a handler that reads one string per message and adds it to the returned list,
    /// which fills as messages arrive.
    /// </summary>
    private static List<string> Listen(NetworkManager network, string name)
    {
        var received = new List<string>();
        network.CustomMessagingManager.RegisterNamedMessageHandler(name, (_, reader) =>
        {
            reader.ReadValueSafe(out string message);
            received.Add(message);
        });
        return received;
    }

    // HostConfig's records: section, key and value apart by \x1F, records apart by \x1E.
    private static string Records(string text) => text.Replace('|', '\x1F').Replace(';', '\x1E');

    [Fact]
    public void HostSettings_go_out_once_at_run_start_and_a_joiner_uses_them_until_run_end()
    {
        NewRun();
        var other = Start(host: false);
        var sent = Listen(other, SettingsMessage);
        Plugin.Choices.Value = 4;
        Run.StartRunOnServerRpc();
        // Exactly one settings message is sent for the run start, and it carries the host's
        // Choices of 4.
        Assert.Contains("Choices=4", Assert.Single(sent));

        var player = NewRun(Fire, Lightning);
        var remoteHost = Start(host: true);
        var joiner = NetworkManager.Singleton = Start(host: false);
        player.OwnerClientId = joiner.LocalClientId;
        Run.OnNetworkSpawn();
        Send(remoteHost, SettingsMessage, sent[0]);
        Assert.True(Offered(21));
        // The joiner's shop uses the host's 4 choices; once the run ends it goes back to 2 cards.
        Assert.Equal(4, new InfusionShop(player, Spell, new StoreItemDatabase()).Cards.Count);

        Object.Destroy(Run);
        Assert.True(Offered(22));
        Assert.Equal(2, new InfusionShop(player, Spell, new StoreItemDatabase()).Cards.Count);
    }

    [Fact]
    public void HostConfig_host_sends_every_setting_every_1_5_s()
    {
        NewRun();
        var joiner = Start(host: false);
        var (received, times) = (new List<string>(), new List<float>());
        joiner.CustomMessagingManager.RegisterNamedMessageHandler(ConfigMessage, (_, reader) =>
        {
            reader.ReadValueSafe(out string message);
            received.Add(message);
            times.Add(Time.unscaledTime);
        });
        FrameLoop.Run(5f);
        // Over 5 s at 1.5 s spacing there are 3 or 4 sends, depending on when the first one falls
        // (for example 0, 1.5, 3 and 4.5 give 4). The 1.49 to 1.61 s window allows for frame
        // steps.
        Assert.InRange(times.Count, 3, 4);
        for (int i = 1; i < times.Count; i++) Assert.InRange(times[i] - times[i - 1], 1.49f, 1.61f);
        // Splits the last message into records and fields, keyed "Section.Key" with the value as
        // written on disk.
        var records = received[^1].Split('\x1E').Select(r => r.Split('\x1F')).ToDictionary(p => p[0] + "." + p[1], p => p[2]);
        Assert.Equal(new Dictionary<string, string>
        {
            ["Third Infusion.Enabled"] = "true", ["Third Infusion.SpellLevel"] = "21",
            ["Third Infusion.AllowRepeatElements"] = "true", ["Third Infusion.Choices"] = "2",
        }, records);
    }

    [Fact]
    public void HostConfig_joiner_runs_the_hosts_values_and_gets_its_own_back_on_leaving()
    {
        NewRun();
        var host = Start(host: true);
        var joiner = NetworkManager.Singleton = Start(host: false);
        FrameLoop.Run(0.1f);
        Send(host, ConfigMessage, Records("Third Infusion|SpellLevel|30;Third Infusion|Choices|4;Third Infusion|NoSuchKey|1;Third Infusion|Enabled|false|x"));
        // The unknown key is ignored, and the Enabled record with a fourth field is not applied,
        // so Enabled stays true.
        Assert.Equal((true, 30, 4), (Plugin.Enabled.Value, Plugin.ThirdInfusionLevel.Value, Plugin.Choices.Value));
        var onDisk = File.ReadAllText(ConfigFile);
        // The host's values are not saved: the file still holds the joiner's own 21 and 2.
        Assert.Contains("SpellLevel = 21", onDisk);
        Assert.Contains("Choices = 2", onDisk);

        File.Delete(ConfigFile);
        joiner.Shutdown();
        FrameLoop.Run(0.1f);
        Assert.Equal((21, 2), (Plugin.ThirdInfusionLevel.Value, Plugin.Choices.Value));
        // On leaving, the joiner's own values come back and are saved again, recreating the
        // deleted file.
        Assert.Contains("SpellLevel = 21", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void HostConfig_host_without_the_plugin_means_no_third_infusion_in_that_game()
    {
        var player = NewRun(Fire, Lightning);
        var host = Start(host: true);
        var joiner = NetworkManager.Singleton = Start(host: false);
        player.OwnerClientId = joiner.LocalClientId;
        FrameLoop.Run(4f);
        // With no HostConfig message, Enabled is still on after 4 s and off by 6 s, so the joiner
        // stops offering the third infusion.
        Assert.True(Plugin.Enabled.Value);
        FrameLoop.Run(2f);
        Assert.False(Plugin.Enabled.Value);
        Assert.False(Offered(21));

        Send(host, ConfigMessage, Records("Third Infusion|Enabled|true"));   // a late host message still wins
        Assert.True(Plugin.Enabled.Value);
        Send(host, ConfigMessage, Records("Third Infusion|Enabled|false"));
        joiner.Shutdown();
        FrameLoop.Run(0.1f);
        // Leaving restores the joiner's own Enabled even though the host's last message turned it
        // off.
        Assert.True(Plugin.Enabled.Value);
    }
}
