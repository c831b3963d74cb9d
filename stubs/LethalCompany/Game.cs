// Stand-in for Lethal Company's game types (Assembly-CSharp; the game can't be had here): plain holders of the state the plugin
// reads, with the members HOSTS.md names. Methods Harmony patches are never inlined.
using System;
using System.Collections.Generic;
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

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers() { }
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

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public int currentBehaviourStateIndex;
    public Transform eye;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start() { }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public SkinnedMeshRenderer rendererLOD0, rendererLOD1, rendererLOD2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() { base.Start(); }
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
