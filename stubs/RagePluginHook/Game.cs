// Stand-in for the script hook's Rage library (not the real one): the game's clock, input, screen
// messages and world lists, all kept as plain state that HostControl drives frame by frame.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Rage
{
    public enum GameControl
    {
        VehicleMoveLeftRight = 59,
        VehicleMoveUpDown = 60,
        VehicleAccelerate = 71,
        VehicleBrake = 72,
        VehicleExit = 75,
        VehicleHandbrake = 76,
        VehicleHorn = 86,
    }

    public sealed class Player
    {
        public Ped Character { get; set; }
        /// <summary>The entity the player aims at, set by the host's aim command.</summary>
        public Entity AimTarget { get; set; }
        public bool IsPressingHorn { get { return HostControl.IsControlHeld((int)GameControl.VehicleHorn); } }
        public Entity GetFreeAimingTarget() { return AimTarget != null && AimTarget.Exists() ? AimTarget : null; }
    }

    public sealed class MouseState
    {
        public int X { get; internal set; }
        public int Y { get; internal set; }
    }

    public static class Game
    {
        public static Player LocalPlayer { get; internal set; }
        /// <summary>Milliseconds of game time; it stands still while the game is paused.</summary>
        public static uint GameTime { get; internal set; }
        public static bool IsPaused { get; set; }

        public static void LogTrivial(string text) { HostControl.Log(text); }
        public static void DisplayNotification(string text) { HostControl.Show("NOTIFICATION", text); }
        public static void DisplaySubtitle(string text, int durationMs) { HostControl.Show("SUBTITLE", text); }
        public static void DisplayHelp(string text, int durationMs) { HostControl.Show("HELP", text); }

        public static bool IsKeyDown(Keys key) { return HostControl.KeysPressedThisFrame.Contains(key); }
        /// <summary>The left mouse button reads as Keys.LButton.</summary>
        public static bool IsKeyDownRightNow(Keys key) { return HostControl.KeysHeld.Contains(key) || (key == Keys.LButton && HostControl.MouseLeftDown); }

        public static bool IsControlPressed(int index, GameControl control)
        {
            return HostControl.IsControlHeld((int)control) && !HostControl.AllControlsDisabled && !HostControl.DisabledControls.Contains((int)control);
        }

        public static void DisableControlAction(int index, GameControl control, bool disable)
        {
            if (disable) HostControl.DisabledControls.Add((int)control);
        }

        public static int GetMouseWheelDelta() { return HostControl.MouseWheelDelta; }

        public static MouseState GetMouseState()
        {
            return new MouseState { X = HostControl.MouseX, Y = HostControl.MouseY };
        }

        /// <summary>The game's one-at-a-time hash of the lower-case name.</summary>
        public static uint GetHashKey(string name)
        {
            uint hash = 0;
            foreach (char c in (name ?? string.Empty).ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }

            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }

        public static Texture CreateTextureFromFile(string path)
        {
            return File.Exists(path) ? new Texture(path) : null;
        }
    }

    public sealed class Texture
    {
        internal Texture(string path) { Path = path; }
        public string Path { get; private set; }
    }

    public sealed class HitResult
    {
        public bool Hit { get; internal set; }
        public Vector3 HitPosition { get; internal set; }
    }

    /// <summary>A named street of the host's world, found by its nearest point.</summary>
    public sealed class Street
    {
        public string Name;
        public Vector3 Point;
    }

    /// <summary>A named zone (area) of the host's world, found by its nearest point.</summary>
    public sealed class Zone
    {
        public string Name;
        public Vector3 Point;
    }

    public static class World
    {
        internal static readonly List<Entity> Entities = new List<Entity>();
        public static readonly List<Blip> Blips = new List<Blip>();
        public static readonly List<Street> Streets = new List<Street>();
        public static readonly List<Zone> Zones = new List<Zone>();

        /// <summary>The game's clock; a game minute passes every 2 s of game time.</summary>
        public static TimeSpan TimeOfDay { get; set; }

        internal static void Register(Entity entity) { Entities.Add(entity); }
        internal static void Unregister(Entity entity) { Entities.Remove(entity); }

        public static Ped[] GetAllPeds() { return Entities.OfType<Ped>().ToArray(); }
        public static Vehicle[] GetAllVehicles() { return Entities.OfType<Vehicle>().ToArray(); }
        public static Entity[] GetAllEntities() { return Entities.ToArray(); }

        public static Entity GetClosestEntity(Vector3 position, float radius, GetEntitiesFlags flags)
        {
            Vehicle playerVehicle = Game.LocalPlayer != null && Game.LocalPlayer.Character != null ? Game.LocalPlayer.Character.CurrentVehicle : null;
            return Entities
                .Where(e => (flags & GetEntitiesFlags.ConsiderAllVehicles) == 0 || e is Vehicle)
                .Where(e => (flags & GetEntitiesFlags.ExcludePlayerVehicle) == 0 || !ReferenceEquals(e, playerVehicle))
                .Where(e => e.DistanceTo(position) <= radius)
                .OrderBy(e => e.DistanceTo(position))
                .FirstOrDefault();
        }

        public static string GetStreetName(Vector3 position)
        {
            Street nearest = Streets.OrderBy(s => Vector3.Distance(s.Point, position)).FirstOrDefault();
            return nearest == null ? string.Empty : nearest.Name;
        }

        /// <summary>The streets by distance: the nearest is the street, the next one its crossing.</summary>
        internal static Street[] StreetsNear(Vector3 position)
        {
            return Streets.OrderBy(s => Vector3.Distance(s.Point, position)).ToArray();
        }

        internal static string GetZoneName(Vector3 position)
        {
            Zone nearest = Zones.OrderBy(z => Vector3.Distance(z.Point, position)).FirstOrDefault();
            return nearest == null ? string.Empty : nearest.Name;
        }

        /// <summary>
        /// Tests the segment against each entity as a sphere (vehicles 2 m, others 0.5 m) and
        /// reports the nearest hit.
        /// </summary>
        public static HitResult TraceLine(Vector3 start, Vector3 end, TraceFlags flags, params Entity[] ignored)
        {
            HitResult best = new HitResult();
            float bestAlong = float.MaxValue;
            Vector3 segment = end - start;
            float length = segment.Length();
            if (length <= 0f) return best;
            Vector3 dir = segment / length;

            foreach (Entity entity in Entities)
            {
                if (ignored != null && ignored.Contains(entity)) continue;
                if (entity is Ped && ((Ped)entity).CurrentVehicle != null) continue;
                float radius = entity is Vehicle ? 2f : 0.5f;
                Vector3 toCenter = entity.Position - start;
                float along = toCenter.X * dir.X + toCenter.Y * dir.Y + toCenter.Z * dir.Z;
                if (along < 0f || along > length) continue;
                float miss = Vector3.Distance(start + dir * along, entity.Position);
                if (miss > radius) continue;
                float hitAlong = along - (float)Math.Sqrt(radius * radius - miss * miss);
                if (hitAlong < bestAlong)
                {
                    bestAlong = hitAlong;
                    best = new HitResult { Hit = true, HitPosition = start + dir * Math.Max(0f, hitAlong) };
                }
            }

            return best;
        }
    }

    /// <summary>Draws into the host's frame record; nothing is rendered.</summary>
    public sealed class Graphics
    {
        internal Graphics() { }

        /// <summary>Shapes are not recorded; only text and textures are.</summary>
        public void DrawRectangle(RectangleF rectangle, Color color) { }

        public void DrawTexture(Texture texture, RectangleF rectangle)
        {
            if (texture != null) HostControl.RecordText("[" + System.IO.Path.GetFileName(texture.Path) + "]", rectangle.X, rectangle.Y);
        }

        public void DrawText(string text, string fontName, float fontSize, PointF position, Color color, RectangleF clip)
        {
            HostControl.RecordText(text, position.X, position.Y);
        }

        /// <summary>Half the font size per character wide, the font size high.</summary>
        public static SizeF MeasureText(string text, string fontName, float fontSize)
        {
            return new SizeF((text ?? string.Empty).Length * fontSize * 0.5f, fontSize);
        }
    }
}
