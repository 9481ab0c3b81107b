// Stand-in for the game's script API (namespaces GTA and GTA.Math), not the real one: a world of
// one player ped, with only the members the script calls. Each native call and each write of
// IsInvincible prints a line: game time, name, arguments.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        internal int LastTick;

        public int Interval { get; set; }

        public event EventHandler Tick;
        public event EventHandler Aborted;

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseAborted()
        {
            Aborted?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class Game
    {
        internal static TextWriter Output = TextWriter.Null;

        public static Player Player { get; internal set; }
        public static int GameTime { get; internal set; }

        internal static void Print(string name, object[] args)
        {
            var words = new[] { GameTime.ToString(CultureInfo.InvariantCulture), name }
                .Concat(args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)));
            Output.WriteLine(string.Join(" ", words));
        }
    }

    public sealed class Player
    {
        internal Player(Ped character)
        {
            Character = character;
        }

        public Ped Character { get; }
    }

    public sealed class Ped
    {
        private bool _isInvincible;

        // Damage marks a hit leaves until the script clears them.
        internal bool DamagedByPed, DamagedByObject, DamagedByVehicle, DamagedByWeapon;
        // The bone the last hit struck, as an offset from Position: the ped moves it along.
        internal Vector3? DamagedBone;

        public int Handle { get; } = 1;
        public Vector3 Position { get; internal set; }
        public bool IsOnFire { get; internal set; }

        public bool IsInvincible
        {
            get { return _isInvincible; }
            set { _isInvincible = value; Game.Print(nameof(IsInvincible), new object[] { value }); }
        }

        public bool Exists()
        {
            return true;
        }
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        public static readonly Vector3 Zero = new Vector3(0f, 0f, 0f);

        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }
    }
}
