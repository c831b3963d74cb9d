/*
 * Reports whether a player is speaking from a voice-chat state object read through
 * JusticeFace.Read and JusticeRuntimeMembers. The state comes from the player's own fields, then
 * from a per-player cache, and otherwise from a name lookup on StartOfRound's voice chat module.
 * That lookup is tried at most once a second per player. A state whose connected flag reads false
 * is never speaking, and a readable amplitude must pass ActiveSpeech.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace JusticeSuit
{
    internal static class JusticeVoiceActivity
    {
        /// <summary>
        /// The next time a failed lookup may be retried, keyed by player instance ID.
        /// </summary>
        private static readonly Dictionary<int, float> retry =
            new Dictionary<int, float>();
        /// <summary>
        /// States found by name lookup, reused when the player's own fields yield nothing.
        /// </summary>
        private static readonly Dictionary<int, object> states =
            new Dictionary<int, object>();
        private static object comms;

        internal static bool IsSpeaking(PlayerControllerB player)
        {
            var state = JusticeFace.Read(player, "voicePlayerState") ??
                JusticeFace.Read(
                    JusticeFace.Read(player, "currentVoiceChatIngameSettings"),
                    "_playerState");
            var key = player.GetInstanceID();
            if (state == null && states.TryGetValue(key, out var cached)) state = cached;
            if (state == null &&
                (!retry.TryGetValue(key, out var time) || Time.unscaledTime >= time))
            {
                retry[key] = Time.unscaledTime + 1f;
                comms = JusticeFace.Read(
                    StartOfRound.Instance,
                    "voiceChatModule");
                if (comms != null)
                {
                    // The owner is looked up by the module's local player name, others by their
                    // own voice name.
                    var name = player.IsOwner
                        ? JusticeFace.Read(comms, "LocalPlayerName") as string
                        : JusticeFace.Read(player, "voicePlayerName") as string;
                    if (!string.IsNullOrEmpty(name))
                    {
                        // A failed lookup is swallowed and retried after the one-second delay.
                        try
                        {
                            state = JusticeRuntimeMembers.CallString(
                                comms, "FindPlayer", name);
                            if (state != null) states[key] = state;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // A missing IsSpeaking value counts as not speaking.
            var speaking = JusticeRuntimeMembers.TryRead<bool>(
                state, "IsSpeaking", out var direct) && direct;
            if (JusticeRuntimeMembers.TryRead<bool>(
                    state, "IsConnected", out var connected) && !connected)
                return false;
            // When an amplitude is available, the speaking flag is gated by it.
            return !JusticeRuntimeMembers.TryRead<float>(
                    state, "Amplitude", out var amplitude)
                ? speaking
                : JusticeAttentionSelection.ActiveSpeech(
                    speaking, amplitude);
        }

        internal static void Clear()
        {
            comms = null;
            retry.Clear();
            states.Clear();
        }
    }
}
