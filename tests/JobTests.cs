/*
 * One test for each job of the add-on, each through Plugin as the loader adds it and the level
 * that the example host plays.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using InteriorMinimap.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace InteriorMinimap.Tests
{
    public class JobTests : World
    {
        /// <summary>
        /// Size 800 is cut to 600 and the unreadable Zoom value ends as 7. The rewritten file holds
        /// 17 lines that start with a word and " = ", and the clamped size is what is written back
        /// under its description.
        /// </summary>
        [Fact]
        public void LoadBindsEverySettingClampedAndStartsTheHiddenController()
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/InteriorMinimap.cfg", "[Minimap]\nSize = 800\nZoom = lots\n");
            new Level();

            Assert.Equal(600f, Plugin.MinimapSize.Value);
            Assert.Equal(7f, Plugin.MinimapZoom.Value);
            string file = File.ReadAllText("BepInEx/config/InteriorMinimap.cfg");
            Assert.Equal(17, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("## Tamanho do minimapa (em pixels numa tela 1080p).\nSize = 600", file);
            // Exactly one controller exists, and HideAndDontSave keeps its object out of the
            // hierarchy and out of saved scenes.
            MinimapController controller = Assert.Single(Object.FindObjectsOfType<MinimapController>());
            Assert.Equal(HideFlags.HideAndDontSave, controller.gameObject.hideFlags);
            Assert.Contains("Interior Minimap 1.1.1 carregado.", Output.ToString());
        }

        /// <summary>
        /// The registered prefab and the object spawned at the start of a round carry the same id
        /// hash, which peers match on. The spawned object is a separate GameObject with no hide
        /// flags.
        /// </summary>
        [Fact]
        public void EveryPlayerNeedsTheNetworkObjectThatTheHostSpawns()
        {
            var level = new Level();
            GameObject prefab = Assert.Single(level.Network.Prefabs);
            Assert.Equal(1862148815u, prefab.GetComponent<NetworkObject>().PrefabIdHash);
            Assert.Contains("Objeto de rede registrado", Output.ToString());

            level.Run("round");
            NetworkObject spawned = Assert.Single(level.Network.SpawnedObjects);
            Assert.Equal(1862148815u, spawned.PrefabIdHash);
            Assert.NotSame(prefab, spawned.gameObject);
            Assert.Equal(HideFlags.None, spawned.gameObject.hideFlags);
        }

        /// <summary>
        /// After round and generated, 1.9 s is still short of the two-second delay, and 0.2 s more
        /// passes it. The 53x29 cells of 0.5 m cover 26.5 m by 14.5 m.
        /// </summary>
        [Fact]
        public void FloorPlanIsBuiltTwoSecondsAfterTheLevelFromTrianglesInsideIt()
        {
            var level = new Level();
            // A renderer over 400 m is left out of the bounds, so the far floor stays out.
            level.Run(House + Floor(200, 0, 210, 10, 0) + "tile -500 0 -500 500 4 500\nround\ngenerated\nwait 1.9");
            Assert.DoesNotContain("Mapa do interior gerado", Output.ToString());

            level.Run("wait 0.2");
            Assert.Contains("Mapa do interior gerado: 53x29 células (0.5 m), 20 triângulos", Output.ToString());
        }

        [Fact]
        public void ExplorationRevealsTheRadiusAroundThePlayerButNotBehindWalls()
        {
            // Cells at x 9 and x 4 near the player get a visible pixel, while x 1 and x 13 stay at
            // alpha 0, where the test name places walls that stop the reveal.
            Level level = Start();

            Assert.NotEqual(0, Pixel(level, 9, 5).a);
            Assert.NotEqual(0, Pixel(level, 4, 5).a);
            Assert.Equal(0, Pixel(level, 1, 5).a);
            Assert.Equal(0, Pixel(level, 13, 5).a);
        }

        [Fact]
        public void PaintingUsesTheFloorAndWallColoursOrTheirDefaults()
        {
            // Floor is a # hex colour and shows in the floor pixel. Walls = green has no # and
            // fails to parse, so the wall pixel keeps the colour that the test expects as the
            // default.
            Level level = Start("[Colors]\nFloor = #00FF00\nWalls = green\n");

            Assert.Equal(new Color32(0, 255, 0, 217), Pixel(level, 7, 5));
            Assert.Equal(new Color32(168, 255, 196, 255), Pixel(level, 9.75f, 5));
        }

        [Fact]
        public void CompactMinimapSitsInItsCornerCentredOnThePlayer()
        {
            // The bottom-left corner anchors the panel at (0, 0) with a 24 px inset. The player
            // stands at x 9, z 5 facing 30 degrees, so the icon turns by -30 while the rotator
            // stays at 0 until RotateWithPlayer turns it by +30.
            Level level = Start("[Minimap]\nCorner = BottomLeft\nSize = 300\nZoom = 10\nOpacity = 0.5\n");
            level.Run("at 9 0 5 30\nwait 0.05");

            RectTransform panel = Find("Panel");
            Assert.Equal(Vector2.zero, panel.anchorMin);
            Assert.Equal(new Vector2(24f, 24f), panel.anchoredPosition);
            Assert.Equal(new Vector2(300f, 300f), panel.sizeDelta);
            Assert.Equal(0.5f, Object.FindObjectsOfType<CanvasGroup>().Single().alpha);
            Assert.Equal(new Vector2(-110f, -70f), Find("Content").anchoredPosition);
            Assert.Equal(-30f, Find("Player").localEulerAngles.z);
            Assert.Equal(0f, Find("Rotator").localEulerAngles.z);

            Plugin.RotateWithPlayer.Value = true;
            level.Run("wait 0.05");
            Assert.Equal(30f, Find("Rotator").localEulerAngles.z);
            Assert.Equal(-30f, Find("Player").localEulerAngles.z);
        }

        [Fact]
        public void ToggleKeyOpensAndClosesTheCentredOverview()
        {
            // M opens the centred overview, whose legend lists both door kinds and ends with the
            // close hint. A second M returns the panel to the compact anchor of (1, 1) and
            // disables the legend.
            Level level = Start();
            level.Run("press M\nwait 0.05");

            RectTransform panel = Find("Panel");
            Assert.Equal(new Vector2(0.5f, 0.5f), panel.anchorMin);
            Assert.Equal(918f, panel.sizeDelta.y);
            Assert.Equal(26.5f * 16f, Find("Content").sizeDelta.x);
            Text legend = Object.FindObjectsOfType<Text>().Single();
            Assert.True(legend.enabled);
            Assert.Contains("■ Entrada principal</color>", legend.text);
            Assert.Contains("■ Saída de emergência</color>", legend.text);
            Assert.EndsWith("[M] fechar", legend.text);

            level.Run("press M\nwait 0.05");
            Assert.Equal(Vector2.one, panel.anchorMin);
            Assert.False(legend.enabled);
        }

        [Fact]
        public void DoorMarkersShowOnceTheirAreaIsExplored()
        {
            // One teleport is added as the building's entrance. After 5 s two door markers exist
            // and both are hidden; after the walk toward x 3, z 3 only the first is shown, in the
            // colour the test expects.
            Level level = Start();
            var outside = new GameObject("EntranceTeleport").AddComponent<EntranceTeleport>();
            outside.isEntranceToBuilding = true;
            level.Run("wait 5");
            Image[] doors = Object.FindObjectsOfType<Image>().Where(i => i.name == "Door").ToArray();
            Assert.Equal(2, doors.Length);
            Assert.All(doors, door => Assert.False(door.enabled));

            level.Run("walk 3 0 3 1");
            Assert.True(doors[0].enabled);
            Assert.Equal(new Color32(160, 64, 255, 255), (Color32)doors[0].color);
            Assert.False(doors[1].enabled);
        }

        [Fact]
        public void MapHidesOutsideTheBuildingAndDropsWithTheLevel()
        {
            // Leaving the building hides the map even while the overview is open, and coming back
            // shows the compact panel at anchor (1, 1). Leaving the level hides it and drops the
            // map texture.
            Level level = Start();
            Assert.True(Shown);
            level.Run("press M\nwait 0.05\nset inside false\nwait 0.05");
            Assert.False(Shown);

            level.Run("set inside true\nwait 0.05");
            Assert.True(Shown);
            Assert.Equal(Vector2.one, Find("Panel").anchorMin);

            level.Run("leave\nwait 0.05");
            Assert.False(Shown);
            Assert.Null(level.MapTexture);
        }
    }
}
