using System;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace TripleInfusion;

// Unity logs a NotImplementedException at render time on this game's IL2CPP runtime. We log
// *where* it comes from, at most five times and no more than once every 5 s, so it can be traced.
// Observe only: nothing here catches or stops the exception.
internal static class Diagnostics {
  /// <summary>
  /// Il2Cpp holds only the converted delegate, so this field is what keeps the managed callback
  /// alive.
  /// </summary>
  private static Application.LogCallback callback;   // keep a strong ref so the GC never collects it
  private static int logged;
  private static float nextAllowed;

  internal static void Install() {
    try {
      callback = DelegateSupport.ConvertDelegate<Application.LogCallback>(OnLog);
      Application.logMessageReceived += callback;
    } catch (Exception e) { Plugin.Log.LogWarning($"Diagnostics unavailable: {e.Message}"); }
  }

  private static void OnLog(string condition, string stackTrace, LogType type) {
    try {
      // Only errors and exceptions count, and the budget check comes first so that after five logs
      // every callback returns at once.
      if (logged >= 5 || (type != LogType.Exception && type != LogType.Error)) return;
      if (condition == null || !condition.Contains("NotImplementedException")) return;
      // Unscaled time keeps the 5 s spacing real even when the game is paused or slowed.
      if (Time.unscaledTime < nextAllowed) return;     // at most once every 5 s
      // The window moves only when a log is written, so skipped messages never push it back.
      nextAllowed = Time.unscaledTime + 5f; logged++;
      Plugin.Log.LogWarning($"Where the game's '{condition}' came from ({logged}/5):\n{stackTrace}");
    } catch { /* diagnostics must never break the game (or themselves) */ }
  }
}
