/*
 * Plays the host game's part for the plug-in: loads it as BepInEx would, builds the table of deck
 * review or of a battle, passes typed input on through Input and the cursor, ticks frames until
 * coroutines and tweens have ended, and prints the table. It never calls the controller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using DiskCardGame;
using UnityEngine;

public class Host
{
    /// <summary>
    /// Path of the plug-in's own .cfg, named after its GUID under Paths.ConfigPath. "cfg" lines
    /// append to it. The plug-in binds its entries when "load" runs, so a "cfg" line only takes
    /// effect if it comes before "load".
    /// </summary>
    private readonly string _configFile;

    /// <summary>A new game whose config and save files live in dir.</summary>
    public Host(string dir)
    {
        // Frame and the registries cleared below are static rather than held by the Host, so a
        // second Host in the same process starts from them being reset here.
        Frame.Reset();
        AbilitiesUtil.AllData.Clear();
        ItemsUtil.AllConsumables.Clear();
        ResourceBank.Clear();
        // Must be set before "load": the BaseUnityPlugin constructor builds the plug-in's config
        // file path from ConfigPath.
        Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
        _configFile = Path.Combine(Paths.ConfigPath, "deckknifemod.plugin.cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        SaveManager.SaveFilePath = Path.Combine(dir, "SaveFile.txt");
        // A fresh SaveFile starts with an empty deck, which "card" commands fill before "review"
        // or "battle".
        SaveManager.SaveFile = new SaveFile();
    }

    /// <summary>
    /// Read through SaveManager on each use, so it always follows the current SaveFile.
    /// </summary>
    public DeckInfo Deck => SaveManager.SaveFile.CurrentDeck;

    /// <summary>Runs a script: one command a line, '#' starts a comment.</summary>
    public void RunScript(IEnumerable<string> lines)
    {
        // A '#' anywhere cuts the rest of the line, so "card Stoat attack=1 # test" runs as "card
        // Stoat attack=1", and blank or comment-only lines are dropped.
        foreach (string line in lines.Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0))
        {
            Console.WriteLine("> " + line);
            // Only argument, invalid-operation and format errors are printed and the script goes
            // on; any other exception type propagates and ends RunScript.
            try { Run(line); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is FormatException)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }
    }

    public void Run(string line)
    {
        // Runs of spaces collapse, so "wait  2" gives the words "wait" and "2".
        string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string rest = string.Join(" ", w.Skip(1));
        switch (w[0])
        {
            // "cfg General MinDeckSize 3" appends "[General]" and "MinDeckSize = 3". A repeated
            // section header is harmless because the stub reader just switches section at each
            // header, and a later line for the same key overwrites the earlier one. This case and
            // the next two return, so no frames are ticked.
            case "cfg": File.AppendAllText(_configFile, $"[{w[1]}]\n{w[2]} = {string.Join(" ", w.Skip(3))}\n"); return;
            case "card": Deck.AddCard(MakeCard(w.Skip(1).ToArray())); return;
            case "print": Console.Write(State()); return;
            case "load": Load(); break;
            case "review": BuildReview(); break;
            case "battle": BuildBattle(); break;
            case "place": Place(w[1], int.Parse(w[2]), w.Length > 3 && w[3] == "opponent"); break;
            // Both enum parses ignore case, so "key k" and "key K" both give KeyCode.K. An unknown
            // name throws ArgumentException, which RunScript prints.
            case "key": Input.Press(Enum.Parse<KeyCode>(w[1], true)); break;
            case "button": Input.Press(Enum.Parse<DiskCardGame.Button>(w[1], true)); break;
            // Mouse button 1, the right button in Unity's numbering; 0 below is the left.
            case "rightclick": Input.Press(1); break;
            case "click": Input.Press(0); break;
            // "point card Stoat" becomes Find("card", "Stoat"). With no second word the argument
            // is null.
            case "point": InteractionCursor.Instance.PointAt(Find(w[1], w.Length > 2 ? w[2] : null)); break;
            case "view": ViewManager.Instance.CurrentView = Enum.Parse<View>(w[1], true); break;
            case "endbattle": TurnManager.Instance.GameEnded = true; break;
            case "wait":
                // A trailing "s" means seconds, turned into frames by rounding up over Frame.Step.
                // The loop ticks one frame fewer than the count, because the tick after the switch
                // makes the last one; "wait 0" and "wait 1" therefore both tick once.
                int frames = rest.EndsWith("s") ? (int)Math.Ceiling(float.Parse(rest.TrimEnd('s')) / Frame.Step) : int.Parse(rest);
                for (int i = 1; i < frames; i++) Frame.Tick();
                break;
            default: throw new ArgumentException("unknown command: " + w[0]);
        }
        // Every command that reaches here ticks once, then up to 1200 more frames while
        // Frame.Busy. If it is still busy after that, Run returns without error and the remaining
        // work carries into later commands.
        Frame.Tick();
        for (int i = 0; i < 1200 && Frame.Busy; i++) Frame.Tick();
    }

    /// <summary>"Name [trait=Goat] [ability=DrawCopyOnDeath] [attack=1] [health=2]"</summary>
    private static CardInfo MakeCard(string[] spec)
    {
        // spec[0] is the name and each later word is key=value. "Goat trait=Goat health=2" gives
        // traits [Goat] and one modification with healthAdjustment 2; attack and health each add a
        // separate modification.
        var info = new CardInfo { name = spec[0] };
        foreach (string[] kv in spec.Skip(1).Select(s => s.Split('=')))
        {
            switch (kv[0])
            {
                case "trait": info.traits.Add(Enum.Parse<Trait>(kv[1], true)); break;
                case "ability": info.abilities.Add(Enum.Parse<Ability>(kv[1], true)); break;
                case "attack": info.Mods.Add(new CardModificationInfo { attackAdjustment = int.Parse(kv[1]) }); break;
                case "health": info.Mods.Add(new CardModificationInfo { healthAdjustment = int.Parse(kv[1]) }); break;
                default: throw new ArgumentException("unknown card property: " + kv[0]);
            }
        }
        return info;
    }

    /// <summary>Game start: the loader adds the plug-in, and the game's lasting managers appear.</summary>
    private void Load()
    {
        // Loading the plug-in binds its config entries, applies the patches and creates the
        // controller. The managers below are created after it.
        Chainloader.LoadPlugins(Assembly.Load("DeckKnifeMod"));
        new GameObject("InteractionCursor").AddComponent<InteractionCursor>();
        new GameObject("AudioController").AddComponent<AudioController>();
        new GameObject("CameraEffects").AddComponent<CameraEffects>();
        // Outside a battle or review, the view starts at MapDefault.
        new GameObject("ViewManager").AddComponent<ViewManager>().CurrentView = View.MapDefault;
    }

    private void BuildReview()
    {
        // The saved deck object itself is passed, not a copy.
        new GameObject("DeckReviewSequencer").AddComponent<DeckReviewSequencer>().ShowDeck(Deck);
        ViewManager.Instance.CurrentView = View.DeckReview;
    }

    private void BuildBattle()
    {
        new GameObject("GameFlowManager").AddComponent<GameFlowManager>().CurrentGameState = GameState.CardGame;
        new GameObject("TurnManager").AddComponent<TurnManager>();
        new GameObject("PlayerHand").AddComponent<PlayerHand3D>().transform.position = new Vector3(0f, 0f, -4f);
        var board = new GameObject("BoardManager").AddComponent<BoardManager>();
        for (int i = 0; i < 8; i++)
        {
            // Iterations 0 to 3 make the player's slots at z = -1, and 4 to 7 the opponent's at z
            // = 1; both rows are numbered by i % 4. For example, i = 5 gives "OpponentSlot1" at x
            // = -1.8 + 1.2 = -0.6. Across a row, x runs -1.8, -0.6, 0.6, 1.8.
            bool player = i < 4;
            var slot = new GameObject((player ? "PlayerSlot" : "OpponentSlot") + i % 4).AddComponent<CardSlot>();
            slot.IsPlayerSlot = player;
            slot.transform.SetParent(board.transform, false);
            slot.transform.localPosition = new Vector3(-1.8f + 1.2f * (i % 4), 0f, player ? -1f : 1f);
        }
        var piles = new GameObject("CardDrawPiles").AddComponent<CardDrawPiles3D>();
        piles.Pile = new GameObject("Pile").AddComponent<CardPile>();
        piles.SidePile = new GameObject("SidePile").AddComponent<CardPile>();
        // The battle deck gets clones, so removing a card there leaves the saved deck's list
        // unchanged. Clone still shares the modification objects.
        foreach (CardInfo c in Deck.Cards) piles.Deck.AddCard((CardInfo)c.Clone());
        for (int i = 0; i < 10; i++) piles.SideDeck.AddCard(new CardInfo { name = "Squirrel" });
        // The shown pile counts are set once here from the list sizes: the deck count and 10 for
        // the side pile.
        piles.Pile.NumCards = piles.Deck.Cards.Count;
        piles.SidePile.NumCards = piles.SideDeck.Cards.Count;
        new GameObject("CardSpawner").AddComponent<CardSpawner>();
        var items = new GameObject("ItemsManager").AddComponent<ItemsManager>();
        for (int i = 0; i < 3; i++)
        {
            var itemSlot = new GameObject("ItemSlot" + i).AddComponent<ItemSlot>();
            itemSlot.transform.SetParent(items.transform, false);
            // Item slots sit at x = -3.6 and z = -1, 0 and 1.
            itemSlot.transform.position = new Vector3(-3.6f, 0f, -1f + i);
        }
        new GameObject("CombatBell").AddComponent<CombatBell3D>().transform.position = new Vector3(3f, 0f, -1f);
        ViewManager.Instance.CurrentView = View.Default;
    }

    /// <summary>Puts a copy of the saved deck's card of that name, or a new card, into a slot.</summary>
    private void Place(string name, int index, bool opponent)
    {
        // Takes the first saved-deck card with that name and clones it; if there is none, a bare
        // card with only the name is made. "place Stoat 2 opponent" targets opponent slot 2.
        CardInfo source = Deck.Cards.FirstOrDefault(c => c.name == name);
        PlayableCard card = CardSpawner.SpawnPlayableCard(source != null ? (CardInfo)source.Clone() : new CardInfo { name = name });
        CardSlot slot = (opponent ? BoardManager.Instance.OpponentSlotsCopy : BoardManager.Instance.PlayerSlotsCopy)[index];
        card.OpponentCard = opponent;
        card.transform.SetParent(slot.transform, false);
        // The slot and the card are linked both ways. Setting card.Slot is what makes
        // PlayableCard.OnBoard true.
        slot.Card = card;
        card.Slot = slot;
    }

    /// <summary>What the cursor's ray would hit: "knife", "card Name", "slot N", "review Name" or "nothing".</summary>
    public static MainInputInteractable Find(string kind, string arg)
    {
        switch (kind)
        {
            // Returns null when no knife root is in the scene, so pointing at "knife" then points
            // at nothing.
            case "knife": return GameObject.Find("DeckKnife_Root")?.GetComponent<MainInputInteractable>();
            case "card": return UnityObjects<PlayableCard>().FirstOrDefault(c => c.Info.name == arg);
            // "slot N" always indexes the player's row.
            case "slot": return BoardManager.Instance.PlayerSlotsCopy[int.Parse(arg)];
            case "review": return ReviewCards().FirstOrDefault(c => c.Info.name == arg);
            case "nothing": return null;
            default: throw new ArgumentException("unknown target: " + kind);
        }
    }

    private static IEnumerable<T> UnityObjects<T>() =>
        TableRoots().SelectMany(g => g.GetComponentsInChildren<T>());

    /// <summary>
    /// A root that has not been built, such as BoardManager before "battle", is skipped rather than
    /// failing.
    /// </summary>
    private static IEnumerable<GameObject> TableRoots() =>
        new[] { "BoardManager", "PlayerHand", "DeckReviewSequencer" }.Select(GameObject.Find).Where(g => g != null);

    public static List<SelectableCard> ReviewCards() =>
        UnityObjects<SelectableCard>().OrderBy(c => c.transform.position.z).ThenBy(c => c.transform.position.x).ToList();

    public static bool Marked(Card card) =>
        card.GetComponentsInChildren<Transform>().Any(t =>
            t.gameObject.name == "DeckKnife_SacrificeBadge" || t.gameObject.name == "SacrificeMarker");

    private static string Names(IEnumerable<CardInfo> cards) => string.Join(", ", cards.Select(c => c.name));

    public string State()
    {
        var s = new StringBuilder();
        GameObject knife = GameObject.Find("DeckKnife_Root");
        s.AppendLine("knife: " + (knife != null ? "shown at " + knife.transform.position : "hidden"));
        var cursor = InteractionCursor.Instance;
        // With no controller, "?." gives null and "== true" turns that into "off".
        s.AppendLine("cut mode: " + (DeckKnifeMod.DeckKnifeController.Instance?.IsCuttingMode == true ? "armed" : "off") +
                     (cursor != null ? ", cursor " + cursor.MainCursorType : ""));
        s.AppendLine("marked: " + string.Join(", ", UnityObjects<Card>().Where(Marked).Select(c => c.Info.name)));
        s.AppendLine("deck: " + Names(Deck.Cards) + " | boons: " + string.Join(", ", Deck.Boons));
        // This line appears only after something has called SaveManager.SaveToFile.
        if (File.Exists(SaveManager.SaveFilePath))
            s.AppendLine("save file: " + string.Join("; ", File.ReadAllLines(SaveManager.SaveFilePath)));
        // The board, hand and pile lines need "battle" to have run; PlayerHand and CardDrawPiles3D
        // instances are read without a null check.
        if (BoardManager.Instance != null)
        {
            s.AppendLine("board: " + string.Join(" | ", BoardManager.Instance.AllSlots.Select(sl =>
                sl.name + "=" + (sl.Card != null ? sl.Card.Info.name : "-"))));
            s.AppendLine("hand: " + Names(PlayerHand.Instance.CardsInHand.Select(c => c.Info)));
            var piles = CardDrawPiles3D.Instance;
            s.AppendLine($"draw pile ({piles.Pile.NumCards} shown): {Names(piles.Deck.Cards)}");
            // An empty side deck prints nothing after "last".
            s.AppendLine($"side deck ({piles.SidePile.NumCards} shown): {piles.SideDeck.Cards.Count} cards, last {piles.SideDeck.Cards.LastOrDefault()?.name}");
        }
        foreach (SelectableCard c in ReviewCards())
            s.AppendLine($"review card {c.Info.name} at {c.transform.position}");
        return s.ToString();
    }
}
