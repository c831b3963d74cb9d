/*
 * Drives a replicated facial expression for a player wearing this body. The owning client watches
 * health, held items, nearby enemies, fear and emotes, picks an expression through the selection
 * and personality helpers, and publishes it over a named Netcode message channel. Other clients
 * read the replicated record instead, and every instance animates the result through the mixer in
 * LateUpdate. The network side keeps one static store and one handler registration tied to the
 * current NetworkManager and StartOfRound; the server checks and relays state messages, and
 * clients accept state only when the server relays it. Harmony patches feed damage events and turn
 * off live faces on ragdolls, and two small standalone classes keep revisioned reaction records
 * and death timing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Unity.Netcode;

namespace JusticeSuit
{
    /// <summary>
    /// Update and LateUpdate run after components with a lower execution order, such as
    /// default-order scripts at 0.
    /// </summary>
    [DefaultExecutionOrder(270)]
    public sealed class JusticeReactionFace : MonoBehaviour
    {
        private readonly JusticeExpressionSelection selection = new JusticeExpressionSelection();
        /// <summary>
        /// Instance IDs of the items held last frame. Update compares each frame's slots against
        /// this set, so only items that are new since then count as pickups.
        /// </summary>
        private readonly HashSet<int> inventory = new HashSet<int>();
        /// <summary>
        /// Scratch set that Update rebuilds from the item slots each owner frame and then copies
        /// into inventory.
        /// </summary>
        private readonly HashSet<int> currentInventory = new HashSet<int>();
        private GarneNexFaceBudget visualBudget;
        public GameNetcodeStuff.PlayerControllerB Player;
        public string Character;
        private JusticeBody body;
        private JusticeExpressionMixer mixer;
        private JusticePersonalityContext personality;
        private int health;
        private ulong owner;
        private float nextContext, nextHeartbeat, nextEmoteLookup;
        private bool wasDead;
        private JusticeExpressionContext context;
        private Component customEmotes;
        private static Type emoteType;
        private static bool emoteResolved;
        public JusticeExpression Current { get; private set; }
        /// <summary>
        /// Cast sentinel compared against Current when deciding to publish. It is reset on revival
        /// so the next owner Update sends again.
        /// </summary>
        private JusticeExpression sent = (JusticeExpression)255;
        private JusticeGigiContext gigi;
        /// <summary>
        /// ulong.MaxValue means no gaze target, which matches the default Publish uses.
        /// </summary>
        private ulong gazePlayerId = ulong.MaxValue;
        private float gazeWeight;
        private ulong sentGazeId = ulong.MaxValue;
        private float sentGaze, nextGazePublish;
        /// <summary>
        /// Live faces keyed by player. The damage postfix looks faces up here, and OnDestroy
        /// removes an entry only while it still maps to the destroyed instance.
        /// </summary>
        internal static readonly Dictionary<GameNetcodeStuff.PlayerControllerB, JusticeReactionFace> Players = new Dictionary<GameNetcodeStuff.PlayerControllerB, JusticeReactionFace>();
        /// <summary>
        /// Update and LateUpdate do nothing until this runs, because both return while mixer is
        /// null. The owner ID is captured here, and a later ownership change makes both stop. The
        /// Gigi context exists only for that character on the owning client.
        /// </summary>
        public void Initialize(JusticeBody source, GameNetcodeStuff.PlayerControllerB player, string character)
        {
            body = source;
            Player = player;
            owner = player.OwnerClientId;
            Character = character;
            health = player.health;
            wasDead = player.isPlayerDead;
            SeedInventory();
            mixer = new JusticeExpressionMixer(gameObject, character);
            personality = new JusticePersonalityContext(player, transform, character);
            Players[player] = this;
            if (character == "GigiMurin" && player.IsOwner) gigi = new JusticeGigiContext(player, transform);
        }
        /// <summary>
        /// Records the items already carried, so that spawning or reviving with items does not look
        /// like a pickup.
        /// </summary>
        private void SeedInventory()
        {
            inventory.Clear();
            if (Player.ItemSlots != null) foreach (GrabbableObject item in Player.ItemSlots) if (item) inventory.Add(item.GetInstanceID());
        }
        /// <summary>
        /// Entry point for the damage postfix. It reacts only on the owning client while the player
        /// is alive.
        /// </summary>
        internal void Damage() { if (Player && Player.IsOwner && !Player.isPlayerDead) selection.Damage(Time.unscaledTime); }
        /// <summary>
        /// Excludes two enemy types by name. Any other live, active enemy is a threat within 6
        /// units (squared 36). Farther away, it is a threat only when it targets the wearer and is
        /// either pursuing or in a behaviour state above 0. Example: squared distance 25 is a
        /// threat; 100 needs targeting.
        /// </summary>
        public static bool Threat(bool alive, bool active, string type, float squaredDistance, bool targetsWearer, bool pursuing, int behaviour)
            => alive && active && type != "DocileLocustBeesAI" && type != "DoublewingAI"
            && (squaredDistance <= 36f || targetsWearer && (pursuing || behaviour > 0));
        /// <summary>
        /// True as soon as any enemy from the scene cache passes Threat.
        /// </summary>
        private bool Danger()
        {
            foreach (EnemyAI enemy in JusticeSceneCache.Enemies(Time.unscaledTime)) if (enemy
                    && Threat(!enemy.isEnemyDead, enemy.isActiveAndEnabled, enemy.GetType().Name,
                        (enemy.transform.position - Player.transform.position).sqrMagnitude,
                        enemy.targetPlayer == Player, enemy.movingTowardsTargetPlayer, enemy.currentBehaviourStateIndex))
                    return true;
            return false;
        }
        /// <summary>
        /// Searches loaded assemblies by name for the optional emote controller type. The flag is
        /// set before the search, so a failed lookup is cached as null and never repeated.
        /// Assemblies that throw TypeLoadException are skipped.
        /// </summary>
        private static Type OptionalEmotes()
        {
            if (emoteResolved) return emoteType;
            emoteResolved = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type type = assembly.GetType("TooManyEmotes.EmoteControllerPlayer", false);
                    if (type != null) { emoteType = type; break; }
                }
                catch (TypeLoadException) { }
            }
            return emoteType;
        }
        /// <summary>
        /// The emote component is looked up again at most every 2 seconds. A custom emote counts as
        /// dancing unless its current emote reads isPose as true. Otherwise a vanilla emote counts
        /// when danceNumber is 1 or animator layer 1 is in the Emote1 state.
        /// </summary>
        private bool Dancing()
        {
            if (Time.unscaledTime >= nextEmoteLookup)
            {
                nextEmoteLookup = Time.unscaledTime + 2.0f;
                Type type = OptionalEmotes();
                customEmotes = type != null ? Player.GetComponent(type) : null;
            }
            if (customEmotes
                && JusticeRuntimeMembers.TryRead(customEmotes, "isPerformingEmote", out bool isPerforming) && isPerforming)
                return !JusticeRuntimeMembers.TryRead(JusticeRuntimeMembers.Read(customEmotes, "performingEmote"), "isPose", out bool isPose) || !isPose;
            if (!Player.performingEmote) return false;
            if (JusticeRuntimeMembers.TryRead(body, "danceNumber", out int dance) && dance == 1) return true;
            return Player.playerBodyAnimator && Player.playerBodyAnimator.layerCount >= 2
                && Player.playerBodyAnimator.GetCurrentAnimatorStateInfo(1).IsName("Emotes.Emote1");
        }
        private void Update()
        {
            // Also stops when the player's owner client differs from the one captured in
            // Initialize.
            if (!Player || mixer == null || Player.OwnerClientId != owner) return;
            float now = Time.unscaledTime;
            // On revival it clears the selection state and the Gigi state, rebases health, reseeds
            // inventory, and zeroes the context timer and sentinel. That forces a fresh context
            // and a republish on this frame.
            if (wasDead && !Player.isPlayerDead) { selection.Reset(); gigi?.Revived(); health = Player.health; SeedInventory(); context = default; nextContext = 0; sent = (JusticeExpression)255; }
            wasDead = Player.isPlayerDead;
            if (Player.IsOwner)
            {
                // A health drop between frames counts as damage, and the baseline is updated every
                // owner frame.
                if (Player.health < health && !Player.isPlayerDead) selection.Damage(now);
                health = Player.health;
                currentInventory.Clear();
                if (Player.ItemSlots != null) foreach(GrabbableObject item in Player.ItemSlots) if (item)
                {
                    int id = item.GetInstanceID();
                    currentInventory.Add(id);
                    // The Gigi context takes pickups instead of the general selection when it
                    // exists.
                    if (!inventory.Contains(id)) { if (gigi != null) gigi.Pickup(item, now); else selection.PickedUp(item.scrapValue, now); }
                }
                inventory.Clear();
                foreach(int id in currentInventory) inventory.Add(id);
                // Enemy, fear and dance checks run at most every 0.1 s. Between refreshes the
                // previous values stay in context, while the fields below are overwritten every
                // frame.
                if (now >= nextContext)
                {
                    nextContext = now + 0.1f;
                    context = new JusticeExpressionContext
                    {
                        EnemyNear = Danger(),
                        Fear = StartOfRound.Instance && (StartOfRound.Instance.fearLevel > 0.01f || StartOfRound.Instance.fearLevelIncreasing),
                        Dancing = Dancing()
                    };
                }
            }
            else context.EnemyNear = context.Fear = context.Dancing = false;
            gigi?.Evaluate(now, Time.deltaTime);
            context.StarEyes = gigi != null && gigi.Stars;
            context.HeartEyes = gigi != null && gigi.Heart;
            context.Dead = Player.isPlayerDead;
            context.Critical = Player.criticallyInjured || Player.health < 10;
            JusticeExpression state = selection.Choose(context, now);
            // Personality signals come only from the owner. Other clients pass default signals.
            JusticePersonalitySignals signals = Player.IsOwner && personality != null ? personality.Gather(now) : default;
            Current = JusticePersonalityProfiles.Select(Character, state, signals);
            // A remote expression overrides the local choice only while the player is alive and
            // the remote value is not Dead. Death is always decided locally on the next line.
            if (!Player.IsOwner && JusticeExpressionNetwork.TryGet(Player, Character, out JusticeExpression remote) && !Player.isPlayerDead && remote != JusticeExpression.Dead)
                Current = remote;
            if (Player.isPlayerDead) Current = JusticeExpression.Dead;
            if (gigi != null && Current != JusticeExpression.Hearts) gigi.SuppressGaze();
            gazePlayerId = ulong.MaxValue;
            gazeWeight = 0;
            // Gaze data is kept only for Hearts. The owner reads it from the Gigi context, and
            // others read it from the replicated record.
            if (Current == JusticeExpression.Hearts)
            {
                if (Player.IsOwner && gigi != null)
                {
                    gazePlayerId = gigi.GazePlayerId;
                    gazeWeight = gigi.GazeWeight;
                }
                else if (JusticeExpressionNetwork.TryRecord(Player, Character, out JusticeExpressionRecord record))
                {
                    gazePlayerId = record.GazePlayerId;
                    gazeWeight = record.GazeWeight;
                }
            }
            // Weight changes of 0.01 or less are ignored to avoid resending tiny differences.
            bool gazeChanged = gazePlayerId != sentGazeId || Mathf.Abs(gazeWeight - sentGaze) > 0.01f;
            // Publishes when the expression changes, as a heartbeat every 2 s, or for a gaze
            // change no more than every 0.2 s. Example: a gaze change 0.1 s after a publish waits
            // until 0.2 s have passed, unless the expression also changes.
            if (Player.IsOwner && (Current != sent || now >= nextHeartbeat || gazeChanged && now >= nextGazePublish))
            {
                JusticeExpressionNetwork.Publish(Player, Character, Current, gazePlayerId, gazeWeight);
                sent = Current;
                sentGaze = gazeWeight;
                sentGazeId = gazePlayerId;
                nextHeartbeat = now + 2f;
                nextGazePublish = now + .2f;
            }
        }
        /// <summary>
        /// The visual budget may skip a frame and can change delta through ref before the mixer
        /// steps.
        /// </summary>
        private void LateUpdate()
        {
            if (!Player || mixer == null || Player.OwnerClientId != owner) return;
            if (Player.isPlayerDead) { Current = JusticeExpression.Dead; gazeWeight = 0; }
            float delta = Time.deltaTime;
            if (visualBudget.Begin(this, ref delta, out _))
                mixer.Step(Current, delta, false);
        }
        /// <summary>
        /// Eye direction follows another player only while Hearts shows. Otherwise it returns the
        /// baseline and false.
        /// </summary>
        internal bool EyeDirection(Vector3 origin, Vector3 baseline, out Vector3 direction)
            => Current == JusticeExpression.Hearts
                ? JusticeGigiContext.Gaze(Player, gazePlayerId, gazeWeight, origin, baseline, out direction)
                : NoGaze(baseline, out direction);
        private static bool NoGaze(Vector3 baseline, out Vector3 direction)
        { direction = baseline; return false; }
        private void OnDestroy() { if (Player && Players.TryGetValue(Player, out JusticeReactionFace current) && current == this) Players.Remove(Player); }
        /// <summary>
        /// Empties the registry of live faces for all players.
        /// </summary>
        internal static void Clear() => Players.Clear();
    }
    /// <summary>
    /// Replicates expression records through one named message channel and one static store.
    /// </summary>
    internal static class JusticeExpressionNetwork
    {
        private const string Channel = "GarneNex.Justice.Expressions2";
        /// <summary>
        /// Message kinds are a state update, a snapshot request from a client, and a notice from
        /// the server that an owner left.
        /// </summary>
        private const byte Version = 2, State = 0, SnapshotRequest = 1, OwnerRemoved = 2;
        /// <summary>
        /// Fixed layout: version and kind bytes, player and owner ulongs, character and state
        /// bytes, a uint revision, a ulong gaze player and a float weight, which is
        /// 1+1+8+8+1+1+4+8+4 = 36 bytes.
        /// </summary>
        private const int Bytes = 36;
        private static readonly JusticeExpressionStore store = new JusticeExpressionStore();
        private static NetworkManager manager;
        private static StartOfRound round;
        private static float nextCheck;
        /// <summary>
        /// Finds a player script by playerClientId, or returns null if there is no round or no
        /// match.
        /// </summary>
        private static GameNetcodeStuff.PlayerControllerB Player(ulong id)
        {
            if (!StartOfRound.Instance || StartOfRound.Instance.allPlayerScripts == null) return null;
            foreach (GameNetcodeStuff.PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player && player.playerClientId == id) return player;
            }
            return null;
        }
        /// <summary>
        /// A new StartOfRound drops all state. Otherwise it polls every 0.25 s and re-registers
        /// only when the NetworkManager instance changed or stopped listening. A client that
        /// registers asks the server for a snapshot.
        /// </summary>
        internal static void Tick()
        {
            if (round != StartOfRound.Instance) { Clear(); round = StartOfRound.Instance; nextCheck = 0; }
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .25f;
            NetworkManager current = NetworkManager.Singleton;
            if (current == manager && current && current.IsListening) return;
            Clear();
            if (!current || !current.IsListening || current.CustomMessagingManager == null) return;
            manager = current;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            manager.OnClientConnectedCallback += Connected;
            manager.OnClientDisconnectCallback += Disconnected;
            if (!manager.IsServer) Send(SnapshotRequest, default, NetworkManager.ServerClientId);
        }
        /// <summary>
        /// The server sends new clients every stored record except to itself.
        /// </summary>
        private static void Connected(ulong client) { if (manager && manager.IsServer && client != NetworkManager.ServerClientId) Snapshot(client); }
        /// <summary>
        /// Removes the leaving owner's records locally. The server also tells each remaining client
        /// to remove them.
        /// </summary>
        private static void Disconnected(ulong client)
        {
            store.RemoveOwner(client);
            JusticeGigiContext.RemoveOwner(client);
            if (manager && manager.IsServer) foreach (ulong recipient in manager.ConnectedClientsIds)
                    if (recipient != NetworkManager.ServerClientId && recipient != client) Send(OwnerRemoved, new JusticeExpressionRecord { Owner = client }, recipient);
        }
        /// <summary>
        /// Every message must hold the full 36 bytes. All fields are read before the version is
        /// checked.
        /// </summary>
        private static void Receive(ulong sender, FastBufferReader reader)
        {
            if (!manager || !reader.TryBeginRead(Bytes)) return;
            reader.ReadValueSafe(out byte v); reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong player); reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out byte character); reader.ReadValueSafe(out byte state);
            reader.ReadValueSafe(out uint revision); reader.ReadValueSafe(out ulong gazePlayer); reader.ReadValueSafe(out float weight);
            if (v != Version) return;
            // Only the server answers snapshot requests, and only for connected senders.
            if (kind == SnapshotRequest) { if (manager.IsServer && manager.ConnectedClients.ContainsKey(sender)) Snapshot(sender); return; }
            // Owner removal is honoured only on clients and only from the server.
            if (kind == OwnerRemoved) { if (!manager.IsServer && sender == NetworkManager.ServerClientId) { store.RemoveOwner(owner); JusticeGigiContext.RemoveOwner(owner); } return; }
            if (kind != State) return;
            JusticeExpressionRecord record = new JusticeExpressionRecord
            { PlayerId = player, Owner = owner, Character = character, Expression = (JusticeExpression)state, Revision = revision, GazePlayerId = gazePlayer, GazeWeight = weight };
            GameNetcodeStuff.PlayerControllerB clientPlayer = Player(player);
            // Drops records for unknown players. A positive gaze weight also needs an existing
            // gaze target that is not the player itself.
            if (!clientPlayer || record.GazeWeight > 0 && (!Player(record.GazePlayerId) || record.GazePlayerId == player)) return;
            if (manager.IsServer)
            {
                // The server gives the store the sender and the player's actual owner, and relays
                // only records the store accepts.
                if (!store.Accept(sender, clientPlayer.OwnerClientId, record, Time.unscaledTime)) return;
                Broadcast(record);
            }
            else if (sender == NetworkManager.ServerClientId && store.Accept(owner, clientPlayer.OwnerClientId, record, Time.unscaledTime)) { }
        }
        private static void Send(byte kind, JusticeExpressionRecord record, ulong recipient)
        {
            if (!manager || !manager.IsListening || manager.CustomMessagingManager == null) return;
            using (FastBufferWriter writer = new FastBufferWriter(Bytes, Unity.Collections.Allocator.Temp))
            {
                byte v = Version; writer.WriteValueSafe(in v); writer.WriteValueSafe(in kind);
                writer.WriteValueSafe(in record.PlayerId); writer.WriteValueSafe(in record.Owner);
                writer.WriteValueSafe(in record.Character); writer.WriteValueSafe((byte)record.Expression);
                writer.WriteValueSafe(in record.Revision);
                writer.WriteValueSafe(in record.GazePlayerId); writer.WriteValueSafe(in record.GazeWeight);
                // Reliable sequenced delivery keeps each sender's messages in order.
                manager.CustomMessagingManager.SendNamedMessage(Channel, recipient, writer, NetworkDelivery.ReliableSequenced);
            }
        }
        private static void Broadcast(JusticeExpressionRecord record)
        { foreach (ulong client in manager.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(State, record, client); }
        /// <summary>
        /// Sends the store's current snapshot to one client as state messages.
        /// </summary>
        private static void Snapshot(ulong client)
        { foreach (var record in store.Snapshot(Time.unscaledTime)) Send(State, record, client); }
        /// <summary>
        /// The last clause assigns state inside the condition and compares it with itself, so it
        /// only sets state after every earlier check passes. Otherwise state stays Neutral.
        /// </summary>
        internal static bool TryGet(GameNetcodeStuff.PlayerControllerB player, string character, out JusticeExpression state)
        {
            state = JusticeExpression.Neutral;
            return store.TryGet(player.playerClientId, Time.unscaledTime, out JusticeExpressionRecord record)
                   && record.Owner == player.OwnerClientId && record.Character < Plugin.Ids.Length
                   && Plugin.Ids[record.Character] == character
                   && (state = record.Expression) == record.Expression;
        }
        /// <summary>
        /// Same owner and character checks as TryGet, but returns the whole record, including gaze.
        /// </summary>
        internal static bool TryRecord(GameNetcodeStuff.PlayerControllerB player, string character, out JusticeExpressionRecord value)
            => store.TryGet(player.playerClientId, Time.unscaledTime, out value) && value.Owner == player.OwnerClientId
               && value.Character < Plugin.Ids.Length && Plugin.Ids[value.Character] == character;
        internal static void Publish(GameNetcodeStuff.PlayerControllerB player, string character, JusticeExpression state,
            ulong gazePlayer = ulong.MaxValue, float gazeWeight = 0)
        {
            // Runs Tick first, so the channel is registered before the first publish.
            Tick();
            if (!player || !player.IsOwner) return;
            int index = Array.IndexOf(Plugin.Ids, character) ;
            // Characters not in Plugin.Ids are never published, because the wire format carries
            // only an index byte.
            if (index < 0) return;
            JusticeExpressionRecord record = new JusticeExpressionRecord
            {
                PlayerId = player.playerClientId,
                Owner = player.OwnerClientId,
                Character = (byte)index,
                Expression = state,
                Revision = store.NextRevision(player.playerClientId, player.OwnerClientId),
                GazePlayerId = gazePlayer,
                GazeWeight = gazeWeight
            };
            // The record goes into the local store first. The server then sends it to all clients,
            // and a client sends it to the server for checking and relay.
            if (!store.Accept(player.OwnerClientId, player.OwnerClientId, record, Time.unscaledTime) || !manager) return;
            if (manager.IsServer) Broadcast(record); else Send(State, record, NetworkManager.ServerClientId);
        }
        internal static void Clear()
        {
            // Unhooks callbacks and the handler from the old manager so that a new registration
            // does not stack them.
            if (manager) { manager.OnClientConnectedCallback -= Connected; manager.OnClientDisconnectCallback -= Disconnected; manager.CustomMessagingManager?.UnregisterNamedMessageHandler(Channel); }
            manager = null;
            store.Clear();
        }
    }
    internal static class JusticeExpressionEvents
    {
        /// <summary>
        /// Patches DamagePlayer with a prefix and postfix. The ragdoll patch is added only if that
        /// method exists.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer"),
                prefix: new HarmonyMethod(typeof(JusticeExpressionEvents), nameof(BeforeDamage)),
                postfix: new HarmonyMethod(typeof(JusticeExpressionEvents), nameof(AfterDamage)));
            MethodInfo ragdoll = AccessTools.Method(typeof(ModelReplacement.BodyReplacementBase), "LoadRagdollReplacement");
            if (ragdoll != null)
                harmony.Patch(ragdoll, postfix: new HarmonyMethod(typeof(JusticeExpressionEvents), nameof(Ragdoll)));
        }
        /// <summary>
        /// Saves the health from before damage in Harmony's __state for the postfix.
        /// </summary>
        private static void BeforeDamage(GameNetcodeStuff.PlayerControllerB __instance, out int __state) => __state = __instance.health;
        /// <summary>
        /// Fires a reaction only when health actually dropped and a live face is registered for
        /// that player.
        /// </summary>
        private static void AfterDamage(GameNetcodeStuff.PlayerControllerB __instance, int __state)
        {
            if (__instance.health < __state && JusticeReactionFace.Players.TryGetValue(__instance, out JusticeReactionFace face) && face)
                face.Damage();
        }
        /// <summary>
        /// Turns off copied face components on this body's ragdoll and makes sure a single death
        /// face exists and is initialized.
        /// </summary>
        private static void Ragdoll(ModelReplacement.BodyReplacementBase __instance, GameObject __result)
        {
            if (!(__instance is JusticeBody) || !__result) return;
            foreach (JusticeFace old in __result.GetComponentsInChildren<JusticeFace>(true)) old.enabled = false;
            foreach (JusticeReactionFace old in __result.GetComponentsInChildren<JusticeReactionFace>(true)) old.enabled = false;
            (__result.GetComponent<JusticeDeathFace>() ?? __result.AddComponent<JusticeDeathFace>()).Initialize();
        }
    }
    /// <summary>
    /// Revisioned reaction records keyed by player ID.
    /// </summary>
    public sealed class JusticeReactionStore
    {
        private readonly Dictionary<ulong, JusticeReactionRecord> records = new Dictionary<ulong, JusticeReactionRecord>();
        /// <summary>
        /// Accepts only finite values from 0 to 1. Example: 1.2 and NaN fail, 0.5 passes.
        /// </summary>
        public static bool Valid(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0 && value <= 1;
        /// <summary>
        /// Both the sender and the record's owner must be the actual owner, with all three levels
        /// valid. An older revision is rejected. An equal revision is accepted only if its payload
        /// is identical, so repeats succeed and conflicts fail. A stored record with a different
        /// owner is replaced.
        /// </summary>
        public bool Accept(ulong sender, ulong actualOwner, JusticeReactionRecord value)
        {
            if (sender != actualOwner || value.Owner != actualOwner || !Valid(value.Talk) || !Valid(value.Fear) || !Valid(value.Enemy)) return false;
            if (records.TryGetValue(value.PlayerId, out JusticeReactionRecord existing) && existing.Owner == actualOwner
                && (value.Revision < existing.Revision || value.Revision == existing.Revision
                    && (value.Talk != existing.Talk || value.Fear != existing.Fear || value.Enemy != existing.Enemy || value.FeetActive != existing.FeetActive)))
                return false;
            records[value.PlayerId] = value;
            return true;
        }
        public bool TryGet(ulong player, out JusticeReactionRecord value) => records.TryGetValue(player, out value);
        /// <summary>
        /// Copies the records and sorts them by PlayerId so output order does not depend on the
        /// dictionary.
        /// </summary>
        public JusticeReactionRecord[] Snapshot()
        {
            List<JusticeReactionRecord> output = new List<JusticeReactionRecord>(records.Values);
            output.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
            return output.ToArray();
        }
        /// <summary>
        /// Keys are collected first because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        public void RemoveOwner(ulong owner)
        {
            List<ulong> remove = new List<ulong>();
            foreach (KeyValuePair<ulong, JusticeReactionRecord> record in records) if (record.Value.Owner == owner) remove.Add(record.Key);
            foreach (ulong player in remove) records.Remove(player);
        }
        public void Clear() => records.Clear();
    }
    /// <summary>
    /// Tracks whether a player is dead and when the current death began.
    /// </summary>
    public sealed class JusticeReactionLife
    {
        public bool IsDead { get; private set; }
        public double DeathStartedAt { get; private set; }
        /// <summary>
        /// NaN or infinite clocks are ignored. Example: Observe(true, 5) then Observe(true, 9)
        /// keeps 5, and Observe(false, 12) resets it to 0.
        /// </summary>
        public void Observe(bool dead, double clock)
        {
            if (double.IsNaN(clock) || double.IsInfinity(clock)) return;
            if (dead && !IsDead) DeathStartedAt = clock;
            if (!dead) DeathStartedAt = 0;
            IsDead = dead;
        }
    }
}
