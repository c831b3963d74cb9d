/*
 * Drives the plugin's networked state sync against extra NetworkManager instances the test
 * creates: the host relaying client records, snapshots for joining or asking clients, rejecting
 * bad packets, clearing records when their owner leaves, and the plugin acting as a client. Peer
 * keeps every packet another game receives on the three channels, Bytes and Records build packets
 * field by field, and Like compares only length and header where the payload is the plugin's own.
 * Each test sets up the network, spawns players with suits and runs frames before sending
 * anything; Dispose destroys every manager made through Manager.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using JusticeSuit;
using ModelReplacement;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The plugin's game is the first NetworkManager (Singleton); the test plays the other players' games with more managers in
// the process, speaking the plugin's three channels in the bytes its Send/Receive methods lay out (little-endian).
[Collection("Plugin")]
public class NetworkTests : IDisposable
{
    /// <summary>
    /// The three message names both sides register; Channels fixes the order in which Peer
    /// registers them and the tests walk them.
    /// </summary>
    const string Expressions = "GarneNex.Justice.Expressions2", Outfits = "GarneNex.Justice.Outfits1", Reactions = "GarneNex.Justice.Reactions2";
    static readonly string[] Channels = { Expressions, Outfits, Reactions };
    readonly PluginFixture game;
    /// <summary>
    /// Every manager made through Manager, so that Dispose can destroy them all.
    /// </summary>
    readonly List<NetworkManager> managers = new List<NetworkManager>();
    public NetworkTests(PluginFixture game) { this.game = game; }

    public void Dispose()
    {
        foreach (var manager in managers) if (manager) UnityEngine.Object.Destroy(manager.gameObject);
        Frames(20); // the channels see the network gone and let go of it
    }

    /// <summary>
    /// One of the other games: its manager plus every named message it has received, in arrival
    /// order.
    /// </summary>
    sealed class Peer
    {
        public readonly NetworkManager Manager;
        public readonly List<(string Channel, ulong Sender, byte[] Bytes)> Got = new List<(string, ulong, byte[])>();
        public Peer(NetworkManager manager)
        {
            Manager = manager;
            // Handlers are registered inside the connected callback, so packets that arrive before
            // that callback fires are not recorded.
            manager.OnClientConnectedCallback += _ =>
            {
                foreach (var channel in Channels)
                    manager.CustomMessagingManager.RegisterNamedMessageHandler(channel, (sender, reader) =>
                    {
                        // Copies the whole message byte by byte and stores it with its channel and
                        // the sender's client id.
                        var bytes = new byte[reader.Length];
                        for (int i = 0; i < bytes.Length; i++) reader.ReadValueSafe(out bytes[i]);
                        Got.Add((channel, sender, bytes));
                    });
            };
        }
        /// <summary>
        /// Sends to the server unless a client id is given; the writer is sized to the payload
        /// exactly and disposed when the method returns.
        /// </summary>
        public void Send(string channel, byte[] bytes, ulong to = NetworkManager.ServerClientId)
        {
            using var writer = new FastBufferWriter(bytes.Length, Allocator.Temp);
            foreach (var b in bytes) writer.WriteValueSafe(b);
            Manager.CustomMessagingManager.SendNamedMessage(channel, to, writer);
        }
        public void SendAll(Dictionary<string, byte[]> packets, ulong to = NetworkManager.ServerClientId) { foreach (var p in packets) Send(p.Key, p.Value, to); }
        /// <summary>
        /// Byte 1 is the kind and bytes 2 to 9 the player id, so a recorded packet shorter than 10
        /// bytes would throw here.
        /// </summary>
        public byte[][] Records(string channel, byte kind, ulong player) =>
            Got.Where(g => g.Channel == channel && g.Bytes[1] == kind && Player(g.Bytes) == player).Select(g => g.Bytes).ToArray();
    }

    /// <summary>
    /// Reads the player id as a little-endian ulong starting at byte 2.
    /// </summary>
    static ulong Player(byte[] packet) => BinaryPrimitives.ReadUInt64LittleEndian(packet.AsSpan(2));

    // Same length, and the same version, kind, player and owner (the first 18 bytes).
    static void Like(byte[] expected, byte[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        Assert.Equal(expected[..18], actual[..18]);
    }

    /// <summary>
    /// Writes each field by its runtime type, little-endian, into a 64-byte buffer and returns only
    /// the written prefix; any other type, such as an int, writes nothing, so literals need a byte
    /// cast or a u or f suffix, and more than 64 bytes of fields would throw.
    /// </summary>
    static byte[] Bytes(params object[] fields)
    {
        var buffer = new byte[64];
        int at = 0;
        foreach (var field in fields)
            switch (field)
            {
                case byte b: buffer[at++] = b; break;
                case uint u: BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(at), u); at += 4; break;
                case ulong u: BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(at), u); at += 8; break;
                case float f: BinaryPrimitives.WriteSingleLittleEndian(buffer.AsSpan(at), f); at += 4; break;
            }
        return buffer[..at];
    }

    // One packet per channel for Cecilia (member 2): Happy, skirt bit, talk .25 / fear 0 / enemy .5. Kind 0 state, 1 snapshot
    // request, 2 owner removed.
    static Dictionary<string, byte[]> Records(ulong player, ulong owner, byte kind = 0) => new Dictionary<string, byte[]>
    {
        [Expressions] = Bytes((byte)2, kind, player, owner, (byte)2, (byte)JusticeExpression.Happy, 1u, ulong.MaxValue, 0f),
        [Outfits] = Bytes((byte)1, kind, player, owner, (byte)2, (byte)1, 1u),
        [Reactions] = Bytes((byte)2, kind, player, owner, .25f, 0f, .5f, 1u, (byte)0),
    };

    static void Frames(int count) { for (int i = 0; i < count; i++) Engine.RunFrame(); }

    /// <summary>
    /// The manager is recorded before being returned, so Dispose destroys it even when a test
    /// fails.
    /// </summary>
    NetworkManager Manager(string name)
    {
        var manager = new GameObject(name).AddComponent<NetworkManager>();
        managers.Add(manager);
        return manager;
    }

    /// <summary>
    /// Starts a client that must succeed; clients join in order, so the first Join after the plugin
    /// hosts gets client id 1, the next 2.
    /// </summary>
    Peer Join()
    {
        var peer = new Peer(Manager("OtherGame"));
        Assert.True(peer.Manager.StartClient());
        return peer;
    }

    // The plugin's game as host, or as a client of the test's host (returned); frames let the channels take it up.
    Peer Network(bool pluginHosts)
    {
        var plugin = Manager("PluginGame");
        Peer host = null;
        if (pluginHosts) Assert.True(plugin.StartHost());
        else
        {
            host = new Peer(Manager("HostGame"));
            Assert.True(host.Manager.StartHost() && plugin.StartClient());
        }
        // The plugin's manager must be NetworkManager.Singleton, even when the test's host manager
        // was created after it.
        Assert.Same(plugin, NetworkManager.Singleton);
        Frames(20);
        return host;
    }

    /// <summary>
    /// The suit is looked up by unlockable name, and FindIndex gives -1 when no suit matches; the
    /// steam id is only set when one is given.
    /// </summary>
    static PlayerControllerB Spawn(ulong id, bool local, string suit = "Orange suit", ulong? steamId = null)
    {
        var round = StartOfRound.Instance;
        var player = round.SpawnPlayer(id, local);
        player.currentSuitID = round.unlockablesList.unlockables.FindIndex(u => u.unlockableName == suit);
        if (steamId.HasValue) player.playerSteamId = steamId.Value;
        return player;
    }

    /// <summary>
    /// The three components the tests read to see what state a player's replacement model has
    /// taken.
    /// </summary>
    static (JusticeReactionFace Face, JusticeOutfitState Outfit, JusticeSourceGearRotation Gear) Model(PlayerControllerB player)
    {
        var model = player.GetComponent<BodyReplacementBase>().replacementModel;
        return (model.GetComponent<JusticeReactionFace>(), model.GetComponent<JusticeOutfitState>(), model.GetComponent<JusticeSourceGearRotation>());
    }

    [Fact]
    public void ClientRecordsReachTheHostAreRebroadcastAndAJoiningClientGetsTheSnapshot()
    {
        game.NewRound();
        Network(pluginHosts: true);
        var (b, c) = (Join(), Join());
        Spawn(0, true, "Cecilia Immergreen");
        Spawn(1, false, "Cecilia Immergreen");
        Frames(30);
        // Clears what c got while the players spawned, so only the rebroadcast is counted.
        c.Got.Clear();
        // Records for player 1 owned by client 1, sent by b, which is client 1, so the host
        // accepts them and passes the same bytes on to c.
        var sent = Records(1, 1);
        b.SendAll(sent);
        foreach (var channel in Channels) Assert.Equal(sent[channel], Assert.Single(c.Records(channel, 0, 1)));

        var d = Join(); // the snapshot comes on connect, and again when asked for
        foreach (bool ask in new[] { false, true })
        {
            if (ask) { d.Got.Clear(); d.SendAll(Records(0, 0, kind: 1)); }
            foreach (var channel in Channels)
            {
                Assert.Equal(sent[channel], Assert.Single(d.Records(channel, 0, 1)));
                // The host's own wearer, player 0 owned by 0, is the plugin's payload, so only its
                // header and length are checked.
                Like(Records(0, 0)[channel], Assert.Single(d.Records(channel, 0, 0)));
            }
        }
    }

    // The plugin hosts a local wearer and a remote Cecilia of client 1; the test plays clients 1 and 2.
    (Peer b, Peer c, JusticeReactionFace face, JusticeOutfitState outfit, JusticeSourceGearRotation gear) HostWithRemoteCecilia()
    {
        game.NewRound();
        Network(pluginHosts: true);
        var (b, c) = (Join(), Join());
        Spawn(0, true);
        var remote = Spawn(1, false, "Cecilia Immergreen");
        Frames(30);
        // The remote model's components let the tests watch state being applied and removed.
        var (face, outfit, gear) = Model(remote);
        return (b, c, face, outfit, gear);
    }

    [Fact]
    public void RecordsFromANonOwnerOfAWrongVersionOrTooShortAreIgnored()
    {
        var (b, c, face, outfit, gear) = HostWithRemoteCecilia();
        var before = face.Current;
        c.Got.Clear();
        // Player 0 belongs to the host, so client 1 claiming it as owner 1 or as owner 0 is
        // refused both times.
        b.SendAll(Records(0, 1));
        b.SendAll(Records(0, 0));
        foreach (var (channel, packet) in Records(1, 1))
        {
            var wrongVersion = (byte[])packet.Clone();
            wrongVersion[0]++;
            b.Send(channel, wrongVersion);
            // packet[..^1] drops the last byte, making each packet one byte too short.
            b.Send(channel, packet[..^1]);
        }
        Frames(10);
        Assert.Empty(c.Got);
        Assert.Equal(before, face.Current);
        Assert.Equal(0, outfit.AlternateMask);
        // With no record applied, the gear target speed stays at 300; a valid record with enemy .5
        // gives 510 in the next test.
        Assert.Equal(300f, gear.CurrentTargetSpeed);
        b.SendAll(Records(1, 1));
        // The valid records are relayed at once, one per channel, with no frames run.
        Assert.Equal(3, c.Got.Count);
    }

    [Fact]
    public void AClientsDisconnectRemovesItsRecords()
    {
        var (b, c, face, _, gear) = HostWithRemoteCecilia();
        var before = face.Current;
        b.SendAll(Records(1, 1));
        Frames(5);
        Assert.NotEqual(before, face.Current);
        Assert.Equal(JusticeExpression.Happy, face.Current);
        // 510 is compared to two decimal places.
        Assert.Equal(510f, gear.CurrentTargetSpeed, 2);
        c.Got.Clear();
        b.Manager.Shutdown();
        // The removal notice carries 0 in the player field and the departed client's id 1 as
        // owner, and c receives it right after Shutdown with no frames run.
        foreach (var (channel, removed) in Records(0, 1, kind: 2)) Like(removed, Assert.Single(c.Records(channel, 2, 0)));
        Frames(5);
        Assert.Equal(before, face.Current);
        Assert.Equal(300f, gear.CurrentTargetSpeed);
        c.Got.Clear();
        c.SendAll(Records(0, 0, kind: 1));
        // The snapshot asked for is empty: client 1's records were removed and the host's own
        // player here wears the orange suit.
        Assert.Empty(c.Got);
    }

    [Fact]
    public void PluginClientAsksForTheSnapshotSendsItsWearerAndShowsTheRemoteWearer()
    {
        game.NewRound();
        var host = Network(pluginHosts: false);
        Spawn(0, false);
        Spawn(1, true, "Cecilia Immergreen");
        var remote = Spawn(2, false, "Cecilia Immergreen");
        Frames(30);
        foreach (var channel in Channels)
        {
            // The plugin, as client 1, asked the host for a snapshot on every channel and sent its
            // own wearer's record, player 1 owned by 1.
            var request = host.Got.First(g => g.Channel == channel && g.Bytes[1] == 1);
            Assert.Equal(1ul, request.Sender);
            Like(Records(0, 0, kind: 1)[channel], request.Bytes);
            Like(Records(1, 1)[channel], host.Records(channel, 0, 1).First());
        }
        var (face, outfit, gear) = Model(remote);
        var before = face.Current;
        // to: 1 addresses the plugin's client id.
        host.SendAll(Records(2, 2), to: 1);
        Frames(5);
        Assert.NotEqual(before, face.Current);
        Assert.Equal(JusticeExpression.Happy, face.Current);
        Assert.Equal(1, outfit.AlternateMask);
        Assert.Equal(510f, gear.CurrentTargetSpeed, 2);
        Frames(60);
        // The current speed moves toward the 510 target over frames and passes 400 within 60 of
        // them.
        Assert.True(gear.CurrentSpeed > 400f);
        // A removal with owner 2 puts the remote wearer back to its state before any record.
        host.SendAll(Records(0, 2, kind: 2), to: 1);
        Frames(5);
        Assert.Equal(before, face.Current);
        Assert.Equal(300f, gear.CurrentTargetSpeed);
    }

    /// <summary>
    /// A body whose model load returns null and which adds no scripts.
    /// </summary>
    public sealed class OtherSuitBody : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel() => null;
        protected override void AddModelScripts() { }
    }

    [Fact]
    public void ARemotePlayerWithoutSteamIdGetsTheJusticeBodyOnAClient()
    {
        game.NewRound();
        Network(pluginHosts: false);
        Assert.False(ModelReplacementAPI.IsLan);
        // Player 0 wears the suit but has steam id 0; with the plugin as a non-LAN client it still
        // gets the suit's body, and the log reports a recovery for player slot 0.
        var remote = Spawn(0, false, "Cecilia Immergreen", steamId: 0);
        Spawn(1, true);
        var other = Spawn(2, false, steamId: 0);
        Frames(5);
        Assert.IsType<Cecilia>(remote.GetComponent<BodyReplacementBase>());
        Assert.Contains("GarneNex remote model recovery: player slot 0", game.Log.ToString());
        // Setting OtherSuitBody on the other steam-id-0 player leaves that player with no body
        // component after the call.
        ModelReplacementAPI.SetPlayerModelReplacement(other, typeof(OtherSuitBody));
        Assert.Null(other.GetComponent<BodyReplacementBase>());
    }
}
