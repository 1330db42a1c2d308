/*
 * Drives the minimap once per frame. It notices when a newly generated level appears, waits,
 * retries building the floor plan on a timer, and then, while the local player is alive inside the
 * building and not in a menu, reveals ground, repaints the texture and hands everything to the UI.
 * Work is throttled by timestamps: reveal every 0.1 s, paint at most every 0.2 s and only when
 * dirty, and door rescans every 5 s. Any exception hides the UI and is logged once. ResetMap drops
 * all per-level state whenever the level changes or disappears.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace InteriorMinimap
{
    /// <summary>
    /// Dirigente do minimapa: constrói a planta a partir da NavMesh do interior, revela-a à medida
    /// que o jogador caminha, atualiza a imagem dinâmica e alterna a interface com o atalho.
    /// </summary>
    internal class MinimapController : MonoBehaviour
    {
        private const float RevealInterval = 0.1f;
        private const float PaintInterval = 0.2f;
        private const float DoorRefreshInterval = 5f;
        /// <summary>
        /// The limit covers a single level. ResetMap sets the counter back to zero, so a new level
        /// gets its own attempts.
        /// </summary>
        private const int MaxBuildAttempts = 10;

        private MinimapUI ui;
        private InteriorMap map;
        private Texture2D texture;
        private Color32[] pixels;
        private DunGen.Dungeon trackedDungeon;
        private float dungeonSeenAt;
        private float nextBuildAttempt;
        private int buildAttempts;
        private bool expanded;
        /// <summary>
        /// Set when the revealed set or the highlighted floor changed since the last repaint, and
        /// cleared by Paint.
        /// </summary>
        private bool dirty;
        private float currentFloorY;
        /// <summary>
        /// NaN means nothing has been painted yet, which forces the first repaint.
        /// </summary>
        private float paintedFloorY = float.NaN;
        private float nextReveal;
        private float nextPaint;
        private float nextDoorRefresh;
        private readonly List<DoorMarker> doors = new List<DoorMarker>();
        private bool loggedError;

        private void Update()
        {
            // Exceptions are caught every frame, so a failure hides the map rather than breaking
            // the component, and the log gets only the first error.
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                if (!loggedError)
                {
                    loggedError = true;
                    Plugin.Log.LogError("Erro no minimapa: " + e);
                }
                if (ui != null) ui.SetVisible(false);
            }
        }

        private void Tick()
        {
            if (ui == null)
            {
                ui = new MinimapUI();
                ui.Build();
            }

            DunGen.Dungeon dungeon = CurrentDungeon();
            if (dungeon == null)
            {
                // The reset runs only when there is something to clear, which avoids destroying
                // and logging work on every frame outside a level.
                if (map != null || trackedDungeon != null) ResetMap();
                trackedDungeon = null;
                ui.SetVisible(false);
                return;
            }
            if (dungeon != trackedDungeon)
            {
                ResetMap();
                trackedDungeon = dungeon;
                dungeonSeenAt = Time.time;
            }

            // Building starts only 2 s after the level is first seen, and later attempts are
            // spaced 3 s apart by TryBuild.
            if (map == null && buildAttempts < MaxBuildAttempts
                && Time.time - dungeonSeenAt > 2f && Time.time >= nextBuildAttempt)
            {
                TryBuild(dungeon);
            }

            PlayerControllerB player = LocalPlayer();
            bool active = map != null
                && player != null
                && !player.isPlayerDead
                && player.isInsideFactory
                && !player.inTerminalMenu
                && (player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen);
            if (!active)
            {
                // Leaving the building, dying or opening a menu also collapses the enlarged view.
                expanded = false;
                ui.SetVisible(false);
                return;
            }

            if (!player.isTypingChat && TogglePressed()) expanded = !expanded;

            Vector3 pos = player.transform.position;
            if (Time.time >= nextReveal)
            {
                nextReveal = Time.time + RevealInterval;
                float floorY;
                if (map.Reveal(pos, Plugin.RevealRadius.Value, out floorY)) dirty = true;
                currentFloorY = floorY;
                // A repaint is forced when the highlighted floor moved by more than 1 m, even if
                // no new ground was revealed.
                if (float.IsNaN(paintedFloorY) || Mathf.Abs(currentFloorY - paintedFloorY) > 1f) dirty = true;
            }

            if (dirty && Time.time >= nextPaint)
            {
                Paint();
                nextPaint = Time.time + PaintInterval;
            }

            if (Time.time >= nextDoorRefresh)
            {
                nextDoorRefresh = Time.time + DoorRefreshInterval;
                RefreshDoors();
            }
            // The doors are checked every frame, but each one stops being tested once it is
            // revealed.
            for (int i = 0; i < doors.Count; i++)
            {
                if (doors[i].Revealed) continue;
                doors[i].Revealed = map.IsRevealedNear(doors[i].Position, 2.5f, 3f);
            }

            ui.SetVisible(true);
            ui.UpdateLayout(map, texture, pos, player.transform.eulerAngles.y, expanded, doors);
        }

        private static DunGen.Dungeon CurrentDungeon()
        {
            RoundManager rm = RoundManager.Instance;
            if (rm == null || !rm.dungeonCompletedGenerating) return null;
            if (rm.dungeonGenerator == null || rm.dungeonGenerator.Generator == null) return null;
            return rm.dungeonGenerator.Generator.CurrentDungeon;
        }

        private static PlayerControllerB LocalPlayer()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            return nm == null ? null : nm.localPlayerController;
        }

        private static bool TogglePressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return false;
            Key key = Plugin.ToggleKey.Value;
            // Key.None disables the toggle. A key that the keyboard indexer rejects with
            // ArgumentException is also treated as not pressed.
            if (key == Key.None) return false;
            try
            {
                return keyboard[key].wasPressedThisFrame;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private void TryBuild(DunGen.Dungeon dungeon)
        {
            // The attempt is counted and the next retry time is set before any work, so every
            // failure path below waits 3 s.
            buildAttempts++;
            nextBuildAttempt = Time.time + 3f;
            Bounds bounds;
            if (!ComputeDungeonBounds(dungeon, out bounds))
            {
                Plugin.Log.LogWarning("Não foi possível calcular os limites do interior (tentativa " + buildAttempts + ").");
                return;
            }
            float t0 = Time.realtimeSinceStartup;
            int triangles;
            InteriorMap built = InteriorMap.BuildFromNavMesh(bounds, Plugin.CellSize.Value, out triangles);
            if (built == null)
            {
                Plugin.Log.LogWarning("NavMesh do interior ainda não disponível (tentativa " + buildAttempts + ").");
                return;
            }
            map = built;
            // One texel per cell with no mipmaps. The zeroed pixel buffer starts fully
            // transparent, and that is uploaded at once.
            texture = new Texture2D(map.Width, map.Height, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            pixels = new Color32[map.Width * map.Height];
            texture.SetPixels32(pixels);
            texture.Apply(false);
            paintedFloorY = float.NaN;
            dirty = true;
            nextDoorRefresh = 0f; // na hora, para as portas aparecerem junto com o mapa
            Plugin.Log.LogInfo(string.Format("Mapa do interior gerado: {0}x{1} células ({2:0.##} m), {3} triângulos, {4:0} ms.",
                map.Width, map.Height, map.CellSize, triangles,
                (Time.realtimeSinceStartup - t0) * 1000f));
        }

        private static bool ComputeDungeonBounds(DunGen.Dungeon dungeon, out Bounds bounds)
        {
            bounds = new Bounds();
            // Becomes true once any renderer bounds have been taken in, and it is the result of
            // the method.
            bool hasBounds = false;
            // Primeiro os renderizadores dos tiles; se nenhum servir, os de todo o interior.

            foreach (DunGen.Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (MeshRenderer r in tile.GetComponentsInChildren<MeshRenderer>())
                    Encapsulate(ref bounds, ref hasBounds, r.bounds);
            }
            if (!hasBounds)
            {
                foreach (MeshRenderer r in dungeon.GetComponentsInChildren<MeshRenderer>())
                    Encapsulate(ref bounds, ref hasBounds, r.bounds);
            }
            return hasBounds;
        }

        // Ignora renderizadores gigantes (acima de 400 m), que distorceriam os limites.
        private static void Encapsulate(ref Bounds bounds, ref bool hasBounds, Bounds b)
        {
            // Bounds are only accepted when every axis is at most 400 m.
            if (b.size.x > 400f || b.size.y > 400f || b.size.z > 400f) return;
            if (!hasBounds)
            {
                bounds = b;
                hasBounds = true;
                return;
            }
            bounds.Encapsulate(b);
        }

        private void RefreshDoors()
        {
            // Revealed flags carry over by exact door position, so a rescan does not hide doors
            // already shown.
            var wasRevealed = new Dictionary<Vector3, bool>();
            for (int i = 0; i < doors.Count; i++) wasRevealed[doors[i].Position] = doors[i].Revealed;
            doors.Clear();
            EntranceTeleport[] entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            for (int i = 0; i < entrances.Length; i++)
            {
                EntranceTeleport entrance = entrances[i];
                // Only teleports whose isEntranceToBuilding is false become markers, and
                // entranceId 0 is flagged as the main one.
                if (entrance == null || entrance.isEntranceToBuilding) continue;
                var door = new DoorMarker();
                door.Position = entrance.transform.position;
                door.IsMain = entrance.entranceId == 0;
                wasRevealed.TryGetValue(door.Position, out door.Revealed);
                doors.Add(door);
            }
        }

        private void Paint()
        {
            // Invalid configured colours fall back to these defaults. The faded pair below is the
            // same colour darkened 60% toward black with lower alpha, for floors other than the
            // current one.
            Color floor = Plugin.ParseColor(Plugin.FloorColor.Value, new Color(0.18f, 0.62f, 0.35f));
            Color wall = Plugin.ParseColor(Plugin.WallColor.Value, new Color(0.66f, 1f, 0.77f));
            floor.a = 0.85f;
            wall.a = 1f;
            Color fadedFloor = Color.Lerp(floor, Color.black, 0.6f);
            fadedFloor.a = 0.45f;
            Color fadedWall = Color.Lerp(wall, Color.black, 0.6f);
            fadedWall.a = 0.55f;
            map.Paint(pixels, currentFloorY, floor, wall, fadedFloor, fadedWall);
            // The whole buffer is uploaded after the partial repaint, because Paint only wrote the
            // revealed box.
            texture.SetPixels32(pixels);
            texture.Apply(false);
            paintedFloorY = currentFloorY;
            dirty = false;
        }

        private void ResetMap()
        {
            map = null;
            // The texture is destroyed explicitly so its native resources are released when a
            // level is dropped.
            if (texture != null) Destroy(texture);
            texture = null;
            pixels = null;
            doors.Clear();
            expanded = false;
            buildAttempts = 0;
            nextBuildAttempt = 0f;
            paintedFloorY = float.NaN;
            if (ui != null) ui.SetVisible(false);
        }

        private void OnDestroy()
        {
            if (ui != null) ui.Destroy();
        }
    }
}
