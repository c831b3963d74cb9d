/*
 * Keeps the array of scene enemies, rescanning at most once per second, and at once whenever
 * StartOfRound.Instance changes.
 */
using UnityEngine;
namespace JusticeSuit
{
    internal static class JusticeSceneCache
    {
        static StartOfRound scene;static float nextScan;static EnemyAI[] enemies=new EnemyAI[0];
        internal static EnemyAI[] Enemies(float now)
        { if(scene!=StartOfRound.Instance){scene=StartOfRound.Instance;nextScan=0;}
          if(now>=nextScan){nextScan=now+1f;enemies=Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None);}return enemies; }
        internal static void Clear(){scene=null;nextScan=0;enemies=new EnemyAI[0];}
    }
}
