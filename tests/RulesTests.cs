/*
 * Tests the rule classes directly with given times and values, without running frames. They cover
 * the three stores that accept shared expression, outfit and reaction records from senders, Gigi's
 * loot, ship, gaze, ladder and pile rules, attention and expression choice, personality mapping
 * and weights, and LOD tier hysteresis. The static usings bring Valid, Controls, Ladder, Pile and
 * SuitMatches into scope unqualified.
 */
using System.Linq;
using JusticeSuit;
using Xunit;
using static Xunit.Assert;
using static JusticeSuit.JusticeGigiRules;
using static JusticeSuit.JusticeOutfitProtocol;
using X = JusticeSuit.JusticeExpression;
using Att = JusticeSuit.JusticeAttentionSelection;
using JP = JusticeSuit.JusticePersonalityProfiles;

public class StoreRulesTests
{
    /// <summary>
    /// The owner defaults to the player when o is 0, so most records are sent by the player they
    /// describe.
    /// </summary>
    static JusticeExpressionRecord E(ulong p, byte c, X x, uint rev = 1, ulong gz = 0, float gw = 0f, ulong o = 0) =>
        new JusticeExpressionRecord { PlayerId = p, Owner = o == 0 ? p : o, Character = c, Expression = x, Revision = rev, GazePlayerId = gz, GazeWeight = gw };
    static JusticeOutfitRecord O(ulong p, byte c, byte mask, uint rev = 1) =>
        new JusticeOutfitRecord { PlayerId = p, Character = c, Mask = mask, Revision = rev };

    [Fact]
    public void ExpressionStoreRefusesForeignSendersAndInvalidFaces()
    {
        var s = new JusticeExpressionStore();
        bool A(JusticeExpressionRecord r, ulong sender = 1, double now = 0) => s.Accept(sender, 1, r, now);
        // Refused cases are a sender other than the player, an owner other than the sender,
        // character 4, and expression value 18.
        False(A(E(1, 0, X.Happy), 2)); False(A(E(1, 0, X.Happy, o: 2))); False(A(E(1, 4, X.Happy))); False(A(E(1, 0, (X)18)));
        False(A(E(1, 0, X.Stars))); False(A(E(1, 3, X.Hearts))); False(A(E(1, 1, X.Curious))); // Gigi: stars/hearts only, nothing past hearts
        // A NaN gaze weight is refused even on an otherwise valid Hearts record.
        False(A(E(1, 1, X.Hearts, 1, 5, float.NaN)));
        False(A(E(1, 1, X.Stars, 1, 5, .5f))); False(A(E(1, 1, X.Hearts, 1, 1, .5f))); // gaze: hearts, not self
        // A NaN clock is refused. A Hearts record gazing at player 5 with weight 1 is accepted,
        // and so is a ShipCelebrate at revision 2.
        False(A(E(1, 0, X.Happy), 1, double.NaN)); True(A(E(1, 1, X.Hearts, 1, 5, 1f))); True(A(E(1, 0, X.ShipCelebrate, 2)));
    }

    [Fact]
    public void ExpressionStoreOrdersRevisionsPerOwner()
    {
        var s = new JusticeExpressionStore();
        bool A(X x, uint rev, byte c = 0) => s.Accept(1, 1, E(7, c, x, rev, o: 1), 0);
        // For player 7 under owner 1, an older revision is refused. The same revision with a
        // different face or character is also refused, while an identical repeat is accepted.
        // NextRevision gives last + 1 (3) for a known owner and 1 for an unknown one.
        True(A(X.Happy, 2)); False(A(X.Happy, 1)); False(A(X.Hurt, 2)); False(A(X.Happy, 2, 3)); True(A(X.Happy, 2));
        Equal(3u, s.NextRevision(7, 1)); Equal(1u, s.NextRevision(7, 9));
        // Owner 9 starts its own revision count, so revision 1 is accepted even though owner 1 is
        // at revision 2.
        True(s.Accept(9, 9, E(7, 0, X.Neutral, 1, o: 9), 0));
    }

    [Fact]
    public void ExpressionStoreExpiresAfterFiveSecondsAndOnClockRewind()
    {
        var s = new JusticeExpressionStore();
        s.Accept(3, 3, E(3, 0, X.Happy), 10); s.Accept(1, 1, E(1, 0, X.Hurt), 12);
        // A record accepted at 10 is readable at 15 but not at 15.01, and not at 9.9, before it
        // arrived.
        True(s.TryGet(3, 15, out _)); False(s.TryGet(3, 15.01, out _)); False(s.TryGet(3, 9.9, out _));
        string Ids(double now) => string.Join(",", s.Snapshot(now).Select(r => r.PlayerId));
        // The snapshot is sorted by player. At 16 player 3 (accepted at 10) has expired, and at 11
        // player 1 (accepted at 12) is not yet visible.
        Equal("1,3", Ids(14)); Equal("1", Ids(16)); Equal("3", Ids(11));
        s.Accept(3, 3, E(3, 0, X.Happy), 16); True(s.TryGet(3, 20, out _)); // same content refreshes
        s.RemoveOwner(3); False(s.TryGet(3, 20, out _)); True(s.TryGet(1, 16, out _));
    }

    [Fact]
    public void OutfitStoreRefusesUnauthorizedAndStaleMasks()
    {
        var s = new JusticeOutfitStore();
        bool A(JusticeOutfitRecord r) => s.Accept(1, 1, r);
        // Refused cases are a sender other than the player, a mask bit outside member 2's
        // controls, and member 4.
        False(s.Accept(2, 1, O(1, 0, 1))); False(A(O(1, 2, 2))); False(A(O(1, 4, 0)));
        // Revision rules match the expression store: older is refused, and the same revision is
        // accepted only with the same mask.
        True(A(O(1, 3, 17, 2))); False(A(O(1, 3, 17, 1))); False(A(O(1, 3, 1, 2))); True(A(O(1, 3, 17, 2)));
        // The member name maps to the stored character, so RaoraPanthera reads member 3's mask of
        // 17. Members with no record and unknown names both get the default given.
        Equal(17, s.Mask(1, "RaoraPanthera", 9)); Equal(9, s.Mask(1, "GigiMurin", 9)); Equal(9, s.Mask(1, "Nobody", 9));
        // O sets no Owner, so the store records it from the sender. A new owner's revision 1
        // replaces owner 1's revision 2.
        True(s.Accept(5, 5, O(1, 3, 4))); True(s.TryGet(1, 3, out var r)); Equal(5ul, r.Owner);
    }

    [Fact]
    public void OutfitStoreSnapshotSortsByPlayerThenMemberAndRemovesByOwner()
    {
        var s = new JusticeOutfitStore();
        s.Accept(2, 2, O(2, 1, 1)); s.Accept(1, 1, O(1, 3, 1)); s.Accept(1, 1, O(1, 0, 1)); s.Accept(3, 3, O(3, 0, 1));
        s.RemoveOwner(3);
        // After removing owner 3, the remaining records sort by player and then by member, giving
        // 1/0, 1/3, 2/1.
        Equal("1/0,1/3,2/1", string.Join(",", s.Snapshot().Select(r => r.PlayerId + "/" + r.Character)));
    }

    [Fact]
    public void ReactionStoreRefusesInvalidLevelsAndStaleRevisions()
    {
        var s = new JusticeReactionStore();
        JusticeReactionRecord R(ulong p, float t, uint rev = 1, float f = 0, float e = 0) =>
            new JusticeReactionRecord { PlayerId = p, Owner = p, Talk = t, Fear = f, Enemy = e, Revision = rev };
        bool A(JusticeReactionRecord r) => s.Accept(r.Owner, r.Owner, r);
        // Both sender arguments must match the record's owner. NaN talk, fear above 1 and a
        // negative enemy level are refused, while a talk level of 1 is accepted.
        False(s.Accept(2, 1, R(1, 0))); False(s.Accept(2, 2, R(1, 0))); False(A(R(1, float.NaN))); False(A(R(1, 0, 1, 1.5f))); False(A(R(1, 0, 1, 0, -.1f)));
        True(A(R(4, .5f, 2))); False(A(R(4, .5f, 1))); False(A(R(4, .6f, 2))); True(A(R(4, .5f, 2))); True(A(R(3, 1f)));
        Equal(new ulong[] { 3, 4 }, s.Snapshot().Select(r => r.PlayerId)); s.RemoveOwner(4); False(s.TryGet(4, out _));
    }

    [Fact]
    public void OutfitProtocolAllowsOnlyEachMembersControlBits()
    {
        for (byte c = 0; c < 4; c++) // one bit per control of that member, none beyond
        {
            // A mask with every control bit of member c set is valid, and the next bit up is not.
            // For example, with 3 controls, 7 passes and 8 fails.
            True(Valid(c, (byte)((1 << Controls[c].Length) - 1))); False(Valid(c, (byte)(1 << Controls[c].Length)));
        }
        False(Valid(4, 0));
    }
}

public class GigiRulesTests
{
    [Fact]
    public void GigiLootNeedsValueAboveThresholdOncePerKeyPerRound()
    {
        var g = new JusticeGigiRules();
        bool L(int key, int value, double now) => g.NoticeLoot(key, value, 100, now, 3.5f);
        // A value of exactly 100 does not trigger loot against a threshold of 100, while 101 does.
        // Stars then last from 0 to just before 3.5.
        False(L(1, 100, 0)); True(L(1, 101, 0)); True(g.Stars(3.4)); False(g.Stars(3.5));
        // The same key is ignored later in the round and noticed again after NewRound.
        False(L(1, 500, 10)); g.NewRound(false); True(L(1, 500, 20));
    }

    [Fact]
    public void GigiShipEntryStarsOncePerRoundWithinWindow()
    {
        var g = new JusticeGigiRules();
        void S(bool inside, bool pile, double now) => g.Ship(inside, pile, now, 3.5f);
        // Already being inside at the first call counts as no entry, so the pile does not trigger.
        g.Ship(true, true, 0, 3.5f); False(g.Stars(0));
        // Entering at 10 and seeing the pile at 13 gives stars until just before 13.5, measured
        // from entry, not from when the pile appeared. A second entry at 20 in the same round
        // gives nothing.
        S(false, false, 1); S(true, false, 10); S(true, true, 13);
        True(g.Stars(13.4)); False(g.Stars(13.5));
        S(false, false, 15); S(true, true, 20); False(g.Stars(20));
        // A pile first seen exactly 3.5 s after entry (30 to 33.5) is too late and leaves the
        // round's reaction unused.
        g.NewRound(false); S(true, false, 30); S(true, true, 33.5); False(g.ShipReactionUsed);
        g.NewRound(true); S(true, true, 40); False(g.Stars(40)); // already inside: no entry
    }

    [Fact]
    public void GigiGazeRampsAfterDwellAndResetsOnTargetChange()
    {
        var g = new JusticeGigiRules();
        float N(int key, double now, float delta = .1f, bool ok = true) { g.Near(key, ok, now, delta, 1f, .1f); return g.GazeWeight; }
        // No weight before the 1 s dwell ends. One 0.1 s step then gives .632 ≈ 1 − e^−1, and a
        // second step gives .865 ≈ 1 − e^−2, so each step closes about 63% of the gap.
        N(7, 0); Equal(0f, N(7, .9)); Equal(.632, N(7, 1), 3);
        Equal(.865, N(7, 1.1, 5f), 3); // a long frame steps at most 0.1 s
        // A new key starts the dwell again from zero. Passing ok as false zeroes the weight and
        // restarts the dwell as well.
        Equal(0f, N(8, 1.2)); True(N(8, 2.2) > .5f);
        Equal(0f, N(8, 2.3, ok: false)); Equal(0f, N(8, 2.4));
    }

    [Fact]
    public void GigiLadderAndPileLimits()
    {
        bool L(float h, float above) => Ladder(true, true, true, h, above, 2.5f);
        // The fourth argument passes up to .75 and fails at .76. The fifth must be above .25 and
        // no more than the 2.5 limit.
        True(L(.75f, 2.5f)); False(L(.76f, 1)); False(L(0, .25f)); False(L(0, 2.6f));
        bool B(bool me, bool other, bool same) => Ladder(me, other, same, 0, 1, 2.5f);
        // All three flags are required.
        False(B(false, true, true)); False(B(true, false, true)); False(B(true, true, false));
        // Both minimums must be met: 6 items and a total of 500.
        True(Pile(6, 500, 6, 500)); False(Pile(5, 900, 6, 500)); False(Pile(9, 499, 6, 500));
    }

    [Fact]
    public void GigiSuitMatchesIgnoringCaseSpacesAndPunctuation()
    {
        var tokens = "Elizabeth Rose Bloodflame; Mori Calliope".Split(';');
        // Case, spaces, hyphens, underscores and a bracketed suffix do not stop a match. A token
        // that is only part of a name is not enough.
        True(SuitMatches("ELIZABETH-rose_bloodflame (v2)", tokens));
        // Tokens that are empty or only punctuation never match.
        False(SuitMatches("Elizabeth", tokens)); False(SuitMatches("Anything", new[] { "", " ", "--" }));
    }

    [Fact]
    public void ShipPileRuleOpensOnceForThreeAndHalfSecondsAfterEntry()
    {
        var r = new JusticeShipPileRule();
        // Being inside at the first observation is not an entry, so nothing opens.
        r.Observe(true, 0); False(r.Open(0));
        r.Observe(false, 1); r.Observe(true, 10);
        // After entering at 10, the rule opens only once a pile is seen. It then stays open
        // without a pile until just before 13.5.
        False(r.Evaluate(false, 11)); True(r.Evaluate(true, 11));
        True(r.Evaluate(false, 13.4)); False(r.Evaluate(false, 13.5));
        r.Observe(false, 14); r.Observe(true, 20); False(r.Evaluate(true, 20));
        // After Reset, Open alone does not open the rule. Evaluate with a pile at 33, within 3.5 s
        // of entering at 30, does.
        r.Reset(false); r.Observe(true, 30); False(r.Open(33.5)); True(r.Evaluate(true, 33));
    }
}

public class SelectionRulesTests
{
    static AttentionCandidate C(int key, AttentionKind kind, float d, bool speaking = false, bool eligible = true) =>
        new AttentionCandidate(key, kind, d, speaking, eligible);
    static int Ch(Att s, float now, params AttentionCandidate[] c) => s.Choose(c, now);
    static AttentionCandidate Sp(int key, float d) => C(key, AttentionKind.Player, d, true);
    const AttentionKind P = AttentionKind.Player, En = AttentionKind.Enemy, It = AttentionKind.Item;

    [Fact]
    public void AttentionPrefersSpeakersThenEnemiesThenItemsSkippingBadCandidates()
    {
        // Speaker 3 at 8 m beats the nearer item, enemy and silent player. An ineligible speaker,
        // a NaN distance and a negative distance are skipped. Without speaker 3 the enemy is
        // chosen over the item.
        var all = new[] { C(1, It, 1), C(2, En, 9), Sp(3, 8), C(4, P, .5f), C(5, P, 7, true, false), Sp(6, float.NaN), Sp(7, -1) };
        Equal(3, Ch(new Att(), 0, all)); Equal(2, Ch(new Att(), 0, all.Where(c => c.Key != 3).ToArray()));
        var s = new Att();
        // Key 0 means no target: a silent player is not chosen, and an enemy at infinite distance
        // is skipped.
        Equal(0, Ch(s, 0, C(4, P, .5f), C(9, En, float.PositiveInfinity))); False(s.HasTarget);
    }

    [Fact]
    public void AttentionKeepsSpeakerUntilTimeOrMuchCloserRival()
    {
        var s = new Att(); var a = Sp(1, 4);
        Ch(s, 0, a);
        // At .6 even a rival at 1 m loses to the held speaker. By .8 a rival at 2.79 m wins, while
        // one at 2.81 m lost at .7, consistent with needing less than 0.7 × 4 = 2.8 m.
        Equal(1, Ch(s, .6f, a, Sp(2, 1))); Equal(1, Ch(s, .7f, a, Sp(2, 2.81f))); Equal(2, Ch(s, .8f, a, Sp(2, 2.79f)));
    }

    [Fact]
    public void AttentionKeepsFallbackForOneAndHalfSecondsUnlessHigherKind()
    {
        var s = new Att(); var a = C(1, It, 4);
        Ch(s, 0, a);
        // The item is held against a closer item through 1.4. After that, the same 2.8 m edge
        // applies.
        Equal(1, Ch(s, 1.4f, a, C(2, It, 1))); Equal(1, Ch(s, 1.6f, a, C(2, It, 2.81f))); Equal(2, Ch(s, 1.7f, a, C(2, It, 2.79f)));
        // An enemy takes over from an item at once, even though it is farther away.
        Equal(3, Ch(s, 1.8f, C(2, It, 2.79f), C(3, En, 9)));
        s.Reset();
        Equal(4, Ch(s, 1.9f, C(3, En, 9), C(4, En, 1))); // no hold after Reset
    }

    [Fact]
    public void AttentionHoldsPausedSpeakerBrieflyAndCountsOnlyAudibleSpeech()
    {
        var s = new Att();
        var silent = new[] { C(1, P, 2), C(2, En, 1) };
        Ch(s, 0, Sp(1, 2), C(2, En, 1));
        // A speaker who goes silent is still chosen 1.2 s later and lost by 1.3 s.
        Equal(1, s.Choose(silent, 1.2f)); Equal(2, s.Choose(silent, 1.3f));
        // Speech counts from an amplitude of .002 upward, and not at all when not speaking or when
        // the amplitude is NaN.
        True(Att.ActiveSpeech(true, .002f)); False(Att.ActiveSpeech(true, .0019f));
        False(Att.ActiveSpeech(false, 1f)); False(Att.ActiveSpeech(true, float.NaN));
    }

    [Fact]
    public void ExpressionSelectionFollowsPriorityOrder()
    {
        // The flags are turned off one at a time to show the order Dead, Hurt, Frightened, Stars,
        // Hearts, pickup Surprised, dancing Happy, and Neutral.
        var s = new JusticeExpressionSelection(); s.PickedUp(500, 0);
        var c = new JusticeExpressionContext { Dead = true, Critical = true, EnemyNear = true, StarEyes = true, HeartEyes = true, Dancing = true };
        Equal(X.Dead, s.Choose(c, 1));
        c.Dead = false; Equal(X.Hurt, s.Choose(c, 1));
        c.Critical = false; Equal(X.Frightened, s.Choose(c, 1));
        c.EnemyNear = false; Equal(X.Stars, s.Choose(c, 1));
        c.StarEyes = false; Equal(X.Hearts, s.Choose(c, 1));
        // The pickup at 0 no longer shows at 3.5, so dancing decides the face.
        c.HeartEyes = false; Equal(X.Surprised, s.Choose(c, 1)); Equal(X.Happy, s.Choose(c, 3.5));
        c.Dancing = false; Equal(X.Neutral, s.Choose(c, 3.5));
        // Damage at 10 shows Hurt until just before 12.
        s.Damage(10); Equal(X.Hurt, s.Choose(c, 11.9)); Equal(X.Neutral, s.Choose(c, 12));
    }

    [Fact]
    public void ExpressionSelectionAlternatesPickupFacesAbove100()
    {
        var s = new JusticeExpressionSelection();
        var c = new JusticeExpressionContext();
        // A value of 100 does not trigger a pickup face. The 101 pickup still shows Surprised at
        // 3.4.
        s.PickedUp(100, 0); Equal(X.Neutral, s.Choose(c, 0));
        s.PickedUp(101, 0); Equal(X.Surprised, s.Choose(c, 3.4));
        // Each pickup above 100 switches the face: Surprised, then VeryHappy, then Surprised.
        s.PickedUp(101, 4); Equal(X.VeryHappy, s.Choose(c, 4));
        s.PickedUp(101, 5); Equal(X.Surprised, s.Choose(c, 5));
        // Reset clears the Hurt from the damage and restarts the switching, so the next pickup is
        // Surprised again.
        s.Damage(6); s.Reset(); Equal(X.Neutral, s.Choose(c, 6));
        s.PickedUp(101, 7); Equal(X.Surprised, s.Choose(c, 7));
    }

    const string Eli = "ElizabethRoseBloodflame", Cec = "CeciliaImmergreen", Rao = "RaoraPanthera";

    [Fact]
    public void PersonalityReplacesOnlyNeutralAndNeverGigi()
    {
        X Sel(string id, JusticePersonalitySignals c, X o = X.Neutral) => JP.Select(id, o, c);
        var all = new JusticePersonalitySignals { Stunned = true, FriendCritical = true, ShipPile = true, Music = true, Book = true, Food = true, Seated = true, Weapon = true, FriendVisible = true };
        // Gigi always keeps the original face, and a non-Neutral face passes through unchanged.
        // For Raora, turning signals off one at a time shows the order Startled, Protective,
        // ShipCelebrate, Musical, and then the member-specific results below.
        Equal(X.Neutral, Sel("GigiMurin", all)); Equal(X.Happy, Sel(Eli, all, X.Happy)); Equal(X.Startled, Sel(Rao, all));
        all.Stunned = false; Equal(X.Protective, Sel(Rao, all));
        all.FriendCritical = false; Equal(X.ShipCelebrate, Sel(Rao, all));
        all.ShipPile = false; Equal(X.Musical, Sel(Rao, all));
        all.Music = false; Equal(X.Curious, Sel(Cec, all)); Equal(X.FoodDelight, Sel(Rao, all));
        // The same signals can mean different faces per member. Food alone relaxes Cecilia but
        // leaves Elizabeth Neutral.
        Equal(X.Relaxed, Sel(Cec, new() { Food = true })); Equal(X.Neutral, Sel(Eli, new() { Food = true }));
        // Seated wins over Weapon for Elizabeth. Weapon together with a visible friend makes her
        // Determined.
        Equal(X.Relaxed, Sel(Eli, new() { Seated = true, Weapon = true }));
        Equal(X.Determined, Sel(Eli, new() { Weapon = true, FriendVisible = true })); Equal(X.Neutral, Sel(Rao, new() { Weapon = true }));
        Equal(X.Playful, Sel(Rao, new() { FriendVisible = true })); Equal(X.Playful, Sel(Cec, new() { FriendVisible = true }));
    }

    [Fact]
    public void PersonalityWeightsOverridePerMemberAndFallBackToBase()
    {
        float W(string id, X x, string shape) => JP.Weights(id, x).Single(w => w.Shape == "expr_" + shape).Weight;
        // The laugh weight for Musical is .9 for Elizabeth and .8 for Raora.
        Equal(.9f, W(Eli, X.Musical, "laugh")); Equal(.8f, W(Rao, X.Musical, "laugh"));
        Equal(.45f, W(Cec, X.Playful, "focus"));
        // An unknown member falls back to the base profile, as does Elizabeth's Hurt. Neutral has
        // no weights.
        Equal(JP.Weights("Unknown", X.Curious), JusticeExpressionProfiles.Weights(X.Curious));
        Equal(JusticeExpressionProfiles.Weights(X.Hurt), JP.Weights(Eli, X.Hurt)); Empty(JP.Weights(Eli, X.Neutral));
    }

    [Fact]
    public void LodTierUsesHysteresisAroundNearAndFar()
    {
        // The first argument is squared distance. Moving away, the tier rises only once the
        // distance passes somewhere between 13.5 and 13.6 m (near threshold 12) or between 26.5
        // and 26.6 m (far threshold 25). Moving back, it drops only at or below 12 or 25, so a
        // player moving around an edge does not flip tiers every frame.
        int T(float d, int prev) => GarneNexLod.SelectTier(d * d, prev, 12f, 25f);
        Equal(0, T(13.5f, 0)); Equal(1, T(13.6f, 0)); Equal(1, T(12.1f, 1)); Equal(0, T(12f, 1));
        Equal(1, T(26.5f, 1)); Equal(2, T(26.6f, 1)); Equal(2, T(25.1f, 2)); Equal(1, T(25f, 2));
    }
}
