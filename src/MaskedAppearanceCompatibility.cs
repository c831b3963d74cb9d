/*
 * Lets a masked enemy that mimics a player wearing a model from this plugin show a copy of that
 * model instead of the library's own masked replacement. Install puts a prefix on the library
 * host's SetReplacement and a postfix on the enemy's Start. The postfix attaches a retry component
 * that calls Retry once a second until the enemy dies or is destroyed. Retry adds the host
 * component if it is missing, or calls SetReplacement again when the host holds no model. The
 * prefix builds the copy and installs it on the host, which it reaches through reflection.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Scripts.Enemies;
using UnityEngine;

namespace JusticeSuit {
public static class MaskedAppearanceCompatibility
{
    /// <summary>
    /// Looked up by name in the ModelReplacement assembly; when the type is absent it stays null,
    /// and so does every reflected member below.
    /// </summary>
    private static readonly Type HostType = typeof(BodyReplacementBase).Assembly.GetType(
        "ModelReplacement.Monobehaviors.Enemies.MaskedReplacementBase");
    private static readonly FieldInfo ModelField = HostType == null ? null : AccessTools.Field(HostType, "replacementModel");
    private static readonly FieldInfo ActiveField = HostType == null ? null : AccessTools.Field(HostType, "IsActive");
    private static readonly PropertyInfo AvatarProperty = HostType == null ? null : AccessTools.Property(HostType, "avatar");
    private static readonly MethodInfo SetReplacementMethod = HostType == null ? null : AccessTools.Method(HostType, "SetReplacement", new[] { typeof(PlayerControllerB) });
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Justice masked compatibility");

    /// <summary>
    /// The model field, avatar property and SetReplacement method are required or nothing is
    /// patched; the active field is optional and set only when found.
    /// </summary>
    public static void Install(Harmony harmony)
    {
        if (SetReplacementMethod == null || ModelField == null || AvatarProperty == null)
        {
            Log.LogWarning("Masked API entry points unavailable; player replacements remain enabled.");
            return;
        }
        harmony.Patch(SetReplacementMethod, new HarmonyMethod(typeof(MaskedAppearanceCompatibility), nameof(Assign)));
        harmony.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), "Start"),
            postfix: new HarmonyMethod(typeof(MaskedAppearanceCompatibility), nameof(Spawned)));
    }

    /// <summary>
    /// True only when the player's body replacement type comes from this plugin's assembly, so
    /// replacements from other assemblies keep the library's normal masked behaviour.
    /// </summary>
    private static bool Owns(PlayerControllerB player, out BodyReplacementBase body)
    {
        body = null;
        return player && ModelReplacementAPI.GetPlayerModelReplacement(player, out body) && body &&
            body.GetType().Assembly == typeof(Plugin).Assembly;
    }

    private static void Spawned(MaskedPlayerEnemy __instance)
    {
        if (__instance && !__instance.GetComponent<MaskedAppearanceRetry>())
        {
            __instance.gameObject.AddComponent<MaskedAppearanceRetry>().Enemy = __instance;
        }
    }

    internal static void Retry(MaskedPlayerEnemy enemy)
    {
        // Does nothing until the mimicked player's model and view state exist.
        if (!enemy || !enemy.mimickingPlayer || !Owns(enemy.mimickingPlayer, out var body) ||
            !body.replacementModel || !body.viewState)
        {
            return;
        }
        var host = enemy.GetComponent(HostType);
        // Adding the host is the only step on this pass; the next retry, a second later, finds it
        // and may call SetReplacement.
        if (!host)
        {
            enemy.gameObject.AddComponent(HostType);
            return;
        }
        if (!(ModelField.GetValue(host) as GameObject))
        {
            SetReplacementMethod.Invoke(host, new object[] { enemy.mimickingPlayer });
        }
    }

    /// <summary>
    /// Harmony prefix: true lets the library's SetReplacement run and false skips it. Players not
    /// owned here, hosts without a MaskedPlayerEnemy and any exception fall through to the library.
    /// An owned player whose model is not yet loaded skips it, leaving the retry component to call
    /// again once the model field is still empty.
    /// </summary>
    private static bool Assign(object __instance, PlayerControllerB __0)
    {
        if (!Owns(__0, out var body))
        {
            return true;
        }
        if (!body.replacementModel || !body.viewState)
        {
            // Keep the vanilla masked visible when a configured model has not
            // yet loaded.
            return false;
        }
        var enemy = (__instance as Component)?.GetComponent<MaskedPlayerEnemy>();
        if (!enemy)
        {
            return true;
        }
        GameObject replacement = null;
        // stock is whatever model the host already holds; it is destroyed only after the copy is
        // fully installed.
        var stock = ModelField.GetValue(__instance) as GameObject;
        try
        {
            var existing = stock ? stock.GetComponent<MaskedModelFaceDriver>() : null;
            if (existing && existing.SourcePlayer == __0 && existing.SourceModel == body.replacementModel)
            {
                // Start() can run after the player assignment prefix. Preserve
                // the current masked eyes and avatar updater in that late-start path.
                return false;
            }

            // The copy takes its rest pose from the source's bones: copy them at rest, as before each avatar update, not mid-swing or turned by head tracking.
            JusticeTrackingPatch.Before(body.replacementModel);
            replacement = global::UnityEngine.Object.Instantiate(body.replacementModel);
            replacement.name = body.replacementModel.name + " (Masked)";
            replacement.transform.localPosition = Vector3.zero;
            MaskedModelFaceDriver.DetachPlayerControllers(replacement);
            // Renderers move to the player's visible layer with shadows on, and copied cameras are
            // disabled so the copy renders only as a body.
            foreach (var renderer in replacement.GetComponentsInChildren<Renderer>(true))
            {
                renderer.gameObject.layer = body.viewState.VisibleLayer;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.enabled = true;
            }
            foreach (var cameraComponent in replacement.GetComponentsInChildren<Camera>(true))
            {
                cameraComponent.enabled = false;
            }
            NaturalEyeSockets.Ensure(replacement).Aim(Vector2.zero);
            replacement.AddComponent<MaskedModelFaceDriver>().Initialize(enemy, __0, body.replacementModel);

            // The host's avatar and model fields are written before the copy is activated, and the
            // enemy's own LOD renderers are then hidden so only one body shows.
            var updater = new MaskedAvatarUpdater();
            updater.AssignModelReplacement(enemy.gameObject, replacement);
            AvatarProperty.SetValue(__instance, updater);
            ModelField.SetValue(__instance, replacement);
            ActiveField?.SetValue(__instance, true);
            replacement.SetActive(true);
            foreach (var smr in new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 })
            {
                if (smr)
                {
                    smr.enabled = false;
                    smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            if (stock && stock != replacement)
            {
                global::UnityEngine.Object.Destroy(stock);
            }
            return false;
        }
        catch (Exception ex)
        {
            // A partial instantiation must never leave a second body alive
            // on the enemy.
            if (replacement)
            {
                global::UnityEngine.Object.Destroy(replacement);
            }
            Log.LogWarning("Masked adapter could not initialize; retaining MRAPI fallback: " + ex);
            return true;
        }
    }
}

public sealed class MaskedAppearanceRetry : MonoBehaviour
{
    public MaskedPlayerEnemy Enemy;
    private float next;

    /// <summary>
    /// Throttled to one attempt per second of unscaled time, so pausing or time scaling does not
    /// stall it; it disables itself once the enemy is destroyed or dead.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < next)
        {
            return;
        }
        next = Time.unscaledTime + 1f;
        if (!Enemy || Enemy.isEnemyDead)
        {
            enabled = false;
            return;
        }
        MaskedAppearanceCompatibility.Retry(Enemy);
    }
}
}
