// Stand-in for the game's .NET script host, not the real one. It loads script assemblies, then
// reads commands from standard input, one a line: load, unload, wait MS, at X Y Z, fire and
// hit KIND [X Y Z]. Each frame is 16 ms of game time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GTA;
using GTA.Math;

namespace ScriptHost
{
    public class Host
    {
        private const int FRAME_MS = 16;

        private readonly Assembly[] _assemblies;
        private readonly List<Script> _scripts = new List<Script>();

        // Starts a new world: game time 0 and a player ped at the origin.
        public Host(TextWriter output, params Assembly[] assemblies)
        {
            _assemblies = assemblies;
            Game.Output = output;
            Game.GameTime = 0;
            Game.Player = new Player(new Ped());
        }

        public static void Main(string[] args)
        {
            var host = new Host(Console.Out, args.Select(Assembly.LoadFrom).ToArray());
            string line;
            while ((line = Console.ReadLine()) != null)
                host.Run(line);
        }

        public void Run(string line)
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
                return;

            Ped ped = Game.Player.Character;
            try
            {
                switch (w[0])
                {
                    case "load": Load(); break;
                    case "unload": Unload(); break;
                    case "wait": Wait(int.Parse(w[1], CultureInfo.InvariantCulture)); break;
                    case "at": ped.Position = ReadVector(w, 1); break;
                    case "fire": ped.IsOnFire = true; break;
                    case "hit": Hit(ped, w); break;
                    default: throw new FormatException("unknown command");
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
            {
                Game.Output.WriteLine("error: " + line + ": " + e.Message);
            }
        }

        private void Load()
        {
            var types = _assemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(Script)));
            foreach (Type t in types)
            {
                var script = (Script)Activator.CreateInstance(t);
                script.LastTick = Game.GameTime;
                _scripts.Add(script);
            }
        }

        private void Unload()
        {
            foreach (Script s in _scripts)
                s.RaiseAborted();
            _scripts.Clear();
        }

        private void Wait(int ms)
        {
            for (int t = 0; t < ms; t += FRAME_MS)
            {
                Game.GameTime += FRAME_MS;
                foreach (Script s in _scripts)
                {
                    if (Game.GameTime - s.LastTick < s.Interval)
                        continue;
                    s.LastTick = Game.GameTime;
                    s.RaiseTick();
                }
            }
        }

        private static void Hit(Ped ped, string[] w)
        {
            Vector3? impact = w.Length > 2 ? ReadVector(w, 2) : (Vector3?)null;
            switch (w[1])
            {
                case "ped": ped.DamagedByPed = true; break;
                case "object": ped.DamagedByObject = true; break;
                case "vehicle": ped.DamagedByVehicle = true; break;
                case "weapon": ped.DamagedByWeapon = true; break;
                default: throw new FormatException("unknown kind");
            }
            if (impact.HasValue)
                ped.DamagedBone = new Vector3(impact.Value.X - ped.Position.X, impact.Value.Y - ped.Position.Y, impact.Value.Z - ped.Position.Z);
        }

        private static Vector3 ReadVector(string[] w, int i)
        {
            Func<int, float> read = k => float.Parse(w[i + k], NumberStyles.Float, CultureInfo.InvariantCulture);
            return new Vector3(read(0), read(1), read(2));
        }
    }
}
