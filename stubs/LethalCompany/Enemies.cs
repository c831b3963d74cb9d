// Stand-in for Lethal Company's enemies (Assembly-CSharp; the game can't be had here): the state the plugin reads, and masked
// enemies, built like the game's of the employee model (its rig and LOD renderers), spawned to mimic a player.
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

    /// <summary>
    /// Empty here, so nothing is set up at start; the game's EnemyAI.Start initialises the enemy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start() { }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public SkinnedMeshRenderer rendererLOD0, rendererLOD1, rendererLOD2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() { base.Start(); }

    // Stand-in entry for the host: a masked enemy spawned to mimic a player, wearing a copy of the employee model (rig and
    // LOD1-3 renderers over it); it starts with the next frame.
    public static MaskedPlayerEnemy Spawn(PlayerControllerB mimicking, Vector3 position)
    {
        var root = new GameObject("MaskedPlayerEnemy(Clone)");
        root.transform.position = position;
        var model = Instantiate(mimicking.thisPlayerModel.transform.parent.gameObject, root.transform);
        model.name = "ScavengerModel";
        var enemy = root.AddComponent<MaskedPlayerEnemy>();
        enemy.mimickingPlayer = mimicking;
        enemy.rendererLOD0 = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        enemy.rendererLOD0.name = "LOD1";
        enemy.rendererLOD1 = Instantiate(enemy.rendererLOD0, model.transform);
        enemy.rendererLOD1.name = "LOD2";
        enemy.rendererLOD2 = Instantiate(enemy.rendererLOD0, model.transform);
        enemy.rendererLOD2.name = "LOD3";
        foreach (var renderer in new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 }) renderer.enabled = true;
        enemy.eye = System.Array.Find(enemy.rendererLOD0.bones, bone => bone.name == "spine.004");
        return enemy;
    }
}
