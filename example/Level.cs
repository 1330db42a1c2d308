/*
 * The hosts' part, as the example and the tests play it. The loader adds Plugin to a manager
 * object; the game starts its network manager and player, then a level file's commands run in
 * order, in frames of 0.05 s; `screen` prints the add-on's canvas and writes the map texture that
 * its RawImage shows to a PNG file, north up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace InteriorMinimap.Example
{
    /// <summary>
    /// Constructing a Level plays the hosts' set-up, and Run then executes command lines one by
    /// one. The v, f, tile and door commands only queue data in the lists below. The generated
    /// command turns that queue into scene objects and then empties it, so each level is built only
    /// from what was queued since the previous generated.
    /// </summary>
    public class Level
    {
        /// <summary>
        /// The length of one simulated frame. The constructor, wait and walk advance the clock only
        /// in steps of this size, so every duration is rounded to whole frames.
        /// </summary>
        public const float FrameSeconds = 0.05f;

        // What the next `generated` builds the level from.
        private readonly List<Vector3> vertices = new List<Vector3>();
        /// <summary>
        /// A flat triangle list of zero-based indices into vertices; each f adds three, so the
        /// count stays a multiple of three.
        /// </summary>
        private readonly List<int> indices = new List<int>();
        private readonly List<Bounds> tiles = new List<Bounds>();
        /// <summary>
        /// Each door's world position, paired with the entranceId it is given.
        /// </summary>
        private readonly List<KeyValuePair<Vector3, int>> doors = new List<KeyValuePair<Vector3, int>>();
        /// <summary>
        /// The dungeon built by the last generated, kept so that leave can destroy it; null before
        /// the first.
        /// </summary>
        private Dungeon dungeon;

        public readonly PlayerControllerB Player;
        public readonly NetworkManager Network;
        public readonly RoundManager Round;

        /// <param name="network">false leaves the game without a NetworkManager.</param>
        /// <param name="host">false starts the NetworkManager as a client.</param>
        public Level(bool network = true, bool host = true)
        {
            // The loader's part: BepInEx's chain loader adds each plug-in to its manager object.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            // The game's part.
            if (network)
            {
                // With network false, Network stays null and no NetworkManager object exists.
                Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
                if (host) Network.StartHost();
                else Network.StartClient();
            }
            // Everything below is wired up before the Step at the end, so GameNetworkManager's
            // Start and every other Start in that frame already find the player and the round
            // manager in place.
            var game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Player = new GameObject("Player").AddComponent<PlayerControllerB>();
            // The set menu command writes through this reference, so without it that command would
            // throw a NullReferenceException.
            Player.quickMenuManager = Player.gameObject.AddComponent<QuickMenuManager>();
            game.localPlayerController = Player;
            Round = new GameObject("RoundManager").AddComponent<RoundManager>();
            // Generate stores the built dungeon through this component's Generator field.
            Round.dungeonGenerator = Round.gameObject.AddComponent<RuntimeDungeon>();
            // The game's first frame, in which GameNetworkManager starts.
            Engine.Step(FrameSeconds);
        }

        /// <summary>The texture that the map's RawImage shows, or null before a plan is built.</summary>
        public Texture2D MapTexture
        {
            // The true argument includes inactive objects, so the texture is found while the
            // minimap is hidden too; the first RawImage holding a Texture2D wins.
            get { return Object.FindObjectsOfType<RawImage>(true).Select(r => r.texture as Texture2D).FirstOrDefault(t => t != null); }
        }

        /// <summary>
        /// Only '\n' separates lines; a '\r' left from Windows line ends is dropped as whitespace
        /// by Run.
        /// </summary>
        public void Run(string text) { Run(text.Split('\n')); }

        /// <summary>Runs the commands; a bad line throws a FormatException naming its number.</summary>
        public void Run(IEnumerable<string> lines)
        {
            // Blank and comment lines are counted too, so the number in an error matches the line
            // in the file.
            int number = 0;
            foreach (string line in lines)
            {
                number++;
                // Text from the first '#' on is a comment; for example "at 1 0 2 90 # start"
                // becomes the five words at, 1, 0, 2 and 90.
                string[] words = line.Split('#')[0].Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try
                {
                    Do(words);
                }
                catch (FormatException e)
                {
                    // Only a FormatException gets the line number; any other exception passes out
                    // unchanged.
                    throw new FormatException("line " + number + ": " + e.Message);
                }
            }
        }

        private void Do(string[] w)
        {
            // Command names must match exactly and in lower case, unlike key names for press.
            switch (w[0])
            {
                case "v":
                    Count(w, 3);
                    vertices.Add(Vector(w, 1));
                    break;
                case "f":
                    Count(w, 3);
                    // Indices are resolved now, so a face can only name vertices given on earlier
                    // lines.
                    for (int i = 1; i <= 3; i++) indices.Add(VertexIndex(w[i]));
                    break;
                case "tile":
                    Count(w, 6);
                    Vector3 lo = Vector(w, 1), hi = Vector(w, 4);
                    // The box is built from two corners: lo (0,0,0) and hi (10,4,6) give centre
                    // (5,2,3) and size (10,4,6).
                    tiles.Add(new Bounds((lo + hi) * 0.5f, hi - lo));
                    break;
                case "door":
                    Count(w, 4);
                    // The cast truncates toward zero, so an id written as 2.7 becomes 2.
                    doors.Add(new KeyValuePair<Vector3, int>(Vector(w, 1), (int)Number(w[4])));
                    break;
                case "round":
                    Count(w, 0);
                    new GameObject("StartOfRound").AddComponent<StartOfRound>();
                    break;
                case "generated":
                    Count(w, 0);
                    Generate();
                    break;
                case "leave":
                    Count(w, 0);
                    // Only the built level is undone; data queued since the last generated stays
                    // for the next one.
                    if (dungeon != null) Object.Destroy(dungeon.gameObject);
                    Round.dungeonCompletedGenerating = false;
                    NavMesh.SetTriangulation(new Vector3[0], new int[0]);
                    break;
                case "at":
                    Count(w, 4);
                    Player.transform.position = Vector(w, 1);
                    // The fourth value is the yaw in degrees; the other two angles are set to
                    // zero.
                    Player.transform.eulerAngles = new Vector3(0f, Number(w[4]), 0f);
                    break;
                case "walk":
                    Count(w, 4);
                    Walk(Vector(w, 1), Number(w[4]));
                    break;
                case "wait":
                    Count(w, 1);
                    // The seconds become whole frames: 0.12 s is 2.4 frames, which rounds to 2,
                    // and anything under half a frame runs none.
                    for (int i = Frames(Number(w[1])); i > 0; i--) Engine.Step(FrameSeconds);
                    break;
                case "press":
                    Count(w, 1);
                    Key key;
                    // Key names are matched ignoring case.
                    if (!Enum.TryParse(w[1], true, out key)) throw new FormatException("no key " + w[1]);
                    Keyboard.current.Press(key);
                    break;
                case "set":
                    Count(w, 2);
                    Set(w[1], w[2]);
                    break;
                case "screen":
                    Count(w, 1);
                    Screen(w[1]);
                    break;
                default:
                    throw new FormatException("unknown command " + w[0]);
            }
        }

        private static void Count(string[] w, int values)
        {
            // w also holds the command word, so a command taking 4 values needs 5 words.
            if (w.Length != values + 1) throw new FormatException(w[0] + " takes " + values + " values");
        }

        private static float Number(string text)
        {
            float value;
            // The invariant culture makes "1.5" parse on any machine; "1,5" is rejected because
            // thousands separators are not allowed.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) throw new FormatException("bad number " + text);
            return value;
        }

        private static Vector3 Vector(string[] w, int first)
        {
            return new Vector3(Number(w[first]), Number(w[first + 1]), Number(w[first + 2]));
        }

        /// <summary>
        /// Math.Round sends an exact half to the even neighbour.
        /// </summary>
        private static int Frames(float seconds) { return (int)Math.Round(seconds / FrameSeconds); }

        // 1-based as in a Wavefront OBJ file, and negative counts back from the last vertex.
        private int VertexIndex(string text)
        {
            int n;
            if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) throw new FormatException("bad vertex number " + text);
            // With four vertices, 1 gives index 0 and 4 gives 3, while -1 gives 3 and -4 gives 0;
            // 0, 5 and -5 are rejected below.
            int index = n < 0 ? vertices.Count + n : n - 1;
            if (n == 0 || index < 0 || index >= vertices.Count) throw new FormatException("no vertex " + text);
            return index;
        }

        // The finished level: a dungeon of the tiles, its doors, and the NavMesh of the triangles.
        private void Generate()
        {
            // Tiles and doors become children of this one root, so destroying it in leave removes
            // them all.
            var root = new GameObject("Dungeon");
            dungeon = root.AddComponent<Dungeon>();
            foreach (Bounds bounds in tiles)
            {
                var tile = new GameObject("Tile");
                tile.transform.SetParent(root.transform, false);
                // A tile's extent is carried only by its renderer's bounds.
                tile.AddComponent<MeshRenderer>().bounds = bounds;
                dungeon.AllTiles.Add(tile.AddComponent<Tile>());
            }
            foreach (KeyValuePair<Vector3, int> door in doors)
            {
                var entrance = new GameObject("EntranceTeleport");
                entrance.transform.SetParent(root.transform, false);
                entrance.transform.position = door.Key;
                entrance.AddComponent<EntranceTeleport>().entranceId = door.Value;
            }
            // The whole NavMesh is replaced by the queued triangles; ToArray copies the lists, so
            // clearing them below leaves the NavMesh intact.
            NavMesh.SetTriangulation(vertices.ToArray(), indices.ToArray());
            Round.dungeonGenerator.Generator.CurrentDungeon = dungeon;
            // The flag is set last, after CurrentDungeon, so code that waits on it finds the
            // dungeon, its tiles and the NavMesh already in place.
            Round.dungeonCompletedGenerating = true;
            vertices.Clear();
            indices.Clear();
            tiles.Clear();
            doors.Clear();
        }

        // A straight line, frame by frame, facing where the player goes.
        private void Walk(Vector3 to, float seconds)
        {
            // from is read once, so each frame's position is an exact fraction of the way: over 1
            // s, 20 frames each add a twentieth, and the last one lands exactly on the target.
            Vector3 from = Player.transform.position, way = to - from;
            // A purely vertical or zero move keeps the current facing, since it has no horizontal
            // direction.
            if (way.x != 0f || way.z != 0f)
                Player.transform.eulerAngles = new Vector3(0f, (float)(Math.Atan2(way.x, way.z) * 180.0 / Math.PI), 0f);
            // At least one frame is played, so walk with 0 s still moves the player, within a
            // single frame.
            int frames = Math.Max(1, Frames(seconds));
            for (int i = 1; i <= frames; i++)
            {
                Player.transform.position = from + way * ((float)i / frames);
                Engine.Step(FrameSeconds);
            }
        }

        private void Set(string flag, string text)
        {
            bool value;
            // Only true or false are accepted, in any case.
            if (!bool.TryParse(text, out value)) throw new FormatException("bad flag value " + text);
            switch (flag)
            {
                case "inside": Player.isInsideFactory = value; break;
                case "dead": Player.isPlayerDead = value; break;
                case "terminal": Player.inTerminalMenu = value; break;
                case "menu": Player.quickMenuManager.isMenuOpen = value; break;
                case "chat": Player.isTypingChat = value; break;
                default: throw new FormatException("no flag " + flag);
            }
        }

        /// <summary>Prints the add-on's canvas as it stands and writes the map texture to the file.</summary>
        private void Screen(string file)
        {
            Console.WriteLine("== screen " + file + " at " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s");
            // The first canvas found is used, active or not; an inactive one is reported as no
            // minimap.
            Canvas canvas = Object.FindObjectsOfType<Canvas>(true).FirstOrDefault();
            if (canvas == null || !canvas.gameObject.activeInHierarchy)
            {
                Console.WriteLine("  (no minimap on screen)");
            }
            else
            {
                // The alpha printed belongs to the CanvasGroup on the canvas object, shown with at
                // most two decimals.
                Console.WriteLine("  " + canvas.name + " alpha=" + canvas.GetComponent<CanvasGroup>().alpha.ToString("0.##", CultureInfo.InvariantCulture));
                Print(canvas.transform, "    ");
            }
            Texture2D map = MapTexture;
            // The texture is written even while the canvas is hidden; when there is no texture, no
            // file is made.
            if (map == null) return;
            WritePng(file, map);
            Console.WriteLine("  map texture " + map.width + "x" + map.height + " written to " + file);
        }

        private static void Print(Transform parent, string indent)
        {
            foreach (Transform child in parent)
            {
                // An inactive child is left out together with everything under it.
                if (!child.gameObject.activeSelf) continue;
                // Every active child under the canvas must carry a RectTransform; any other throws
                // InvalidCastException here.
                var rect = (RectTransform)child;
                var line = new StringBuilder(indent + child.name);
                line.AppendFormat(CultureInfo.InvariantCulture, " anchors={0}-{1} pos={2} size={3} rot={4:0.#}",
                    rect.anchorMin, rect.anchorMax, rect.anchoredPosition, rect.sizeDelta, rect.localEulerAngles.z);
                var graphic = child.GetComponent<Graphic>();
                // Color32 prints the channels as bytes from 0 to 255.
                if (graphic != null) line.Append(" colour=" + (Color32)graphic.color + (graphic.enabled ? "" : " disabled"));
                var text = graphic as Text;
                if (text != null) line.Append(" text=\"" + text.text + "\"");
                Console.WriteLine(line);
                Print(child, indent + "  ");
            }
        }

        // An RGBA PNG; the texture's rows run from the south, so they are written last to first.
        private static void WritePng(string file, Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            var data = new MemoryStream();
            // leaveOpen true keeps data usable after the using block, whose disposal flushes the
            // last compressed bytes before data.ToArray reads them.
            using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, true))
            {
                for (int y = texture.height - 1; y >= 0; y--)
                {
                    // Each PNG scanline begins with its filter type, and 0 means the bytes that
                    // follow are unfiltered.
                    zlib.WriteByte(0);
                    for (int x = 0; x < texture.width; x++)
                    {
                        Color32 c = pixels[y * texture.width + x];
                        zlib.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4);
                    }
                }
            }
            var header = new MemoryStream();
            header.Write(BigEndian(texture.width), 0, 4);
            header.Write(BigEndian(texture.height), 0, 4);
            // Bit depth 8 and colour type 6 (RGBA), then the compression, filter and interlace
            // methods, all 0.
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            using (FileStream png = File.Create(file))
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                Chunk(png, "IHDR", header.ToArray());
                Chunk(png, "IDAT", data.ToArray());
                Chunk(png, "IEND", new byte[0]);
            }
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            // The CRC covers the type and the data but not the length field.
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BigEndian(data.Length), 0, 4);
            png.Write(body, 0, body.Length);
            // The standard PNG CRC-32, computed bit by bit: reflected polynomial, start at all
            // ones, result inverted.
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            png.Write(BigEndian((int)~crc), 0, 4);
        }

        private static byte[] BigEndian(int value)
        {
            // The most significant byte comes first: 300 gives 0, 0, 1, 44.
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
