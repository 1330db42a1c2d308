/*
 * What every test shares: a clean world in its own temporary directory (the config file lives
 * under the working directory), the add-on's patches removed and its console lines captured, and
 * a small level. The engine, the patches and the plug-in's settings are static, so the tests run
 * one at a time.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using InteriorMinimap.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InteriorMinimap.Tests
{
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Two rooms of 10 x 10 m behind a 2 m wall, each of five strips, with the main entrance in
        /// the west room's far corner and a fire exit in the east room. The plan's cell (0,0) then
        /// starts at (-2, -2), 2 m outside the mesh.
        /// </summary>
        protected static readonly string House = Floor(0, 0, 10, 10, 0) + Floor(12, 0, 22, 10, 0)
            + "tile 0 0 0 22 4 10\ndoor 0.5 0 0.5 0\ndoor 21 0 9 1\n";

        private readonly string directory;
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter Output = new StringWriter();

        protected World()
        {
            directory = Directory.CreateTempSubdirectory("minimap-").FullName;
            Directory.SetCurrentDirectory(directory);
            Clean();
            Console.SetOut(Output);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Clean();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(directory, true);
        }

        private static void Clean()
        {
            Engine.Reset();
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        }

        /// <summary>A floor quad of two triangles, rising from y0 to y1 northwards.</summary>
        protected static string Quad(float x0, float z0, float x1, float z1, float y0, float y1)
        {
            return FormattableString.Invariant($"v {x0} {y0} {z0}\nv {x1} {y0} {z0}\nv {x1} {y1} {z1}\nv {x0} {y1} {z1}\nf -4 -3 -2\nf -4 -2 -1\n");
        }

        /// <summary>A flat floor in strips 2 m wide, so that a room has enough triangles.</summary>
        protected static string Floor(float x0, float z0, float x1, float z1, float y)
        {
            string text = "";
            for (float x = x0; x < x1; x += 2f) text += Quad(x, z0, Math.Min(x + 2f, x1), z1, y, y);
            return text;
        }

        /// <summary>Loads the add-on with this config file and plays the house until its plan is built.</summary>
        protected Level Start(string config = null)
        {
            if (config != null)
            {
                Directory.CreateDirectory("BepInEx/config");
                File.WriteAllText("BepInEx/config/InteriorMinimap.cfg", config);
            }
            var level = new Level();
            level.Run(House + "round\ngenerated\nat 9 0 5 0\nset inside true\nwait 2.5");
            return level;
        }

        protected static RectTransform Find(string name)
        {
            return Object.FindObjectsOfType<RectTransform>(true).First(r => r.name == name);
        }

        protected static bool Shown
        {
            get { return Object.FindObjectsOfType<Canvas>().Length == 1; }
        }

        /// <summary>The map texture's pixel under a world position of the house.</summary>
        protected static Color32 Pixel(Level level, float x, float z)
        {
            Texture2D map = level.MapTexture;
            return map.GetPixels32()[(int)((z + 2f) / 0.5f) * map.width + (int)((x + 2f) / 0.5f)];
        }

        protected int Lines(string text)
        {
            return Output.ToString().Split('\n').Count(line => line.Contains(text));
        }
    }
}
