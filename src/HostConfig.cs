using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TripleInfusion;

// Change TripleInfusion config once and the host's settings are the whole group's.
//
//   Host:   every 1.5 s while hosting, sends every setting that isn't personal to everyone.
//   Joiner: while in a game hosted by someone else, the host's values are applied and the local
//           values are remembered; a personal setting changed meanwhile is saved to disk together
//           with the remembered local values. When the game ends, the local values come back and
//           `cfg.Save()` writes them to disk.
// Settings listed as personal stay per-computer.
internal static partial class HostConfig {
  private static ConfigFile cfg;
  private static string messageName;
  private static string[] personal;
  private static Dictionary<string, string> whenHostLacksMod;
  private static Func<bool> active;
  private static CustomMessagingManager.HandleNamedMessageDelegate handler;
  private static IntPtr registeredOn;
  private static float nextSend, joinedAt;
  private static string lastSent, lastApplied;
  private static bool overriding, heardFromHost, warnedMissing, savedFlag, savingPersonal;
  private static readonly Dictionary<ConfigEntryBase, string> originals = new();   // the user's own values

  // True while the settings actually running are the host's.
  internal static bool FromHost => overriding && heardFromHost;

  // isActive: an extra gate for the joiner side; while it returns false the local settings are used.
  internal static void Init(BasePlugin plugin, string guid, string[] personalKeys,
                            Dictionary<string, string> offWithoutHost, Func<bool> isActive = null) {
    cfg = plugin.Config;
    messageName = guid + ".HostConfig";
    personal = personalKeys ?? Array.Empty<string>();
    whenHostLacksMod = offWithoutHost ?? new Dictionary<string, string>();
    active = isActive;
    cfg.SettingChanged += OnSettingChanged;   // a 'personal' setting changed mid-override -> save it
    plugin.AddComponent<HostConfigRunner>();
  }

  private static void OnSettingChanged(object sender, SettingChangedEventArgs e) {
    try {
      // savingPersonal blocks re-entry, because SavePersonal's own SetSerializedValue calls raise
      // SettingChanged again.
      if (overriding && !savingPersonal && IsPersonal(e.ChangedSetting.Definition)) SavePersonal();
    } catch { /* single-player must not notice this exists */ }
  }

  private static string Id(ConfigDefinition d) => d.Section + "." + d.Key;
  private static bool IsPersonal(ConfigDefinition d) {
    foreach (var k in personal)
      if (k.EndsWith(".*") ? d.Section == k[..^2] : Id(d) == k) return true;
    return false;
  }

  internal static void Tick() {
    try {
      var nm = NetworkManager.Singleton;
      bool online = nm != null && nm.IsListening;
      // Leaving the game, hosting, or the gate turning false all end an override first, so the
      // host's values never outlive the joined game.
      if (!online || nm.IsServer || (active != null && !active())) {
        if (overriding) Restore();
        if (online && nm.IsServer) HostTick(nm);
        else if (!online) registeredOn = IntPtr.Zero;
        return;
      }
      ClientTick(nm);
    } catch (Exception e) { Plugin.Log.LogError($"Host settings: {e.Message}"); }
  }

  private static void HostTick(NetworkManager nm) {
    // The host resends every 1.5 s even when nothing changed, so late joiners get the settings
    // without a join hook.
    if (Time.unscaledTime < nextSend || nm.CustomMessagingManager == null) return;   // 1.5 s
    nextSend = Time.unscaledTime + 1.5f;
    var entries = new List<string>();
    foreach (var kv in cfg) {
      if (IsPersonal(kv.Key)) continue;
      // Unit and record separators are used so that section, key and value can hold ordinary
      // punctuation; a value that itself contains \x1F is dropped on receipt.
      entries.Add(kv.Key.Section + "\x1F" + kv.Key.Key + "\x1F" + kv.Value.GetSerializedValue());
    }
    string msg = string.Join("\x1E", entries);
    // Each char is counted as 2 bytes, plus 64 spare bytes for the length prefix; a 1000-char
    // message gets 2064 bytes.
    using var w = new FastBufferWriter(msg.Length * 2 + 64, Allocator.Temp);   // 2 bytes per char
    w.WriteValueSafe(msg);
    nm.CustomMessagingManager.SendNamedMessageToAll(messageName, w, NetworkDelivery.ReliableFragmentedSequenced);
    if (msg != lastSent) { lastSent = msg; Plugin.Log.LogInfo("Sending this game's settings to all players."); }
  }

  private static void ClientTick(NetworkManager nm) {
    var messaging = nm.CustomMessagingManager;
    if (messaging == null) return;
    // Registered once per messaging manager; a new game brings a new one.
    if (registeredOn != messaging.Pointer) {
      handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(OnReceived);
      messaging.RegisterNamedMessageHandler(messageName, handler);
      registeredOn = messaging.Pointer;
      joinedAt = Time.unscaledTime;
      warnedMissing = false;
    }
    // No word from the host three resends after joining: the host lacks the mod. Its settings are
    // applied as an override, so Restore brings the user's back, and a later host message still wins.
    if (heardFromHost || warnedMissing || Time.unscaledTime < joinedAt + 3 * 1.5f) return;
    if (!overriding) Begin();
    warnedMissing = true;
    foreach (var kv in whenHostLacksMod) Set(kv.Key, kv.Value);
    Plugin.Log.LogWarning($"The host doesn't run {Plugin.Name}, so it is off in this game.");
  }

  private static void OnReceived(ulong sender, FastBufferReader reader) {
    try {
      reader.ReadValueSafe(out string msg);
      if (!overriding) Begin();
      // heardFromHost is set even when the message matches the last one, so repeated sends keep
      // FromHost true.
      heardFromHost = true;
      // Identical resends are skipped, so entries are not scanned every 1.5 s.
      if (msg == lastApplied) return;
      lastApplied = msg;
      int applied = 0;
      foreach (var entry in msg.Split('\x1E')) {
        var part = entry.Split('\x1F');
        if (part.Length != 3) continue;
        var d = new ConfigDefinition(part[0], part[1]);
        // Personal entries are ignored even if the host sends them, and unknown keys are skipped
        // and not counted.
        if (IsPersonal(d) || !Set(Id(d), part[2])) continue;
        applied++;
      }
      Plugin.Log.LogInfo($"Using the host's settings ({applied} values).");
    } catch (Exception e) { Plugin.Log.LogError($"Host settings (receive): {e.Message}"); }
  }

  private static void Begin() {                     // first update received: this game's settings become the host's
    overriding = true; heardFromHost = false; warnedMissing = false;
    lastApplied = null;
    // The user's SaveOnConfigSet flag is kept so Restore can put it back exactly.
    savedFlag = cfg.SaveOnConfigSet;
    cfg.SaveOnConfigSet = false;                    // don't write the host's values to disk
  }

  // Applies one of the host's values; the user's own value is remembered the first time it is
  // overridden, and the entry is only written when the value actually differs.
  private static bool Set(string id, string value) {
    foreach (var kv in cfg) {
      if (Id(kv.Key) != id) continue;
      // Only the first override records the value, so later host updates never replace the user's
      // own value.
      if (!originals.ContainsKey(kv.Value)) originals[kv.Value] = kv.Value.GetSerializedValue();  // once
      if (kv.Value.GetSerializedValue() != value) kv.Value.SetSerializedValue(value);
      return true;
    }
    return false;
  }

  // Saves the user's own values to disk while the host's are running: the remembered values are
  // put back for the save, then the host's values are restored.
  private static void SavePersonal() {
    savingPersonal = true;
    var host = new Dictionary<ConfigEntryBase, string>();
    try {
      // Each entry's host value is captured before the user's value is written, so the finally
      // block can put the host's values back.
      foreach (var kv in originals) { host[kv.Key] = kv.Key.GetSerializedValue(); kv.Key.SetSerializedValue(kv.Value); }
      cfg.Save();
    } finally {
      // Every host value is restored on its own, so one failure neither stops the rest nor hides
      // an exception from Save.
      foreach (var kv in host) try { kv.Key.SetSerializedValue(kv.Value); } catch { }
      savingPersonal = false;
    }
  }

  private static void Restore() {
    foreach (var kv in originals) { try { kv.Key.SetSerializedValue(kv.Value); } catch { } }
    // Clearing makes the next game record fresh originals from the values just restored.
    originals.Clear();
    overriding = false; heardFromHost = false; lastApplied = null;
    // The flag goes back before Save so that saving behaves as it did before the override.
    cfg.SaveOnConfigSet = savedFlag;
    try { cfg.Save(); } catch { }                   // back to this computer's own values on disk
    Plugin.Log.LogInfo("Left the game; back to this computer's own settings.");
  }
}

// Drives HostConfig: Unity calls its Update() every frame.
public class HostConfigRunner : MonoBehaviour {
  public HostConfigRunner(IntPtr ptr) : base(ptr) { }
  private void Update() => HostConfig.Tick();
}
