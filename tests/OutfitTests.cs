/*
 * Checks outfit toggling: hotkeys flip bits in JusticeOutfitState.AlternateMask and matching
 * per-material visibility values in the body renderer's property blocks, on the world model, its
 * shadow and the first-person view model. Other tests cover garment bones stopping their secondary
 * motion while hidden, keys ignored while set to None, while typing, in a menu or after death, the
 * hood texture offset following the blink, and a one-time key migration in an old config file.
 * Presses go through Press, which runs two frames so the input is read and applied before any
 * assertion.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using JusticeSuit;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("Plugin")]
public class OutfitTests
{
    readonly PluginFixture game;
    public OutfitTests(PluginFixture game) { this.game = game; }

    /// <summary>
    /// One block shared by every Slot call, so each call overwrites what the last returned and
    /// callers read it at once.
    /// </summary>
    static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

    static void Press(Key key)
    {
        Keyboard.current.Press(key);
        Engine.RunFrame();
        Engine.RunFrame();
    }

    /// <summary>
    /// Takes the first Plugin object found, so one must be loaded.
    /// </summary>
    static Plugin Loaded() => Object.FindObjectsByType<Plugin>(FindObjectsSortMode.None)[0];
    static byte Mask(GameObject model) => model.GetComponent<JusticeOutfitState>().AlternateMask;

    // The property block of the slot holding the named material on the model's body renderer, null when the model lacks it.
    static MaterialPropertyBlock Slot(GameObject model, string material)
    {
        var body = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "Body");
        // The slot is the material's position in sharedMaterials, the index GetPropertyBlock
        // takes; the model needs a child named "Body" or First throws.
        int slot = body.sharedMaterials.ToList().FindIndex(m => m.name == material);
        if (slot < 0) return null;
        body.GetPropertyBlock(block, slot);
        return block;
    }

    [Fact]
    public void EachMembersKeysToggleItsPartsOnTheModelItsShadowAndItsViewModel()
    {
        // Keys go in order only to non-null controls: with bit 1 null, bit 2 still uses the second
        // key, F7.
        var keys = new[] { Key.F6, Key.F7, Key.F8, Key.F9, Key.F10 };
        int viewSlots = 0;
        // Four members, indexing Plugin.Names, Characters and Controls alike.
        for (int c = 0; c < 4; c++)
        {
            game.NewRound();
            WearingTests.Wear(Plugin.Names[c], out var body);
            string id = JusticeOutfitProtocol.Characters[c];
            var controls = JusticeOutfitProtocol.Controls[c];
            var models = new[] { body.replacementModel, body.replacementModelShadow, body.replacementViewModel };
            int key = 0;
            for (int bit = 0; bit < controls.Length; bit++)
            {
                if (controls[bit] == null) continue;
                // Each key is pressed twice, first setting the mask to 1 << bit (bit 2 gives 4),
                // then clearing it to 0, so one part at a time is toggled from a bare mask.
                foreach (int mask in new[] { 1 << bit, 0 })
                {
                    Press(keys[key]);
                    foreach (var model in models)
                    {
                        Assert.Equal(mask, Mask(model));
                        // GodEyes is not a material slot of its own; it is checked further down as
                        // an emission value on the face slot.
                        foreach (string part in controls.Where(p => p != null && p != "GodEyes"))
                        {
                            var slot = Slot(model, part + "_" + id);
                            // Every part slot must exist on the model and its shadow; only the
                            // view model may lack one.
                            Assert.True(slot != null || model == body.replacementViewModel);
                            // Visibility is 0 for the part just hidden and 1 for every other part.
                            if (slot != null) Assert.Equal(part == controls[bit] && mask != 0 ? 0f : 1f, slot.GetFloat("_JusticeOutfitVisibility"));
                            if (slot != null && model == body.replacementViewModel) viewSlots++;
                        }
                        // For member index 3, bit 4 (mask 16) sets the face slot's god-eyes
                        // emission to 2.5 and any other mask leaves it 0; the view model is
                        // skipped.
                        if (c == 3 && model != body.replacementViewModel)
                            Assert.Equal(mask == 16 ? 2.5f : 0f, Slot(model, "Face_" + id).GetFloat("_JusticeGodEyesEmission"));
                    }
                }
                key++;
            }
        }
        Assert.True(viewSlots > 0); // the arm covers and gauntlets reach the first-person arms
    }

    [Fact]
    public void AHiddenGarmentsSecondaryMotionBonesStopWhileTheHairSwings()
    {
        game.NewRound();
        var player = WearingTests.Wear("Cecilia Immergreen", out var body);
        var motion = body.replacementModel.GetComponent<JusticeSecondaryMotion>();
        var skirt = motion.nodes.Where(n => n.bone.name.StartsWith("Skirt.")).ToArray();
        // The skirt bones count toward the 4 simulated bones, and hiding the skirt drops the count
        // to 2.
        Assert.Equal(4, motion.SimulatedBones);
        Press(Key.F6);
        Assert.Equal(2, motion.SimulatedBones);
        Assert.All(skirt, n => Assert.True(n.outfitHidden));
        var hair = motion.nodes[0];
        player.transform.position += Vector3.forward * 0.5f;
        Engine.RunFrame();
        Engine.RunFrame();
        // Node 0 is taken as hair: it must swing more than 0.5 degrees after the move while every
        // skirt bone stays exactly at rest.
        Assert.True(Quaternion.Angle(hair.restRotation, hair.bone.localRotation) > 0.5f);
        Assert.All(skirt, n => Assert.Equal(n.restRotation, n.bone.localRotation));
        Press(Key.F6);
        Assert.Equal(4, motion.SimulatedBones);
        player.transform.position -= Vector3.forward * 0.5f;
        Engine.RunFrame();
        Engine.RunFrame();
        Assert.All(skirt, n => Assert.True(Quaternion.Angle(n.restRotation, n.bone.localRotation) > 0.5f));
    }

    [Fact]
    public void AKeySetToNoneTypingAMenuOrDeathLeavesTheOutfitAlone()
    {
        game.NewRound();
        var player = WearingTests.Wear("Gigi Murin", out var body);
        var model = body.replacementModel;
        // Binding the same section and key returns the plugin's own entry, so setting it to None
        // takes the hood toggle off F6, and pressing None toggles nothing either.
        var hood = Loaded().Config.Bind("Outfits.GigiMurin", "HoodKey", Key.F6);
        hood.Value = Key.None;
        Press(Key.F6);
        Press(Key.None);
        Assert.Equal(0, Mask(model));
        hood.Value = Key.F6;
        // Each setter turns one blocking state on for a single press and then off again.
        foreach (var set in new System.Action<bool>[] { b => player.isTypingChat = b, b => player.inTerminalMenu = b, b => player.quickMenuManager.isMenuOpen = b })
        {
            set(true);
            Press(Key.F6);
            Assert.Equal(0, Mask(model));
            set(false);
        }
        Press(Key.F7);
        // F7 sets bit 2, the value 4, for this member.
        Assert.Equal(4, Mask(model));
        // The player dies with mask 4 set, so the later presses show that keys neither clear nor
        // add bits after death.
        player.KillPlayer(Vector3.zero);
        Engine.RunFrame();
        Press(Key.F7);
        Press(Key.F6);
        Assert.Equal(4, Mask(model));
    }

    [Fact]
    public void GigisHoodClosesWithHerBlink()
    {
        game.NewRound();
        WearingTests.Wear("Gigi Murin", out var body);
        var face = body.replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => !JusticeInkOutline.IsInk(r));
        int blink = face.sharedMesh.GetBlendShapeIndex("blink");
        bool closed = false, open = false;
        // Stops early once a closed frame has been followed by an open one, or after 420 frames.
        for (int frame = 0; frame < 420 && !(closed && open); frame++)
        {
            Engine.RunFrame();
            bool shut = face.GetBlendShapeWeight(blink) >= 50f;
            foreach (var model in new[] { body.replacementModel, body.replacementModelShadow })
                Assert.Equal(shut ? 0.5f : 0f, Slot(model, "Hood_GigiMurin").GetVector("_BaseColorMap_ST").z);
            // open only becomes true on an open frame seen after a closed one.
            if (shut) closed = true; else open = closed;
        }
        Assert.True(closed && open);
    }

    [Fact]
    public void AnOldConfigWithGigisF8F9DefaultsMovesOnceToF7F8()
    {
        string path = Path.Combine(game.Root, "old-outfits.cfg");
        // An old config that still holds the earlier F8 and F9 defaults and no layout version.
        File.WriteAllText(path, "[Outfits.GigiMurin]\nGauntletsKey = F8\nMaskKey = F9\n");
        try
        {
            var config = new ConfigFile(path, false);
            JusticeOutfitControl.Configure(config);
            Assert.Equal(Key.F7, config.Bind("Outfits.GigiMurin", "GauntletsKey", Key.None).Value);
            Assert.Equal(Key.F8, config.Bind("Outfits.GigiMurin", "MaskKey", Key.None).Value);
            // The migration writes a layout version of 1 into the file.
            Assert.Contains("GigiHotkeyLayoutVersion = 1", File.ReadAllText(path));
            config.Bind("Outfits.GigiMurin", "GauntletsKey", Key.None).Value = Key.F8;
            config.Bind("Outfits.GigiMurin", "MaskKey", Key.None).Value = Key.F9;
            // Reloading after the keys were set back to F8 and F9 keeps them, since the version is
            // already written.
            config = new ConfigFile(path, false);
            JusticeOutfitControl.Configure(config);
            Assert.Equal(Key.F8, config.Bind("Outfits.GigiMurin", "GauntletsKey", Key.None).Value);
            Assert.Equal(Key.F9, config.Bind("Outfits.GigiMurin", "MaskKey", Key.None).Value);
        }
        finally { JusticeOutfitControl.Configure(Loaded().Config); }
    }
}
