/*
 * The add-on's start: plays a level file with the stand-ins of the engine, the loader and the
 * game, printing the add-on's log lines and, on `screen`, its canvas. See the README.
 */
using System;
using System.IO;

namespace InteriorMinimap.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- LEVEL.txt");
                return 2;
            }
            try
            {
                new Level().Run(File.ReadAllLines(args[0]));
                return 0;
            }
            catch (FormatException e)
            {
                Console.Error.WriteLine(args[0] + ": " + e.Message);
                return 1;
            }
        }
    }
}
