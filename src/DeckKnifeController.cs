/*
 * Puts a knife on the game table that the player arms and then uses to destroy a card. One
 * persistent controller checks each frame whether the knife may appear, which is in deck review or
 * in an active battle in an allowed view. It places the knife beside the rightmost review card or
 * the rightmost opponent slot, and a click or the hotkey toggles cut mode. In cut mode, hover
 * calls mark valid targets, and TryCutBoardCard or TryCutReviewCard start a coroutine that stabs,
 * burns and dissolves the card. A board card then goes back to the draw pile, side deck or hand; a
 * review card is removed from the saved deck, optionally adding a boon. IsAnimatingCut blocks new
 * input for the whole coroutine, and ExitCutMode clears the cursor and the target markers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DiskCardGame;
using HarmonyLib;
using Pixelplacement;
using UnityEngine;

namespace DeckKnifeMod
{
    /// <summary>
    /// Works as a single component on one GameObject that survives scene loads. All state below
    /// belongs to that one instance, and Update, LateUpdate and the public hover and cut methods
    /// all read and change it.
    /// </summary>
    public class DeckKnifeController : MonoBehaviour
    {
        /// <summary>
        /// Set by EnsureInstance or by Awake. The first instance to register stays, and any later
        /// one destroys its own GameObject in Awake.
        /// </summary>
        public static DeckKnifeController Instance { get; private set; }
        /// <summary>
        /// True from EnterCutMode until ExitCutMode. While it is true, Update keeps the crosshair
        /// forced, and LateUpdate disarms on any left click that misses both the knife and a valid
        /// target.
        /// </summary>
        public bool IsCuttingMode { get; private set; }
        /// <summary>
        /// True for the whole of ExecuteCutCoroutine. Every input entry point returns early while
        /// it is set, so a second cut cannot start during an animation.
        /// </summary>
        public bool IsAnimatingCut { get; private set; }

        /// <summary>
        /// Root object holding the click collider, the interactable and the accent light. It is
        /// built once by EnsureKnifeModel and kept across scene loads. Update uses its active flag
        /// to decide whether placement needs another attempt.
        /// </summary>
        private GameObject _knifeRoot;
        /// <summary>
        /// Pivot that holds the model under the root. Its local Y is used as a lift: 0.06 on hover,
        /// 0.18 while armed, and back to zero on exit.
        /// </summary>
        private GameObject _knifeVisual;
        private DeckKnifeInteractable _interactable;
        /// <summary>
        /// The card currently showing the sacrifice marker because of hover. It is tracked so the
        /// marker can be taken off when another card is hovered or cut mode ends.
        /// </summary>
        private Card _hoveredCard;
        /// <summary>
        /// Mode last passed to RefreshPlacement. After a cut, it decides whether the knife is
        /// placed again next to the review cards.
        /// </summary>
        private bool _inDeckReview;
        /// <summary>
        /// Frame on which cut mode began. LateUpdate ignores left clicks on that frame, so the
        /// click that armed the knife cannot also count as a miss and disarm it.
        /// </summary>
        private int _cutModeEnteredFrame;
        /// <summary>
        /// Throttle in unscaled time. A hidden knife tries to place itself at most once every 0.25
        /// s, so time scale changes do not affect it.
        /// </summary>
        private float _nextAutoRefreshTime;

        /// <summary>
        /// Reflection handles to non-public members of game classes, looked up once through
        /// Harmony's AccessTools. Each can be null if the member is not found, so every use below
        /// goes through ?. or a null check.
        /// </summary>
        private static readonly FieldInfo DisplayedCardsField =
            AccessTools.Field(typeof(SelectableCardArray), "displayedCards");
        private static readonly FieldInfo DeckReviewCardArrayField =
            AccessTools.Field(typeof(DeckReviewSequencer), "cardArray");
        private static readonly MethodInfo GetCardPosRotMethod =
            AccessTools.Method(typeof(SelectableCardArray), "GetCardPositionAndRotation");
        private static readonly MethodInfo GetNumRowsMethod =
            AccessTools.Method(typeof(SelectableCardArray), "GetNumRows");
        /// <summary>
        /// Getter for DrawCreatedCard's CardToDraw. It is used only to tell whether a behaviour
        /// that draws on death would draw a copy of the dying card itself.
        /// </summary>
        private static readonly MethodInfo CardToDrawGetter =
            AccessTools.PropertyGetter(typeof(DrawCreatedCard), "CardToDraw");
        /// <summary>
        /// These two marker fields are only read, to learn whether the card's animation controller
        /// already holds native marker objects.
        /// </summary>
        private static readonly FieldInfo SacrificeMarkerField =
            AccessTools.Field(typeof(CardAnimationController), "sacrificeMarker");
        private static readonly FieldInfo SacrificeHoverMarkerField =
            AccessTools.Field(typeof(CardAnimationController), "sacrificeHoveringMarker");

        /// <summary>
        /// Picks the path after the burn. A board card goes back to a battle pile or the hand. A
        /// review card is removed from the saved deck.
        /// </summary>
        private enum CutTargetKind
        {
            BoardCard,
            ReviewCard
        }

        /// <summary>
        /// Creates the controller on first call and does nothing afterwards. DontDestroyOnLoad
        /// keeps the object alive through scene changes.
        /// </summary>
        public static void EnsureInstance()
        {
            if (Instance != null) return;
            var go = new GameObject("DeckKnifeMod_Controller");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<DeckKnifeController>();
        }

        private void Awake()
        {
            // Guards against a second component added by other means: the extra copy destroys its
            // own GameObject and leaves Instance unchanged.
            if (Instance != null && Instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        /// <summary>
        /// Handles three things each frame: keeping the knife visible or hidden to match the
        /// context, the toggle hotkey, and cancel input while armed.
        /// </summary>
        private void Update()
        {
            // While a cut animates, visibility and placement are left alone so the knife does not
            // vanish mid-animation. The hotkey still reaches OnKnifeClicked, which ignores it in
            // that state.
            if (!IsAnimatingCut)
            {
                if (CanUseKnifeInCurrentContext())
                {
                    // Only a missing or hidden knife is placed again here. A visible knife keeps
                    // its position until RefreshPlacement is called again, for example at the end
                    // of a review cut.
                    if (_knifeRoot == null || !_knifeRoot.activeSelf)
                    {
                        // Example: a knife hidden at t=10.00 tries placement at 10.00, and if that
                        // fails it tries again at 10.25, 10.50 and so on until a placement
                        // succeeds.
                        if (Time.unscaledTime >= _nextAutoRefreshTime)
                        {
                            _nextAutoRefreshTime = Time.unscaledTime + 0.25f;
                            bool inReview = ViewManager.Instance != null &&
                                            ViewManager.Instance.CurrentView == View.DeckReview;
                            RefreshPlacement(inReview);
                        }
                    }
                }
                else if (_knifeRoot != null && _knifeRoot.activeSelf)
                {
                    // Leaving a valid context hides the knife and disarms it. The return skips the
                    // hotkey and cancel handling for this frame.
                    _knifeRoot.SetActive(false);
                    if (IsCuttingMode) ExitCutMode();
                    return;
                }
            }

            // The hotkey goes through the same path as a click on the knife: it arms when idle and
            // disarms when armed.
            if (Input.GetKeyDown(Plugin.ToggleHotkey.Value) && CanUseKnifeInCurrentContext())
            {
                OnKnifeClicked();
            }

            if (IsCuttingMode && !IsAnimatingCut)
            {
                // Right click, Escape, or the B or X buttons cancel cut mode without a cut.
                if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape) ||
                    InputButtons.GetButtonDown(Button.B) || InputButtons.GetButtonDown(Button.X))
                {
                    ExitCutMode();
                    return;
                }

                // The context can change while armed, for example when the view leaves deck review
                // or the battle ends, so the knife is disarmed as soon as the check fails.
                if (!CanUseKnifeInCurrentContext())
                {
                    ExitCutMode();
                    return;
                }

                if (InteractionCursor.Instance != null)
                {
                    // The cursor is forced again only when something else cleared the forced
                    // cursor or changed its type, so the call does not repeat every frame.
                    if (!InteractionCursor.Instance.CursorTypeIsForced ||
                        InteractionCursor.Instance.MainCursorType != CursorType.Crosshair)
                    {
                        InteractionCursor.Instance.ForceCursorType(CursorType.Crosshair);
                    }
                }
            }
        }

        /// <summary>
        /// Disarms when a left click lands on neither the knife nor a valid target. Clicks on valid
        /// targets are left to TryCutBoardCard and TryCutReviewCard, and clicks on the knife to
        /// OnKnifeClicked.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsCuttingMode || IsAnimatingCut) return;
            if (!Input.GetMouseButtonDown(0)) return;
            // Skips the frame on which cut mode was entered, so the arming click is not treated as
            // a miss.
            if (Time.frameCount <= _cutModeEnteredFrame) return;

            var clicked = InteractionCursor.Instance != null
                ? InteractionCursor.Instance.CurrentInteractable
                : null;
            bool clickedKnife = clicked == _interactable;
            // The interactable under the cursor may be a card or a child object of one, so the
            // enclosing Card is looked up through the parents.
            Card clickedCard = clicked as Card ?? (clicked != null ? clicked.GetComponentInParent<Card>() : null);
            // Clicking a player slot counts as clicking the card in it. Opponent slots do not
            // count and lead to disarming.
            if (clickedCard == null && clicked is CardSlot slot && slot.IsPlayerSlot)
                clickedCard = slot.Card;

            bool clickedTarget = clickedCard != null && IsValidTargetCard(clickedCard);
            if (!clickedKnife && !clickedTarget)
            {
                ExitCutMode();
            }
        }

        /// <summary>
        /// Shows the knife where it fits the current mode. If placement fails, the knife is hidden
        /// and any cut mode is ended, except during a running cut.
        /// </summary>
        public void RefreshPlacement(bool inDeckReview)
        {
            _inDeckReview = inDeckReview;
            // Builds the model on first use. The null check that follows covers the root not being
            // available.
            EnsureKnifeModel();

            if (_knifeRoot == null) return;

            if (inDeckReview)
            {
                if (TryPositionAtDeckReview())
                {
                    _knifeRoot.SetActive(true);
                    return;
                }

                _knifeRoot.SetActive(false);
                if (IsCuttingMode && !IsAnimatingCut) ExitCutMode();
                return;
            }

            // Outside deck review, the battle placement is tried. It fails on its own when no card
            // battle is active.
            if (TryPositionAtCombatBell())
            {
                _knifeRoot.SetActive(true);
                return;
            }

            _knifeRoot.SetActive(false);
            if (IsCuttingMode && !IsAnimatingCut) ExitCutMode();
        }

        /// <summary>
        /// Toggles cut mode. The checks run in order: ignore during an animation, disarm if already
        /// armed, refuse with a log line outside a valid context, refuse with feedback in deck
        /// review when the deck is already at its minimum size, and otherwise arm.
        /// </summary>
        public void OnKnifeClicked()
        {
            if (IsAnimatingCut) return;

            if (IsCuttingMode)
            {
                ExitCutMode();
                return;
            }

            if (!CanUseKnifeInCurrentContext())
            {
                Plugin.Log.LogInfo($"Knife click ignored: GameState={GameFlowManager.Instance?.CurrentGameState}, " +
                                   $"View={ViewManager.Instance?.CurrentView}, " +
                                   $"GameEnded={TurnManager.Instance?.GameEnded}, " +
                                   $"ChoosingSlot={PlayerHand.Instance?.ChoosingSlot}.");
                return;
            }

            if (ViewManager.Instance != null && ViewManager.Instance.CurrentView == View.DeckReview)
            {
                var deck = SaveManager.SaveFile?.CurrentDeck;
                int deckCount = deck?.Cards?.Count ?? 0;
                // A review cut needs the deck to be above the configured minimum. With a minimum
                // of 20, a 20-card deck is refused and a 21-card deck may be cut down to 20.
                if (deckCount <= Plugin.MinDeckSize.Value)
                {
                    Plugin.Log.LogInfo($"Knife click rejected in deck review: deckCount={deckCount}, " +
                                       $"MinDeckSize={Plugin.MinDeckSize.Value}.");
                    PlayRejectFeedback();
                    return;
                }
            }

            EnterCutMode();
        }

        /// <summary>
        /// The hover lift applies only while idle. An armed knife keeps its 0.18 lift, and no lift
        /// changes happen during an animation.
        /// </summary>
        public void OnKnifeHover(bool hovering)
        {
            if (_knifeVisual == null || IsAnimatingCut || IsCuttingMode) return;
            float lift = hovering ? 0.06f : 0f;
            _knifeVisual.transform.localPosition = new Vector3(0f, lift, 0f);
        }

        /// <summary>
        /// Moves the sacrifice marker from the previously hovered card to this one. Cards that fail
        /// IsValidTargetCard never get a marker.
        /// </summary>
        public void OnCardHoverEnter(Card card)
        {
            if (!IsCuttingMode || IsAnimatingCut || card == null) return;
            if (!IsValidTargetCard(card)) return;

            if (_hoveredCard != null && _hoveredCard != card)
            {
                SetCardSacrificeVisual(_hoveredCard, false);
            }

            _hoveredCard = card;
            SetCardSacrificeVisual(card, true);
        }

        /// <summary>
        /// Clears the marker only when the exiting card is the tracked one. A late exit from an
        /// older card therefore cannot remove the marker from a card hovered since.
        /// </summary>
        public void OnCardHoverExit(Card card)
        {
            if (card == null) return;
            if (_hoveredCard == card)
            {
                SetCardSacrificeVisual(card, false);
                _hoveredCard = null;
            }
        }

        /// <summary>
        /// Returns true only when the cut coroutine was started. On rejection, the log reason is
        /// chosen from the saved deck size; a missing deck gives -1, which selects the deck-size
        /// reason for any minimum of zero or more.
        /// </summary>
        public bool TryCutBoardCard(PlayableCard card)
        {
            if (!IsCuttingMode || IsAnimatingCut || card == null) return false;
            if (!IsValidTargetCard(card))
            {
                var deck = SaveManager.SaveFile?.CurrentDeck;
                int count = deck?.Cards?.Count ?? -1;
                string reason = count <= Plugin.MinDeckSize.Value
                    ? $"deckCount={count} <= MinDeckSize={Plugin.MinDeckSize.Value}"
                    : "card not found in CurrentDeck (e.g. side-deck or spawned token)";
                Plugin.Log.LogInfo($"Rejected combat board card '{card.Info?.name}': {reason}.");
                PlayRejectFeedback();
                return false;
            }

            StartCoroutine(ExecuteCutCoroutine(card, CutTargetKind.BoardCard));
            return true;
        }

        /// <summary>
        /// Review version of the cut. It rejects without logging, and the target checks, including
        /// the deck minimum, come from IsValidTargetCard.
        /// </summary>
        public bool TryCutReviewCard(SelectableCard card)
        {
            if (!IsCuttingMode || IsAnimatingCut || card == null) return false;
            if (!IsValidTargetCard(card))
            {
                PlayRejectFeedback();
                return false;
            }

            StartCoroutine(ExecuteCutCoroutine(card, CutTargetKind.ReviewCard));
            return true;
        }

        /// <summary>
        /// Reads the sequencer's card array and then its displayed list through reflection. It
        /// returns false if any link is missing or the card is not in the list.
        /// </summary>
        public bool IsCardInDeckReview(SelectableCard card)
        {
            if (card == null || DeckReviewSequencer.Instance == null) return false;
            var array = DeckReviewCardArrayField?.GetValue(DeckReviewSequencer.Instance) as SelectableCardArray;
            if (array == null) return false;
            var displayed = DisplayedCardsField?.GetValue(array) as List<SelectableCard>;
            return displayed != null && displayed.Contains(card);
        }

        /// <summary>
        /// Does not check the context itself; OnKnifeClicked does that before calling. Recording
        /// the frame is what lets LateUpdate ignore the arming click.
        /// </summary>
        public void EnterCutMode()
        {
            IsCuttingMode = true;
            _cutModeEnteredFrame = Time.frameCount;
            Plugin.Log.LogInfo($"Entered cut mode (inDeckReview={_inDeckReview}, " +
                               $"view={ViewManager.Instance?.CurrentView}).");

            if (_knifeVisual != null)
            {
                _knifeVisual.transform.localPosition = new Vector3(0f, 0.18f, 0f);
            }

            if (InteractionCursor.Instance != null)
            {
                InteractionCursor.Instance.ForceCursorType(CursorType.Crosshair);
            }

            PlaySound("sacrifice_mark", 0.7f);
        }

        /// <summary>
        /// Can be called while already idle. It still resets the lift, the marker and the cursor,
        /// but plays the riffle sound only when it actually disarmed.
        /// </summary>
        public void ExitCutMode()
        {
            bool wasCutting = IsCuttingMode;
            IsCuttingMode = false;
            if (_knifeVisual != null)
            {
                _knifeVisual.transform.localPosition = Vector3.zero;
            }

            if (_hoveredCard != null)
            {
                SetCardSacrificeVisual(_hoveredCard, false);
                _hoveredCard = null;
            }

            if (InteractionCursor.Instance != null)
            {
                InteractionCursor.Instance.ClearForcedCursorType();
            }

            if (wasCutting)
            {
                PlaySound("card_riffle", 0.5f);
            }
        }

        /// <summary>
        /// Allowed views during a battle. Any other view, such as deck review, fails the combat
        /// check in CanUseKnifeInCurrentContext and TryPositionAtCombatBell.
        /// </summary>
        public static bool IsValidCombatView(View view)
        {
            return view == View.Default ||
                   view == View.BoardCentered ||
                   view == View.BoardSingleSlot ||
                   view == View.CardMergeSacrifice ||
                   view == View.SigilDiagram ||
                   view == View.AppendagesPrePlacement ||
                   view == View.AppendagesPlacement ||
                   view == View.ExplorationMapEncounter ||
                   view == View.ExpeditionMap ||
                   view == View.BlackGoatBattle;
        }

        /// <summary>True only while the player actually controls cards on the table.</summary>
        public static bool IsInActiveCardBattle()
        {
            // The battle counts as active only while a TurnManager exists and its game has not
            // ended.
            if (TurnManager.Instance == null || TurnManager.Instance.GameEnded) return false;
            // The hand must be the 3D hand type, so other hand implementations fail the check.
            if (PlayerHand.Instance == null || !(PlayerHand.Instance is PlayerHand3D)) return false;
            // A missing GameFlowManager does not fail the check. Only a present manager reporting
            // a state other than CardGame does.
            if (GameFlowManager.Instance != null && GameFlowManager.Instance.CurrentGameState != GameState.CardGame)
                return false;
            return true;
        }

        /// <summary>
        /// The saved deck and the view manager must exist. Deck review is allowed whenever a review
        /// sequencer exists. A battle also needs an allowed view and no slot choice in progress in
        /// the hand.
        /// </summary>
        private bool CanUseKnifeInCurrentContext()
        {
            if (SaveManager.SaveFile == null || SaveManager.SaveFile.CurrentDeck == null) return false;
            if (ViewManager.Instance == null) return false;

            if (ViewManager.Instance.CurrentView == View.DeckReview &&
                DeckReviewSequencer.Instance != null)
            {
                return true;
            }

            if (IsInActiveCardBattle() &&
                IsValidCombatView(ViewManager.Instance.CurrentView) &&
                !PlayerHand.Instance.ChoosingSlot)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Board cards must be the player's own cards in a player slot.
        /// Review cards must be displayed in the deck review and found in CurrentDeck.
        /// </summary>
        private bool IsValidTargetCard(Card card)
        {
            // A card without Info is rejected before any type check.
            if (card == null || card.Info == null) return false;

            if (card is PlayableCard playable)
            {
                // A board cut does not shrink the saved deck, because the coroutine returns the
                // card to a pile or the hand, so no deck minimum is checked for board cards.
                return !playable.OpponentCard && playable.OnBoard && playable.Slot != null && playable.Slot.IsPlayerSlot;
            }

            if (card is SelectableCard selectable)
            {
                var deck = SaveManager.SaveFile?.CurrentDeck;
                // The same minimum as in OnKnifeClicked: the deck must hold more cards than the
                // minimum, so a cut can never take it below that size.
                if (deck == null || deck.Cards.Count <= Plugin.MinDeckSize.Value) return false;
                if (!IsCardInDeckReview(selectable)) return false;
                // The card must map to a saved-deck entry, otherwise a review cut would have
                // nothing to remove.
                return FindMatchingDeckCard(deck, card.Info) != null;
            }

            return false;
        }

        /// <summary>
        /// Runs one cut from start to end. It locks the view, disables the card, detaches a board
        /// card from its slot, plays the stab, waits the configured hold, plays the death animation
        /// and particles, and waits for the burn. It then updates the piles, hand or saved deck,
        /// destroys or reflows the card, restores the view lock and decides whether to stay armed.
        /// </summary>
        private IEnumerator ExecuteCutCoroutine(Card targetCard, CutTargetKind targetKind)
        {
            IsAnimatingCut = true;
            SetCardSacrificeVisual(targetCard, true);

            // Keep the native view alive while we animate
            ViewLockState prevLockState = ViewLockState.Unlocked;
            // The previous lock state is saved so it can be put back at the end, and only if a
            // controller existed at the start.
            bool hasViewController = ViewManager.Instance != null && ViewManager.Instance.Controller != null;
            if (hasViewController)
            {
                prevLockState = ViewManager.Instance.Controller.LockState;
                ViewManager.Instance.Controller.LockState = ViewLockState.Locked;
            }

            // Disabling the card stops further interaction with it during the animation.
            targetCard.SetEnabled(false);

            bool returnToHandOnDeath = false;
            string returnToHandReason = null;
            // The Info is captured before any animation, so the deck updates below do not need the
            // card object after the burn.
            var cutCardInfo = targetCard.Info;
            if (targetKind == CutTargetKind.BoardCard && targetCard is PlayableCard checkCard)
            {
                // The death-return check runs before the card is detached. Its result decides
                // later whether the card goes to the hand rather than to a pile.
                returnToHandOnDeath = HasReturnToHandOnDeathAbility(checkCard, out returnToHandReason);
            }

            // --- Quick stab effect ---

            // Detach combat card from its slot and park it at center context.
            if (targetKind == CutTargetKind.BoardCard && targetCard is PlayableCard pc)
            {
                // The slot link is cleared in both directions so the board no longer holds the
                // card. Passing true to SetParent keeps the card at its world position while it
                // leaves the slot hierarchy.
                if (pc.Slot != null)
                {
                    pc.Slot.Card = null;
                }
                pc.Slot = null;
                pc.transform.SetParent(null, true);
            }

            // A separate knife with its own model is used for the stab, so the table knife stays
            // where it is.
            var stabKnife = CreateOrientedKnifePivot();
            var cardCenter = targetCard.transform.position;
            if (stabKnife != null)
            {
                stabKnife.transform.localScale = Vector3.one * (Plugin.KnifeScale.Value * 1.05f);
                // The knife starts 1.65 above the card centre and tweens in 0.14 s to 0.06 below
                // it. The wait that follows matches that tween length.
                stabKnife.transform.position = cardCenter + Vector3.up * 1.65f;
                stabKnife.transform.rotation = Quaternion.Euler(0f, 15f, 0f);
                Tween.Position(stabKnife.transform,
                    cardCenter + Vector3.down * 0.06f,
                    0.14f, 0f, Tween.EaseIn);
            }

            yield return new WaitForSeconds(0.14f);

            if (stabKnife != null && targetCard != null)
            {
                // Once the knife has landed it is parented to the card, so it follows the card
                // during the hold.
                stabKnife.transform.SetParent(targetCard.transform, true);
            }

            PlaySound("consumable_specialdagger_use", 0.55f);
            PlaySound("sacrifice_default", 0.9f);

            if (CameraEffects.Instance != null)
            {
                CameraEffects.Instance.Shake(0.06f, 0.2f);
            }

            // Hold length comes from configuration.
            yield return new WaitForSeconds(Plugin.StabHoldDuration.Value);

            if (stabKnife != null)
            {
                // The knife is unparented before the burn so the card's shrinking scale does not
                // shrink it too, and it is destroyed 0.35 s later.
                stabKnife.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(stabKnife, 0.35f);
            }

            PlaySound("campfire_light", 0.75f);
            PlaySound("card_death", 0.85f);

            // --- Vanilla card death animation + burn ---
            try
            {
                // Errors in these effects are caught and logged, so the coroutine still reaches
                // the deck updates and the view unlock.
                if (targetCard != null && targetCard.Anim != null)
                {
                    targetCard.Anim.PlayDeathAnimation(true);
                    targetCard.Anim.PlaySacrificeParticles();
                }

                SpawnFireBurnParticles(cardCenter);
                SpawnAshParticles(cardCenter);
            }
            catch (Exception effectError)
            {
                Plugin.Log.LogWarning("Death/burn effect warning: " + effectError.Message);
            }

            // Waits for the 0.9 s burn to finish before any deck change is made.
            yield return StartCoroutine(BurnDissolveCardCoroutine(targetCard, 0.9f));

            // --- Deck bookkeeping ---
            var deck = SaveManager.SaveFile?.CurrentDeck;

            // All deck updates use the Info captured at the start, not the card object.
            if (cutCardInfo != null)
            {
                if (targetKind == CutTargetKind.BoardCard)
                {
                    if (returnToHandOnDeath)
                    {
                        // For the hand copy, the matching saved-deck entry is preferred so its
                        // modifications carry over. Otherwise a clone is used, or the same object
                        // if Clone does not return a CardInfo.
                        var handCopy = FindMatchingDeckCard(deck, cutCardInfo) ??
                                       (cutCardInfo.Clone() as CardInfo ?? cutCardInfo);
                        if (CardSpawner.Instance != null)
                        {
                            // The spawn is awaited before the log line and the destroy below.
                            yield return CardSpawner.Instance.SpawnCardToHand(handCopy, 0.1f);
                        }

                        Plugin.Log.LogInfo($"Returned '{cutCardInfo.name}' to hand instead of draw pile " +
                                           $"(matched: {returnToHandReason}).");
                    }
                    else
                    {
                        // Without a death-return effect, the card goes back to the battle draw
                        // piles.
                        ReturnCardToBattleDrawPile(cutCardInfo, deck);
                    }
                }
                else if (targetKind == CutTargetKind.ReviewCard && deck != null)
                {
                    // Removes the saved-deck entry found by FindMatchingDeckCard. If no entry is
                    // found, nothing is removed, no boon is added and nothing is saved.
                    CardInfo remove = FindMatchingDeckCard(deck, cutCardInfo);
                    if (remove != null)
                    {
                        deck.RemoveCard(remove);
                        if (Plugin.GrantBoonOnCut.Value)
                        {
                            bool isBlackGoat = cutCardInfo.HasTrait(Trait.Goat);
                            // The larger StartingBones boon is given when configuration forces it
                            // or when the cut card has the Goat trait. Otherwise
                            // SingleStartingBone is given.
                            var boonType = Plugin.AlwaysGrantMajorBoneBoon.Value || isBlackGoat
                                ? BoonData.Type.StartingBones
                                : BoonData.Type.SingleStartingBone;
                            deck.AddBoon(boonType);
                            Plugin.Log.LogInfo($"Granted Bone Lord's Boon ({boonType}) after destroying {cutCardInfo.name}.");
                            PlaySound("sacrifice_mark", 0.85f);
                        }

                        // Saves only after an actual removal.
                        SaveManager.SaveToFile(false);
                    }
                }
            }

            // In combat, permanently remove the cut card from this battle
            if (targetKind == CutTargetKind.BoardCard && targetCard is PlayableCard playableGone)
            {
                // The board card's object is destroyed after 0.05 s. Its Info has already been
                // placed in the hand or a pile, or dropped if it was terrain.
                UnityEngine.Object.Destroy(playableGone.gameObject, 0.05f);
            }
            else if (targetKind == CutTargetKind.ReviewCard && targetCard is SelectableCard selectableGone)
            {
                // The review card is taken out of the displayed list and the other cards move to
                // fill the gap.
                RemoveAndReflowDeckReviewCard(selectableGone);
            }

            yield return new WaitForSeconds(0.15f);

            // The lock is restored only when a controller existed at the start and still exists
            // now.
            if (hasViewController && ViewManager.Instance != null && ViewManager.Instance.Controller != null)
            {
                ViewManager.Instance.Controller.LockState = prevLockState;
            }

            _hoveredCard = null;
            // The animation flag is cleared before the keep-armed decision, so the state is idle
            // again whichever way that decision goes.
            IsAnimatingCut = false;

            int remaining = SaveManager.SaveFile?.CurrentDeck?.Cards?.Count ?? 0;
            // A board cut always allows staying armed. A review cut stays armed only while the
            // deck is still above the minimum. With a minimum of 20, a cut from 22 to 21 stays
            // armed and a cut from 21 to 20 disarms.
            bool deckCanShrinkFurther = targetKind != CutTargetKind.ReviewCard || remaining > Plugin.MinDeckSize.Value;
            bool keepCutMode = Plugin.KeepActiveAfterCut.Value && deckCanShrinkFurther;
            if (!keepCutMode)
            {
                ExitCutMode();
            }
            else if (IsCuttingMode && InteractionCursor.Instance != null)
            {
                // The crosshair is forced again because something may have cleared the cursor
                // during the animation.
                InteractionCursor.Instance.ForceCursorType(CursorType.Crosshair);
            }

            if (_inDeckReview)
            {
                // In deck review, the knife moves next to the new rightmost card after the reflow.
                RefreshPlacement(true);
            }
        }

        /// <summary>
        /// Checks, from the most direct test to the loosest, whether the card would come back to
        /// the hand on death. matchedReason records which test matched and is only used for
        /// logging.
        /// </summary>
        private static bool HasReturnToHandOnDeathAbility(PlayableCard card, out string matchedReason)
        {
            matchedReason = null;
            if (card == null) return false;

            // The game's own copy-on-death ability counts at once.
            if (card.HasAbility(Ability.DrawCopyOnDeath))
            {
                matchedReason = "Ability.DrawCopyOnDeath";
                return true;
            }

            // Each ability behaviour component on the card is checked, stopping at the first one
            // that matches.
            var behaviours = card.GetComponents<AbilityBehaviour>();
            foreach (var behaviour in behaviours)
            {
                if (behaviour == null) continue;

                bool respondsToDeath = false;
                try
                {
                    // RespondsToDie is called with both values of the first argument and a null
                    // second one. An exception counts as not responding, and a behaviour that does
                    // not respond is skipped.
                    respondsToDeath = behaviour.RespondsToDie(false, null) ||
                                      behaviour.RespondsToDie(true, null);
                }
                catch
                {
                    respondsToDeath = false;
                }

                if (!respondsToDeath) continue;

                if (behaviour is DrawCreatedCard && CardToDrawGetter != null)
                {
                    try
                    {
                        var cardToDraw = CardToDrawGetter.Invoke(behaviour, null) as CardInfo;
                        if (cardToDraw != null)
                        {
                            // A DrawCreatedCard behaviour matches when it would draw the same Info
                            // object or one with the same name.
                            if (cardToDraw == card.Info ||
                                (card.Info != null && cardToDraw.name == card.Info.name))
                            {
                                matchedReason = behaviour.GetType().Name + " (DrawCreatedCard self-copy)";
                                return true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                string typeName = behaviour.GetType().Name;
                // Type names are matched case-insensitively on substrings, so any behaviour type
                // whose name contains one of these four words counts.
                if (typeName.IndexOf("CopyOnDeath", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("ReturnToHand", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Unkillable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("RespawnInHand", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    matchedReason = typeName;
                    return true;
                }

                try
                {
                    // As the last test, the ability's rulebook text is searched for keywords. A
                    // lookup failure is swallowed and the loop moves on to the next behaviour.
                    var abilityInfo = AbilitiesUtil.GetInfo(behaviour.Ability);
                    var rulebook = abilityInfo?.LocalizedRulebookDescription;
                    if (!string.IsNullOrEmpty(rulebook))
                    {
                        // The English test needs a death word, plus "hand", plus "copy" or
                        // "return". For example, "When this perishes, return it to your hand"
                        // matches, while "When this dies, gain a bone" does not.
                        bool deathEnglish = (rulebook.IndexOf("perish", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                             rulebook.IndexOf("dies", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                             rulebook.IndexOf("death", StringComparison.OrdinalIgnoreCase) >= 0) &&
                                            (rulebook.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                             (rulebook.IndexOf("copy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                              rulebook.IndexOf("return", StringComparison.OrdinalIgnoreCase) >= 0));
                        // The Chinese test keeps the same structure: one of the first two terms,
                        // plus the third term, plus one of the last three terms.
                        bool deathChinese = (rulebook.Contains("阵亡") || rulebook.Contains("死亡")) &&
                                            (rulebook.Contains("手牌") &&
                                             (rulebook.Contains("复制") || rulebook.Contains("返回") || rulebook.Contains("回到")));
                        if (deathEnglish || deathChinese)
                        {
                            // abilityInfo is non-null here, because a non-empty rulebook could
                            // only come from it.
                            matchedReason = $"{behaviour.Ability} ({abilityInfo.rulebookName})";
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Puts a cut board card back for the rest of the battle. Terrain and null cards are
        /// dropped, the four listed side-deck names go to the side deck, and all other cards go to
        /// the main battle deck.
        /// </summary>
        private static void ReturnCardToBattleDrawPile(CardInfo cardInfo, DeckInfo permanentDeck)
        {
            if (cardInfo == null || cardInfo.HasTrait(Trait.Terrain))
            {
                Plugin.Log.LogInfo($"Destroyed terrain/null card '{cardInfo?.name}' without returning to draw pile.");
                return;
            }

            // Side-deck cards are recognised by exact name only, so a card with another name goes
            // to the main deck even if it came from a side deck.
            bool isSideDeckOnly = cardInfo.name == "Squirrel" ||
                                  cardInfo.name == "Bee" ||
                                  cardInfo.name == "AquaSquirrel" ||
                                  cardInfo.name == "EmptyVessel";

            var piles = CardDrawPiles3D.Instance;
            if (isSideDeckOnly)
            {
                if (piles != null && piles.SideDeck != null)
                {
                    // Adds a clone, or the same object if Clone does not return a CardInfo. The
                    // side deck is skipped without a log when either pile object is missing.
                    var sideCopy = cardInfo.Clone() as CardInfo ?? cardInfo;
                    piles.SideDeck.AddCard(sideCopy);
                    if (piles.SidePile != null)
                    {
                        // The 3D pile is updated separately from the deck data. Without a SidePile
                        // object, the card is still in the side-deck data.
                        piles.SidePile.CreateCards(1, 15f);
                        piles.SidePile.SetEnabled(true);
                    }
                    Plugin.Log.LogInfo($"Returned side-deck card '{cardInfo.name}' back to SideDeck.");
                }
                return;
            }

            // If CardDrawPiles or its Deck is missing, nothing is added and nothing is logged.
            if (CardDrawPiles.Instance != null && CardDrawPiles.Instance.Deck != null)
            {
                // The saved-deck entry is preferred so the returned card keeps its modifications.
                var battleCopy = FindMatchingDeckCard(permanentDeck, cardInfo) ??
                                 (cardInfo.Clone() as CardInfo ?? cardInfo);
                CardDrawPiles.Instance.Deck.AddCard(battleCopy);
                if (piles != null && piles.Pile != null)
                {
                    piles.Pile.CreateCards(1, 15f);
                    piles.Pile.SetEnabled(true);
                }
                Plugin.Log.LogInfo($"Returned '{cardInfo.name}' back to battle draw pile.");
            }
        }

        /// <summary>
        /// Removes the card from the displayed list, lays out the rest again, and destroys the
        /// card's object after 0.15 s. The object is destroyed even if the list could not be
        /// reached.
        /// </summary>
        private void RemoveAndReflowDeckReviewCard(SelectableCard selectable)
        {
            if (DeckReviewSequencer.Instance != null)
            {
                var array = DeckReviewCardArrayField?.GetValue(DeckReviewSequencer.Instance) as SelectableCardArray;
                var cards = array != null
                    ? DisplayedCardsField?.GetValue(array) as List<SelectableCard>
                    : null;
                if (cards != null)
                {
                    cards.Remove(selectable);
                    ReflowDeckReviewCards(array, cards);
                }
            }

            UnityEngine.Object.Destroy(selectable.gameObject, 0.15f);
        }

        /// <summary>
        /// Lays out the remaining cards with the array's own layout methods for the new count.
        /// Nothing happens for an empty list or when either method handle is missing.
        /// </summary>
        private void ReflowDeckReviewCards(SelectableCardArray array, List<SelectableCard> cards)
        {
            if (array == null || cards == null || cards.Count == 0 ||
                GetCardPosRotMethod == null || GetNumRowsMethod == null)
            {
                return;
            }

            try
            {
                int rows = (int)GetNumRowsMethod.Invoke(array, new object[] { cards.Count });
                // Cards per row is the count divided by rows, rounded down and at least 1. For
                // example, 7 cards in 2 rows gives 3, and a row count of 0 is treated as 1.
                int perRow = Mathf.Max(1, cards.Count / Mathf.Max(1, rows));
                for (int i = 0; i < cards.Count; i++)
                {
                    if (cards[i] == null) continue;
                    // The returned Vector4 carries the local position in x, y and z and the
                    // rotation in w.
                    Vector4 state = (Vector4)GetCardPosRotMethod.Invoke(array,
                        new object[] { i, cards.Count, rows, perRow });
                    Vector3 layoutPosition = new Vector3(state.x, state.y, state.z);
                    Tween.LocalPosition(cards[i].transform, layoutPosition, 0.15f, 0f, Tween.EaseOut);
                    cards[i].SetLocalPosition(layoutPosition, 20f, false);
                    // The rotation is taken from w of the layout result.
                    cards[i].SetLocalRotation(state.w, 12f, false);
                }
            }
            catch (Exception e)
            {
                // On a reflection failure, the cards stay where they were and the removed card is
                // still destroyed.
                Plugin.Log.LogWarning("Failed to reflow deck review cards: " + e.Message);
            }
        }

        /// <summary>
        /// Picks an anchor in order: the rightmost opponent slot by world X, then an active
        /// CombatBell3D, then the BoardManager's own position. The knife surface is 0.04 below the
        /// anchor.
        /// </summary>
        private bool TryPositionAtCombatBell()
        {
            if (!IsInActiveCardBattle()) return false;
            if (ViewManager.Instance == null || !IsValidCombatView(ViewManager.Instance.CurrentView))
                return false;

            Vector3 anchor = Vector3.zero;
            float surfaceY = 0f;
            bool found = false;

            if (BoardManager.Instance != null)
            {
                var list = BoardManager.Instance.OpponentSlotsCopy;
                if (list != null && list.Count > 0)
                {
                    CardSlot rightmost = null;
                    float best = float.MinValue;
                    // Null slots are skipped, so the rightmost non-null slot wins. An empty or
                    // all-null list falls through to the bell.
                    foreach (CardSlot slot in list)
                    {
                        if (slot == null) continue;
                        if (slot.transform.position.x > best)
                        {
                            best = slot.transform.position.x;
                            rightmost = slot;
                        }
                    }

                    if (rightmost != null)
                    {
                        anchor = rightmost.transform.position;
                        surfaceY = anchor.y - 0.04f;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                var bell = UnityEngine.Object.FindObjectOfType<CombatBell3D>();
                if (bell != null && bell.gameObject.activeInHierarchy)
                {
                    anchor = bell.transform.position;
                    surfaceY = anchor.y - 0.04f;
                    found = true;
                }
                else if (BoardManager.Instance != null)
                {
                    anchor = BoardManager.Instance.transform.position;
                    surfaceY = anchor.y - 0.04f;
                    found = true;
                }
            }

            if (!found) return false;

            // The root is unparented so its position and scale are in world space.
            _knifeRoot.transform.SetParent(null);
            // The offset is added and then the height is replaced with the surface height, so the
            // offset's Y has no effect.
            Vector3 pos = anchor + Plugin.BellKnifeOffset.Value;
            pos.y = surfaceY;

            // Nudge away from item and card slots so the knife never sits on top of a slot.
            try
            {
                // Pushes the knife off item and card slots. Each pass checks every slot, and each
                // slot within 0.95 in the XZ plane adds one step of (-0.28, 0, 0.25), about 0.375
                // units. A pass with no overlap ends the loop, and it stops after four passes
                // regardless.
                var occupied = new List<Vector3>();
                var itemSlots = ItemsManager.Instance != null ? ItemsManager.Instance.Slots : null;
                if (itemSlots != null)
                {
                    foreach (ItemSlot itemSlot in itemSlots)
                    {
                        if (itemSlot != null) occupied.Add(itemSlot.transform.position);
                    }
                }
                var cardSlots = BoardManager.Instance != null ? BoardManager.Instance.AllSlots : null;
                if (cardSlots != null)
                {
                    foreach (CardSlot cardSlot in cardSlots)
                    {
                        if (cardSlot != null) occupied.Add(cardSlot.transform.position);
                    }
                }

                for (int pass = 0; pass < 4; pass++)
                {
                    bool moved = false;
                    foreach (Vector3 o in occupied)
                    {
                        var flat = new Vector2(pos.x - o.x, pos.z - o.z);
                        if (flat.magnitude < 0.95f)
                        {
                            pos += new Vector3(-0.28f, 0f, 0.25f);
                            moved = true;
                        }
                    }
                    if (!moved) break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Slot anti-overlap check skipped: " + e.Message);
            }

            // Records whether the knife was already visible, used only to log the first placement
            // and not every refresh.
            bool wasShown = _knifeRoot.activeSelf;
            _knifeRoot.transform.position = pos;
            _knifeRoot.transform.rotation = Quaternion.Euler(0f, 25f, 0f);
            _knifeRoot.transform.localScale = Vector3.one * Plugin.KnifeScale.Value;

            if (!wasShown)
            {
                Plugin.Log.LogInfo($"Combat knife positioned at {pos} (view={ViewManager.Instance.CurrentView}).");
            }

            return true;
        }

        /// <summary>
        /// Picks the card furthest right, with depth counting half as much. For example, a card at
        /// x=2, z=0 scores 2 and one at x=1.5, z=1.2 scores 2.1, so the second is chosen.
        /// </summary>
        private bool TryPositionAtDeckReview()
        {
            if (DeckReviewSequencer.Instance == null) return false;

            var array = DeckReviewCardArrayField?.GetValue(DeckReviewSequencer.Instance) as SelectableCardArray;
            var displayed = array != null
                ? DisplayedCardsField?.GetValue(array) as List<SelectableCard>
                : null;

            if (displayed == null || displayed.Count == 0) return false;

            SelectableCard rightmost = null;
            float best = float.MinValue;
            foreach (SelectableCard card in displayed)
            {
                if (card == null) continue;
                float score = card.transform.position.x + card.transform.position.z * 0.5f;
                if (score > best)
                {
                    best = score;
                    rightmost = card;
                }
            }

            if (rightmost == null) return false;

            _knifeRoot.transform.SetParent(null);
            Vector3 pos = rightmost.transform.position + Plugin.DeckKnifeOffset.Value;
            // The knife rests 0.04 below the chosen card's height, and the offset's Y is ignored.
            pos.y = rightmost.transform.position.y - 0.04f;
            _knifeRoot.transform.position = pos;
            _knifeRoot.transform.rotation = Quaternion.Euler(0f, 20f, 0f);
            _knifeRoot.transform.localScale = Vector3.one * Plugin.KnifeScale.Value;
            return true;
        }

        /// <summary>
        /// Builds the table knife once. It starts inactive, and only a successful placement shows
        /// it.
        /// </summary>
        private void EnsureKnifeModel()
        {
            if (_knifeRoot != null) return;

            _knifeRoot = new GameObject("DeckKnife_Root");
            _knifeRoot.layer = 0; // Default layer (matches Card / PlayerHand raycasts)
            UnityEngine.Object.DontDestroyOnLoad(_knifeRoot);

            // The model's pivot is a child of the root, so lifting the pivot does not move the
            // root's collider.
            _knifeVisual = CreateOrientedKnifePivot();
            if (_knifeVisual != null)
            {
                _knifeVisual.transform.SetParent(_knifeRoot.transform, false);
                _knifeVisual.transform.localPosition = Vector3.zero;
                _knifeVisual.transform.localRotation = Quaternion.identity;
            }

            // The collider on the root is what the cursor hits; CreateKnifeVisualCopy removes all
            // colliders from the model itself. Its size and centre make it span Y from -0.05 to
            // 0.95 in root space, around the upright model.
            var col = _knifeRoot.AddComponent<BoxCollider>();
            col.size = new Vector3(0.45f, 1.0f, 0.45f);
            col.center = new Vector3(0f, 0.45f, 0f);

            // Small key light near the blade so it reads bright on a dark felt mat.
            var lightGO = new GameObject("DeckKnife_AccentLight");
            lightGO.transform.SetParent(_knifeRoot.transform, false);
            lightGO.transform.localPosition = new Vector3(0.15f, 0.7f, -0.35f);
            var knifeLight = lightGO.AddComponent<Light>();
            knifeLight.type = LightType.Point;
            knifeLight.color = new Color(1f, 0.88f, 0.72f);
            knifeLight.intensity = 2.6f;
            knifeLight.range = 3.0f;

            // The interactable sits on the same object as the collider so the cursor can report
            // it. LateUpdate compares against this reference.
            _interactable = _knifeRoot.AddComponent<DeckKnifeInteractable>();
            _interactable.SetEnabled(true);

            // Hidden until placement succeeds.
            _knifeRoot.SetActive(false);
        }

        /// <summary>
        /// Wraps a knife model in a pivot and turns the model so its tip points toward the board (-Up).
        /// </summary>
        private GameObject CreateOrientedKnifePivot()
        {
            var pivot = new GameObject("DeckKnife_Pivot");
            // Both the table knife and the temporary stab knife are built this way, each with its
            // own model instance.
            var raw = CreateKnifeVisualCopy();
            raw.transform.SetParent(pivot.transform, false);
            raw.transform.localPosition = Vector3.zero;
            raw.transform.localRotation = Quaternion.identity;
            OrientKnifeTipDown(pivot, raw);
            return pivot;
        }

        /// <summary>
        /// Finds the model's longest axis, decides which end of it is the tip, and rotates the tip
        /// to point down. The configured offset rotation is applied last, in pivot space. The model
        /// is then centred and rested on the pivot.
        /// </summary>
        private static void OrientKnifeTipDown(GameObject pivot, GameObject raw)
        {
            if (pivot == null || raw == null) return;

            Bounds b = CalculateCombinedLocalBounds(pivot.transform, raw);
            // Bounds of almost zero size, as when there are no meshes or renderers, leave the
            // model untouched.
            if (b.size.sqrMagnitude <= 0.0001f) return;

            Vector3 size = b.size;
            int axis = 1; // Y-major for most trap knives
            // The longest axis wins, and a tie between X and Z goes to X. Size (0.1, 0.8, 0.1)
            // keeps Y, and size (0.9, 0.2, 0.1) picks X.
            if (size.x >= size.y && size.x >= size.z) axis = 0;
            else if (size.z >= size.x && size.z >= size.y) axis = 2;

            Vector3 axisDir = axis == 0 ? Vector3.right : (axis == 1 ? Vector3.up : Vector3.forward);
            Vector3 tipDir = DetermineTipDirection(pivot.transform, raw, b, axis, axisDir);

            raw.transform.localRotation = Quaternion.Euler(Plugin.KnifeRotationOffset.Value) *
                                          Quaternion.FromToRotation(tipDir, Vector3.down) *
                                          raw.transform.localRotation;

            // Re-measure after re-orientation, then center the model horizontally
            // and rest its lowest point on the pivot.
            Bounds b2 = CalculateCombinedLocalBounds(pivot.transform, raw);
            Vector3 center = b2.center;
            // For example, if the new bounds have centre (0.02, 0.3, -0.01) and min Y -0.1, the
            // model moves by (-0.02, +0.1, +0.01). That centres it on X and Z and puts its lowest
            // point at the pivot.
            raw.transform.localPosition -= new Vector3(center.x, b2.min.y, center.z);
        }

        /// <summary>
        /// Builds the bounds of all meshes in the root's local space by transforming the eight
        /// corners of each mesh's local bounds. Renderer world bounds are used only when no mesh
        /// filter contributes.
        /// </summary>
        private static Bounds CalculateCombinedLocalBounds(Transform root, GameObject target)
        {
            bool inited = false;
            Bounds overall = new Bounds(Vector3.zero, Vector3.zero);
            Matrix4x4 rootInv = root.worldToLocalMatrix;

            foreach (MeshFilter mf in target.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // This matrix maps mesh-local points into root-local space, so a rotated or scaled
                // child is measured in the pivot's frame.
                Matrix4x4 mToLocal = rootInv * mf.transform.localToWorldMatrix;

                Vector3 c = mb.center;
                Vector3 e = mb.extents;
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 corner = c + Vector3.Scale(e, new Vector3(sx, sy, sz));
                            Vector3 rootPoint = mToLocal.MultiplyPoint3x4(corner);
                            if (!inited)
                            {
                                overall = new Bounds(rootPoint, Vector3.zero);
                                inited = true;
                            }
                            else
                            {
                                overall.Encapsulate(rootPoint);
                            }
                        }
            }

            if (!inited)
            {
                // Fallback for models without usable mesh filters. The first renderer sets the
                // starting box and the others are added by their min and max corners.
                foreach (Renderer r in target.GetComponentsInChildren<Renderer>(true))
                {
                    if (!inited)
                    {
                        overall = new Bounds(root.InverseTransformPoint(r.bounds.center), r.bounds.size);
                        inited = true;
                    }
                    else
                    {
                        overall.Encapsulate(root.InverseTransformPoint(r.bounds.min));
                        overall.Encapsulate(root.InverseTransformPoint(r.bounds.max));
                    }
                }
            }

            return overall;
        }

        /// <summary>
        /// Tells the tip from the handle along the chosen axis. Vertices in the outer 20 percent at
        /// each end are compared by their average squared distance from the axis line, and the
        /// narrower end is taken as the tip. With min 0 and length 1, the low band is up to 0.2 and
        /// the high band from 0.8.
        /// </summary>
        private static Vector3 DetermineTipDirection(Transform root, GameObject target, Bounds b, int axis, Vector3 axisDir)
        {
            float min = b.min[axis];
            float max = b.max[axis];
            float len = max - min;
            // A flat axis returns the negative direction without sampling.
            if (len <= 0.0001f) return -axisDir;

            float loThresh = min + len * 0.2f;
            float hiThresh = max - len * 0.2f;

            float loSpread = 0f;
            int loCount = 0;
            float hiSpread = 0f;
            int hiCount = 0;

            Matrix4x4 rootInv = root.worldToLocalMatrix;
            foreach (MeshFilter mf in target.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes whose vertices cannot be read are skipped. If none are readable, both
                // counts stay zero and the negative direction is returned.
                if (mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                Vector3[] verts = mf.sharedMesh.vertices;
                Matrix4x4 localToRoot = rootInv * mf.transform.localToWorldMatrix;

                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 rootPoint = localToRoot.MultiplyPoint3x4(verts[i]);
                    float along = rootPoint[axis];
                    Vector3 dist = rootPoint - b.center;
                    // Zeroing the axis component turns the offset into the distance from the line
                    // through the bounds centre.
                    dist[axis] = 0f;
                    float d2 = dist.sqrMagnitude;

                    if (along <= loThresh)
                    {
                        loSpread += d2;
                        loCount++;
                    }
                    else if (along >= hiThresh)
                    {
                        hiSpread += d2;
                        hiCount++;
                    }
                }
            }

            if (loCount > 0 && hiCount > 0)
            {
                float loAvg = loSpread / loCount;
                float hiAvg = hiSpread / hiCount;
                // Tip is where cross-sections narrow (smaller spread), guard/handle is wide.
                return hiAvg < loAvg ? axisDir : -axisDir;
            }

            // When either end band has no vertices, the negative axis direction is the default.
            return -axisDir;
        }

        /// <summary>
        /// Builds a candidate path list: first from consumables whose name or prefab ID contains
        /// the words checked below, then four fixed paths. The first path that loads is copied and
        /// stripped of item, collider and animator components. If none loads, or an exception
        /// occurs, a thin brightened cube is returned.
        /// </summary>
        private GameObject CreateKnifeVisualCopy()
        {
            // Prefer the Trapper's knife item model, with brightened materials so it is readable,
            // not the native Dagger.
            try
            {
                var candidateNames = new List<string>();
                foreach (ConsumableItemData data in ItemsUtil.AllConsumables)
                {
                    if (data == null) continue;
                    string n = data.name ?? "";
                    string prefab = data.PrefabId ?? "";
                    bool looksLikeTrapper = n.IndexOf("Trapper", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            n.IndexOf("Knife", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            prefab.IndexOf("Trapper", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            prefab.IndexOf("Knife", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!looksLikeTrapper) continue;
                    // Names containing "Dagger" are excluded even if they also contain "Knife".
                    // Only the name is checked for this, not the prefab ID.
                    if (n.IndexOf("Dagger", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    Plugin.Log.LogInfo($"Found Trapper knife item: name={n}, PrefabId={prefab}");
                    // For each consumable, the prefab ID path is tried before the name path. All
                    // consumable paths are tried before the fixed ones.
                    if (!string.IsNullOrEmpty(prefab)) candidateNames.Add("Prefabs/Items/" + prefab);
                    candidateNames.Add("Prefabs/Items/" + n);
                }

                candidateNames.Add("Prefabs/Items/TrapperKnife");
                candidateNames.Add("Prefabs/Items/TrapperKnifeItem");
                candidateNames.Add("Prefabs/Items/Knife");
                candidateNames.Add("Prefabs/FirstPersonAnimations/FirstPersonTrapperKnife");

                GameObject knifePrefab = null;
                string loadedPath = null;
                foreach (string candidate in candidateNames)
                {
                    knifePrefab = ResourceBank.Get<GameObject>(candidate);
                    if (knifePrefab != null)
                    {
                        loadedPath = candidate;
                        break;
                    }
                }

                if (knifePrefab != null)
                {
                    Plugin.Log.LogInfo($"Loaded Trapper knife prefab from: {loadedPath}");

                    var copy = UnityEngine.Object.Instantiate(knifePrefab);

                    // Strip gameplay components so no pickup / item behaviour leaks into our interactable.
                    foreach (var itemBehaviour in copy.GetComponentsInChildren<Item>(true))
                    {
                        // Destroy takes effect at the end of the frame in Unity, so the copy is
                        // fully stripped by the time it is first used in the next frame.
                        UnityEngine.Object.Destroy(itemBehaviour);
                    }
                    var cols = copy.GetComponentsInChildren<Collider>(true);
                    foreach (var col in cols)
                    {
                        UnityEngine.Object.Destroy(col);
                    }
                    foreach (var anim in copy.GetComponentsInChildren<Animator>(true))
                    {
                        UnityEngine.Object.Destroy(anim);
                    }

                    BrightenKnifeMaterials(copy);
                    return copy;
                }

                Plugin.Log.LogWarning("Could not find TrapperKnife prefab in ResourceBank; using brightened procedural blade.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not load TrapperKnife prefab, using fallback mesh: " + e.Message);
            }

            var fallback = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fallback.transform.localScale = new Vector3(0.14f, 0.95f, 0.05f);
            // The cube's own collider is removed so only the root's box collider receives clicks.
            UnityEngine.Object.Destroy(fallback.GetComponent<Collider>());
            BrightenKnifeMaterials(fallback);
            return fallback;
        }

        /// <summary>
        /// Multiplies each material's colour by the configured brightness, clamped to 0 to 1 with
        /// alpha kept, and sets a warm emission scaled by the same factor. With k=1.5, colour (0.6,
        /// 0.5, 0.4) becomes (0.9, 0.75, 0.6) and the emission is (0.48, 0.375, 0.27).
        /// </summary>
        private static void BrightenKnifeMaterials(GameObject root)
        {
            if (root == null) return;
            float k = Plugin.KnifeBrightness.Value;
            Color emission = new Color(0.32f, 0.25f, 0.18f) * k;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // Renderer.materials returns per-renderer instances in Unity, so the loaded
                // prefab's shared materials are not changed. The array is assigned back after
                // editing.
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.color;
                        m.color = new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), c.a);
                    }
                    m.EnableKeyword("_EMISSION");
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.SetColor("_EmissionColor", emission);
                    }
                }
                r.materials = mats;
            }
        }

        /// <summary>
        /// Shows or hides the game's own sacrifice markers and, where needed, a red quad badge made
        /// by this code. Hiding only deactivates the badge, so it is reused the next time.
        /// </summary>
        private static void SetCardSacrificeVisual(Card card, bool shown)
        {
            if (card == null) return;

            bool nativeShown = false;
            if (card.Anim != null)
            {
                card.Anim.SetSacrificeHoverMarkerShown(shown);
                card.Anim.SetMarkedForSacrifice(shown);

                // The native marker counts as shown if either private marker field holds an object
                // after the calls above.
                nativeShown = SacrificeMarkerField?.GetValue(card.Anim) != null ||
                              SacrificeHoverMarkerField?.GetValue(card.Anim) != null;
            }

            // Review cards always get the badge; other cards only when no native marker exists.
            bool skipFallback = !(card is SelectableCard) && nativeShown;
            if (!skipFallback)
            {
                // The badge is found by name under the card, so repeated calls never add a second
                // one.
                var existing = card.transform.Find("DeckKnife_SacrificeBadge");
                if (shown)
                {
                    if (existing == null)
                    {
                        var badge = GameObject.CreatePrimitive(PrimitiveType.Quad);
                        badge.name = "DeckKnife_SacrificeBadge";
                        UnityEngine.Object.Destroy(badge.GetComponent<Collider>());
                        badge.transform.SetParent(card.transform, false);
                        // Placed slightly along the card's local -Z, in front of the card face,
                        // without a collider so it does not block clicks on the card.
                        badge.transform.localPosition = new Vector3(0f, 0f, -0.06f);
                        badge.transform.localRotation = Quaternion.identity;
                        badge.transform.localScale = new Vector3(0.55f, 0.55f, 1f);
                        var mr = badge.GetComponent<MeshRenderer>();
                        if (mr != null)
                        {
                            mr.material = new Material(Shader.Find("Sprites/Default"));
                            mr.material.color = new Color(0.85f, 0.12f, 0.1f, 0.85f);
                        }
                    }
                    else
                    {
                        existing.gameObject.SetActive(true);
                    }
                }
                else if (existing != null)
                {
                    existing.gameObject.SetActive(false);
                }
            }
        }

        // --- Card burn / dissolve visual ---

        private IEnumerator BurnDissolveCardCoroutine(Card targetCard, float duration)
        {
            // Burns the card over the given duration. A point light fades out, a fire texture on a
            // quad spreads from the centre, card materials are faded and dissolve parameters set
            // where the shader has them, and the card shrinks in the last 45 percent. It returns
            // at once for a null card and leaves destroying the card to the caller.
            if (targetCard == null) yield break;

            // Fire glow light on the card
            var flameGlow = new GameObject("DeckKnife_BurnLight");
            // The light is not parented to the card, so shrinking the card does not move it.
            flameGlow.transform.position = targetCard.transform.position + Vector3.up * 0.15f;
            var fireLight = flameGlow.AddComponent<Light>();
            fireLight.type = LightType.Point;
            fireLight.color = new Color(1f, 0.42f, 0.08f);
            fireLight.intensity = 3.2f;
            fireLight.range = 2.2f;

            // Burn stain quad on the card face (procedural fire spread mask)
            var burnOverlay = GameObject.CreatePrimitive(PrimitiveType.Quad);
            burnOverlay.name = "DeckKnife_BurnOverlay";
            UnityEngine.Object.Destroy(burnOverlay.GetComponent<Collider>());
            burnOverlay.transform.SetParent(targetCard.transform, false);
            burnOverlay.transform.localPosition = new Vector3(0f, 0f, -0.05f);
            burnOverlay.transform.localRotation = Quaternion.identity;
            // The overlay is parented to the card and scaled a little beyond the card face, so it
            // shrinks together with the card.
            burnOverlay.transform.localScale = new Vector3(1.1f, 1.55f, 1f);

            // A 64x96 texture whose pixels are rewritten every frame by UpdateFireSpreadTexture.
            Texture2D noiseTex = CreateFireSpreadTexture(64, 96);
            var overlayMat = new Material(Shader.Find("Sprites/Default"));
            overlayMat.mainTexture = noiseTex;
            var overlayRend = burnOverlay.GetComponent<MeshRenderer>();
            if (overlayRend != null) overlayRend.material = overlayMat;

            // Grab card materials and enable dissolve where shader support exists
            var cardRenderers = targetCard.GetComponentsInChildren<Renderer>(true);
            var cardMats = new List<Material>();
            foreach (Renderer r in cardRenderers)
            {
                // The overlay's own material is excluded so its fire texture is not faded with the
                // card.
                if (r == null || r == overlayRend) continue;
                foreach (Material m in r.materials)
                {
                    if (m == null) continue;
                    cardMats.Add(m);
                }
            }

            Vector3 initialScale = targetCard.transform.localScale;
            float elapsed = 0f;

            // The loop ends when the time is up or the card has been destroyed, and then cleanup
            // runs either way.
            while (elapsed < duration && targetCard != null)
            {
                elapsed += Time.deltaTime;
                float p = Mathf.Clamp01(elapsed / duration);

                // Spread fire texture outward from center
                UpdateFireSpreadTexture(noiseTex, p);
                // The light fades quadratically. At p=0.5 its intensity is 3.2 × (1 − 0.25) = 2.4.
                fireLight.intensity = Mathf.Lerp(3.2f, 0f, p * p);

                foreach (Material m in cardMats)
                {
                    if (m == null) continue;
                    // These parameters are set only on shaders that have them, so other materials
                    // rely on the colour fade alone.
                    if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", p);
                    if (m.HasProperty("_Dissolve")) m.SetFloat("_Dissolve", p);
                    if (m.HasProperty("_Burn")) m.SetFloat("_Burn", p);
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.color;
                        // The fade factor stays 1 up to p=0.35 and reaches 0 at p=1. Green and
                        // blue are scaled further by 0.7 and 0.5, which pushes the card towards
                        // orange and brown as it darkens.
                        float fade = 1f - Mathf.SmoothStep(0f, 1f, (p - 0.35f) / 0.65f);
                        m.color = new Color(c.r * fade, c.g * fade * 0.7f, c.b * fade * 0.5f, c.a * fade);
                    }
                }

                if (p > 0.55f)
                {
                    // Shrinking starts at p=0.55. At p=0.775, shrink is 0.5, the lerp factor is
                    // 0.25, and the scale is 0.78 of the starting scale, ending at 0.12 × when
                    // p=1.
                    float shrink = (p - 0.55f) / 0.45f;
                    targetCard.transform.localScale = Vector3.Lerp(initialScale, initialScale * 0.12f, shrink * shrink);
                }

                yield return null;
            }

            // Removes only the objects made here: the overlay, its material, the texture and the light.
            if (burnOverlay != null) UnityEngine.Object.Destroy(burnOverlay);
            if (overlayMat != null) UnityEngine.Object.Destroy(overlayMat);
            if (noiseTex != null) UnityEngine.Object.Destroy(noiseTex);
            if (flameGlow != null) UnityEngine.Object.Destroy(flameGlow);
        }

        /// <summary>
        /// Returns an empty RGBA texture without mipmaps. Clamp stops the edges from sampling the
        /// opposite side.
        /// </summary>
        private static Texture2D CreateFireSpreadTexture(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        /// <summary>
        /// Maps each pixel to (u, v) in [-1, 1] and takes its distance d from the centre. The front
        /// grows to 1.35 at full progress. burned = d + noise − front puts each pixel into a
        /// charred core, a bright flame band 0.2 wide, or clear.
        /// </summary>
        private static void UpdateFireSpreadTexture(Texture2D tex, float progress)
        {
            int w = tex.width;
            int h = tex.height;
            var pixels = new Color32[w * h];

            float front = progress * 1.35f;

            for (int y = 0; y < h; y++)
            {
                float v = y / (float)(h - 1) * 2f - 1f;
                for (int x = 0; x < w; x++)
                {
                    float u = x / (float)(w - 1) * 2f - 1f;
                    float d = Mathf.Sqrt(u * u + v * v);

                    // Roaming fire-tongue noise so edges feel like a moving flame front
                    float n = Mathf.PerlinNoise(x * 0.18f, y * 0.18f) * 0.35f;
                    // Example at progress 0.5, where the front is 0.675: a pixel with d=0.7 and no
                    // noise gives 0.025 and lies in the flame band. One with d=0.8 gives 0.125 and
                    // stays clear. The centre, with noise 0.2, gives −0.475 and is charred.
                    float burned = d + n - front;

                    if (burned < -0.14f)
                    {
                        // Fully charred core already passed the front
                        byte a = (byte)(Mathf.Clamp01(1f - progress * 0.9f) * 210f);
                        pixels[y * w + x] = new Color32(18, 12, 10, a);
                    }
                    else if (burned < 0.06f)
                    {
                        // Bright flame front band
                        pixels[y * w + x] = new Color32(255, 110, 20, 240);
                    }
                    else
                    {
                        pixels[y * w + x] = new Color32(0, 0, 0, 0);
                    }
                }
            }

            // Writes all pixels and uploads the texture without mipmaps, once per frame of the
            // burn.
            tex.SetPixels32(pixels);
            tex.Apply(false);
        }

        /// <summary>
        /// One-shot flame particles: bursts of 24, 20 and 16 at 0, 0.25 and 0.5 s, which together
        /// fill the 60-particle cap. Negative gravity makes them rise, and the object is destroyed
        /// after 2.2 s, later than the longest particle lifetime.
        /// </summary>
        private static void SpawnFireBurnParticles(Vector3 worldPos)
        {
            var fireGo = new GameObject("DeckKnife_FireParticles");
            fireGo.transform.position = worldPos;
            var ps = fireGo.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.duration = 0.85f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.45f, 0.08f, 0.95f),
                new Color(1f, 0.82f, 0.2f, 0.85f));
            main.gravityModifier = -0.7f;
            main.maxParticles = 60;

            var emission = ps.emission;
            emission.enabled = true;
            emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, 24),
                new ParticleSystem.Burst(0.25f, 20),
                new ParticleSystem.Burst(0.5f, 16),
            });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.85f, 1.15f, 0.15f);

            var r = fireGo.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                r.material = new Material(Shader.Find("Sprites/Default"));
            }
            ps.Play();
            UnityEngine.Object.Destroy(fireGo, 2.2f);
        }

        /// <summary>
        /// A single burst of 32 ash particles within a cap of 40, rising more slowly than the
        /// flames. The object is destroyed after 2 s.
        /// </summary>
        private static void SpawnAshParticles(Vector3 worldPos)
        {
            var ashGo = new GameObject("DeckKnife_AshParticles");
            ashGo.transform.position = worldPos;
            var ps = ashGo.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.duration = 0.6f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.22f, 0.2f, 0.2f, 0.9f),
                new Color(0.55f, 0.52f, 0.5f, 0.6f));
            main.gravityModifier = -0.35f;
            main.maxParticles = 40;

            var emission = ps.emission;
            emission.enabled = true;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 32) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.8f, 1.1f, 0.15f);

            var r = ashGo.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                r.material = new Material(Shader.Find("Sprites/Default"));
            }
            ps.Play();
            UnityEngine.Object.Destroy(ashGo, 2f);
        }

        /// <summary>
        /// Shakes the table knife and plays a negate sound. Nothing else changes, so cut mode stays
        /// as it was.
        /// </summary>
        private void PlayRejectFeedback()
        {
            if (_knifeVisual != null)
            {
                Tween.Shake(_knifeVisual.transform, Vector3.zero, new Vector3(0.06f, 0f, 0.06f), 0.2f, 0f);
            }
            PlaySound("card_negate", 0.7f);
        }

        /// <summary>
        /// Does nothing when no AudioController exists, so every sound call is optional.
        /// </summary>
        private static void PlaySound(string soundId, float volume)
        {
            if (AudioController.Instance != null)
            {
                AudioController.Instance.PlaySound2D(soundId, MixerGroup.TableObjectsSFX, volume);
            }
        }

        // --- Match logic for mod-modified cards ---

        private static CardInfo FindMatchingDeckCard(DeckInfo deck, CardInfo target)
        {
            // Returns the deck's own entry for a card in three tiers: the same object, then the
            // same name with matching modifications, then the first entry with the same name. For
            // example, if the deck holds two entries of one name and only one has a +1 attack
            // modification, a clone carrying that modification matches the modified entry.
            if (deck == null || target == null) return null;

            if (deck.Cards.Contains(target)) return target;

            foreach (CardInfo c in deck.Cards)
            {
                if (c == null) continue;
                if (c.name == target.name && ModsMatch(c.Mods, target.Mods))
                {
                    return c;
                }
            }

            foreach (CardInfo c in deck.Cards)
            {
                if (c != null && c.name == target.name)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares modification lists position by position, so the same modifications in a
        /// different order do not match. A null list counts as empty. Only the fields listed here
        /// and the ability lists are compared.
        /// </summary>
        private static bool ModsMatch(List<CardModificationInfo> a, List<CardModificationInfo> b)
        {
            int countA = a?.Count ?? 0;
            int countB = b?.Count ?? 0;
            // A length mismatch rejects the pair before any element is compared.
            if (countA != countB) return false;

            for (int i = 0; i < countA; i++)
            {
                var ma = a[i];
                var mb = b[i];

                if (ma.attackAdjustment != mb.attackAdjustment ||
                    ma.healthAdjustment != mb.healthAdjustment ||
                    ma.bloodCostAdjustment != mb.bloodCostAdjustment ||
                    ma.bonesCostAdjustment != mb.bonesCostAdjustment ||
                    ma.energyCostAdjustment != mb.energyCostAdjustment ||
                    ma.singletonId != mb.singletonId ||
                    ma.fromCardMerge != mb.fromCardMerge)
                {
                    return false;
                }

                int abilitiesA = ma.abilities?.Count ?? 0;
                int abilitiesB = mb.abilities?.Count ?? 0;
                // Ability lists must have equal length and the same abilities in the same order; a
                // null list counts as empty.
                if (abilitiesA != abilitiesB) return false;

                for (int j = 0; j < abilitiesA; j++)
                {
                    if (ma.abilities[j] != mb.abilities[j]) return false;
                }
            }

            return true;
        }
    }
}
