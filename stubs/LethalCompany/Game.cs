// Stand-in for Lethal Company's game types (Assembly-CSharp; the game can't be had here): plain holders of the state the plugin
// reads, with the members HOSTS.md names. Methods Harmony patches are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public Material suitMaterial;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public bool isDefensiveWeapon;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public UnlockablesList unlockablesList;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public bool inShipPhase = true;
    public int collidersAndRoomMaskAndDefault = -5;
    public float fearLevel;
    public bool fearLevelIncreasing;
    public Dissonance.DissonanceComms voiceChatModule;

    // The vanilla suit list: the orange suit is unlocked with its material, the others are bought later.
    void Awake()
    {
        Instance = this;
        // The game's unlockablesList is a serialized asset that also holds ship furniture and
        // upgrades; here Awake builds a fresh list of just these four suits, each with a new
        // HDRP/Lit material.
        unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        foreach (var suit in new[] { "Orange suit", "Green suit", "Hazard suit", "Pajama suit" })
            unlockablesList.unlockables.Add(new UnlockableItem
            {
                unlockableName = suit, suitMaterial = new Material(Shader.Find("HDRP/Lit")) { name = suit + " material" },
                alreadyUnlocked = suit == "Orange suit"
            });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        // This stub resets only dead players' death flags, health, injury and body; the game's
        // ReviveDeadPlayers also teleports players back to their spawn positions and resets much
        // more.
        foreach (var player in allPlayerScripts)
        {
            if (!player.isPlayerDead) continue;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
            player.criticallyInjured = false;
            if (player.deadBody) Destroy(player.deadBody.gameObject);
            player.deadBody = null;
        }
    }

    // Stand-in entry for the host: a player joins the round, an employee with the game's rig bone names.
    public PlayerControllerB SpawnPlayer(ulong clientId, bool local)
    {
        var player = PlayerControllerB.Create(clientId);
        Array.Resize(ref allPlayerScripts, allPlayerScripts.Length + 1);
        allPlayerScripts[allPlayerScripts.Length - 1] = player;
        if (local) localPlayerController = player;
        player.gameplayCamera.enabled = local;
        return player;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld, isPocketed, isHeldByEnemy, isInShipRoom, isInFactory;
    public PlayerControllerB playerHeldBy;
}

public class BoomboxItem : GrabbableObject
{
    public bool isPlayingMusic;
}

public class BeltBagItem : GrabbableObject { }

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public bool isInShip, parentedToShip;
    public GrabbableObject grabBodyObject;
}

public class InteractTrigger : NetworkBehaviour
{
    public bool isLadder;
    public Transform ladderHorizontalPosition, bottomOfLadderPosition, topOfLadderPosition;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

namespace Dissonance
{
    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
        public bool IsConnected { get; set; } = true;
    }

    public class DissonanceComms : MonoBehaviour
    {
        readonly Dictionary<string, VoicePlayerState> players = new Dictionary<string, VoicePlayerState>();
        public string LocalPlayerName { get; set; }
        public VoicePlayerState FindPlayer(string playerId) { return playerId != null && players.TryGetValue(playerId, out var state) ? state : null; }
        // Stand-in entry for the host: a player joining voice chat.
        public VoicePlayerState Join(string playerId) { return players[playerId] = new VoicePlayerState { Name = playerId }; }
    }
}

public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public Dissonance.VoicePlayerState _playerState;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, playerSteamId;
        public bool isPlayerDead, isPlayerControlled = true, isInHangarShipRoom, isInsideFactory;
        public bool isClimbingLadder, criticallyInjured, performingEmote, isTypingChat, isSprinting, inTerminalMenu;
        public bool isJumping, isFallingFromJump, inSpecialInteractAnimation;
        public float stunNormalizedTimer;
        public int health = 100, currentSuitID, currentItemSlot;
        public Transform playerEye, playerModelArmsMetarig;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObject, currentlyHeldObjectServer;
        public InteractTrigger currentTriggerInAnimationWith;
        public DeadBodyInfo deadBody;
        public QuickMenuManager quickMenuManager;
        public Dissonance.VoicePlayerState voicePlayerState;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public string voicePlayerName;

        static Transform Bone(string name, Transform parent, float x, float y, float z)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = new Vector3(x, y, z);
            return bone;
        }

        static Transform Arm(string side, Transform parent, float s, List<Transform> bones, bool fingers)
        {
            var shoulder = Bone("shoulder." + side, parent, s * 0.05f, 0.12f, 0);
            var upper = Bone("arm." + side + "_upper", shoulder, s * 0.1f, 0, 0);
            var lower = Bone("arm." + side + "_lower", upper, s * 0.26f, 0, 0);
            var hand = Bone("hand." + side, lower, s * 0.25f, 0, 0);
            bones.AddRange(new[] { shoulder, upper, lower, hand });
            if (fingers)
                for (int i = 1; i <= 5; i++)
                {
                    var finger = Bone("finger" + i + "." + side, hand, s * 0.08f, 0, 0.06f - 0.02f * i);
                    bones.Add(finger);
                    bones.Add(Bone("finger" + i + "." + side + ".001", finger, s * 0.03f, 0, 0));
                }
            return shoulder;
        }

        // A renderer over the given bones, its mesh bound at the rest pose (one vertex on each bone).
        static SkinnedMeshRenderer Skin(string name, Transform parent, List<Transform> bones)
        {
            var renderer = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
            renderer.transform.SetParent(parent, false);
            var mesh = new Mesh { name = name, vertices = bones.Select(b => renderer.transform.InverseTransformPoint(b.position)).ToArray() };
            mesh.boneWeights = bones.Select((b, i) => new BoneWeight { boneIndex0 = i, weight0 = 1 }).ToArray();
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * renderer.transform.localToWorldMatrix).ToArray();
            mesh.subMeshCount = 1;
            mesh.SetTriangles(Enumerable.Range(0, bones.Count / 3 * 3).ToArray(), 0);
            renderer.sharedMesh = mesh;
            renderer.bones = bones.ToArray();
            return renderer;
        }

        internal static PlayerControllerB Create(ulong clientId)
        {
            var root = new GameObject("Player" + clientId);
            var player = root.AddComponent<PlayerControllerB>();
            player.playerClientId = clientId;
            player.OwnerClientId = clientId;
            player.IsSpawned = true;
            player.playerSteamId = 76561190000000000UL + clientId;
            player.quickMenuManager = root.AddComponent<QuickMenuManager>();
            var model = new GameObject("ScavengerModel").transform;
            model.SetParent(root.transform, false);
            player.playerBodyAnimator = model.gameObject.AddComponent<Animator>();
            player.playerBodyAnimator.SetCurrentState(0, "Base Layer.Idle");
            player.playerBodyAnimator.SetCurrentState(1, "Emotes.None");
            var bones = new List<Transform>();
            var metarig = Bone("metarig", model, 0, 0, 0);
            var spine = Bone("spine", metarig, 0, 0.95f, 0);
            var chest = Bone("spine.002", Bone("spine.001", spine, 0, 0.1f, 0), 0, 0.12f, 0);
            var upperChest = Bone("spine.003", chest, 0, 0.12f, 0);
            bones.AddRange(new[] { spine, spine.GetChild(0), chest, upperChest, Bone("spine.004", upperChest, 0, 0.25f, 0) });
            Arm("L", upperChest, -1, bones, false);
            Arm("R", upperChest, 1, bones, false);
            foreach (var (side, s) in new[] { ("L", -1f), ("R", 1f) })
            {
                var thigh = Bone("thigh." + side, spine, s * 0.1f, -0.05f, 0);
                var shin = Bone("shin." + side, thigh, 0, -0.42f, 0);
                bones.AddRange(new[] { thigh, shin, Bone("foot." + side, shin, 0, -0.42f, 0) });
            }
            player.thisPlayerModel = Skin("LOD1", model, bones);
            player.playerEye = Bone("PlayerEye", root.transform, 0, 1.6f, 0);
            player.gameplayCamera = new GameObject("MainCamera").AddComponent<Camera>();
            player.gameplayCamera.transform.SetParent(player.playerEye, false);
            var armBones = new List<Transform>();
            var arms = Bone("ScavengerModelArmsOnly", player.playerEye, 0, -0.35f, 0.2f);
            player.playerModelArmsMetarig = Bone("metarig", arms, 0, 0, 0);
            Arm("L", player.playerModelArmsMetarig, -1, armBones, true);
            Arm("R", player.playerModelArmsMetarig, 1, armBones, true);
            player.thisPlayerModelArms = Skin("ScavengerModelArms", arms, armBones);
            return player;
        }

        // Stand-in entry for the game's grab (BeginGrabObject, GrabObjectClientRpc, SwitchToItemSlot): the item goes into the current
        // slot if it is free, else the first free one, and into the hand; the item held before is pocketed. False with no free slot.
        public bool GrabItem(GrabbableObject item)
        {
            int slot = currentItemSlot >= 0 && currentItemSlot < ItemSlots.Length && !ItemSlots[currentItemSlot]
                ? currentItemSlot : Array.FindIndex(ItemSlots, s => !s);
            if (slot < 0) return false;
            if (currentlyHeldObjectServer) currentlyHeldObjectServer.isPocketed = true;
            currentItemSlot = slot;
            ItemSlots[slot] = item;
            currentlyHeldObject = currentlyHeldObjectServer = item;
            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = this;
            item.isInFactory = isInsideFactory;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            criticallyInjured = health < 20;
            if (health <= 0) KillPlayer(Vector3.zero);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            if (spawnBody) SpawnDeadBody((int)playerClientId, bodyVelocity, 0, this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController)
        {
            // The game instantiates a ragdoll prefab and launches it with bodyVelocity; this stub
            // builds an empty object at the player's pose with a DeadBodyInfo and a bare
            // GrabbableObject child, and ignores bodyVelocity and causeOfDeath.
            var body = new GameObject("PlayerRagdoll " + playerId);
            body.transform.SetPositionAndRotation(deadPlayerController.transform.position, deadPlayerController.transform.rotation);
            deadPlayerController.deadBody = body.AddComponent<DeadBodyInfo>();
            deadPlayerController.deadBody.playerScript = deadPlayerController;
            deadPlayerController.deadBody.isInShip = deadPlayerController.isInHangarShipRoom;
            var grab = new GameObject("RagdollGrabbableObject");
            grab.transform.SetParent(body.transform, false);
            deadPlayerController.deadBody.grabBodyObject = grab.AddComponent<GrabbableObject>();
            deadPlayerController.deadBody.grabBodyObject.isInFactory = deadPlayerController.isInsideFactory;
            deadPlayerController.deadBody.grabBodyObject.isInShipRoom = deadPlayerController.isInHangarShipRoom;
        }
    }
}
