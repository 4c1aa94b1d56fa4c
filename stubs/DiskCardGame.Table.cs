// Stand-in for the host game's table and managers (namespace DiskCardGame): views, game flow,
// turn, hand, cursor and buttons, board and slots, draw piles, card spawner, items, resources,
// deck review and its card array, sound and camera. A small working model written from the
// plug-in's calls; sound and camera effects are not played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DiskCardGame
{
    /// <summary>One live instance per manager type, set in Awake.</summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)(object)this;
    }

    public enum View
    {
        Default, BoardCentered, BoardSingleSlot, CardMergeSacrifice, SigilDiagram, AppendagesPrePlacement,
        AppendagesPlacement, ExplorationMapEncounter, ExpeditionMap, BlackGoatBattle, DeckReview, MapDefault
    }

    public enum ViewLockState { Unlocked, Locked }

    public class ViewController
    {
        public ViewLockState LockState { get; set; }
    }

    public class ViewManager : Singleton<ViewManager>
    {
        public View CurrentView { get; set; }
        public ViewController Controller { get; } = new ViewController();
    }

    public enum GameState { Map, CardGame }

    public class GameFlowManager : Singleton<GameFlowManager>
    {
        public GameState CurrentGameState { get; set; }
    }

    public class TurnManager : Singleton<TurnManager>
    {
        public bool GameEnded { get; set; }
    }

    public class PlayerHand : Singleton<PlayerHand>
    {
        public bool ChoosingSlot { get; set; }
        public List<PlayableCard> CardsInHand { get; } = new List<PlayableCard>();

        public void AddCardToHand(PlayableCard card)
        {
            card.transform.SetParent(transform, false);
            CardsInHand.Add(card);
        }
    }

    public class PlayerHand3D : PlayerHand { }

    public enum Button { A, B, X, Y }

    public static class InputButtons
    {
        public static bool GetButtonDown(Button button) => Input.IsDown(button);
    }

    /// <summary>
    /// Each frame, in Update, sends exit and enter when what the host points at changes, and a
    /// left click to what it points at, if that is enabled.
    /// </summary>
    public class InteractionCursor : Singleton<InteractionCursor>
    {
        private MainInputInteractable _pointed;
        public MainInputInteractable CurrentInteractable { get; private set; }
        public bool CursorTypeIsForced { get; private set; }
        private CursorType _forced;

        public CursorType MainCursorType =>
            CursorTypeIsForced ? _forced : CurrentInteractable != null ? CurrentInteractable.CursorType : CursorType.Default;

        public void PointAt(MainInputInteractable target) => _pointed = target;

        public void ForceCursorType(CursorType type)
        {
            CursorTypeIsForced = true;
            _forced = type;
        }

        public void ClearForcedCursorType() => CursorTypeIsForced = false;

        private void Update()
        {
            MainInputInteractable target = _pointed != null ? _pointed : null;
            if (CurrentInteractable != target)
            {
                if (CurrentInteractable != null) CurrentInteractable.OnCursorExit();
                CurrentInteractable = target;
                if (target != null) target.OnCursorEnter();
            }
            if (Input.GetMouseButtonDown(0) && CurrentInteractable != null && CurrentInteractable.Enabled)
                CurrentInteractable.OnCursorSelectStart();
        }
    }

    public class BoardManager : Singleton<BoardManager>
    {
        public List<CardSlot> AllSlots => GetComponentsInChildren<CardSlot>(true).ToList();
        public List<CardSlot> PlayerSlotsCopy => AllSlots.Where(s => s.IsPlayerSlot).ToList();
        public List<CardSlot> OpponentSlotsCopy => AllSlots.Where(s => !s.IsPlayerSlot).ToList();
    }

    public class CombatBell3D : MonoBehaviour { }

    /// <summary>The cards of a pile in play order.</summary>
    public class Deck
    {
        public List<CardInfo> Cards { get; } = new List<CardInfo>();
        public void AddCard(CardInfo card) => Cards.Add(card);
    }

    /// <summary>The pile of face-down cards on the table; it counts the cards it shows.</summary>
    public class CardPile : MonoBehaviour
    {
        public int NumCards { get; set; }
        public bool Enabled { get; private set; } = true;
        public void CreateCards(int count, float tilt) => NumCards += count;
        public void SetEnabled(bool enabled) => Enabled = enabled;
    }

    public class CardDrawPiles : Singleton<CardDrawPiles>
    {
        public Deck Deck { get; } = new Deck();
    }

    public class CardDrawPiles3D : CardDrawPiles
    {
        public new static CardDrawPiles3D Instance => CardDrawPiles.Instance as CardDrawPiles3D;
        public Deck SideDeck { get; } = new Deck();
        public CardPile Pile { get; set; }
        public CardPile SidePile { get; set; }
    }

    public class CardSpawner : Singleton<CardSpawner>
    {
        /// <summary>A card object for the info, with its animation controller on a child.</summary>
        public static PlayableCard SpawnPlayableCard(CardInfo info) => NewCard<PlayableCard>(info);

        internal static T NewCard<T>(CardInfo info) where T : Card
        {
            var card = new GameObject(info.name).AddComponent<T>();
            card.Info = info;
            new GameObject("Anim").AddComponent<CardAnimationController>().transform.SetParent(card.transform, false);
            return card;
        }

        public IEnumerator SpawnCardToHand(CardInfo info, float delay)
        {
            PlayableCard card = SpawnPlayableCard(info);
            yield return new WaitForSeconds(delay);
            PlayerHand.Instance.AddCardToHand(card);
        }
    }

    public class ItemSlot : MonoBehaviour { }
    public class Item : MonoBehaviour { }

    public class ItemsManager : Singleton<ItemsManager>
    {
        public List<ItemSlot> Slots => GetComponentsInChildren<ItemSlot>(true).ToList();
    }

    public class ConsumableItemData : ScriptableObject
    {
        public string PrefabId { get; set; }
    }

    public static class ItemsUtil
    {
        public static List<ConsumableItemData> AllConsumables { get; } = new List<ConsumableItemData>();
    }

    /// <summary>The game's loaded assets by path.</summary>
    public static class ResourceBank
    {
        private static readonly Dictionary<string, UnityEngine.Object> Assets = new Dictionary<string, UnityEngine.Object>();
        public static void Add(string path, UnityEngine.Object asset) => Assets[path] = asset;
        public static void Clear() => Assets.Clear();
        public static T Get<T>(string path) where T : UnityEngine.Object =>
            Assets.TryGetValue(path, out UnityEngine.Object a) ? a as T : null;
    }

    public enum MixerGroup { TableObjectsSFX }

    public class AudioController : Singleton<AudioController>
    {
        public void PlaySound2D(string soundId, MixerGroup group, float volume) { }
    }

    public class CameraEffects : Singleton<CameraEffects>
    {
        public void Shake(float intensity, float duration) { }
    }

    /// <summary>Shows the cards of a deck in rows of at most eight, spread around its centre.</summary>
    public class SelectableCardArray : MonoBehaviour
    {
        private List<SelectableCard> displayedCards = new List<SelectableCard>();

        public void DisplayCards(List<CardInfo> cards)
        {
            int rows = GetNumRows(cards.Count);
            int perRow = (cards.Count + rows - 1) / rows;
            for (int i = 0; i < cards.Count; i++)
            {
                var card = CardSpawner.NewCard<SelectableCard>(cards[i]);
                card.transform.SetParent(transform, false);
                Vector4 state = GetCardPositionAndRotation(i, cards.Count, rows, perRow);
                card.transform.localPosition = new Vector3(state.x, state.y, state.z);
                card.SetLocalPosition(card.transform.localPosition, 0f, true);
                card.SetLocalRotation(state.w, 0f, true);
                displayedCards.Add(card);
            }
        }

        private int GetNumRows(int numCards) => Math.Max(1, (numCards + 7) / 8);

        private Vector4 GetCardPositionAndRotation(int index, int numCards, int numRows, int cardsPerRow)
        {
            int row = index / cardsPerRow;
            int inRow = Math.Min(cardsPerRow, numCards - row * cardsPerRow);
            float offset = index % cardsPerRow - (inRow - 1) / 2f;
            return new Vector4(offset * 1.2f, 0f, -row * 1.7f, offset * -1.5f);
        }
    }

    public class DeckReviewSequencer : Singleton<DeckReviewSequencer>
    {
        private SelectableCardArray cardArray;

        protected override void Awake()
        {
            base.Awake();
            cardArray = gameObject.AddComponent<SelectableCardArray>();
        }

        public void ShowDeck(DeckInfo deck) => cardArray.DisplayCards(deck.Cards);
    }
}
