/*
 * Throttles replacement player models by distance and crowding. GarneNexPerformance records game
 * cameras on each render pass and measures the nearest viewer to a point. GarneNexLod turns that
 * distance into tier 0 (full), 1 (reduced) or 2 (suspended), and demotes a near model to tier 1
 * when other suits crowd the viewer. GarneNexPhysicsBudget and GarneNexFaceBudget read the tier
 * each frame to skip or slow bone and face updates. Tier stays 0 until Install sets Initialized.
 */
namespace JusticeSuit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

/// <summary>
/// Each bone has a 64-bit state word, and bit number mask says whether the bone is shown. Bones
/// with no data keep all bits set, so they stay visible for every mask. HiddenBones holds the
/// transforms hidden right now.
/// </summary>
sealed class GarneNexClothingFilter
{
	private readonly Transform[] bones;
	private readonly ulong[] states;
	private readonly bool[] active;
	/// <summary>
	/// Starts at -1 so the first valid Apply always scans the bones.
	/// </summary>
	private int previous = -1;
	internal readonly HashSet<Transform> HiddenBones = new HashSet<Transform>();

	internal GarneNexClothingFilter(Transform[] source, string character)
	{
		this.bones = source;
		this.states = new ulong[source.Length];
		this.active = new bool[source.Length];
		// May be null; then every bone keeps ulong.MaxValue and never hides.
		Dictionary<string, ulong> data = GarneNexClothingData.Get(character);
		for (int i = 0; i < source.Length; i++)
		{
			this.active[i] = true;
			this.states[i] = ulong.MaxValue;
			ulong state;
			if (source[i] && data != null && data.TryGetValue(source[i].name, out state)) this.states[i] = state;
		}
	}

	internal bool Apply(int mask)
	{
		// Only bits 0–31 are reachable; out-of-range masks change nothing and report no change.
		if (mask < 0 || mask > 31) return false;
		if (this.previous == mask) return false;
		this.previous = mask;
		bool changed = false;
		for (int i = 0; i < this.bones.Length; i++)
		{
			// For example, state 0b1010 with mask 1 tests bit value 2, so the bone is visible;
			// with mask 0 it tests bit value 1, so it is hidden.
			bool visible = (this.states[i] & (1UL << mask)) != 0;
			if (visible != this.active[i])
			{
				this.active[i] = visible;
				changed = true;
				// HiddenBones changes only when the flag flips, so the set stays in step with
				// active[]; a destroyed bone still flips its flag but is left out of the set.
				if (this.bones[i]) { if (visible) this.HiddenBones.Remove(this.bones[i]); else this.HiddenBones.Add(this.bones[i]); }
			}
		}
		return changed;
	}

	/// <summary>
	/// No bounds check; node must index the source array.
	/// </summary>
	internal bool Active(int node) { return this.active[node]; }
}

/// <summary>
/// Drops [Performance] and [Benchmark] sections, matched after trimming and ignoring case, from
/// both the file text and the loaded ConfigFile.
/// </summary>
static class GarneNexConfigCleanup
{
	static bool Obsolete(string section) { return section.Trim().Equals("Performance", StringComparison.OrdinalIgnoreCase) || section.Trim().Equals("Benchmark", StringComparison.OrdinalIgnoreCase); }

	internal static void RemoveObsolete(BepInEx.Configuration.ConfigFile config, BepInEx.Logging.ManualLogSource log)
	{
		if (config == null) return;
		try
		{
			string configPath = config.ConfigFilePath;
			if (!File.Exists(configPath)) return;
			string text = File.ReadAllText(configPath);
			var output = new System.Text.StringBuilder();
			bool skip = false, changed = false;
			// A header line sets skip for itself and every line up to the next header, so a
			// removed section loses its header and all its entries; lines before the first header
			// are kept.
			using (var reader = new StringReader(text)) for (string line; (line = reader.ReadLine()) != null; )
			{
				string trimmed = line.Trim();
				if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
				{
					skip = Obsolete(trimmed.Substring(1, trimmed.Length - 2));
					if (skip) changed = true;
				}
				if (!skip) output.AppendLine(line);
			}
			// Keys are gathered first and removed afterwards, so config.Keys is not changed while
			// it is being enumerated.
			List<BepInEx.Configuration.ConfigDefinition> remove = new List<BepInEx.Configuration.ConfigDefinition>();
			foreach (var key in config.Keys) if (Obsolete(key.Section)) remove.Add(key);
			// If nothing matched, the file is not rewritten.
			if (!changed && remove.Count == 0) return;
			foreach (var key in remove) config.Remove(key);
			// UTF8Encoding(false) writes the file without a byte-order mark; Reload then parses
			// the trimmed text.
			File.WriteAllText(configPath, output.ToString(), new System.Text.UTF8Encoding(false));
			config.Reload();
			log.LogInfo("Removed obsolete Performance/Benchmark options; suit optimizations run automatically.");
		}
		catch (Exception e) { log.LogWarning("Could not remove obsolete configuration sections: " + e.Message); }
	}
}

/// <summary>
/// A viewer is crowded for a model when at least CrowdThreshold suits are within Near of it and at
/// least FullSlots of them are closer than that model.
/// </summary>
static class GarneNexPerformance
{
	internal static bool Initialized { get; private set; }
	internal const float Near = 12;
	internal const float Far = 25;
	internal const int CrowdThreshold = 4;
	internal const int FullSlots = 2;
	/// <summary>
	/// Parallel arrays indexed by slot. A slot counts as live for one second of unscaled time after
	/// its camera was last seen.
	/// </summary>
	private static readonly Camera[] observers = new Camera[32];
	private static readonly float[] observerSeen = new float[32];
	private static readonly int[] observerIds = new int[32];
	private static int observerCount;

	/// <summary>
	/// Cleanup, Initialized, the sub-installs and the camera hook always run; the item guard is
	/// added only if the method signature and assembly version match exactly.
	/// </summary>
	internal static void Install(BepInEx.Configuration.ConfigFile config, BepInEx.Logging.ManualLogSource log)
	{
		GarneNexConfigCleanup.RemoveObsolete(config, log);
		Initialized = true;
		GarneNexRemoteModels.Install(log);
		GarneNexRendering.Install(config, log);
		UnityEngine.Rendering.RenderPipelineManager.beginContextRendering += Observe;
		MethodInfo update = typeof(BodyReplacementBase).GetMethod("UpdateItemTransform", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
		if (update == null || update.ReturnType != typeof(void) || typeof(BodyReplacementBase).Assembly.GetName().Version != new Version(2, 4, 20, 0)) { log.LogWarning("GarneNex item guard: MRAPI implementation differs from verified 2.4.20; guard not installed. Inspect the new implementation before updating this compatibility patch."); return; }
		HarmonyLib.Patches info = HarmonyLib.Harmony.GetPatchInfo(update);
		// Shared owner, transferable by any updated suit.
		const string Owner = "GarneNex.Suits.ItemSlotGuard.v1";
		// The shared owner id lets several suit assemblies install one prefix, not one each.
		if (info != null && info.Owners.Contains(Owner)) return;
		new HarmonyLib.Harmony(Owner).Patch(update, prefix: new HarmonyLib.HarmonyMethod(typeof(GarneNexPerformance), nameof(GuardItemSlot)));
		log.LogInfo("GarneNex installed the shared MRAPI 2.4.20 item-slot guard.");
	}
	internal static void Shutdown() { UnityEngine.Rendering.RenderPipelineManager.beginContextRendering -= Observe; Initialized = false; observerCount = 0; Array.Clear(observers, 0, observers.Length); }
	/// <summary>
	/// Harmony prefix; false skips UpdateItemTransform. It runs when nothing is held, for a belt
	/// bag with an owner, or when currentItemSlot is in range; slot -1 returns false.
	/// </summary>
	private static bool GuardItemSlot(BodyReplacementBase __instance)
	{ if (!__instance || !__instance.heldItem) return true; var owner = __instance.controller; if (owner && __instance.heldItem is BeltBagItem) return true; return owner && owner.ItemSlots != null && owner.currentItemSlot >= 0 && owner.currentItemSlot < owner.ItemSlots.Length; }
	/// <summary>
	/// Slot choice: reuse the camera's own slot, else the first slot whose camera is gone or unseen
	/// for over a second, else append while under 32; else the camera is ignored.
	/// </summary>
	private static void Observe(UnityEngine.Rendering.ScriptableRenderContext context, List<Camera> cameras) { foreach (var camera in cameras) { if (!camera || camera.cameraType != CameraType.Game) continue; int id = camera.GetInstanceID(), slot = -1; for (int i = 0; i < observerCount; i++) if (observerIds[i] == id) { slot = i; break; } if (slot < 0) for (int i = 0; i < observerCount; i++) if (!observers[i] || Time.unscaledTime - observerSeen[i] > 1) { slot = i; break; } if (slot < 0 && observerCount < observers.Length) slot = observerCount++; if (slot >= 0) { observerIds[slot] = id; observers[slot] = camera; observerSeen[slot] = Time.unscaledTime; } } }
	internal static bool LiveObserver(int i) { return observers[i] && Time.unscaledTime - observerSeen[i] <= 1f; }
	/// <summary>
	/// Minimum squared distance to the local body, its active camera and live observers. It returns
	/// 0 when there is no viewer, which selects tier 0.
	/// </summary>
	internal static float DistanceSquared(Vector3 point)
	{
		float best = float.PositiveInfinity;
		StartOfRound round = StartOfRound.Instance;
		PlayerControllerB local = round ? round.localPlayerController : null;
		if (local) { best = (local.transform.position - point).sqrMagnitude; if (local.gameplayCamera && local.gameplayCamera.isActiveAndEnabled) best = Mathf.Min(best, (local.gameplayCamera.transform.position - point).sqrMagnitude); }
		for (int i = 0; i < observerCount; i++) if (LiveObserver(i)) best = Mathf.Min(best, (observers[i].transform.position - point).sqrMagnitude);
		return float.IsPositiveInfinity(best) ? 0f : best;
	}
	/// <summary>
	/// Accepts only active, visible, living remote players whose model type is in a fixed list of
	/// suit namespaces.
	/// </summary>
	private static bool Candidate(BodyReplacementBase body)
	{
		if (!body || !body.IsActive || !body.replacementModel || !body.replacementModel.activeInHierarchy || !body.controller || body.controller.IsOwner || body.controller.isPlayerDead) return false;
		switch (body.GetType().Namespace) { case "PromeiaSuit": case "RemielleSuit": case "PromiseSuit": case "MythSuit": case "AdventSuit": case "LindSuit": case "NePoLaBoSuit": case "JusticeSuit": case "FlorenceSuit": return true; }
		return false;
	}
	/// <summary>
	/// With candidates at squared distances 4, 9, 16, 25 and 36, the model at 16 has count 5 and
	/// ahead 2, so it is crowded; the one at 9 has ahead 1, so it is not. Ties within 0.01 are
	/// ordered by instance id.
	/// </summary>
	private static bool CrowdedAt(Vector3 observer, GameObject model)
	{
		const float cap = Near * Near;
		float d = (observer - model.transform.position).sqrMagnitude;
		if (d > cap) return false;
		int count = 0, ahead = 0, id = model.GetInstanceID();
		foreach (var other in BodyReplacementBase.allBodies)
		{
			if (!Candidate(other)) continue;
			GameObject obj = other.replacementModel;
			float o = (observer - obj.transform.position).sqrMagnitude;
			if (o > cap) continue;
			count++;
			if (obj != model && (o < d - 0.01f || (Mathf.Abs(o - d) <= 0.01f && obj.GetInstanceID() < id))) ahead++;
		}
		return count >= CrowdThreshold && ahead >= FullSlots;
	}
	/// <summary>
	/// True only if every viewer within Near finds it crowded; one such viewer that does not keeps
	/// it at full detail, and no viewer in range gives false.
	/// </summary>
	internal static bool IsCrowded(GameObject model)
	{
		if (!Initialized || BodyReplacementBase.allBodies == null) return false;
		StartOfRound round = StartOfRound.Instance; PlayerControllerB local = round ? round.localPlayerController : null;
		bool any = false;
		if (local) { Vector3 eye = local.gameplayCamera ? local.gameplayCamera.transform.position : local.transform.position; if ((eye - model.transform.position).sqrMagnitude <= Near * Near) { any = true; if (!CrowdedAt(eye, model)) return false; } }
		for (int i = 0; i < observerCount; i++) if (LiveObserver(i) && (observers[i].transform.position - model.transform.position).sqrMagnitude <= Near * Near) { any = true; if (!CrowdedAt(observers[i].transform.position, model)) return false; }
		return any;
	}
}

/// <summary>
/// Per-model tier cache; reading Tier recomputes it at most every 0.2 s of unscaled time.
/// </summary>
[DefaultExecutionOrder(-1000)]
public sealed class GarneNexLod : MonoBehaviour
{
	internal PlayerControllerB Player;
	private int tier;
	private float nextCheck;
	internal bool Crowded { get; private set; }
	/// <summary>
	/// Reuses an existing component, so repeated calls only refresh Player.
	/// </summary>
	internal static GarneNexLod Ensure(GameObject model, PlayerControllerB player)
	{
		var value = model.GetComponent<GarneNexLod>() ?? model.AddComponent<GarneNexLod>();
		value.Player = player;
		GarneNexRendering.Ensure(model);
		return value;
	}
	internal int Tier
	{
	 get {
		// The local owner and an uninitialized system always get tier 0 and are never crowded.
		if (!GarneNexPerformance.Initialized || (Player && Player.IsOwner)) { this.Crowded = false; return 0; }
		if (Time.unscaledTime >= this.nextCheck) {
		  this.nextCheck = Time.unscaledTime + 0.2f;
		  // far is at least near + 4; with 12 and 25 it stays 25.
		  float near = GarneNexPerformance.Near, far = Mathf.Max(near + 4f, GarneNexPerformance.Far);
		  int next = SelectTier(GarneNexPerformance.DistanceSquared(transform.position), this.tier, near, far);
		  bool crowdedNow = next == 0 && Player && !Player.isPlayerDead && GarneNexPerformance.IsCrowded(gameObject);
		  // Crowding must last 0.5 s straight. Crowded at 10.0, checks at 10.2 and 10.4 keep tier
		  // 0, and the check at 10.6 demotes to 1.
		  if (!crowdedNow) this.crowdSince = -1f;
		  else if (this.crowdSince < 0f) this.crowdSince = Time.unscaledTime;
		  this.Crowded = crowdedNow && Time.unscaledTime - this.crowdSince >= 0.5f;
		  this.tier = this.Crowded ? 1 : next;
		}
		return this.tier;
	 }
	}
	/// <summary>
	/// -1 means not crowded at the last check.
	/// </summary>
	private float crowdSince = -1f;

	/// <summary>
	/// A remote tier-0 model drops to 1 when its GarneNexRenderState is not RecentlyVisible; with
	/// no state it stays 0.
	/// </summary>
	internal int CosmeticTier
	{
		get { int t = this.Tier;
		      if (t != 0 || (Player && Player.IsOwner)) return t;
		      GarneNexRenderState s = GetComponent<GarneNexRenderState>();
		      return !s || s.RecentlyVisible ? 0 : 1; }
	}
	/// <summary>
	/// Bands widen by 1.5 while already inside them. With near 12, tier 0 holds to 13.5 (182.25),
	/// but from tier 1 it returns only at 12 (144). Tier 2 starts past 26.5.
	/// </summary>
	internal static int SelectTier(float squared, int previous, float near, float far)
	{
		float nearLimit = near + (previous == 0 ? 1.5f : 0f), farLimit = far + (previous < 2 ? 1.5f : 0f);
		return squared <= nearLimit * nearLimit ? 0 : squared <= farLimit * farLimit ? 1 : 2;
	}
}

/// <summary>
/// Call Begin each frame; if it returns true run the simulation, then Capture. On skipped frames
/// Replay writes back the cached pose.
/// </summary>
sealed class GarneNexPhysicsBudget
{
	private readonly GarneNexLod lod;
	private readonly Transform[] bones;
	private readonly Vector3[] rest, positions;
	private readonly Quaternion[] neutral, rotations;
	private readonly System.Action reset;
	private readonly bool[] enabledBones;
	private readonly string system;
	private readonly bool priority;
	private int frame = -1;
	private bool suspended;
	private float next, last;
	private Vector3 origin;

	/// <summary>
	/// Null and duplicate transforms are dropped. The rest pose is the pose at construction. With
	/// no GarneNexLod the tier is 0; priority forces tier 0 too.
	/// </summary>
	internal GarneNexPhysicsBudget(Component owner, IEnumerable<Transform> transforms, System.Action resetSimulation, bool priority = false)
	{
		this.system = owner.GetType().Name;
		this.priority = priority;
		this.lod = owner.GetComponent<GarneNexLod>();
		this.reset = resetSimulation;
		HashSet<Transform> seen = new HashSet<Transform>(); List<Transform> source = new List<Transform>();
		foreach (Transform item in transforms) if (item && seen.Add(item)) source.Add(item);
		this.bones = source.ToArray(); this.enabledBones = new bool[this.bones.Length];
		for (int i = 0; i < this.enabledBones.Length; i++) this.enabledBones[i] = true;
		this.rest = new Vector3[this.bones.Length]; this.positions = new Vector3[this.bones.Length];
		this.neutral = new Quaternion[this.bones.Length]; this.rotations = new Quaternion[this.bones.Length];
		for (int i = 0; i < this.bones.Length; i++) { this.rest[i] = this.positions[i] = this.bones[i].localPosition; this.neutral[i] = this.rotations[i] = this.bones[i].localRotation; }
		this.origin = owner.transform.position;
	}
	/// <summary>
	/// Hidden and null bones leave replay and capture. A bone shown again restarts from rest.
	/// Clearing frame, next and last makes the next Begin run at once.
	/// </summary>
	internal void SetBoneVisibility(HashSet<Transform> hidden)
	{ for (int i = 0; i < this.bones.Length; i++) { bool value = this.bones[i] && !hidden.Contains(this.bones[i]); if (value && !this.enabledBones[i]) { this.positions[i] = this.rest[i]; this.rotations[i] = this.neutral[i]; } this.enabledBones[i] = value; } this.frame = -1; this.next = 0f; this.last = 0f; }

	/// <summary>
	/// 2 steps only for non-priority tier 1; tier 2 also reports 4.
	/// </summary>
	internal int FixedStepBudget { get { return this.priority || !this.lod || this.lod.Tier != 1 ? 4 : 2; } }

	/// <summary>
	/// Tier 2 resets once on entry, then holds the rest pose. Leaving tier 2, or moving over 2
	/// units (squared 4) since the last run, resets again. Tier 1 runs at 20 Hz.
	/// </summary>
	internal bool Begin(ref float elapsed)
	{
		int tier = this.priority ? 0 : this.lod ? this.lod.Tier : 0; float now = Time.time;
		if (tier == 2)
		{
			if (!this.suspended) { this.reset?.Invoke(); this.suspended = true; }
			Replay(true); this.last = now; return false;
		}
		if (this.suspended || (this.lod && (this.lod.transform.position - this.origin).sqrMagnitude > 4f)) { this.reset?.Invoke(); this.suspended = false; this.frame = -1; this.next = 0f; this.last = now; }
		// Only the system whose type name matches this string is capped to 30 Hz at tier 0.
		float interval = tier == 1 ? 0.05f : !this.priority && GarneNexPerformance.Initialized && this.system == "RemielleChainMotion" ? 1f / 30f : 0f;
		// Runs at most once per frame. The 0.0001 tolerance lets a frame landing on next through
		// rounding still run.
		if (this.frame == Time.frameCount || (interval > 0f && now + 0.0001f < this.next)) { Replay(false); return false; }
		this.frame = Time.frameCount;
		this.origin = this.lod ? this.lod.transform.position : this.origin;
		// Changed only when throttled with a previous run: last 1.00, now 1.06 gives 0.06, clamped
		// to 0.067.
		if (interval > 0f && this.last > 0f) elapsed = Mathf.Clamp(now - this.last, 0f, 0.067f);
		this.last = now; this.next = now + interval; return true;
	}
	private void Replay(bool resting)
	{ for (int i = 0; i < this.bones.Length; i++) if (this.enabledBones[i] && this.bones[i]) { this.bones[i].localPosition = resting ? this.rest[i] : this.positions[i]; this.bones[i].localRotation = resting ? this.neutral[i] : this.rotations[i]; } }
	internal void Capture()
	{ for (int i = 0; i < this.bones.Length; i++) if (this.enabledBones[i] && this.bones[i]) { this.positions[i] = this.bones[i].localPosition; this.rotations[i] = this.bones[i].localRotation; } }
}

/// <summary>
/// Begin changes this struct's fields, so it must sit in a field and not be copied. GarneNexLod is
/// looked up once, even if missing.
/// </summary>
struct GarneNexFaceBudget
{
	private GarneNexLod lod;
	private bool resolved;
	private float next;
	private float last;
	private int tier;

	internal bool Begin(Component owner, ref float delta, out bool suspended)
	{
		if (!this.resolved) { this.lod = owner.GetComponent<GarneNexLod>(); this.resolved = true; }
		int nextTier = this.lod ? this.lod.CosmeticTier : 0;
		// True only on the frame the tier enters 2.
		suspended = nextTier == 2 && this.tier != 2;
		this.tier = nextTier;
		if (nextTier == 2) return false;
		float now = Time.time;
		if (nextTier == 1 && now + 0.0001f < this.next) return false;
		if (this.last > 0f) delta = Mathf.Clamp(now - this.last, 0f, 0.1f);
		// Tier 1 runs at 12 Hz; delta is clamped to 0–0.1 once a previous run exists.
		this.last = now; this.next = now + (nextTier == 1 ? 1f / 12f : 0f);
		return true;
	}
}
