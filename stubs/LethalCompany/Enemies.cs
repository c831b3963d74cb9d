// Stand-in for Lethal Company's enemies (Assembly-CSharp; the game can't be had here): the state the plugin reads.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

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
