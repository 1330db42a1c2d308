/*
 * Loads the add-on: it binds every setting to the BepInEx config file, creates a hidden,
 * persistent object that carries the map controller, and patches the game so that the mod is
 * required across the network. Other classes read the static config entries directly, so those
 * entries are null until Awake has run. ParseColor turns the colour strings into Unity colours and
 * falls back to a given colour when a string does not parse.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace InteriorMinimap
{
    /// <summary>
    /// Screen corner for the compact map; MinimapUI.CornerAnchor turns each value into a normalized
    /// anchor point.
    /// </summary>
    public enum MinimapCorner
    {
        TopRight,
        TopLeft,
        BottomRight,
        BottomLeft
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when the network patches are applied.
        /// </summary>
        public const string PluginGuid = "InteriorMinimap";
        public const string PluginName = "Interior Minimap";
        public const string PluginVersion = "1.1.1";

        /// <summary>
        /// Assigned at the start of Awake; static users such as NetworkRequirement log through it,
        /// so it is null until the plugin has woken.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Kept as static entries rather than copied values, so callers read .Value at each use.
        /// </summary>
        internal static ConfigEntry<Key> ToggleKey;
        internal static ConfigEntry<MinimapCorner> Corner;
        internal static ConfigEntry<float> MinimapSize;
        internal static ConfigEntry<float> MinimapZoom;
        internal static ConfigEntry<bool> RotateWithPlayer;
        internal static ConfigEntry<float> Opacity;
        internal static ConfigEntry<float> ExpandedScreenFraction;
        internal static ConfigEntry<float> RevealRadius;
        internal static ConfigEntry<float> CellSize;
        internal static ConfigEntry<string> MainEntranceColor;
        internal static ConfigEntry<string> FireExitColor;
        internal static ConfigEntry<string> FloorColor;
        internal static ConfigEntry<string> WallColor;
        internal static ConfigEntry<string> PlayerColor;
        internal static ConfigEntry<string> MainEntranceLabel;
        internal static ConfigEntry<string> FireExitLabel;
        internal static ConfigEntry<string> CloseLabel;

        void Awake()
        {
            Log = Logger;

            // Bind returns the stored value when the key already exists in the config file and
            // writes the default otherwise.
            ToggleKey = Config.Bind("Controls", "ToggleKey", Key.M,
                "Tecla que expande/recolhe o mapa.");
            Corner = Config.Bind("Minimap", "Corner", MinimapCorner.TopRight,
                "Canto da tela onde o minimapa fica.");
            // Range-limited entries are clamped by BepInEx, so a stored Size of 800 is read back
            // as 600.
            MinimapSize = Config.Bind("Minimap", "Size", 240f,
                new ConfigDescription("Tamanho do minimapa (em pixels numa tela 1080p).", new AcceptableValueRange<float>(120f, 600f)));
            MinimapZoom = Config.Bind("Minimap", "Zoom", 7f,
                new ConfigDescription("Pixels por metro no minimapa (maior = mais zoom).", new AcceptableValueRange<float>(2f, 30f)));
            RotateWithPlayer = Config.Bind("Minimap", "RotateWithPlayer", false,
                "Se verdadeiro, o minimapa gira junto com o jogador (a seta sempre aponta para cima).");
            Opacity = Config.Bind("Minimap", "Opacity", 0.9f,
                new ConfigDescription("Opacidade do minimapa.", new AcceptableValueRange<float>(0.2f, 1f)));

            ExpandedScreenFraction = Config.Bind("Expanded", "ScreenFraction", 0.85f,
                new ConfigDescription("Altura do mapa expandido em relação à tela.", new AcceptableValueRange<float>(0.4f, 0.95f)));

            RevealRadius = Config.Bind("Exploration", "RevealRadius", 6f,
                new ConfigDescription("Raio (metros) revelado ao redor do jogador enquanto anda. Não atravessa paredes.", new AcceptableValueRange<float>(2f, 20f)));
            CellSize = Config.Bind("Exploration", "CellSize", 0.5f,
                new ConfigDescription("Resolução do mapa em metros por célula (menor = mais detalhado).", new AcceptableValueRange<float>(0.25f, 2f)));

            MainEntranceColor = Config.Bind("Colors", "MainEntrance", "#A040FF", "Cor da porta principal.");
            FireExitColor = Config.Bind("Colors", "FireExit", "#FF2A2A", "Cor das saídas de emergência.");
            FloorColor = Config.Bind("Colors", "Floor", "#2F9E5A", "Cor do chão explorado.");
            WallColor = Config.Bind("Colors", "Walls", "#A8FFC4", "Cor das bordas/paredes.");
            PlayerColor = Config.Bind("Colors", "Player", "#FFE45C", "Cor da seta do jogador.");

            MainEntranceLabel = Config.Bind("Text", "MainEntranceLabel", "Entrada principal", "Legenda da porta principal.");
            FireExitLabel = Config.Bind("Text", "FireExitLabel", "Saída de emergência", "Legenda das saídas de emergência.");
            CloseLabel = Config.Bind("Text", "CloseLabel", "fechar", "Texto mostrado ao lado da tecla no mapa expandido.");

            // The controller lives on its own object that survives scene loads, is hidden from the
            // hierarchy and is never saved, so it keeps running across level changes.
            var go = new GameObject("InteriorMinimap.Controller");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<MinimapController>();

            // A patching failure is logged instead of thrown, so the minimap itself still loads.
            try
            {
                NetworkRequirement.Apply(new Harmony(PluginGuid));
            }
            catch (System.Exception ex)
            {
                Log.LogError("Falha ao aplicar os patches de rede: " + ex);
            }

            Log.LogInfo(PluginName + " " + PluginVersion + " carregado.");
        }

        /// <summary>
        /// Trims whitespace before parsing; null, empty or unparsable input yields the fallback, so
        /// a mistyped colour in the config never stops drawing.
        /// </summary>
        internal static Color ParseColor(string hex, Color fallback)
        {
            Color color;
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex.Trim(), out color))
                return color;
            return fallback;
        }
    }
}
