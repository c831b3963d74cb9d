using System.Linq;
using JusticeSuit;
using Xunit;
using static Xunit.Assert;
using X = JusticeSuit.JusticeExpression;

public class StoreRulesTests
{
    static JusticeExpressionRecord E(ulong p, byte c, X x, uint rev = 1, ulong gazeId = 0, float gaze = 0f, ulong o = 0) =>
        new JusticeExpressionRecord { PlayerId = p, Owner = o == 0 ? p : o, Character = c, Expression = x, Revision = rev, GazePlayerId = gazeId, GazeWeight = gaze };
    static JusticeOutfitRecord O(ulong p, byte c, byte mask, uint rev = 1) =>
        new JusticeOutfitRecord { PlayerId = p, Character = c, Mask = mask, Revision = rev };

    [Fact]
    public void ExpressionStoreRefusesForeignSendersAndInvalidFaces()
    {
        var s = new JusticeExpressionStore();
        bool A(JusticeExpressionRecord r, ulong sender = 1, double now = 0) => s.Accept(sender, 1, r, now);
        False(A(E(1, 0, X.Happy), 2)); False(A(E(1, 0, X.Happy, o: 2)));
        False(A(E(1, 4, X.Happy))); False(A(E(1, 0, (X)18)));
        False(A(E(1, 0, X.Stars))); False(A(E(1, 3, X.Hearts)));       // stars/hearts: Gigi only
        False(A(E(1, 1, X.Curious)));                                  // no personality for Gigi
        False(A(E(1, 1, X.Hearts, 1, 5, float.NaN))); False(A(E(1, 1, X.Hearts, 1, 5, 1.01f)));
        False(A(E(1, 1, X.Stars, 1, 5, .5f))); False(A(E(1, 1, X.Hearts, 1, 1, .5f)));  // gaze: hearts, not self
        False(A(E(1, 0, X.Happy), 1, double.NaN));
        Empty(s.Snapshot(0));
        True(A(E(1, 1, X.Hearts, 1, 5, 1f))); True(A(E(1, 0, X.ShipCelebrate, 2)));
    }

    [Fact]
    public void ExpressionStoreOrdersRevisionsPerOwner()
    {
        var s = new JusticeExpressionStore();
        True(s.Accept(1, 1, E(7, 0, X.Happy, 2, o: 1), 0));
        False(s.Accept(1, 1, E(7, 0, X.Happy, 1, o: 1), 0));
        False(s.Accept(1, 1, E(7, 0, X.Hurt, 2, o: 1), 0));
        False(s.Accept(1, 1, E(7, 3, X.Happy, 2, o: 1), 0));
        True(s.Accept(1, 1, E(7, 0, X.Happy, 2, o: 1), 0));
        Equal(3u, s.NextRevision(7, 1)); Equal(1u, s.NextRevision(7, 9));
        True(s.Accept(9, 9, E(7, 0, X.Neutral, 1, o: 9), 0));      // a new owner starts over
    }

    [Fact]
    public void ExpressionStoreExpiresAfterFiveSecondsAndOnClockRewind()
    {
        var s = new JusticeExpressionStore();
        s.Accept(3, 3, E(3, 0, X.Happy), 10); s.Accept(1, 1, E(1, 0, X.Hurt), 12);
        True(s.TryGet(3, 15, out _)); False(s.TryGet(3, 15.01, out _)); False(s.TryGet(3, 9.9, out _));
        Equal(new ulong[] { 1, 3 }, s.Snapshot(14).Select(r => r.PlayerId));
        Equal(new ulong[] { 1 }, s.Snapshot(16).Select(r => r.PlayerId));
        Equal(new ulong[] { 3 }, s.Snapshot(11).Select(r => r.PlayerId));
        s.Accept(3, 3, E(3, 0, X.Happy), 16);                      // same content refreshes
        True(s.TryGet(3, 20, out _));
        s.RemoveOwner(3);
        False(s.TryGet(3, 20, out _)); True(s.TryGet(1, 16, out _));
    }

    [Fact]
    public void OutfitStoreRefusesUnauthorizedAndStaleMasks()
    {
        var s = new JusticeOutfitStore();
        False(s.Accept(2, 1, O(1, 0, 1))); False(s.Accept(1, 1, O(1, 2, 2))); False(s.Accept(1, 1, O(1, 4, 0)));
        True(s.Accept(1, 1, O(1, 3, 17, 2)));
        False(s.Accept(1, 1, O(1, 3, 17, 1))); False(s.Accept(1, 1, O(1, 3, 1, 2)));
        True(s.Accept(1, 1, O(1, 3, 17, 2)));
        Equal(17, s.Mask(1, "RaoraPanthera", 9)); Equal(9, s.Mask(1, "GigiMurin", 9)); Equal(9, s.Mask(1, "Nobody", 9));
        True(s.Accept(5, 5, O(1, 3, 4)));                           // another owner takes over
        True(s.TryGet(1, 3, out var r)); Equal(5ul, r.Owner);
    }

    [Fact]
    public void OutfitStoreSnapshotSortsByPlayerThenMemberAndRemovesByOwner()
    {
        var s = new JusticeOutfitStore();
        s.Accept(2, 2, O(2, 1, 1)); s.Accept(1, 1, O(1, 3, 1)); s.Accept(1, 1, O(1, 0, 1));
        Equal(new[] { "1/0", "1/3", "2/1" }, s.Snapshot().Select(r => r.PlayerId + "/" + r.Character));
        s.RemoveOwner(1);
        Equal(new[] { "2/1" }, s.Snapshot().Select(r => r.PlayerId + "/" + r.Character));
    }

    [Fact]
    public void ReactionStoreRefusesInvalidLevelsAndStaleRevisions()
    {
        var s = new JusticeReactionStore();
        JusticeReactionRecord R(ulong p, float t, uint rev = 1, float fear = 0, float enemy = 0, bool feet = false) =>
            new JusticeReactionRecord { PlayerId = p, Owner = p, Talk = t, Fear = fear, Enemy = enemy, Revision = rev, FeetActive = feet };
        False(s.Accept(2, 1, R(1, 0))); False(s.Accept(2, 2, R(1, 0)));
        False(s.Accept(1, 1, R(1, float.NaN))); False(s.Accept(1, 1, R(1, 0, fear: 1.5f))); False(s.Accept(1, 1, R(1, 0, enemy: -.1f)));
        True(s.Accept(4, 4, R(4, .5f, 2)));
        False(s.Accept(4, 4, R(4, .5f, 1))); False(s.Accept(4, 4, R(4, .5f, 2, feet: true)));
        True(s.Accept(4, 4, R(4, .5f, 2))); True(s.Accept(3, 3, R(3, 1f)));
        Equal(new ulong[] { 3, 4 }, s.Snapshot().Select(r => r.PlayerId));
        s.RemoveOwner(4);
        False(s.TryGet(4, out _));
    }

    [Fact]
    public void OutfitProtocolAllowsOnlyEachMembersControlBits()
    {
        for (int c = 0; c < 4; c++)
        {
            int all = (1 << JusticeOutfitProtocol.Controls[c].Length) - 1;
            True(JusticeOutfitProtocol.Valid((byte)c, (byte)all)); False(JusticeOutfitProtocol.Valid((byte)c, (byte)(all + 1)));
        }
        False(JusticeOutfitProtocol.Valid(4, 0)); False(JusticeOutfitProtocol.Authorized(1, 2, 0, 1));
        True(JusticeOutfitProtocol.Matches(0b1011, 0b0011, 0b0011)); False(JusticeOutfitProtocol.Matches(0b1001, 0b0011, 0b0011));
    }
}

public class GigiRulesTests
{
    [Fact]
    public void GigiLootNeedsValueAboveThresholdOncePerKeyPerRound()
    {
        var g = new JusticeGigiRules();
        False(g.NoticeLoot(1, 100, 100, 0, 3.5f)); True(g.NoticeLoot(1, 101, 100, 0, 3.5f));
        True(g.Stars(3.4)); False(g.Stars(3.5));
        False(g.NoticeLoot(1, 500, 100, 10, 3.5f)); False(g.Stars(10));
        g.NewRound(false);
        True(g.NoticeLoot(1, 500, 100, 20, 3.5f));
    }

    [Fact]
    public void GigiShipEntryStarsOncePerRoundWithinWindow()
    {
        var g = new JusticeGigiRules();
        g.Ship(true, true, 0, 3.5f); False(g.Stars(0));             // first call only seeds
        g.Ship(false, false, 1, 3.5f); g.Ship(true, false, 10, 3.5f); g.Ship(true, true, 13, 3.5f);
        True(g.Stars(13.4)); False(g.Stars(13.5));                  // ends at entry + seconds
        g.Ship(false, false, 15, 3.5f); g.Ship(true, true, 20, 3.5f);
        False(g.Stars(20));
        g.NewRound(false);
        g.Ship(true, false, 30, 3.5f); g.Ship(true, true, 33.5, 3.5f);
        False(g.ShipReactionUsed);
        g.NewRound(true); g.Ship(true, true, 40, 3.5f);            // already inside: no entry
        False(g.Stars(40));
    }

    [Fact]
    public void GigiGazeRampsAfterDwellAndResetsOnTargetChange()
    {
        var g = new JusticeGigiRules();
        float N(int key, double now, float delta = .1f, bool ok = true) { g.Near(key, ok, now, delta, 1f, .1f); return g.GazeWeight; }
        N(7, 0); Equal(0f, N(7, .9));
        Equal(.632, N(7, 1), 3);
        Equal(.865, N(7, 1.1, 5f), 3);                              // a long frame steps at most 0.1 s
        Equal(0f, N(8, 1.2)); True(N(8, 2.2) > .5f);
        Equal(0f, N(8, 2.3, ok: false)); Equal(0f, N(8, 2.4));      // dwell restarts
    }

    [Fact]
    public void GigiLadderAndPileLimits()
    {
        bool L(float h, float above) => JusticeGigiRules.Ladder(true, true, true, h, above, 2.5f);
        True(L(.75f, 2.5f)); False(L(.76f, 1)); False(L(0, .25f)); False(L(0, 2.6f));
        False(JusticeGigiRules.Ladder(false, true, true, 0, 1, 2.5f));
        False(JusticeGigiRules.Ladder(true, false, true, 0, 1, 2.5f));
        False(JusticeGigiRules.Ladder(true, true, false, 0, 1, 2.5f));
        True(JusticeGigiRules.Pile(6, 500, 6, 500)); False(JusticeGigiRules.Pile(5, 900, 6, 500)); False(JusticeGigiRules.Pile(9, 499, 6, 500));
    }

    [Fact]
    public void GigiSuitMatchesIgnoringCaseSpacesAndPunctuation()
    {
        var tokens = "Elizabeth Rose Bloodflame; Mori Calliope".Split(';');
        True(JusticeGigiRules.SuitMatches("ELIZABETH-rose_bloodflame (v2)", tokens));
        True(JusticeGigiRules.SuitMatches("MoriCalliope", tokens));
        False(JusticeGigiRules.SuitMatches("Elizabeth", tokens)); False(JusticeGigiRules.SuitMatches(null, tokens));
        False(JusticeGigiRules.SuitMatches("Anything", new[] { "", " ", "--" }));
    }

    [Fact]
    public void ShipPileRuleOpensOnceForThreeAndHalfSecondsAfterEntry()
    {
        var r = new JusticeShipPileRule();
        r.Observe(true, 0); False(r.Open(0));                       // seeds inside: no entry
        r.Observe(false, 1); r.Observe(true, 10);
        False(r.Evaluate(false, 11)); True(r.Evaluate(true, 11));
        True(r.Evaluate(false, 13.4)); False(r.Evaluate(false, 13.5));  // latched for the window
        r.Observe(false, 14); r.Observe(true, 20);
        False(r.Evaluate(true, 20));
        r.Reset(false); r.Observe(true, 30);
        False(r.Open(33.5)); True(r.Evaluate(true, 33));
    }
}

public class SelectionRulesTests
{
    static AttentionCandidate C(int key, AttentionKind kind, float d, bool speaking = false, bool eligible = true) =>
        new AttentionCandidate(key, kind, d, speaking, eligible);
    const AttentionKind P = AttentionKind.Player, En = AttentionKind.Enemy, It = AttentionKind.Item;

    [Fact]
    public void AttentionPrefersSpeakersThenEnemiesThenItemsSkippingBadCandidates()
    {
        var all = new[] { C(1, It, 1), C(2, En, 9), C(3, P, 8, true), C(4, P, .5f), C(5, P, 7, true, false), C(6, P, float.NaN, true), C(7, P, -1, true) };
        Equal(3, new JusticeAttentionSelection().Choose(all, 0));
        Equal(2, new JusticeAttentionSelection().Choose(all.Where(c => c.Key != 3).ToArray(), 0));
        Equal(1, new JusticeAttentionSelection().Choose(new[] { C(8, It, 3), C(1, It, 1), C(4, P, .5f) }, 0));
        var s = new JusticeAttentionSelection();
        Equal(0, s.Choose(new[] { C(4, P, .5f), C(9, En, float.PositiveInfinity) }, 0)); False(s.HasTarget);
    }

    [Fact]
    public void AttentionKeepsSpeakerUntilTimeOrMuchCloserRival()
    {
        var s = new JusticeAttentionSelection();
        s.Choose(new[] { C(1, P, 4, true) }, 0);
        Equal(1, s.Choose(new[] { C(1, P, 4, true), C(2, P, 1, true) }, .6f));
        Equal(1, s.Choose(new[] { C(1, P, 4, true), C(2, P, 2.81f, true) }, .7f));
        Equal(2, s.Choose(new[] { C(1, P, 4, true), C(2, P, 2.79f, true) }, .8f));
    }

    [Fact]
    public void AttentionKeepsFallbackForOneAndHalfSecondsUnlessHigherKind()
    {
        var s = new JusticeAttentionSelection();
        s.Choose(new[] { C(1, It, 4) }, 0);
        Equal(1, s.Choose(new[] { C(1, It, 4), C(2, It, 1) }, 1.4f));
        Equal(1, s.Choose(new[] { C(1, It, 4), C(2, It, 2.81f) }, 1.6f));
        Equal(2, s.Choose(new[] { C(1, It, 4), C(2, It, 2.79f) }, 1.7f));
        Equal(3, s.Choose(new[] { C(2, It, 2.79f), C(3, En, 9) }, 1.8f));
        s.Reset(); False(s.HasTarget);
        Equal(4, s.Choose(new[] { C(3, En, 9), C(4, En, 1) }, 1.9f));   // no hold after Reset
    }

    [Fact]
    public void AttentionHoldsPausedSpeakerForPauseHoldThenFallsBack()
    {
        var s = new JusticeAttentionSelection();
        var silent = new[] { C(1, P, 2), C(2, En, 1) };
        s.Choose(new[] { C(1, P, 2, true), C(2, En, 1) }, 0);
        Equal(1, s.Choose(silent, 1.2f)); Equal(2, s.Choose(silent, 1.3f));
        s.Reset();
        s.Choose(new[] { C(1, P, 2, true) }, 0, 60f);               // hold is capped at 5 s
        Equal(1, s.Choose(silent, 5f, 60f)); Equal(2, s.Choose(silent, 5.1f, 60f));
        True(JusticeAttentionSelection.ActiveSpeech(true, .002f)); False(JusticeAttentionSelection.ActiveSpeech(true, .0019f));
        False(JusticeAttentionSelection.ActiveSpeech(false, 1f)); False(JusticeAttentionSelection.ActiveSpeech(true, float.NaN));
    }

    [Fact]
    public void ExpressionSelectionFollowsPriorityOrder()
    {
        var s = new JusticeExpressionSelection();
        s.PickedUp(500, 0);
        var c = new JusticeExpressionContext { Dead = true, Critical = true, EnemyNear = true, StarEyes = true, HeartEyes = true, Dancing = true };
        Equal(X.Dead, s.Choose(c, 1));
        c.Dead = false; Equal(X.Hurt, s.Choose(c, 1));
        c.Critical = false; Equal(X.Frightened, s.Choose(c, 1));
        c.EnemyNear = false; c.Chased = true; Equal(X.Frightened, s.Choose(c, 1));
        c.Chased = false; c.Fear = true; Equal(X.Frightened, s.Choose(c, 1));
        c.Fear = false; Equal(X.Stars, s.Choose(c, 1));
        c.StarEyes = false; Equal(X.Hearts, s.Choose(c, 1));
        c.HeartEyes = false; Equal(X.Surprised, s.Choose(c, 1)); Equal(X.Happy, s.Choose(c, 3.5));
        c.Dancing = false; Equal(X.Neutral, s.Choose(c, 3.5));
        s.Damage(10); Equal(X.Hurt, s.Choose(c, 11.9)); Equal(X.Neutral, s.Choose(c, 12));
    }

    [Fact]
    public void ExpressionSelectionAlternatesPickupFacesAbove100()
    {
        var s = new JusticeExpressionSelection();
        var c = new JusticeExpressionContext();
        s.PickedUp(100, 0); Equal(X.Neutral, s.Choose(c, 0));
        s.PickedUp(101, 0); Equal(X.Surprised, s.Choose(c, 3.4));
        s.PickedUp(101, 4); Equal(X.VeryHappy, s.Choose(c, 4));
        s.PickedUp(101, 5); Equal(X.Surprised, s.Choose(c, 5));
        s.Damage(6); s.Reset(); Equal(X.Neutral, s.Choose(c, 6));
        s.PickedUp(101, 7); Equal(X.Surprised, s.Choose(c, 7));
    }

    const string Eli = "ElizabethRoseBloodflame", Cec = "CeciliaImmergreen", Rao = "RaoraPanthera";

    [Fact]
    public void PersonalityReplacesOnlyNeutralAndNeverGigi()
    {
        X Sel(string id, JusticePersonalitySignals c, X o = X.Neutral) => JusticePersonalityProfiles.Select(id, o, c);
        var all = new JusticePersonalitySignals { Stunned = true, Seated = true, Music = true, Food = true, Toy = true, Book = true, InterestingScrap = true, FriendCritical = true, FriendVisible = true, Weapon = true, ShipPile = true };
        Equal(X.Neutral, Sel("GigiMurin", all)); Equal(X.Happy, Sel(Eli, all, X.Happy));
        Equal(X.Startled, Sel(Rao, all));
        all.Stunned = false; Equal(X.Protective, Sel(Rao, all));
        all.FriendCritical = false; Equal(X.ShipCelebrate, Sel(Rao, all));
        all.ShipPile = false; Equal(X.Musical, Sel(Rao, all));
        all.Music = false; Equal(X.Curious, Sel(Cec, all)); Equal(X.FoodDelight, Sel(Rao, all));
        Equal(X.Relaxed, Sel(Cec, new() { Food = true })); Equal(X.Neutral, Sel(Eli, new() { Food = true }));
        Equal(X.Relaxed, Sel(Eli, new() { Seated = true, Weapon = true }));
        Equal(X.Determined, Sel(Eli, new() { Weapon = true, FriendVisible = true })); Equal(X.Neutral, Sel(Rao, new() { Weapon = true }));
        Equal(X.Playful, Sel(Rao, new() { FriendVisible = true })); Equal(X.Playful, Sel(Cec, new() { FriendVisible = true }));
        Equal(Rao, JusticePersonalityProfiles.Character("RaoraPanthera(Clone)"));
    }

    [Fact]
    public void PersonalityWeightsOverridePerMemberAndFallBackToBase()
    {
        float W(string id, X x, string shape) => JusticePersonalityProfiles.Weights(id, x).Single(w => w.Shape == "expr_" + shape).Weight;
        Equal(.9f, W(Eli, X.Musical, "laugh")); Equal(.8f, W(Rao, X.Musical, "laugh"));
        Equal(.6f, W(Eli, X.Protective, "worry")); Equal(.85f, W(Cec, X.Protective, "worry"));
        Equal(.45f, W(Cec, X.Playful, "focus")); Equal(.25f, W(Rao, X.Playful, "focus"));
        Equal(JusticePersonalityProfiles.Weights("", X.Curious), JusticePersonalityProfiles.Weights("Unknown", X.Curious));
        Equal(JusticePersonalityProfiles.Weights(null, X.Curious), JusticeExpressionProfiles.Weights(X.Curious));
        Equal(JusticeExpressionProfiles.Weights(X.Hurt), JusticePersonalityProfiles.Weights(Eli, X.Hurt));
        Empty(JusticePersonalityProfiles.Weights(Eli, X.Neutral));
    }

    [Fact]
    public void LodTierUsesHysteresisAroundNearAndFar()
    {
        int T(float d, int prev) => GarneNexLod.SelectTier(d * d, prev, 12f, 25f);
        Equal(0, T(13.5f, 0)); Equal(1, T(13.6f, 0)); Equal(1, T(12.1f, 1)); Equal(0, T(12f, 1)); Equal(0, T(12f, 2));
        Equal(1, T(26.5f, 1)); Equal(2, T(26.6f, 1)); Equal(2, T(25.1f, 2)); Equal(1, T(25f, 2));
    }
}
