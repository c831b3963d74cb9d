/*
 * Keeps reaction values for three custom suit models in step across the network and uses them to
 * drive each model's flame light, gear rotation or foot propellers. On the owning client,
 * JusticePlayerReaction samples voice, fear, nearby enemies or jump and sprint state and hands the
 * values to JusticeReactionNetwork.Publish, which stores them and sends them to the server. The
 * server checks each record against the player's real owner, stores it and relays it to the other
 * clients; it also sends joining clients a snapshot. Remote models read the stored records.
 * JusticeReactionControl hooks model creation through Harmony, attaches the component, tracks each
 * player's life state and lets one model per player keep its light enabled.
 */
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace JusticeSuit
{
    /// <summary>
    /// Moves fixed-size reaction records over one named message channel and tracks which
    /// NetworkManager the handlers are bound to.
    /// </summary>
    internal static class JusticeReactionNetwork
    {
        private const string Channel = "GarneNex.Justice.Reactions2";
        private const byte Version = 2;
        private const byte State = 0, SnapshotRequest = 1, OwnerRemoved = 2;
        /// <summary>
        /// Every message kind uses the same 35-byte layout: 1 + 1 + 8 + 8 + 3×4 + 4 + 1. Fields a
        /// kind does not need are sent as defaults.
        /// </summary>
        private const int Bytes = sizeof(byte) + sizeof(byte) + sizeof(ulong)
            + sizeof(ulong) + sizeof(float) * 3 + sizeof(uint) + sizeof(byte);
        private static readonly JusticeReactionStore store =
            new JusticeReactionStore();
        private static NetworkManager manager;
        private static float nextCheck;

        internal static bool TryGet(ulong player, out JusticeReactionRecord record)
        { return store.TryGet(player, out record); }

        internal static void Tick()
        {
            // Rebinding is checked at most every 0.25 s of unscaled time.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.25f;
            NetworkManager current = NetworkManager.Singleton;
            // The handlers are already registered on this manager, so there is nothing to do.
            if (current == manager && current && current.IsListening)
            {
                return;
            }
            // Anything else means the session changed or ended. Old handlers and all stored
            // records are dropped before binding again, so records from an earlier session never
            // carry over.
            Clear();
            if (!current || !current.IsListening
                || current.CustomMessagingManager == null) return;
            manager = current;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(
                Channel, Receive);
            manager.OnClientConnectedCallback += Connected;
            manager.OnClientDisconnectCallback += Disconnected;
            // A client that has just bound asks the server for every current record.
            if (!manager.IsServer) Send(SnapshotRequest,
                default(JusticeReactionRecord), 0);
        }

        /// <summary>
        /// Linear search by playerClientId. Returns null when no round exists or no controller has
        /// that id.
        /// </summary>
        private static PlayerControllerB Player(ulong id)
        {
            StartOfRound round = StartOfRound.Instance;
            if (!round || round.allPlayerScripts == null) return null;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player && player.playerClientId == id) return player;
            }
            return null;
        }

        private static void Connected(ulong client)
        {
            // The host's own client shares the server's store, so only remote clients get a
            // snapshot.
            if (manager && manager.IsServer && client != NetworkManager.ServerClientId)
                Snapshot(client);
        }

        private static void Disconnected(ulong client)
        {
            // Every peer forgets records and life entries owned by the departed client. Only the
            // server then tells the remaining remote clients to do the same.
            store.RemoveOwner(client);
            JusticeReactionControl.RemoveOwner(client);
            if (!manager || !manager.IsServer) return;
            foreach (ulong recipient in manager.ConnectedClientsIds)
            {
                if (recipient != NetworkManager.ServerClientId
                    && recipient != client)
                {
                    Send(OwnerRemoved, new JusticeReactionRecord
                    {
                        Owner = client
                    }, recipient);
                }
            }
        }

        private static void Receive(ulong sender, FastBufferReader reader)
        {
            // Messages shorter than the fixed layout are dropped before any field is read.
            if (!manager || !reader.TryBeginRead(Bytes)) return;
            reader.ReadValueSafe(out byte version);
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong player);
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out float talk);
            reader.ReadValueSafe(out float fear);
            reader.ReadValueSafe(out float enemy);
            reader.ReadValueSafe(out uint revision);
            reader.ReadValueSafe(out byte feet);
            // Records from another protocol version are rejected, as is a feet byte other than 0
            // or 1.
            if (version != Version || feet > 1) return;
            if (kind == SnapshotRequest)
            {
                // Only the server answers snapshot requests, and only for senders it still lists
                // as connected.
                if (manager.IsServer
                    && manager.ConnectedClients.ContainsKey(sender))
                    Snapshot(sender);
                return;
            }
            if (kind == OwnerRemoved)
            {
                // Clients accept removals only when they come from the server.
                if (!manager.IsServer && sender == NetworkManager.ServerClientId)
                {
                    store.RemoveOwner(owner);
                    JusticeReactionControl.RemoveOwner(owner);
                }
                return;
            }
            if (kind != State) return;
            var incoming = new JusticeReactionRecord
            {
                PlayerId = player,
                Owner = owner,
                Talk = talk,
                Fear = fear,
                Enemy = enemy,
                Revision = revision,
                FeetActive = feet == 1
            };
            if (manager.IsServer)
            {
                // The server checks the record against the controller's actual OwnerClientId and
                // the sender. Only a record that store.Accept takes is relayed.
                PlayerControllerB target = Player(player);
                if (!target || !store.Accept(
                    sender, target.OwnerClientId, incoming)) return;
                Broadcast(incoming);
                return;
            }
            // Clients take state only from the server. That record was already checked there, so
            // its own owner is passed both as sender and as expected owner.
            if (sender == NetworkManager.ServerClientId)
                store.Accept(owner, owner, incoming);
        }

        private static void Send(byte kind, JusticeReactionRecord record,
            ulong recipient)
        {
            if (!manager || !manager.IsListening
                || manager.CustomMessagingManager == null) return;
            // The write order here must match the read order in Receive field for field. The using
            // block disposes the temporary buffer after sending.
            using (var writer = new FastBufferWriter(Bytes, Allocator.Temp))
            {
                writer.WriteValueSafe(Version);
                writer.WriteValueSafe(kind);
                writer.WriteValueSafe(record.PlayerId);
                writer.WriteValueSafe(record.Owner);
                writer.WriteValueSafe(record.Talk);
                writer.WriteValueSafe(record.Fear);
                writer.WriteValueSafe(record.Enemy);
                writer.WriteValueSafe(record.Revision);
                byte feet = (byte)(record.FeetActive ? 1 : 0);
                writer.WriteValueSafe(feet);
                // ReliableSequenced delivers records in the order they were sent, so an older
                // state cannot arrive after a newer one.
                manager.CustomMessagingManager.SendNamedMessage(
                    Channel, recipient, writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        private static void Broadcast(JusticeReactionRecord record)
        {
            // Sends to every connected client except the server itself, including the client the
            // record came from.
            foreach (ulong recipient in manager.ConnectedClientsIds)
            {
                if (recipient != NetworkManager.ServerClientId)
                    Send(State, record, recipient);
            }
        }

        private static void Snapshot(ulong client)
        {
            // One State message per stored record, sent only to the requesting client.
            foreach (JusticeReactionRecord record in store.Snapshot())
                Send(State, record, client);
        }

        internal static void Publish(PlayerControllerB player, float talk,
            float fear, float enemy, bool jumping = false)
        {
            // Calling Tick first makes sure the channel is bound to the current manager before
            // anything is sent.
            Tick();
            if (!player || !player.IsOwner) return;
            // The revision counts up per owner. If the stored record has revision 7 from the same
            // owner, this one is 8. A new owner or no record starts at 1, and unchecked wraps
            // uint.MaxValue to 0.
            uint revision = store.TryGet(player.playerClientId, out var old)
                && old.Owner == player.OwnerClientId
                    ? unchecked(old.Revision + 1u)
                    : 1u;
            var record = new JusticeReactionRecord
            {
                PlayerId = player.playerClientId,
                Owner = player.OwnerClientId,
                Talk = Mathf.Clamp01(talk),
                Fear = Mathf.Clamp01(fear),
                Enemy = Mathf.Clamp01(enemy),
                Revision = revision,
                FeetActive = jumping
            };
            // The record is stored locally first. If the store rejects it, nothing is sent.
            if (!store.Accept(
                player.OwnerClientId, player.OwnerClientId, record)) return;
            // With no bound manager, the record stays local only.
            if (!manager) return;
            // A host relays directly to clients. A client sends to the server, which validates and
            // relays.
            if (manager.IsServer) Broadcast(record);
            else Send(State, record, NetworkManager.ServerClientId);
        }

        /// <summary>
        /// Unsubscribes from the bound manager and unregisters the handler before forgetting it,
        /// then empties the store.
        /// </summary>
        internal static void Clear()
        {
            if (manager)
            {
                manager.OnClientConnectedCallback -= Connected;
                manager.OnClientDisconnectCallback -= Disconnected;
                manager.CustomMessagingManager?.
                    UnregisterNamedMessageHandler(Channel);
            }
            manager = null;
            store.Clear();
        }
    }

    /// <summary>
    /// The execution order of 480 runs this component's Update and LateUpdate after scripts with
    /// lower order values.
    /// </summary>
    [DefaultExecutionOrder(480)]
    public sealed class JusticePlayerReaction : MonoBehaviour
    {
        /// <summary>
        /// Reads private jump flags by reflection. If a field is not found, the value is treated as
        /// false.
        /// </summary>
        private static readonly FieldInfo jumpField = AccessTools.Field(
            typeof(PlayerControllerB), "isJumping");
        private static readonly FieldInfo fallJumpField = AccessTools.Field(
            typeof(PlayerControllerB), "isFallingFromJump");
        public PlayerControllerB Player;
        public string CharacterId;
        public bool IsCorpse;
        private JusticeFlameLight flame;
        private JusticeSourceGearRotation gear;
        private JusticeGigiPropellers propellers;
        private bool lastFootActivity;
        private float nextEnemyScan;
        private float nextPublish;
        private float enemyPressure;
        private float lastTalk, lastFear, lastEnemy, lastSent = -10f;
        private readonly JusticeReactionLife corpseLife =
            new JusticeReactionLife();
        private readonly List<Draw> draws = new List<Draw>();
        private bool initialized;
        public JusticeFlameLight Emitter { get { return flame; } }
        /// <summary>
        /// The owner captured at Initialize. Once the controller's OwnerClientId differs from it,
        /// Update stops and LateUpdate turns the light off.
        /// </summary>
        internal ulong BoundOwner { get; private set; }
        internal double CorpseDeathStartedAt =>
            corpseLife.DeathStartedAt;

        /// <summary>
        /// Binds the component to a player and finds the flame, gear and propeller parts on this
        /// model. May be called again on a reused component, since the draw cache is rebuilt.
        /// </summary>
        public void Initialize(PlayerControllerB player, string character,
            GameObject shadow = null, bool corpse = false)
        {
            Player = player;
            BoundOwner = player.OwnerClientId;
            CharacterId = character;
            IsCorpse = corpse;
            flame = GetComponentInChildren<JusticeFlameLight>(true);
            gear = GetComponent<JusticeSourceGearRotation>();
            propellers = GetComponent<JusticeGigiPropellers>();
            if (corpse)
            {
                // A corpse's life starts dead: at the player's recorded death start if known,
                // otherwise now. From then on it no longer follows the live player.
                JusticeReactionLife life = JusticeReactionControl.Life(
                    player, JusticeFlameLight.Clock);
                corpseLife.Observe(true, life.IsDead
                    ? life.DeathStartedAt : JusticeFlameLight.Clock);
            }
            draws.Clear();
            // Only this character's renderers are cached for receiver and flame material updates.
            // For the other characters the draw loop in LateUpdate does nothing.
            if (character == "ElizabethRoseBloodflame")
            {
                CacheDraws(gameObject);
                if (shadow) CacheDraws(shadow);
            }
            initialized = true;
        }

        /// <summary>
        /// Adds one entry per non-null material slot on every skinned renderer, including inactive
        /// ones. Slots whose material name starts with the flame prefix also get flame parameters.
        /// </summary>
        private void CacheDraws(GameObject model)
        {
            foreach (SkinnedMeshRenderer r in model.GetComponentsInChildren<
                SkinnedMeshRenderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i]) draws.Add(new Draw
                    {
                        Renderer = r,
                        Slot = i,
                        Flame = mats[i].name.StartsWith(
                            "ElizabethRoseBloodflame_Material_32",
                            StringComparison.Ordinal)
                    });
                }
            }
        }

        private void Update()
        {
            if (!initialized || !Player
                || Player.OwnerClientId != BoundOwner) return;
            double now = JusticeFlameLight.Clock;
            JusticeReactionLife life = IsCorpse
                ? corpseLife : JusticeReactionControl.Life(Player, now);
            // The flame is told whether the player is alive, and is given the death start time
            // while dead or the current clock while alive.
            if (flame) flame.SetLifeState(!life.IsDead,
                life.IsDead ? life.DeathStartedAt : now);
            // Propeller models take only this branch and return, so the gear logic below never
            // runs for them.
            if (propellers)
            {
                bool visible = !IsCorpse
                    && Player.isPlayerControlled
                    && !Player.isPlayerDead
                    && Player.gameObject.activeInHierarchy;
                bool footActivity = false;
                // Only the owner reads its own jump flags and publishes. Other peers use the
                // networked FeetActive value.
                if (visible && Player.IsOwner)
                {
                    bool jumping = jumpField?.GetValue(Player) is bool value
                        && value;
                    bool falling = fallJumpField?.GetValue(Player) is bool fallValue
                        && fallValue;
                    footActivity = JusticeGigiPropellers.ShouldSpinFeet(
                        jumping, falling, Player.isSprinting);
                    // Publishes at most every 0.05 s, and only when foot activity flips or 1 s has
                    // passed since the last send as a heartbeat.
                    if (Time.unscaledTime >= nextPublish
                        && (footActivity != lastFootActivity
                            || Time.unscaledTime - lastSent >= 1f))
                    {
                        // Propeller models send no talk, fear or enemy values, only the foot flag.
                        JusticeReactionNetwork.Publish(Player, 0f, 0f, 0f,
                            footActivity);
                        lastFootActivity = footActivity;
                        lastSent = Time.unscaledTime;
                        nextPublish = Time.unscaledTime + 0.05f;
                    }
                }
                else if (visible && JusticeReactionNetwork.TryGet(
                    Player.playerClientId, out var remote)
                    && remote.Owner == Player.OwnerClientId)
                    footActivity = remote.FeetActive;
                propellers.SetFootActivity(footActivity);
                return;
            }
            if (!gear) return;
            bool visibleBody = !IsCorpse && Player.isPlayerControlled
                && !Player.isPlayerDead && Player.gameObject.activeInHierarchy;
            // Hidden, dead or corpse bodies show no gear activity.
            if (!visibleBody)
            {
                gear.SetActivityPressure(0f, 0f, 0f);
                return;
            }
            if (Player.IsOwner)
            {
                float rawFear = StartOfRound.Instance
                    ? StartOfRound.Instance.fearLevel : 0f;
                // Enemies are rescanned every 0.1 s, and the pressure is the highest over all live
                // enemies. A distance of 1.5 or less gives 1, 3.75 gives 0.5, and 6 or more gives
                // 0.
                if (Time.unscaledTime >= nextEnemyScan)
                {
                    nextEnemyScan = Time.unscaledTime + 0.1f;
                    enemyPressure = 0f;
                    foreach (EnemyAI enemy in JusticeSceneCache.Enemies(
                        Time.unscaledTime))
                    {
                        if (!enemy || !enemy.isActiveAndEnabled
                            || enemy.isEnemyDead) continue;
                        float distance = Vector3.Distance(
                            Player.transform.position,
                            enemy.transform.position);
                        enemyPressure = Mathf.Max(enemyPressure,
                            1f - Mathf.InverseLerp(1.5f, 6f, distance));
                    }
                }
                // A fear value that fails the store's check is turned into a usable number: NaN
                // and infinity become 0, anything else is clamped to 0..1.
                float fear = JusticeReactionStore.Valid(rawFear)
                    ? rawFear : Mathf.Clamp01(float.IsNaN(rawFear)
                        || float.IsInfinity(rawFear) ? 0f : rawFear);
                // Fear is then made binary: any positive level counts as full fear.
                fear = fear > 0f ? 1f : 0f;
                gear.SetActivity(JusticeVoiceActivity.IsSpeaking(Player),
                    fear, enemyPressure);
                // Talk is read back from the gear after SetActivity, so the sent value matches
                // what the owner displays.
                float talk = gear.TalkingPressure;
                // A change of more than 0.004 in any value counts as a new state.
                bool changed = Mathf.Abs(lastTalk - talk) > 0.004f
                    || Mathf.Abs(lastFear - fear) > 0.004f
                    || Mathf.Abs(lastEnemy - enemyPressure) > 0.004f;
                // Gear state is published at most every 0.2 s, with a 1 s heartbeat when nothing
                // changes.
                if (Time.unscaledTime >= nextPublish
                    && (changed || Time.unscaledTime - lastSent >= 1f))
                {
                    JusticeReactionNetwork.Publish(Player, talk, fear,
                        enemyPressure);
                    lastTalk = talk; lastFear = fear; lastEnemy = enemyPressure;
                    lastSent = Time.unscaledTime; nextPublish = Time.unscaledTime + 0.2f;
                }
                return;
            }
            // Non-owners show the networked pressures only while the record's owner matches, and
            // zero otherwise.
            if (JusticeReactionNetwork.TryGet(Player.playerClientId, out var remoteRecord)
                && remoteRecord.Owner == Player.OwnerClientId)
                gear.SetActivityPressure(remoteRecord.Talk, remoteRecord.Fear,
                    remoteRecord.Enemy);
            else gear.SetActivityPressure(0f, 0f, 0f);
        }

        private void LateUpdate()
        {
            if (!initialized || !Player || !flame) return;
            // After an ownership change this model must not light anything.
            if (Player.OwnerClientId != BoundOwner)
            {
                if (flame.target) flame.target.enabled = false;
                return;
            }
            double now = JusticeFlameLight.Clock;
            JusticeReactionLife life = IsCorpse
                ? corpseLife : JusticeReactionControl.Life(Player, now);
            flame.SetLifeState(!life.IsDead,
                life.IsDead ? life.DeathStartedAt : now);
            // Step advances the flame, then Register may hand the light to another model of the
            // same player. The own light is disabled if this model is not the chosen one.
            flame.Step(now);
            JusticeReactionControl.Register(this, now);
            if (flame.target && !JusticeReactionControl.OwnsLight(this))
                flame.target.enabled = false;
            // All cached slots receive the chosen model's receiver position, or zero if none is
            // chosen. Flame slots also get this flame's parameters.
            Vector4 position = JusticeReactionControl.ReceiverPosition(this);
            foreach (Draw draw in draws)
            {
                if (!draw.Renderer) continue;
                JusticeFlameLight.ApplyReceiver(draw.Renderer, draw.Slot, position);
                if (draw.Flame) flame.ApplyTo(draw.Renderer, draw.Slot, now);
            }
        }

        private struct Draw
        {
            public Renderer Renderer;
            public int Slot;
            public bool Flame;
        }
    }

    /// <summary>
    /// Tracks life state and the main and corpse models per player, and decides which model's light
    /// is enabled.
    /// </summary>
    internal static class JusticeReactionControl
    {
        /// <summary>
        /// Keyed by playerClientId. Each entry remembers the owner it was created for.
        /// </summary>
        private static readonly Dictionary<ulong, LifeEntry> lives =
            new Dictionary<ulong, LifeEntry>();
        private static StartOfRound round;
        private static readonly FieldInfo sourceField = AccessTools.Field(
            typeof(BodyReplacementBase), "replacementModel");
        private static readonly FieldInfo shadowField = AccessTools.Field(
            typeof(BodyReplacementBase), "replacementModelShadow");

        internal static JusticeReactionLife Life(PlayerControllerB player,
            double clock)
        {
            // An entry from a different owner is replaced, which resets its life state and forgets
            // its models.
            if (!lives.TryGetValue(player.playerClientId, out var entry)
                || entry.Owner != player.OwnerClientId)
            {
                entry = new LifeEntry { Owner = player.OwnerClientId };
                lives[player.playerClientId] = entry;
            }
            entry.State.Observe(player.isPlayerDead, clock);
            return entry.State;
        }

        internal static void Tick()
        {
            // A new StartOfRound instance means a new scene or session, so all life entries and
            // network state are reset.
            if (round != StartOfRound.Instance)
            {
                round = StartOfRound.Instance;
                lives.Clear();
                JusticeReactionNetwork.Clear();
            }
            JusticeReactionNetwork.Tick();
            if (!round || round.allPlayerScripts == null) return;
            double clock = JusticeFlameLight.Clock;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player) Life(player, clock);
            }
        }

        /// <summary>
        /// The Awake postfix is always applied. The ragdoll postfix is applied only if that method
        /// exists.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase),
                "Awake"), postfix: new HarmonyMethod(typeof(
                JusticeReactionControl), nameof(Created)));
            MethodInfo ragdoll = AccessTools.Method(typeof(BodyReplacementBase),
                "LoadRagdollReplacement");
            if (ragdoll != null) harmony.Patch(ragdoll,
                postfix: new HarmonyMethod(typeof(JusticeReactionControl),
                    nameof(Ragdoll)));
        }

        private static void Created(BodyReplacementBase __instance)
        {
            // Only JusticeBody replacements with a controller are handled. The model and shadow
            // are read from private fields and may be null.
            if (!(__instance is JusticeBody body) || !body.controller) return;
            GameObject model = sourceField?.GetValue(body) as GameObject;
            GameObject shadow = shadowField?.GetValue(body) as GameObject;
            if (model) Bind(model, body.controller, body.CharacterId, shadow);
        }

        private static void Ragdoll(BodyReplacementBase __instance,
            GameObject __result)
        {
            // A ragdoll model is bound as a corpse, with no shadow.
            if (__instance is JusticeBody body && body.controller && __result)
                Bind(__result, body.controller, body.CharacterId, null, true);
        }

        private static void Bind(GameObject model, PlayerControllerB player,
            string character, GameObject shadow = null, bool corpse = false)
        {
            // Only these three characters get the reaction component. Other characters are
            // ignored.
            if (character != "ElizabethRoseBloodflame"
                && character != "CeciliaImmergreen"
                && character != "GigiMurin") return;
            // An existing component on the model is reused and initialized again rather than
            // duplicated.
            JusticePlayerReaction bridge = model.GetComponent<
                JusticePlayerReaction>() ?? model.AddComponent<
                    JusticePlayerReaction>();
            bridge.Initialize(player, character, shadow, corpse);
            Register(bridge, JusticeFlameLight.Clock);
        }

        internal static void Register(JusticePlayerReaction bridge,
            double clock)
        {
            // Models whose player has changed owner are never registered.
            if (!bridge.Player || bridge.BoundOwner != bridge.Player.OwnerClientId)
                return;
            Life(bridge.Player, clock);
            LifeEntry entry = lives[bridge.Player.playerClientId];
            if (bridge.IsCorpse)
            {
                // A corpse replaces the stored one only if its death started later. The older
                // corpse has its light switched off.
                if (!entry.Corpse || bridge.CorpseDeathStartedAt
                    > entry.Corpse.CorpseDeathStartedAt)
                {
                    Suppress(entry.Corpse, bridge);
                    entry.Corpse = bridge;
                }
            }
            else if (entry.Main != bridge)
            {
                Suppress(entry.Main, bridge);
                entry.Main = bridge;
            }
            // After the swap, every model except the preferred one is kept dark.
            JusticePlayerReaction preferred = Preferred(entry);
            Suppress(entry.Main, preferred);
            Suppress(entry.Corpse, preferred);
        }

        private static void Suppress(JusticePlayerReaction bridge,
            JusticePlayerReaction preferred)
        {
            if (bridge && bridge != preferred && bridge.Emitter
                && bridge.Emitter.target)
                bridge.Emitter.target.enabled = false;
        }

        private static bool ActiveEmitter(JusticePlayerReaction bridge)
        {
            return bridge && bridge.isActiveAndEnabled && bridge.Emitter
                && bridge.Emitter.isActiveAndEnabled
                && bridge.Emitter.target
                && bridge.Emitter.target.gameObject.activeInHierarchy;
        }

        private static JusticePlayerReaction Preferred(LifeEntry entry)
        {
            // While dead, a corpse with an active emitter wins. Otherwise the main model wins if
            // its emitter is active, else no model is preferred.
            if (entry.State.IsDead && ActiveEmitter(entry.Corpse))
                return entry.Corpse;
            return ActiveEmitter(entry.Main) ? entry.Main : null;
        }

        /// <summary>
        /// True only for the preferred model of a player whose owner still matches the one it was
        /// bound to.
        /// </summary>
        internal static bool OwnsLight(JusticePlayerReaction bridge)
        {
            return bridge.Player && bridge.BoundOwner
                    == bridge.Player.OwnerClientId
                && lives.TryGetValue(bridge.Player.playerClientId, out var entry)
                && Preferred(entry) == bridge;
        }

        /// <summary>
        /// Returns the preferred emitter's receiver position, or a zero vector when the bridge is
        /// stale or no model is preferred.
        /// </summary>
        internal static Vector4 ReceiverPosition(
            JusticePlayerReaction bridge)
        {
            if (bridge.Player && bridge.BoundOwner
                == bridge.Player.OwnerClientId
                && lives.TryGetValue(bridge.Player.playerClientId,
                    out var entry))
            {
                JusticePlayerReaction preferred = Preferred(entry);
                if (preferred) return preferred.Emitter.ReceiverPosition;
            }
            return Vector4.zero;
        }

        internal static void RemoveOwner(ulong owner)
        {
            // Keys are collected first and removed afterwards, because the dictionary cannot be
            // changed while it is being enumerated.
            var doomed = new List<ulong>();
            foreach (KeyValuePair<ulong, LifeEntry> item in lives)
            {
                if (item.Value.Owner == owner) doomed.Add(item.Key);
            }
            foreach (ulong player in doomed) lives.Remove(player);
        }

        internal static void Clear()
        { lives.Clear(); round = null; JusticeReactionNetwork.Clear(); }

        /// <summary>
        /// Per-player record: the owner it belongs to, its life tracker, and the current main and
        /// corpse models.
        /// </summary>
        private sealed class LifeEntry
        {
            internal ulong Owner;
            internal JusticeReactionLife State = new JusticeReactionLife();
            internal JusticePlayerReaction Main, Corpse;
        }
    }
}
