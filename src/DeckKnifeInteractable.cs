/*
 * Forwards clicks and pointer enter or exit on this object to the controller singleton, and
 * chooses the cursor from the controller's cutting-mode flag.
 */
using UnityEngine;
using DiskCardGame;
using HarmonyLib;

namespace DeckKnifeMod
{
    public class DeckKnifeInteractable : MainInputInteractable
    {
        public override CursorType CursorType
        {
            get
            {
                // Without a controller, the cursor is Silverhand, as when cutting mode is off.
                if (DeckKnifeController.Instance != null && DeckKnifeController.Instance.IsCuttingMode)
                {
                    return CursorType.HotHand;
                }
                return CursorType.Silverhand;
            }
        }

        protected override void OnCursorSelectStart()
        {
            // The null-conditional calls quietly drop input while no controller instance exists.
            DeckKnifeController.Instance?.OnKnifeClicked();
        }

        protected override void OnCursorEnter()
        {
            DeckKnifeController.Instance?.OnKnifeHover(true);
        }

        protected override void OnCursorExit()
        {
            DeckKnifeController.Instance?.OnKnifeHover(false);
        }
    }
}
