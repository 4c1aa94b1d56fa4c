/*
 * Harmony patches that join the game's cursor to DeckKnifeController: hover on any card is passed
 * on for the target marker, and a click on a board card, a player slot holding a card, or a deck
 * review card is offered to the controller as a cut. A click that starts a cut skips the game's
 * own handling of it.
 */
using DiskCardGame;
using HarmonyLib;

namespace DeckKnifeMod
{
    [HarmonyPatch(typeof(Card), "OnCursorEnter")]
    internal static class CardCursorEnterPatch
    {
        private static void Postfix(Card __instance)
        {
            if (DeckKnifeController.Instance != null) DeckKnifeController.Instance.OnCardHoverEnter(__instance);
        }
    }

    [HarmonyPatch(typeof(Card), "OnCursorExit")]
    internal static class CardCursorExitPatch
    {
        private static void Postfix(Card __instance)
        {
            if (DeckKnifeController.Instance != null) DeckKnifeController.Instance.OnCardHoverExit(__instance);
        }
    }

    /// <summary>Each prefix returns false, skipping the game's handling, only when a cut started.</summary>
    [HarmonyPatch(typeof(PlayableCard), "OnCursorSelectStart")]
    internal static class PlayableCardSelectPatch
    {
        private static bool Prefix(PlayableCard __instance)
        {
            return DeckKnifeController.Instance == null || !DeckKnifeController.Instance.TryCutBoardCard(__instance);
        }
    }

    [HarmonyPatch(typeof(CardSlot), "OnCursorSelectStart")]
    internal static class CardSlotSelectPatch
    {
        private static bool Prefix(CardSlot __instance)
        {
            if (DeckKnifeController.Instance == null || !__instance.IsPlayerSlot || __instance.Card == null) return true;
            return !DeckKnifeController.Instance.TryCutBoardCard(__instance.Card);
        }
    }

    [HarmonyPatch(typeof(SelectableCard), "OnCursorSelectStart")]
    internal static class SelectableCardSelectPatch
    {
        private static bool Prefix(SelectableCard __instance)
        {
            return DeckKnifeController.Instance == null || !DeckKnifeController.Instance.TryCutReviewCard(__instance);
        }
    }
}
