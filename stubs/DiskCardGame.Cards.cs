// Stand-in for the host game's card model (namespace DiskCardGame): CardInfo and its
// modifications, traits and abilities, DeckInfo with boons, the save file, the card objects on the
// table (Card, PlayableCard, SelectableCard), card slots, ability behaviours and the card's
// animation controller. A small working model written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DiskCardGame
{
    public enum Trait { Goat, Terrain }
    public enum Ability { None, DrawCopyOnDeath }

    public class CardModificationInfo
    {
        public int attackAdjustment;
        public int healthAdjustment;
        public int bloodCostAdjustment;
        public int bonesCostAdjustment;
        public int energyCostAdjustment;
        public string singletonId;
        public bool fromCardMerge;
        public List<Ability> abilities = new List<Ability>();
    }

    public class CardInfo : ScriptableObject
    {
        public List<Trait> traits = new List<Trait>();
        public List<Ability> abilities = new List<Ability>();
        public List<CardModificationInfo> Mods { get; set; } = new List<CardModificationInfo>();

        public bool HasTrait(Trait trait) => traits.Contains(trait);

        /// <summary>A copy with its own lists; the modifications themselves are shared.</summary>
        public object Clone()
        {
            var copy = (CardInfo)MemberwiseClone();
            copy.traits = new List<Trait>(traits);
            copy.abilities = new List<Ability>(abilities);
            copy.Mods = new List<CardModificationInfo>(Mods);
            return copy;
        }
    }

    public class BoonData
    {
        public enum Type { SingleStartingBone, StartingBones }
    }

    public class DeckInfo
    {
        public List<CardInfo> Cards { get; } = new List<CardInfo>();
        public List<BoonData.Type> Boons { get; } = new List<BoonData.Type>();
        public void AddCard(CardInfo card) => Cards.Add(card);
        public void RemoveCard(CardInfo card) => Cards.Remove(card);
        public void AddBoon(BoonData.Type boon) => Boons.Add(boon);
    }

    public class SaveFile
    {
        public DeckInfo CurrentDeck { get; set; } = new DeckInfo();
    }

    public static class SaveManager
    {
        public static SaveFile SaveFile { get; set; }

        /// <summary>Where SaveToFile writes.</summary>
        public static string SaveFilePath { get; set; } = "SaveFile.txt";

        /// <summary>Writes one line per deck card and per boon.</summary>
        public static void SaveToFile(bool checkProgression)
        {
            var lines = SaveFile.CurrentDeck.Cards.Select(c => "card " + c.name)
                .Concat(SaveFile.CurrentDeck.Boons.Select(b => "boon " + b));
            File.WriteAllLines(SaveFilePath, lines);
        }
    }

    public class AbilityInfo : ScriptableObject
    {
        public Ability ability;
        public string rulebookName;
        public string rulebookDescription;
        public string LocalizedRulebookDescription => rulebookDescription;
    }

    public static class AbilitiesUtil
    {
        public static List<AbilityInfo> AllData { get; } = new List<AbilityInfo>();
        public static AbilityInfo GetInfo(Ability ability) => AllData.FirstOrDefault(a => a.ability == ability);
    }

    public enum CursorType { Default, Silverhand, HotHand, Crosshair }

    /// <summary>
    /// Something the cursor can point at. InteractionCursor calls the three cursor methods; the
    /// game's own reaction to a click is CursorSelectStarted.
    /// </summary>
    public class MainInputInteractable : MonoBehaviour
    {
        public bool Enabled { get; private set; } = true;
        public event Action<MainInputInteractable> CursorSelectStarted;
        public virtual CursorType CursorType => CursorType.Default;
        public void SetEnabled(bool enabled) => Enabled = enabled;
        protected internal virtual void OnCursorEnter() { }
        protected internal virtual void OnCursorExit() { }
        protected internal virtual void OnCursorSelectStart() => CursorSelectStarted?.Invoke(this);
    }

    public class Card : MainInputInteractable
    {
        public CardInfo Info { get; set; }
        public CardAnimationController Anim => GetComponentInChildren<CardAnimationController>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal override void OnCursorEnter() => base.OnCursorEnter();
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal override void OnCursorExit() => base.OnCursorExit();
    }

    public class PlayableCard : Card
    {
        public bool OpponentCard { get; set; }
        public CardSlot Slot { get; set; }
        public bool OnBoard => Slot != null;

        public bool HasAbility(Ability ability) =>
            Info.abilities.Contains(ability) || Info.Mods.Any(m => m.abilities != null && m.abilities.Contains(ability));

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal override void OnCursorSelectStart() => base.OnCursorSelectStart();
    }

    /// <summary>A card shown in a card array. The two Set methods move the card towards a local target.</summary>
    public class SelectableCard : Card
    {
        private Vector3 _targetPosition;
        private float _targetRotation, _rotation, _positionSpeed, _rotationSpeed;

        public void SetLocalPosition(Vector3 localPosition, float speed, bool immediate)
        {
            _targetPosition = localPosition;
            _positionSpeed = immediate ? float.MaxValue : speed;
        }

        public void SetLocalRotation(float zRotation, float speed, bool immediate)
        {
            _targetRotation = zRotation;
            _rotationSpeed = immediate ? float.MaxValue : speed;
        }

        private void Update()
        {
            transform.localPosition = Vector3.Lerp(transform.localPosition, _targetPosition, _positionSpeed * Time.deltaTime);
            _rotation = Mathf.Lerp(_rotation, _targetRotation, _rotationSpeed * Time.deltaTime);
            transform.localRotation = Quaternion.Euler(0f, 0f, _rotation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal override void OnCursorSelectStart() => base.OnCursorSelectStart();
    }

    public class CardSlot : MainInputInteractable
    {
        public PlayableCard Card { get; set; }
        public bool IsPlayerSlot { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal override void OnCursorSelectStart() => base.OnCursorSelectStart();
    }

    /// <summary>Shows the sacrifice markers, which it makes as child objects on first use.</summary>
    public class CardAnimationController : MonoBehaviour
    {
        private GameObject sacrificeMarker;
        private GameObject sacrificeHoveringMarker;
        public bool Dead { get; private set; }

        public void SetMarkedForSacrifice(bool marked) => Show(ref sacrificeMarker, "SacrificeMarker", marked);
        public void SetSacrificeHoverMarkerShown(bool shown) => Show(ref sacrificeHoveringMarker, "SacrificeHoveringMarker", shown);

        private void Show(ref GameObject marker, string markerName, bool shown)
        {
            if (marker == null && shown)
            {
                marker = new GameObject(markerName);
                marker.transform.SetParent(transform, false);
            }
            if (marker != null) marker.SetActive(shown);
        }

        /// <summary>
        /// The playSound argument is ignored and the card only becomes Dead, with no animation or
        /// sound as in the game.
        /// </summary>
        public void PlayDeathAnimation(bool playSound) => Dead = true;
        /// <summary>
        /// The body is empty: this stub shows no particles.
        /// </summary>
        public void PlaySacrificeParticles() { }
    }

    public abstract class AbilityBehaviour : MonoBehaviour
    {
        public abstract Ability Ability { get; }
        public PlayableCard Card => GetComponent<PlayableCard>();
        public virtual bool RespondsToDie(bool wasSacrifice, PlayableCard killer) => false;
    }

    /// <summary>Draws CardToDraw into the hand when its card dies.</summary>
    public abstract class DrawCreatedCard : AbilityBehaviour
    {
        protected abstract CardInfo CardToDraw { get; }
        public override bool RespondsToDie(bool wasSacrifice, PlayableCard killer) => true;
    }
}
