// Starts a host game for a test: a fresh folder, the script's commands, then the table to inspect.
using System;
using System.IO;
using System.Linq;
using DiskCardGame;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Game
{
    public static Host Start(params string[] script)
    {
        var host = new Host(Path.Combine(Path.GetTempPath(), "deckknife-tests", Guid.NewGuid().ToString("N")));
        host.RunScript(script);
        return host;
    }

    public static void Do(this Host host, params string[] script) => host.RunScript(script);

    public static GameObject Knife => GameObject.Find("DeckKnife_Root");
    public static bool Armed => DeckKnifeMod.DeckKnifeController.Instance.IsCuttingMode;
    public static PlayableCard BoardCard(string name) => (PlayableCard)Host.Find("card", name);
    public static SelectableCard ReviewCard(string name) => (SelectableCard)Host.Find("review", name);
    public static string[] Names(System.Collections.Generic.IEnumerable<CardInfo> cards) => cards.Select(c => c.name).ToArray();

    /// <summary>Four saved cards, MinDeckSize 3, in deck review.</summary>
    public static Host Review(params string[] cfg) =>
        Start(new[] { "cfg General MinDeckSize 3" }.Concat(cfg)
            .Concat(new[] { "load", "card Wolf", "card Stoat attack=1", "card Stoat", "card Goat trait=Goat", "review" }).ToArray());

    /// <summary>A battle with Wolf in player slot 0 and Bat in opponent slot 3.</summary>
    public static Host Battle(params string[] cfg) =>
        Start(cfg.Concat(new[] { "load", "card Wolf", "battle", "place Wolf 0", "place Bat 3 opponent" }).ToArray());
}
