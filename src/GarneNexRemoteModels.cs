/*
 * Lets remote players' suit models apply before their Steam ID arrives. Install checks
 * ModelReplacementAPI's version, method and blacklist field, then transpiles
 * SetPlayerModelReplacement. AdjustSteamWait finds the one Steam-wait branch near the LAN check
 * and routes its flag through KeepWaitingForSteamIdentity. That helper ends the wait only for a
 * matching, spawned, living remote client while the blacklist is empty, logging each player once
 * per round.
 */
namespace JusticeSuit;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using ModelReplacement;

static class GarneNexRemoteModels
{
	private static System.Reflection.FieldInfo blacklistField;
	static readonly HashSet<int> reported = new HashSet<int>();
	static readonly Dictionary<Type, bool> ownership = new Dictionary<Type, bool>();
	static StartOfRound reportRound;
	private static BepInEx.Logging.ManualLogSource log;
	private const string Owner = "GarneNex.Suits.RemoteIdentity.v1";
	private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

	/// <summary>
	/// A type must subclass BodyReplacementBase, live in an assembly named like its namespace, and
	/// use a listed namespace. Each answer, false included, is cached per type.
	/// </summary>
	static bool Owned(Type type)
	{
	 if (type == null) return false;
	 bool value;
	 if (ownership.TryGetValue(type, out value)) return value;
	 value = false;
	 if (type.IsSubclassOf(typeof(BodyReplacementBase)) && type.Assembly.GetName().Name == type.Namespace)
	  switch (type.Namespace) { case "PromeiaSuit": case "RemielleSuit": case "PromiseSuit": case "MythSuit": case "AdventSuit": case "LindSuit": case "NePoLaBoSuit": case "JusticeSuit": case "FlorenceSuit": value = true; break; }
	 ownership.Add(type, value);
	 return value;
	}
	internal static void Install(BepInEx.Logging.ManualLogSource logger)
	{	Type api = typeof(ModelReplacementAPI);
	 System.Reflection.MethodInfo method=api.GetMethod("SetPlayerModelReplacement", Static, null, new []{typeof(PlayerControllerB),typeof(Type)}, null);
	 if(api.Assembly.GetName().Version!=new Version(2,4,20,0)||method==null||method.ReturnType!=typeof(void)){logger.LogWarning("GarneNex remote-model compatibility skipped: MRAPI implementation is unverified.");return;}
	 // Skips the patch if another assembly has already installed it under this owner.
	 HarmonyLib.Patches info = HarmonyLib.Harmony.GetPatchInfo(method); if (info != null && info.Owners.Contains(Owner)) return;
	 FieldInfo field = api.GetField("blackListedSteamIDs", Static);
	 if (field == null || field.FieldType != typeof(HashSet<ulong>)) { logger.LogWarning("GarneNex remote-model compatibility skipped: blacklist signature differs."); return; }
	 blacklistField = field; log = logger;
	 try { new HarmonyLib.Harmony(Owner).Patch(method, prefix: null, postfix: null, transpiler: new HarmonyLib.HarmonyMethod(typeof(GarneNexRemoteModels), nameof(AdjustSteamWait)), finalizer: null); }
	 catch (Exception e) { logger.LogWarning("GarneNex remote-model compatibility could not install: " + e); }
	}

	/// <summary>
	/// Matches ldfld playerSteamId with a get_IsLan reference within the 8 instructions before it.
	/// It then looks within the next 12 for a brfalse right after a stloc.s/ldloc.s pair on the
	/// same local, outside any exception block. The result must be exactly one match.
	/// </summary>
	static IEnumerable<HarmonyLib.CodeInstruction> AdjustSteamWait(IEnumerable<HarmonyLib.CodeInstruction> instructions)
	{
	 var code = new List<HarmonyLib.CodeInstruction>(instructions);
	 int site = -1, matches = 0;
	 for (int i = 0; i < code.Count; i++) if (code[i].opcode == OpCodes.Ldfld && code[i].operand is FieldInfo field && field.DeclaringType == typeof(PlayerControllerB) && field.Name == "playerSteamId") {
	  bool lan = false; for (int j = Math.Max(0, i - 8); j < i; j++) if (code[j].operand is MethodInfo source && source.DeclaringType == typeof(ModelReplacementAPI) && source.Name == "get_IsLan") lan = true;
	  if (!lan) continue;
	  for (int j = i + 1; j < Math.Min(code.Count, i + 13); j++) if ((code[j].opcode == OpCodes.Brfalse || code[j].opcode == OpCodes.Brfalse_S) && j >= 2 && code[j-1].opcode == OpCodes.Ldloc_S && code[j-2].opcode == OpCodes.Stloc_S && object.Equals(code[j-1].operand, code[j-2].operand) && code[j].blocks.Count == 0) { site = j; matches++; break; }
	 }
	 if (matches != 1) { log?.LogWarning("GarneNex remote-model compatibility skipped: Steam-wait IL pattern differed (matches=" + matches + ")."); return code; }
	 // Moving the branch's labels onto the first inserted instruction makes jumps to the branch
	 // run the helper too.
	 var ownerParameter = new HarmonyLib.CodeInstruction(OpCodes.Ldarg_0) { labels = new List<Label>(code[site].labels) };
	 code[site].labels.Clear();
	 // The wait flag on the stack, plus the player and model type arguments, go into the helper,
	 // whose result replaces the flag the branch tests.
	 code.InsertRange(site, new[] { ownerParameter, new HarmonyLib.CodeInstruction(OpCodes.Ldarg_1), new HarmonyLib.CodeInstruction(OpCodes.Call, HarmonyLib.AccessTools.Method(typeof(GarneNexRemoteModels), nameof(KeepWaitingForSteamIdentity))) });
	 log?.LogInfo("Installed GarneNex remote-model identity compatibility for MRAPI 2.4.20; client-local, no Steam IDs changed.");
	 return code;
	}

	static bool KeepWaitingForSteamIdentity(bool originalWait, PlayerControllerB player, Type modelType)
	{
	 if(!originalWait)return false;
	 // Returning true keeps the original wait.
	 if (!player || !Owned(modelType) || player.playerSteamId != 0UL || !player.IsClient || player.IsServer || player.IsOwner || !player.IsSpawned || !player.isPlayerControlled || player.isPlayerDead) return true;
	 StartOfRound round = StartOfRound.Instance; PlayerControllerB[] players = round ? round.allPlayerScripts : null;
	 // The player must sit at its own client-id index in allPlayerScripts.
	 if (players == null || player.playerClientId >= (ulong)players.Length || players[player.playerClientId] != player) return true;
	 HashSet<ulong> blacklist = blacklistField?.GetValue(null) as HashSet<ulong>;
	 // An unreadable or non-empty blacklist keeps waiting.
	 if (blacklist == null || blacklist.Count != 0) return true;
	 // A new StartOfRound instance clears the report set, so each player is logged once per round.
	 if (reportRound != round) { reportRound = round; reported.Clear(); }
	 if (reported.Add(player.GetInstanceID())) log?.LogInfo("GarneNex remote model recovery: player slot " + player.playerClientId + " has a spawned controlled client player but Steam metadata is pending; allowing " + modelType.FullName + ". No Steam ID or suit ID was changed.");
	 return false;
	}
}
