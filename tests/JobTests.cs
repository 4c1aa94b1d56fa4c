// One test a job, through the plug-in as BepInEx loads it, with input passed on by the host.
using System.IO;
using System.Linq;
using DeckKnifeMod;
using DiskCardGame;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test builds a new host in its own temp folder through Game, then reads process-wide
/// singletons such as DeckKnifeController.Instance and GameObject.Find, which is why the assembly
/// runs tests one at a time.
/// </summary>
public class JobTests
{
    [Fact]
    public void Load_BindsConfigFromCfgAppliesPatchesAndCreatesController()
    {
        // The cfg lines must come before "load" so that the bound entries pick them up; the vector
        // offset is written as JSON with x, y and z.
        Game.Start("cfg General MinDeckSize 7", "cfg Visual DeckKnifeOffset {\"x\":2.5,\"y\":0,\"z\":-1}", "load");

        Assert.Equal(7, Plugin.MinDeckSize.Value);
        // Comparing ToString output checks the vector to two decimals, not with exact float
        // equality.
        Assert.Equal(new Vector3(2.5f, 0f, -1f).ToString(), Plugin.DeckKnifeOffset.Value.ToString());
        // No cfg line sets the hotkey, so K is the value load falls back to.
        Assert.Equal(KeyCode.K, Plugin.ToggleHotkey.Value);
        // GetPatchInfo gives null for a method with no Harmony patch, so a non-null result shows
        // that the card click handler was patched.
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(SelectableCard), "OnCursorSelectStart")));
        Assert.NotNull(DeckKnifeController.Instance);
    }

    [Fact]
    public void ReviewPlacement_BesideRightmostCard_HiddenWhenViewLeaves()
    {
        var host = Game.Review();

        // The knife sits one unit to the right of the last review card and 0.04 below it, on the
        // same z.
        Vector3 rightmost = Host.ReviewCards().Last().transform.position;
        Assert.Equal(new Vector3(rightmost.x + 1f, rightmost.y - 0.04f, rightmost.z).ToString(), Game.Knife.transform.position.ToString());

        host.Do("view MapDefault");
        // Once the view leaves deck review, the knife object is gone, so Find returns null.
        Assert.Null(Game.Knife);
    }

    [Fact]
    public void BattlePlacement_BesideRightmostOpponentSlot_ThenBell_ThenBoard()
    {
        var host = Game.Battle();
        Assert.Equal("(3.20, -0.04, 1.00)", Game.Knife.transform.position.ToString());

        host.Do("view MapDefault");
        // The view is moved away before the slots are destroyed, and the wait lets frames pass so
        // that returning to Default places the knife again without them.
        foreach (CardSlot slot in BoardManager.Instance.OpponentSlotsCopy) Object.Destroy(slot.gameObject);
        host.Do("wait 0.3s", "view Default");
        // Bell (3, 0, -1) + offset (1.4, 0, 0), clear of every slot.
        Assert.Equal("(4.40, -0.04, -1.00)", Game.Knife.transform.position.ToString());

        host.Do("view MapDefault");
        Object.Destroy(Object.FindObjectOfType<CombatBell3D>().gameObject);
        host.Do("wait 0.3s", "view Default");
        // With the bell gone as well, the result is the bell offset (1.4, 0, 0) applied at the
        // origin, with the same 0.04 drop.
        Assert.Equal("(1.40, -0.04, 0.00)", Game.Knife.transform.position.ToString());
    }

    [Fact]
    public void BattlePlacement_NudgedOffSlots()
    {
        Game.Battle("cfg Visual BellKnifeOffset {\"x\":0.5,\"y\":0,\"z\":0}");

        // From (2.3, 1) near opponent slot (1.8, 1): one step of (-0.28, 0, 0.25) per overlapping slot
        // and pass, four passes at most: here all four are needed.
        Vector3 p = Game.Knife.transform.position;
        // Distance is measured in the X-Z plane only, so height plays no part in the 0.95
        // clearance.
        Assert.True(BoardManager.Instance.AllSlots.All(s =>
            new Vector2(p.x - s.transform.position.x, p.z - s.transform.position.z).magnitude >= 0.95f));
        // Four steps give x = 2.3 - 1.12 = 1.18 and z = 1 + 1.0 = 2.0, checked to three decimals.
        Assert.Equal(2.3f - 0.28f * 4, p.x, 3);
        Assert.Equal(1f + 0.25f * 4, p.z, 3);
    }

    [Fact]
    public void ArmAndDisarm()
    {
        var host = Game.Review();
        // Clicking the knife arms cutting and turns the cursor into a crosshair, and a second
        // click on it disarms.
        host.Do("point knife", "click");
        Assert.True(Game.Armed);
        Assert.Equal(CursorType.Crosshair, InteractionCursor.Instance.MainCursorType);
        host.Do("click");
        Assert.False(Game.Armed);

        // Each of the four cancel inputs has to disarm on its own after K re-arms.
        foreach (string cancel in new[] { "rightclick", "key Escape", "button B", "button X" })
        {
            host.Do("key K");
            Assert.True(Game.Armed);
            host.Do(cancel);
            Assert.False(Game.Armed);
        }

        // A click that hits nothing while armed disarms.
        host.Do("key K", "point nothing", "click");
        Assert.False(Game.Armed);
    }

    [Fact]
    public void ArmRefusedInReviewAtMinDeckSize()
    {
        // With four cards and a minimum of four, the deck can't lose a card, so K does nothing.
        var host = Game.Review("cfg General MinDeckSize 4");
        host.Do("key K");
        Assert.False(Game.Armed);
    }

    [Fact]
    public void Hover_MarksValidTargetWhileArmed_ExitClears()
    {
        var host = Game.Battle();
        host.Do("point card Wolf");
        Assert.False(Host.Marked(Game.BoardCard("Wolf")));

        // Bat is an opponent card and stays unmarked while armed; only the player's Wolf counts as
        // a target.
        host.Do("point nothing", "key K", "point card Bat");
        Assert.False(Host.Marked(Game.BoardCard("Bat")));
        host.Do("point card Wolf");
        Assert.True(Host.Marked(Game.BoardCard("Wolf")));
        host.Do("point nothing");
        Assert.False(Host.Marked(Game.BoardCard("Wolf")));
    }

    [Fact]
    public void BoardCut_ReturnsCardsWhereTheyBelong()
    {
        var host = Game.Start("cfg General KeepActiveAfterCut true", "load", "card Wolf", "card Cat ability=DrawCopyOnDeath",
            "card Boulder trait=Terrain", "battle", "place Wolf 0", "place Squirrel 1", "place Cat 2", "place Boulder 3");
        var piles = CardDrawPiles3D.Instance;
        int clicksHandledByGame = 0;
        Game.BoardCard("Wolf").CursorSelectStarted += _ => clicksHandledByGame++;

        host.Do("key K", "point card Wolf", "click");
        Assert.Null(BoardManager.Instance.PlayerSlotsCopy[0].Card);
        // The cut Wolf is added to the end of the draw deck, the game's own click handler never
        // runs, and KeepActiveAfterCut keeps the knife armed.
        Assert.Equal(new[] { "Wolf", "Cat", "Boulder", "Wolf" }, Game.Names(piles.Deck.Cards));
        Assert.Equal(4, piles.Pile.NumCards);
        Assert.Equal(0, clicksHandledByGame);
        Assert.True(Game.Armed);

        // Slot 1 holds the Squirrel, which goes to the side deck; Cat, with DrawCopyOnDeath, goes
        // to the hand; the Terrain Boulder goes nowhere, so the deck stays at four.
        host.Do("point slot 1", "click", "point card Cat", "click", "point card Boulder", "click");
        Assert.Equal(11, piles.SideDeck.Cards.Count);
        Assert.Equal(new[] { "Cat" }, Game.Names(PlayerHand.Instance.CardsInHand.Select(c => c.Info)));
        Assert.Equal(4, piles.Deck.Cards.Count);
        Assert.All(BoardManager.Instance.PlayerSlotsCopy, s => Assert.Null(s.Card));
    }

    [Fact]
    public void BoardCut_DisarmsWithoutKeepActive_AndGameHandlesClicksWhenNotCutting()
    {
        var host = Game.Battle();
        int clicksHandledByGame = 0;
        Game.BoardCard("Wolf").CursorSelectStarted += _ => clicksHandledByGame++;

        host.Do("point card Wolf", "click");
        Assert.Equal(1, clicksHandledByGame);
        // The cursor is still on Wolf, so arming and clicking cuts it at once, and without
        // KeepActiveAfterCut the cut also disarms.
        host.Do("key K", "click");
        Assert.False(Game.Armed);
        Assert.Equal(1, clicksHandledByGame);
        Assert.Null(BoardManager.Instance.PlayerSlotsCopy[0].Card);
    }

    [Fact]
    public void ReviewCut_RemovesMatchingEntry_GrantsBoon_Saves_Reflows_DisarmsAtMinimum()
    {
        var host = Game.Review("cfg General KeepActiveAfterCut true");
        CardInfo plainStoat = host.Deck.Cards[2];
        // The review card now carries a clone of the attack=1 Stoat rather than the deck's own
        // object, so the cut must find the deck entry by its contents; the plain Stoat object is
        // what remains.
        Game.ReviewCard("Stoat").Info = (CardInfo)host.Deck.Cards[1].Clone();

        host.Do("key K", "point review Stoat", "click");

        Assert.Equal(new[] { "Wolf", "Stoat", "Goat" }, Game.Names(host.Deck.Cards));
        Assert.Same(plainStoat, host.Deck.Cards[1]);
        Assert.Equal(new[] { BoonData.Type.SingleStartingBone }, host.Deck.Boons);
        Assert.Equal(new[] { "card Wolf", "card Stoat", "card Goat", "boon SingleStartingBone" },
            File.ReadAllLines(SaveManager.SaveFilePath));
        // The three remaining cards are laid out again 1.2 apart, centred on zero.
        Assert.Equal(new[] { "-1.20", "0.00", "1.20" },
            Host.ReviewCards().Select(c => c.transform.localPosition.x.ToString("F2")).ToArray());
        // Even with KeepActiveAfterCut set, reaching MinDeckSize 3 disarms.
        Assert.False(Game.Armed);
    }

    [Theory]
    [InlineData("Goat", "true", "false", BoonData.Type.StartingBones)]
    [InlineData("Wolf", "true", "true", BoonData.Type.StartingBones)]
    [InlineData("Wolf", "false", "true", null)]
    public void ReviewCut_BoonRules(string card, string grant, string always, BoonData.Type? boon)
    {
        // Goat, or any card when AlwaysGrantMajorBoneBoon is on, earns StartingBones; with
        // GrantBoonOnCut off, no boon is given even when the other setting is on.
        var host = Game.Review("cfg General GrantBoonOnCut " + grant, "cfg General AlwaysGrantMajorBoneBoon " + always);
        host.Do("key K", "point review " + card, "click");

        Assert.Equal(3, host.Deck.Cards.Count);
        Assert.Equal(boon.HasValue ? new[] { boon.Value } : new BoonData.Type[0], host.Deck.Boons);
    }
}
