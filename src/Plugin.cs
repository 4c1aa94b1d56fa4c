/*
 * The class that BepInEx loads. Awake binds the configuration that DeckKnifeController reads,
 * applies the Harmony patches that pass the game's cursor events on cards to the controller, and
 * creates the controller.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DeckKnifeMod
{
    /// <summary>
    /// PluginGuid serves three roles: the BepInPlugin id, the config file name
    /// deckknifemod.plugin.cfg, and the Harmony id checked below.
    /// </summary>
    [BepInPlugin(PluginGuid, "DeckKnifeMod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "deckknifemod.plugin";

        /// <summary>
        /// These fields are static and stay null until Awake runs, so any reader must run after the
        /// plug-in has loaded.
        /// </summary>
        public static ManualLogSource Log;
        public static ConfigEntry<KeyCode> ToggleHotkey;
        public static ConfigEntry<int> MinDeckSize;
        public static ConfigEntry<float> KnifeScale;
        public static ConfigEntry<float> StabHoldDuration;
        public static ConfigEntry<bool> GrantBoonOnCut;
        public static ConfigEntry<bool> AlwaysGrantMajorBoneBoon;
        public static ConfigEntry<bool> KeepActiveAfterCut;
        public static ConfigEntry<Vector3> BellKnifeOffset;
        public static ConfigEntry<Vector3> DeckKnifeOffset;
        public static ConfigEntry<Vector3> KnifeRotationOffset;
        public static ConfigEntry<float> KnifeBrightness;

        private void Awake()
        {
            Log = Logger;
            ToggleHotkey = Config.Bind("General", "ToggleHotkey", KeyCode.K,
                "Key that arms and disarms the knife, like a click on it.");
            // As the description states: with the default 20, a saved deck of 21 cards allows a
            // cut and one of 20 does not.
            MinDeckSize = Config.Bind("General", "MinDeckSize", 20,
                "Deck review cuts need the saved deck to hold more cards than this.");
            GrantBoonOnCut = Config.Bind("General", "GrantBoonOnCut", true,
                "A card cut in deck review grants a bone boon.");
            // When this is false, the boon depends on the cut card's Goat trait, as the
            // description gives.
            AlwaysGrantMajorBoneBoon = Config.Bind("General", "AlwaysGrantMajorBoneBoon", false,
                "The boon is always StartingBones; otherwise only for a Goat card, and SingleStartingBone for others.");
            KeepActiveAfterCut = Config.Bind("General", "KeepActiveAfterCut", false,
                "Stay armed after a cut, while the deck is still above MinDeckSize.");
            StabHoldDuration = Config.Bind("Visual", "StabHoldDuration", 0.35f,
                "Seconds the knife stays in the card before it burns.");
            KnifeScale = Config.Bind("Visual", "KnifeScale", 1f, "Size of the knife on the table.");
            KnifeBrightness = Config.Bind("Visual", "KnifeBrightness", 1.5f,
                "Factor on the knife's material colour and emission.");
            // Both offsets give only X and Z, because their descriptions state that Y is ignored.
            BellKnifeOffset = Config.Bind("Visual", "BellKnifeOffset", new Vector3(1.4f, 0f, 0f),
                "Knife offset from the rightmost opponent slot in battle (Y is ignored).");
            DeckKnifeOffset = Config.Bind("Visual", "DeckKnifeOffset", new Vector3(1f, 0f, 0f),
                "Knife offset from the rightmost card in deck review (Y is ignored).");
            KnifeRotationOffset = Config.Bind("Visual", "KnifeRotationOffset", Vector3.zero,
                "Extra Euler rotation of the knife model after it is turned tip down.");

            // A plug-in loaded again in the same process must not patch twice.
            if (!Harmony.HasAnyPatches(PluginGuid))
            {
                // PatchAll applies every HarmonyPatch class in this assembly, including the cursor
                // patches, under PluginGuid as the owner that HasAnyPatches checks.
                new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            }

            // Made after the entries are bound and the patches applied. The patches check Instance
            // for null, so cursor events that arrive before this fall through to the game.
            DeckKnifeController.EnsureInstance();
            Log.LogInfo("DeckKnifeMod loaded.");
        }
    }
}
