/*
 * Tracks which optional outfit parts each player shows on their replacement body, and keeps that
 * state in step across the network. JusticeOutfitProtocol fixes the character list, the
 * per-character control names and which mask bits each character may use. JusticeOutfitNetwork
 * keeps a store of per-player records, sends and receives them as fixed 24-byte named messages,
 * and relays them through the server to clients. JusticeOutfitControl hooks body creation and
 * destruction, binds masks onto the source, shadow, view and ragdoll models, and turns hotkey
 * presses into toggled mask bits. JusticeOutfitControl.Tick also drives JusticeOutfitNetwork.Tick.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace JusticeSuit
{
    public static class JusticeOutfitProtocol
    {
        public static readonly string[] Characters = { "ElizabethRoseBloodflame", "GigiMurin", "CeciliaImmergreen", "RaoraPanthera" };
        /// <summary>
        /// Row c lists the controls of Characters[c], and the control at position i owns mask bit 1
        /// &lt;&lt; i. A null entry keeps its position, so later controls keep their bit, but it
        /// gets no hotkey.
        /// </summary>
        public static readonly string[][] Controls = {
            new[] {"Garment", "ArmCovers", "Skirt", "Tiara"},
            new[] {"Hood", null, "Gauntlets", "Mask"},
            new[] {"Skirt"},
            new[] {"Beret", "Goggles", "Coat", "Weapons", "GodEyes"}
        };
        public static int CharacterIndex(string character) { return System.Array.IndexOf(Characters, character); }
        /// <summary>
        /// Each value sets one bit per control position: 15 covers the four positions of rows 0 and
        /// 1, 1 covers the single skirt bit, and 31 covers five bits. Unknown indices allow
        /// nothing.
        /// </summary>
        public static byte AllowedMask(int character)
        {
            switch (character) {
                case 0: case 1: return 15;
                case 2: return 1;
                case 3: return 31;
                default: return 0;
            }
        }
        /// <summary>
        /// A mask passes only if it sets no bit outside the character's allowed set. For example,
        /// character 2 with mask 2 gives 2 &amp; ~1 = 2, so it is rejected.
        /// </summary>
        public static bool Valid(byte character, byte mask) { return character < Characters.Length && (mask & ~AllowedMask(character)) == 0; }
        public static bool Authorized(ulong sender, ulong owner, byte character, byte mask) { return sender == owner && Valid(character, mask); }
        /// <summary>
        /// True when the bits chosen by mask equal value. For example, state 11, mask 3 and value 3
        /// give 11 &amp; 3 = 3, so it matches.
        /// </summary>
        public static bool Matches(int state, int mask, int value) { return (state & mask) == value; }
    }

    public static class JusticeOutfitNetwork
    {
        private const string Channel = "GarneNex.Justice.Outfits1";
        private const byte Version = 1;
        private const byte StateMessage = 0, SnapshotRequest = 1, OwnerRemoved = 2;
        /// <summary>
        /// Two bytes for version and kind, two ulongs, two bytes and a uint add up to 1 + 1 + 8 + 8
        /// + 1 + 1 + 4 = 24 bytes.
        /// </summary>
        private const int PacketBytes = 24;
        private static readonly JusticeOutfitStore store = new JusticeOutfitStore();
        private static NetworkManager manager;
        private static float nextCheck;

        /// <summary>
        /// Returns the stored mask for this player and character. It returns fallback when the
        /// character is unknown or nothing has been received or published yet.
        /// </summary>
        public static byte Mask(ulong player, string character, byte fallback = 0)
        {
            int i = JusticeOutfitProtocol.CharacterIndex(character);
            JusticeOutfitRecord record;
            return i >= 0 && store.TryGet(player, (byte)i, out record) ? record.Mask : fallback;
        }

        /// <summary>
        /// Runs at most every 0.25 s of unscaled time. While the same manager is still listening it
        /// does nothing. Otherwise it drops the old hooks and all stored records, then registers on
        /// the current manager. A client then asks the server for a snapshot so its empty store
        /// fills up again.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .25f;
            var current = NetworkManager.Singleton;
            if (current == manager && current && current.IsListening) return;
            Clear();
            if (!current || !current.IsListening || current.CustomMessagingManager == null) return;
            manager = current;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            manager.OnClientConnectedCallback += Connected;
            manager.OnClientDisconnectCallback += Disconnected;
            if (!manager.IsServer) Send(SnapshotRequest, default, NetworkManager.ServerClientId);
        }

        private static void Connected(ulong client) { if (manager && manager.IsServer && client != NetworkManager.ServerClientId) Snapshot(client); }
        /// <summary>
        /// Every peer forgets records owned by the departed client. The server also tells each
        /// remaining client to do the same, because clients do not act on disconnects of other
        /// clients.
        /// </summary>
        private static void Disconnected(ulong client)
        {
            store.RemoveOwner(client);
            if (!manager || !manager.IsServer) return;
            foreach (ulong id in manager.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId && id != client) Send(OwnerRemoved, new JusticeOutfitRecord { Owner = client }, id);
        }

        /// <summary>
        /// Finds the in-round controller whose playerClientId equals id. It returns null outside a
        /// round or when no slot matches.
        /// </summary>
        private static PlayerControllerB Player(ulong id)
        {
            var round = StartOfRound.Instance;
            if (!round || round.allPlayerScripts == null) return null;
            foreach (var player in round.allPlayerScripts)
                if (player && player.playerClientId == id) return player;
            return null;
        }

        /// <summary>
        /// All fields are read before any checks so the layout matches Send exactly. Packets
        /// shorter than 24 bytes, or with another version, are dropped.
        /// </summary>
        private static void Receive(ulong sender, FastBufferReader reader)
        {
            if (!manager || !reader.TryBeginRead(PacketBytes)) return;
            reader.ReadValueSafe(out byte version);
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong player);
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out byte character);
            reader.ReadValueSafe(out byte mask);
            reader.ReadValueSafe(out uint revision);
            if (version != Version) return;
            // Snapshot requests are served only by the server and only for a connected sender.
            // Owner removals are honoured only by clients and only when the server sent them.
            if (kind == SnapshotRequest) { if (manager.IsServer && manager.ConnectedClients.ContainsKey(sender)) Snapshot(sender); return; }
            if (kind == OwnerRemoved) { if (!manager.IsServer && sender == NetworkManager.ServerClientId) store.RemoveOwner(owner); return; }
            if (kind != StateMessage || !JusticeOutfitProtocol.Valid(character, mask)) return;
            var record = new JusticeOutfitRecord { PlayerId = player, Owner = owner, Character = character, Mask = mask, Revision = revision };
            // The server accepts state only when the named player exists and the claimed owner
            // matches that controller's real owner. It passes the sender to Accept and relays the
            // record to all clients only if Accept returns true.
            if (manager.IsServer) {
                var pawn = Player(player);
                if (!pawn || owner != pawn.OwnerClientId || !store.Accept(sender, pawn.OwnerClientId, record)) return;
                Broadcast(record);
            } else {
                // Clients trust state only when it comes from the server. They pass the record's
                // own owner as both sender and owner to the store.
                if (sender != NetworkManager.ServerClientId) return;
                store.Accept(owner, owner, record);
            }
        }

        /// <summary>
        /// Field order here must match the read order in Receive. The message is silently skipped
        /// when no listening manager is set.
        /// </summary>
        private static void Send(byte kind, JusticeOutfitRecord record, ulong client)
        {
            if (!manager || !manager.IsListening || manager.CustomMessagingManager == null) return;
            using var writer = new FastBufferWriter(PacketBytes, Allocator.Temp);
            byte version = Version;
            writer.WriteValueSafe(ref version); writer.WriteValueSafe(ref kind);
            writer.WriteValueSafe(ref record.PlayerId); writer.WriteValueSafe(ref record.Owner);
            writer.WriteValueSafe(ref record.Character); writer.WriteValueSafe(ref record.Mask); writer.WriteValueSafe(ref record.Revision);
            manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        private static void Broadcast(JusticeOutfitRecord record) { foreach (ulong id in manager.ConnectedClientsIds) if (id != NetworkManager.ServerClientId) Send(StateMessage, record, id); }
        private static void Snapshot(ulong client) { foreach (var record in store.Snapshot()) Send(StateMessage, record, client); }
        /// <summary>
        /// Stores the local owner's state first, then sends it: a server broadcasts it to clients,
        /// a client sends it to the server. The revision is kept from the stored record and raised
        /// by one only when changed is true. For example, a stored revision of 4 is resent as 4 on
        /// a periodic refresh and as 5 after a toggle.
        /// </summary>
        public static void Publish(PlayerControllerB player, string character, byte mask, bool changed)
        {
            Tick();
            if (!player || !player.IsOwner) return;
            int index = JusticeOutfitProtocol.CharacterIndex(character);
            if (index < 0 || !JusticeOutfitProtocol.Valid((byte)index, mask)) return;
            uint revision = store.TryGet(player.playerClientId, (byte)index, out var old) ? old.Revision : 0;
            if (changed) revision++;
            var record = new JusticeOutfitRecord { PlayerId = player.playerClientId, Owner = player.OwnerClientId, Character = (byte)index, Mask = mask, Revision = revision };
            store.Accept(player.OwnerClientId, player.OwnerClientId, record);
            if (!manager) return;
            if (manager.IsServer) Broadcast(record); else Send(StateMessage, record, NetworkManager.ServerClientId);
        }
        /// <summary>
        /// Unhooks the callbacks and the message handler from the previous manager before
        /// forgetting it. Tick calls this on every manager change, so all stored records are lost
        /// at that point.
        /// </summary>
        public static void Clear()
        {
            if (manager) {
                manager.OnClientConnectedCallback -= Connected;
                manager.OnClientDisconnectCallback -= Disconnected;
                if (manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            }
            manager = null; store.Clear();
        }
    }

    public static class JusticeOutfitControl
    {
        /// <summary>
        /// These read private model references of the replacement base by field name. A field that
        /// cannot be found stays null, and the ?. calls in Attach then yield null for that model.
        /// </summary>
        private static readonly FieldInfo sourceField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
        private static readonly FieldInfo shadowField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModelShadow");
        private static readonly FieldInfo viewField = AccessTools.Field(typeof(BodyReplacementBase), "replacementViewModel");
        private static readonly Dictionary<PlayerControllerB, Entry> players = new Dictionary<PlayerControllerB, Entry>();
        /// <summary>
        /// Holds dead entries found during Tick so they can be removed after the dictionary loop
        /// ends.
        /// </summary>
        private static readonly List<PlayerControllerB> stale = new List<PlayerControllerB>();
        private static ConfigEntry<Key>[][] keys;
        private sealed class Entry { public JusticeBody Body; public PlayerControllerB Player; public JusticeOutfitState Source; public string Character; public float NextPublish; }

        /// <summary>
        /// Hotkeys are given out from the defaults only to named controls, in order. Row 1 skips
        /// its null slot, so Hood gets F6, Gauntlets F7 and Mask F8. Each row has at most five
        /// named controls, so defaults never runs out.
        /// </summary>
        public static void Configure(ConfigFile config)
        {
            keys = new ConfigEntry<Key>[JusticeOutfitProtocol.Characters.Length][];
            Key[] defaults = { Key.F6, Key.F7, Key.F8, Key.F9, Key.F10 };
            for (int c = 0; c < keys.Length; c++) {
                string[] controls = JusticeOutfitProtocol.Controls[c];
                keys[c] = new ConfigEntry<Key>[controls.Length];
                int free = 0;
                for (int i = 0; i < controls.Length; i++)
                    if (!string.IsNullOrEmpty(controls[i]))
                        keys[c][i] = config.Bind("Outfits." + JusticeOutfitProtocol.Characters[c], controls[i] + "Key", defaults[free++], "Toggle the source outfit's " + controls[i] + " state for the locally worn member. None disables this shortcut.");
            }
            var version = config.Bind("Internal", "GigiHotkeyLayoutVersion", 0, "Internal marker for the one-time Gigi default-hotkey update.");
            // Runs once, tracked by the stored marker. It moves Gigi's Gauntlets and Mask keys to
            // F7 and F8 only while they still hold F8 and F9, so keys a user picked stay as they
            // are.
            if (version.Value < 1) { if (keys[1][2].Value == Key.F8 && keys[1][3].Value == Key.F9) { keys[1][2].Value = Key.F7; keys[1][3].Value = Key.F8; } version.Value = 1; }
        }
        /// <summary>
        /// Awake is always patched. The destroy and ragdoll hooks are attached only if methods with
        /// those names exist.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"), postfix: new HarmonyMethod(typeof(JusticeOutfitControl), nameof(Created)));
            var destroyed = AccessTools.Method(typeof(BodyReplacementBase), "OnDestroy");
            if (destroyed != null) harmony.Patch(destroyed, prefix: new HarmonyMethod(typeof(JusticeOutfitControl), nameof(Destroyed)));
            var loadRagdoll = AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement");
            if (loadRagdoll != null) harmony.Patch(loadRagdoll, postfix: new HarmonyMethod(typeof(JusticeOutfitControl), nameof(Ragdoll)));
        }
        /// <summary>
        /// Without a source model carrying JusticeOutfitState the body is not tracked. The mask
        /// comes from the network store, or from the source's AlternateMask when no record exists.
        /// The owner announces it with an unchanged revision.
        /// </summary>
        public static void Attach(JusticeBody body)
        {
            if (!body || !body.controller) return;
            var player = body.controller;
            var source = sourceField?.GetValue(body) as GameObject;
            var shadow = shadowField?.GetValue(body) as GameObject;
            var view = viewField?.GetValue(body) as GameObject;
            if (!source) return;
            var outfits = source.GetComponent<JusticeOutfitState>();
            if (!outfits) return;
            byte mask = JusticeOutfitNetwork.Mask(player.playerClientId, body.CharacterId, outfits.AlternateMask);
            foreach (var model in new[] { source, shadow, view }) Bind(model, player.playerClientId, body.CharacterId, mask);
            players[player] = new Entry { Body = body, Player = player, Source = outfits, Character = body.CharacterId };
            if (player.IsOwner) JusticeOutfitNetwork.Publish(player, body.CharacterId, mask, false);
        }
        /// <summary>
        /// The player and character are bound and Rebind is called before Apply, so the mask is
        /// applied to freshly resolved parts.
        /// </summary>
        public static void Bind(GameObject model, ulong player, string character, byte mask)
        {
            if (!model) return;
            var outfit = model.GetComponent<JusticeOutfitState>();
            if (!outfit) return;
            outfit.BindPlayer(player, character);
            outfit.Rebind();
            outfit.Apply(mask);
        }
        private static void Created(BodyReplacementBase __instance) { if (__instance is JusticeBody body) Attach(body); }
        /// <summary>
        /// An entry is removed only if it still points at this body. An entry already replaced by a
        /// newer body for the same player is kept.
        /// </summary>
        private static void Destroyed(BodyReplacementBase __instance)
        {
            if (!(__instance is JusticeBody body) || !body.controller) return;
            if (players.TryGetValue(body.controller, out var entry) && entry.Body == body) players.Remove(body.controller);
        }
        /// <summary>
        /// Ragdolls use a fallback of 0, unlike the live models, which fall back to AlternateMask.
        /// </summary>
        private static void Ragdoll(BodyReplacementBase __instance, GameObject __result)
        {
            if (__instance is JusticeBody body && body.controller) Bind(__result, body.controller.playerClientId, body.CharacterId, JusticeOutfitNetwork.Mask(body.controller.playerClientId, body.CharacterId));
        }
        public static void AttachView(GameObject playerObject, GameObject view)
        {
            if (!playerObject || !view) return;
            JusticeLightingControl.AttachView(playerObject, view);
            var player = playerObject.GetComponent<PlayerControllerB>();
            // The view is bound only for players that already have a tracked entry.
            if (player && players.TryGetValue(player, out var entry)) Bind(view, player.playerClientId, entry.Character, JusticeOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask));
        }
        private static bool CanInput(PlayerControllerB player)
        {
            if (!player || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu) return false;
            // Input is blocked when the quick menu reports open. If that flag cannot be read,
            // input is allowed.
            return !JusticeRuntimeMembers.TryRead(JusticeRuntimeMembers.Read(player, "quickMenuManager"), "isMenuOpen", out bool menu) || !menu;
        }
        /// <summary>
        /// Runs every frame. Each mask is read fresh from the store, so changes received from
        /// others show up on the next Tick.
        /// </summary>
        public static void Tick()
        {
            JusticeOutfitNetwork.Tick();
            var keyboard = Keyboard.current;
            stale.Clear();
            foreach (var pair in players) {
                var entry = pair.Value;
                var player = pair.Key;
                if (!player || !entry.Body || !entry.Source) { stale.Add(player); continue; }
                byte mask = JusticeOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask);
                bool changed = false;
                int c = JusticeOutfitProtocol.CharacterIndex(entry.Character);
                if (keys != null && keyboard != null && c >= 0 && CanInput(player)) {
                    for (int i = 0; i < keys[c].Length; i++) {
                        if (keys[c][i] == null) continue;
                        Key key = keys[c][i].Value;
                        // Pressing the key at position i flips bit i. For example, on Gigi the
                        // Mask key (position 3) XORs the mask with 8.
                        if (key != Key.None && keyboard[key].wasPressedThisFrame) {
                            mask ^= (byte)(1 << i); changed = true;
                        }
                    }
                }
                // Owners publish right away after a toggle and otherwise refresh every second, so
                // late or missed updates are resent.
                if (player.IsOwner && (changed || Time.unscaledTime >= entry.NextPublish)) { JusticeOutfitNetwork.Publish(player, entry.Character, mask, changed); entry.NextPublish = Time.unscaledTime + 1f; }
                // Applied for every tracked player, not only the owner, so remote players show the
                // mask stored for them.
                entry.Source.Apply(mask);
            }
            foreach (var player in stale) players.Remove(player);
        }
        /// <summary>
        /// Drops all tracked bodies and also resets the network side, including its stored records.
        /// </summary>
        public static void Clear() { players.Clear(); stale.Clear(); JusticeOutfitNetwork.Clear(); }
    }
}
