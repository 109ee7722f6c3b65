using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;

namespace TripleInfusion;

// The host sends its third-infusion settings (`Enabled`, `ThirdInfusionLevel`, `AllowRepeatElements`,
// `Choices`) when a run starts; a client uses them until the run manager is destroyed, and its own
// settings otherwise.
[HarmonyPatch]
static class HostSettings {
  private const string MessageName = "mellara_mods.TripleInfusion.Settings";
  private static CustomMessagingManager.HandleNamedMessageDelegate handler; // strong ref: no GC
  /// <summary>
  /// Replaced as a whole on receipt and never changed in place, so readers see either the old set
  /// or the new one.
  /// </summary>
  private static Dictionary<string, string> synced;              // non-null = the host's settings are in force

  internal static bool Enabled
    => synced != null && synced.TryGetValue("Enabled", out string v) && bool.TryParse(v, out bool e) ? e : Plugin.Enabled.Value;
  internal static int SpellLevel => Int("SpellLevel", Plugin.ThirdInfusionLevel.Value);
  internal static bool AllowRepeat
    => synced != null && synced.TryGetValue("AllowRepeat", out string v) && bool.TryParse(v, out bool a) ? a : Plugin.AllowRepeatElements.Value;
  internal static int Choices => Int("Choices", Plugin.Choices.Value);
  private static int Int(string key, int local)
    => synced != null && synced.TryGetValue(key, out string v) && int.TryParse(v, System.Globalization.NumberStyles.Integer,
         System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : local;

  // Clients register the message handler when the run manager spawns.
  [HarmonyPatch(typeof(RunManager), "OnNetworkSpawn")]
  [HarmonyPostfix]
  private static void Listen() {
    try {
      var nm = NetworkManager.Singleton;
      if (nm == null || nm.IsServer || nm.CustomMessagingManager == null) return;
      // The delegate is converted once and reused on every spawn, so a second registration does
      // not create another wrapper.
      handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(OnReceived);
      nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, handler);
    } catch (Exception e) { Plugin.Log.LogError($"Host settings (listen): {e}"); }
  }

  private static void OnReceived(ulong sender, FastBufferReader reader) {
    try {
      reader.ReadValueSafe(out string msg);
      var next = new Dictionary<string, string>();
      foreach (var part in msg.Split(';')) {
        int eq = part.IndexOf('=');
        // eq > 0 drops parts with an empty key or no '='; a duplicate key keeps the last value.
        if (eq > 0) next[part.Substring(0, eq)] = part.Substring(eq + 1);
      }
      synced = next;
      Plugin.Log.LogInfo($"Using the host's third-infusion settings: {msg}");
    } catch (Exception e) { Plugin.Log.LogError($"Host settings (receive): {e}"); }
  }

  // Host: the settings are sent after StartRunOnServerRpc has run in its server-side execution.
  // __state records whether this call is that execution.
  [HarmonyPatch(typeof(RunManager), "StartRunOnServerRpc")]
  [HarmonyPrefix]
  private static void StartRun_Prefix(RunManager __instance, out bool __state) {
    __state = false;
    // If the stage field cannot be read, __state stays false and nothing is sent.
    try { __state = __instance.__rpc_exec_stage == NetworkBehaviour.__RpcExecStage.Server; } catch { }
  }

  [HarmonyPatch(typeof(RunManager), "StartRunOnServerRpc")]
  [HarmonyPostfix]
  private static void StartRun_Postfix(bool __state) {
    // Sending is skipped unless the prefix saw the server-side execution, so the settings go out
    // once per run start.
    if (!__state) return;
    try {
      var nm = NetworkManager.Singleton;
      if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
      var ci = System.Globalization.CultureInfo.InvariantCulture;
      string msg = string.Join(";",
        "Enabled=" + Plugin.Enabled.Value,
        "SpellLevel=" + Plugin.ThirdInfusionLevel.Value.ToString(ci),
        "AllowRepeat=" + Plugin.AllowRepeatElements.Value,
        "Choices=" + Plugin.Choices.Value.ToString(ci));
      // UTF-8 byte count doubled plus 64 leaves room for the string prefix whatever encoding the
      // writer uses.
      using var w = new FastBufferWriter(System.Text.Encoding.UTF8.GetByteCount(msg) * 2 + 64, Allocator.Temp);
      w.WriteValueSafe(msg);
      nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, w, NetworkDelivery.ReliableFragmentedSequenced);
    } catch (Exception e) { Plugin.Log.LogError($"Host settings (send): {e}"); }
  }

  // Reset when the run manager is destroyed; from then on the local (this client's) settings apply.
  [HarmonyPatch(typeof(RunManager), "OnDestroy")]
  [HarmonyPostfix]
  private static void Clear() => synced = null;
}
