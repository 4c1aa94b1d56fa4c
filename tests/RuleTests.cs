// The rules the jobs rest on: which board cards come back to the hand on death, and the knife
// model turned tip down.
using System;
using System.Linq;
using DiskCardGame;
using UnityEngine;
using Xunit;

/// <summary>
/// Each case gives the board Wolf one test behaviour and one rulebook entry, then checks whether
/// cutting it sends the card to the hand or to the deck.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Draws a card with the same name as the card it sits on, which counts as returning to hand.
    /// </summary>
    private class SelfCopyDrawer : DrawCreatedCard
    {
        public override Ability Ability => Ability.None;
        protected override CardInfo CardToDraw => new CardInfo { name = "Wolf" };
    }

    /// <summary>
    /// Draws a different card (Bone), so the cut card goes to the deck.
    /// </summary>
    private class OtherCardDrawer : DrawCreatedCard
    {
        public override Ability Ability => Ability.None;
        protected override CardInfo CardToDraw => new CardInfo { name = "Bone" };
    }

    private class DeathSigil : AbilityBehaviour
    {
        public override Ability Ability => Ability.None;
        public override bool RespondsToDie(bool wasSacrifice, PlayableCard killer) => true;
    }

    /// <summary>
    /// Has no rulebook text, so only its type name can send it to the hand.
    /// </summary>
    private class UnkillableSigil : DeathSigil { }

    /// <summary>
    /// Its rulebook text promises a return, but it doesn't respond to death, so the card goes to
    /// the deck.
    /// </summary>
    private class SilentReturnToHand : AbilityBehaviour
    {
        public override Ability Ability => Ability.None;
    }

    [Theory]
    [InlineData(typeof(SelfCopyDrawer), null, true)]
    [InlineData(typeof(OtherCardDrawer), null, false)]
    [InlineData(typeof(UnkillableSigil), null, true)]
    [InlineData(typeof(SilentReturnToHand), "When this perishes, return it to your hand.", false)]
    [InlineData(typeof(DeathSigil), "When this perishes, return it to your hand.", true)]
    [InlineData(typeof(DeathSigil), "死亡时，将其返回手牌。", true)]
    [InlineData(typeof(DeathSigil), "When this dies, gain a bone.", false)]
    public void DeathReturn_ByBehaviourTypeNameAndRulebook(Type behaviour, string rulebook, bool toHand)
    {
        var host = Game.Battle();
        // Every test behaviour reports Ability.None, so this entry gives each one its rulebook
        // text.
        AbilitiesUtil.AllData.Add(new AbilityInfo { ability = Ability.None, rulebookName = "Sigil", rulebookDescription = rulebook });
        Game.BoardCard("Wolf").gameObject.AddComponent(behaviour);

        host.Do("key K", "point card Wolf", "click");

        Assert.Equal(toHand ? new[] { "Wolf" } : new string[0], Game.Names(PlayerHand.Instance.CardsInHand.Select(c => c.Info)));
        // A card that isn't returned to the hand joins the deck's existing card, which makes two.
        Assert.Equal(toHand ? 1 : 2, CardDrawPiles3D.Instance.Deck.Cards.Count);
    }

    [Fact]
    public void KnifeModel_LoadedFromResources_TurnedTipDownAndStripped()
    {
        var host = Game.Start("load");
        // A knife lying along X: a wide handle at -X, a narrow tip at +X.
        var prefab = new GameObject("TrapperKnife");
        // Eight vertices: the handle at x = -0.5 with a half-width of 0.1, and the tip at x = 0.5
        // with a half-width of 0.01.
        prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            vertices = new[] { -1, 1 }.SelectMany(s => new[]
            {
                new Vector3(-0.5f, 0.1f * s, 0.1f), new Vector3(-0.5f, 0.1f * s, -0.1f),
                new Vector3(0.5f, 0.01f * s, 0.01f), new Vector3(0.5f, 0.01f * s, -0.01f)
            }).ToArray()
        };
        prefab.AddComponent<BoxCollider>();
        prefab.SetActive(false);
        // The prefab is registered under the path the plug-in loads from, before review builds the
        // knife.
        ResourceBank.Add("Prefabs/Items/TrapperKnife", prefab);
        host.Do("card Wolf", "review");

        Transform pivot = Game.Knife.transform.Find("DeckKnife_Pivot");
        MeshFilter model = pivot.GetComponentsInChildren<MeshFilter>(true).Single();
        Matrix4x4 toPivot = pivot.worldToLocalMatrix * model.transform.localToWorldMatrix;
        // In pivot space the tip maps to y = 0 and the handle to y = 1, so the unit-long blade
        // stands upright with its tip down.
        Assert.Equal(0f, toPivot.MultiplyPoint3x4(new Vector3(0.5f, 0f, 0f)).y, 3);
        Assert.Equal(1f, toPivot.MultiplyPoint3x4(new Vector3(-0.5f, 0f, 0f)).y, 3);
        // The copied model keeps no collider.
        Assert.Empty(pivot.GetComponentsInChildren<Collider>(true));
    }

    [Fact]
    public void LeavingTheBattle_HidesAndDisarms()
    {
        var host = Game.Battle();
        host.Do("key K", "endbattle");
        Assert.False(Game.Armed);
        Assert.Null(Game.Knife);
        // Outside both battle and review, K no longer arms.
        host.Do("key K");
        Assert.False(Game.Armed);
    }
}
