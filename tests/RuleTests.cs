/*
 * The rules that the jobs rest on: the floor plan's layers, slits, steps and floors, the network
 * patches' edge cases, the build retries, and the branches of the toggle and of hiding.
 */
using InteriorMinimap.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace InteriorMinimap.Tests
{
    public class RuleTests : World
    {
        /// <summary>
        /// Plays the floors up to generated, then builds a plan over the box from (-10, -5, -10) to
        /// (30, 15, 30), which is the centre (10, 5, 10) plus or minus half the 40 x 20 x 40 size,
        /// with 0.5 m cells.
        /// </summary>
        private static InteriorMap Build(string floors)
        {
            new Level().Run(floors + "generated");
            int triangles;
            return InteriorMap.BuildFromNavMesh(new Bounds(new Vector3(10f, 5f, 10f), new Vector3(40f, 20f, 40f)), 0.5f, out triangles);
        }

        /// <summary>
        /// Row-major index of the cell under x and z, used for Counts and the pixel array. Heights
        /// keeps four slots per cell, hence cell * 4 below.
        /// </summary>
        private static int Cell(InteriorMap map, float x, float z)
        {
            return map.CellZ(z) * map.Width + map.CellX(x);
        }

        private static bool Seen(InteriorMap map, float x, float y, float z)
        {
            return map.IsRevealedNear(new Vector3(x, y, z), 0.01f, 0.2f);
        }

        [Fact]
        public void PlanMergesCloseHeightsKeepsFourLayersAndPatchesOneCellSlits()
        {
            // The floor at 0 merges with the 0.5 quad, so the layers 0.5, 3, 6 and 9 stay and 12
            // is dropped as a fifth. The 0.5 m gap from x 15 to 15.5 is one cell and gets one
            // layer at 0.2, midway between the floors at 0 and 0.4. The 1 m gap from x 18 to 19
            // spans two cells and stays empty.
            string stack = "";
            foreach (float y in new[] { 0.5f, 3f, 6f, 9f, 12f }) stack += Quad(2, 2, 4, 4, y, y);
            InteriorMap map = Build(Floor(0, 0, 10, 10, 0) + stack
                + Floor(12, 0, 15, 10, 0) + Floor(15.5f, 0, 18, 10, 0.4f) + Floor(19, 0, 22, 10, 0));

            int cell = Cell(map, 3, 3);
            Assert.Equal(4, map.Counts[cell]);
            Assert.Equal(new[] { 0.5f, 3f, 6f, 9f }, new[] { map.Heights[cell * 4], map.Heights[cell * 4 + 1], map.Heights[cell * 4 + 2], map.Heights[cell * 4 + 3] });
            int slit = Cell(map, 15.25f, 5);
            Assert.Equal(1, map.Counts[slit]);
            Assert.Equal(0.2f, map.Heights[slit * 4], 3);
            Assert.Equal(0, map.Counts[Cell(map, 18.25f, 5)]);
        }

        [Fact]
        public void RevealClimbsSmallStepsOnlyAndStopsAtGapsTheRadiusAndOtherFloors()
        {
            // From x 5, z 5 with radius 8, the 0.7 m step at x 10 is climbed, but x 13.75 is 8.75
            // m away. The 0.9 m step at z 10 is not climbed, a 1 m gap cuts off the floor at x -3
            // to -1, and the floor 4 m up is another storey. A second Reveal from the same spot
            // returns false.
            InteriorMap map = Build(Floor(0, 0, 10, 10, 0) + Floor(10, 0, 14, 10, 0.7f) + Floor(0, 10, 10, 14, 0.9f)
                + Floor(-3, 0, -1, 10, 0) + Floor(0, 0, 10, 10, 4));
            float floorY;

            Assert.True(map.Reveal(new Vector3(5, 0, 5), 8f, out floorY));
            Assert.Equal(0f, floorY);
            Assert.True(Seen(map, 5, 0, 5));
            Assert.True(Seen(map, 10.75f, 0.7f, 5));
            Assert.False(Seen(map, 13.75f, 0.7f, 5));
            Assert.False(Seen(map, 5, 0.9f, 10.75f));
            Assert.False(Seen(map, -1.75f, 0, 5));
            Assert.False(Seen(map, 5, 4, 5));
            Assert.False(map.Reveal(new Vector3(5, 0, 5), 8f, out floorY));
        }

        [Fact]
        public void PaintFadesRevealedGroundOfOtherFloors()
        {
            // Each floor is revealed from its own height and then painted for height 0. The lower
            // floor's cells get the floor and wall colours, and the upper floor's get the other
            // pair; z 9.75 and z 12.25 are edge cells of each.
            InteriorMap map = Build(Floor(0, 0, 10, 10, 0) + Floor(0, 12, 10, 22, 4));
            float floorY;
            map.Reveal(new Vector3(5, 0, 5), 6f, out floorY);
            map.Reveal(new Vector3(5, 4, 17), 6f, out floorY);
            var pixels = new Color32[map.Width * map.Height];
            Color32 floor = new Color32(1, 0, 0, 255), wall = new Color32(2, 0, 0, 255), other = new Color32(3, 0, 0, 255), otherWall = new Color32(4, 0, 0, 255);

            map.Paint(pixels, 0f, floor, wall, other, otherWall);
            Assert.Equal(floor, pixels[Cell(map, 5, 5)]);
            Assert.Equal(wall, pixels[Cell(map, 5, 9.75f)]);
            Assert.Equal(other, pixels[Cell(map, 5, 17)]);
            Assert.Equal(otherWall, pixels[Cell(map, 5, 12.25f)]);
        }

        [Fact]
        public void NetworkObjectIsRegisteredOnceAndNotSpawnedByAClient()
        {
            // A client registers the prefab once, even with the game's network manager present,
            // and spawns nothing at the round.
            var level = new Level(host: false);
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            level.Run("wait 0.05\nround");

            Assert.Single(level.Network.Prefabs);
            Assert.Empty(level.Network.SpawnedObjects);
            Assert.DoesNotContain("Falha", Output.ToString());
        }

        [Fact]
        public void NetworkObjectWithoutNetworkManagerLogsTheError()
        {
            new Level(network: false);

            Assert.Contains("[Error  :Interior Minimap] NetworkManager não encontrado; o objeto de rede não foi registrado.", Output.ToString());
        }

        [Fact]
        public void BuildRetriesEveryThreeSecondsTenTimesAtMostUntilANewLevel()
        {
            // The first attempt comes 2 s after generated and each retry 3 s later, so 2.5 s shows
            // attempt 1, 5 s still one line and 5.3 s attempt 2. The count stops at 10, and a new
            // level builds again.
            var level = new Level();
            level.Run(Floor(0, 0, 4, 4, 0) + "tile 0 0 0 4 4 4\ngenerated\nwait 2.5");
            Assert.Equal(1, Lines("NavMesh do interior ainda não disponível (tentativa 1)."));
            level.Run("wait 2.5");
            Assert.Equal(1, Lines("NavMesh do interior ainda não disponível"));
            level.Run("wait 0.3");
            Assert.Equal(1, Lines("(tentativa 2)"));
            level.Run("wait 40");
            Assert.Equal(10, Lines("NavMesh do interior ainda não disponível"));

            level.Run("leave\n" + House + "generated\nwait 2.5");
            Assert.Equal(1, Lines("Mapa do interior gerado"));
        }

        [Fact]
        public void ToggleIgnoresChatKeyNoneAndKeysTheKeyboardLacks()
        {
            // Chat open, Key.None and the undefined key 999, which the stub keyboard's indexer
            // rejects with an exception, each leave the panel at the compact anchor with no error
            // line.
            Level level = Start();
            level.Run("set chat true\npress M\nwait 0.05\nset chat false");
            Plugin.ToggleKey.Value = Key.None;
            level.Run("press M\nwait 0.05");
            Plugin.ToggleKey.Value = (Key)999;
            level.Run("press M\nwait 0.05");

            Assert.Equal(Vector2.one, Find("Panel").anchorMin);
            Assert.DoesNotContain("Erro no minimapa", Output.ToString());
        }

        [Fact]
        public void MapHidesWhenDeadInTheTerminalOrMenuAndLogsAnErrorOnce()
        {
            Level level = Start();
            foreach (string flag in new[] { "dead", "terminal", "menu" })
            {
                level.Run("set " + flag + " true\nwait 0.05");
                Assert.False(Shown);
                level.Run("set " + flag + " false\nwait 0.05");
                Assert.True(Shown);
            }

            // With RevealRadius null, the test expects the map hidden and the error line written
            // once across 0.5 s of frames.
            Plugin.RevealRadius = null;
            level.Run("wait 0.5");
            Assert.False(Shown);
            Assert.Equal(1, Lines("Erro no minimapa"));
        }
    }
}
