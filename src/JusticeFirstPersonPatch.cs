/*
 * Hooks the model-replacement library with Harmony so that avatars whose name starts with Justice_
 * get their own view-model and shadow handling. Install finds the library's internal helper and
 * updater types by reflection and patches four methods; a missing type or a missing looked-up
 * method throws during install. Conversion is taken over entirely, and body creation attaches the
 * shadow and view poses. Each view update lets the pose component run first, and view assignment
 * binds the pose to the player's arm rig.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace JusticeSuit
{
    public static class JusticeFirstPersonPatch
    {
        public static void Install(Harmony harmony)
        {
            // GetType with throwOnError set fails at install when the type name no longer resolves
            // in the library's assembly.
            Type helper = typeof(ModelReplacement.BodyReplacementBase).Assembly.GetType("ModelReplacement.Scripts.MeshHelper", true);
            var convert = AccessTools.Method(helper, "ConvertModelToViewModel", new Type[] { typeof(GameObject) });
            if (convert == null) throw new MissingMethodException(helper.FullName, "ConvertModelToViewModel");
            harmony.Patch(convert,
                prefix: new HarmonyMethod(typeof(JusticeFirstPersonPatch), nameof(BeforeConvert)));
            harmony.Patch(AccessTools.Method(typeof(ModelReplacement.BodyReplacementBase), "Awake"),
                postfix: new HarmonyMethod(typeof(JusticeFirstPersonPatch), nameof(AfterBodyCreated)));
            Type updater = typeof(ModelReplacement.BodyReplacementBase).Assembly.GetType("ModelReplacement.Scripts.Player.ViewModelUpdater", true);
            var view = AccessTools.Method(updater, "UpdateViewModel", Type.EmptyTypes);
            if (view == null) throw new MissingMethodException(updater.FullName, "UpdateViewModel");
            harmony.Patch(view,
                prefix: new HarmonyMethod(typeof(JusticeFirstPersonPatch), nameof(BeforeViewPose)));
            harmony.Patch(
                AccessTools.Method(updater, "AssignViewModelReplacement", new Type[] { typeof(GameObject), typeof(GameObject) }),
                postfix: new HarmonyMethod(typeof(JusticeFirstPersonPatch), nameof(AfterViewAssigned)));
        }

        /// <summary>
        /// Prefix. For Justice_ models the result is set here, and returning false skips the
        /// original conversion. Null or any other model goes through the library unchanged. __0 is
        /// the first argument, bound by position.
        /// </summary>
        private static bool BeforeConvert(GameObject __0, ref GameObject __result)
        {
            if (__0 == null || !__0.name.StartsWith("Justice_", StringComparison.Ordinal)) return true;
            __result = JusticeFirstPersonMesh.Convert(__0);
            return false;
        }

        /// <summary>
        /// Postfix on every body's Awake, filtered to JusticeBody, with the library's model fields
        /// read through reflection. The shadow copy loses its simulation components and gets a pose
        /// driven from the controlled model. The view model's pose, when conversion created one, is
        /// bound to the player's arm renderer and metarig.
        /// </summary>
        private static void AfterBodyCreated(ModelReplacement.BodyReplacementBase __instance)
        {
            if (!(__instance is JusticeBody)) return;
            var field = AccessTools.Field(typeof(ModelReplacement.BodyReplacementBase), "replacementModel");
            var shadowField = AccessTools.Field(typeof(ModelReplacement.BodyReplacementBase), "replacementModelShadow");
            GameObject controlled = field.GetValue(__instance) as GameObject;
            GameObject shadow = shadowField.GetValue(__instance) as GameObject;
            if (controlled != null && shadow != null)
            {
                JusticeFirstPersonMesh.StripSimulation(shadow);
                shadow.AddComponent<JusticeShadowPose>().Initialize(controlled);
            }
            var viewField = AccessTools.Field(typeof(ModelReplacement.BodyReplacementBase), "replacementViewModel");
            GameObject view = viewField.GetValue(__instance) as GameObject;
            if (view != null && __instance.controller != null)
            {
                JusticeViewModelPose pose = view.GetComponent<JusticeViewModelPose>();
                SkinnedMeshRenderer arm = __instance.controller.thisPlayerModelArms;
                if (pose != null && arm != null)
                    pose.Bind(arm, __instance.controller.playerModelArmsMetarig);
            }
        }

        /// <summary>
        /// Runs the pose on each view update. When Step returns true the original UpdateViewModel
        /// is skipped; otherwise, and when there is no view or no pose, the library's update runs.
        /// </summary>
        private static bool BeforeViewPose(ModelReplacement.Scripts.Player.ViewModelUpdater __instance)
        {
            GameObject view = __instance.replacementViewModel;
            if (view == null) return true;
            JusticeViewModelPose pose = view.GetComponent<JusticeViewModelPose>();
            return pose == null || !pose.Step();
        }

        /// <summary>
        /// Postfix where __0 is the player object and __1 the view model, and both must be present.
        /// Outfit control is attached even when the view has no pose component.
        /// </summary>
        private static void AfterViewAssigned(GameObject __0, GameObject __1)
        {
            if (__0 == null || __1 == null) return;
            JusticeOutfitControl.AttachView(__0, __1);
            JusticeViewModelPose pose = __1.GetComponent<JusticeViewModelPose>();
            if (pose == null) return;
            GameNetcodeStuff.PlayerControllerB player = __0.GetComponent<GameNetcodeStuff.PlayerControllerB>();
            if (player != null) pose.Bind(player.thisPlayerModelArms, player.playerModelArmsMetarig);
        }
    }

}
