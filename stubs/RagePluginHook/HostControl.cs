// Stand-in for the script hook's Rage library (not the real one). HostControl is the one class
// through which the host example and the tests drive the stand-in: it resets the world (the host
// example builds it), holds the keyboard, mouse and game-control state, runs frames and records
// what was shown.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Rage
{
    public static class HostControl
    {
        public const int FrameStepMs = 16;
        public const int ScreenWidth = 1920;
        public const int ScreenHeight = 1080;

        /// <summary>The game's default keys for the vehicle controls the plug-in reads.</summary>
        private static readonly Dictionary<Keys, int> ControlKeys = new Dictionary<Keys, int>
        {
            { Keys.W, (int)GameControl.VehicleAccelerate },
            { Keys.S, (int)GameControl.VehicleBrake },
            { Keys.F, (int)GameControl.VehicleExit },
            { Keys.Space, (int)GameControl.VehicleHandbrake },
            { Keys.E, (int)GameControl.VehicleHorn },
        };

        private static readonly HashSet<Keys> PressedOnce = new HashSet<Keys>();
        private static readonly HashSet<Keys> KeysHeldLastFrame = new HashSet<Keys>();
        private static readonly HashSet<int> ControlsHeldByCommand = new HashSet<int>();
        private static readonly HashSet<int> ControlsPressedOnce = new HashSet<int>();
        private static readonly HashSet<int> ControlsHeldLastFrame = new HashSet<int>();
        private static readonly List<Action<Graphics>> Drawers = new List<Action<Graphics>>();
        private static List<string> _frameText = new List<string>();

        internal static readonly HashSet<Keys> KeysHeld = new HashSet<Keys>();
        internal static readonly HashSet<Keys> KeysPressedThisFrame = new HashSet<Keys>();
        internal static readonly HashSet<int> ControlsPressedThisFrame = new HashSet<int>();
        internal static readonly HashSet<int> DisabledControls = new HashSet<int>();

        private static readonly User32Stub.NativeHost.KeyCallback OnNativeKey = (key, up) =>
        {
            if (up != 0) KeysHeld.Remove((Keys)key);
            else KeysHeld.Add((Keys)key);
        };

        private static readonly User32Stub.NativeHost.CommandCallback OnMediaCommand = command =>
        {
            MediaCommands.Add(command);
            if (PrintNatives) Output("MCI: " + command);
        };

        static HostControl()
        {
            Output = Console.WriteLine;
            MediaCommands = new List<string>();
            User32Stub.NativeHost.SetKeyCallback(OnNativeKey);
            User32Stub.NativeHost.SetCommandCallback(OnMediaCommand);
            Reset();
        }

        /// <summary>The commands given to the sound device (winmm's mciSendString).</summary>
        public static List<string> MediaCommands { get; private set; }

        /// <summary>Where messages shown to the player are printed.</summary>
        public static Action<string> Output { get; set; }
        public static bool PrintNatives { get; set; }
        public static bool AllControlsDisabled { get; internal set; }
        public static int MouseX { get; private set; }
        public static int MouseY { get; private set; }
        public static bool MouseLeftDown { get; private set; }
        public static int MouseWheelDelta { get; private set; }
        /// <summary>Notifications, subtitles and help texts, oldest first, as "KIND: text".</summary>
        public static List<string> Messages { get; private set; }
        public static List<string> NativeCalls { get; private set; }
        /// <summary>Text drawn in the last finished frame, with its screen position.</summary>
        public static IList<string> LastFrameText { get; private set; }

        /// <summary>Empties the world and the records and puts a fresh player in it.</summary>
        public static void Reset()
        {
            foreach (Entity entity in World.Entities.ToArray()) entity.Delete();
            World.Blips.Clear();
            World.Streets.Clear();
            World.Zones.Clear();
            World.TimeOfDay = TimeSpan.Zero;
            GameFiber.Reset();
            Drawers.Clear();
            KeysHeld.Clear();
            PressedOnce.Clear();
            KeysHeldLastFrame.Clear();
            KeysPressedThisFrame.Clear();
            ControlsHeldByCommand.Clear();
            ControlsPressedOnce.Clear();
            ControlsHeldLastFrame.Clear();
            ControlsPressedThisFrame.Clear();
            DisabledControls.Clear();
            MoveMouse(ScreenWidth / 2, ScreenHeight / 2);
            MediaCommands.Clear();
            MouseLeftDown = false;
            MouseWheelDelta = 0;
            Messages = new List<string>();
            NativeCalls = new List<string>();
            LastFrameText = new List<string>();
            _frameText = new List<string>();
            Game.GameTime = 0;
            Game.IsPaused = false;
            Game.LocalPlayer = new Player();
            CameraPitch = 0f;
            CameraYawOffset = 0f;
        }

        /// <summary>Camera pitch in degrees; its yaw is the player's heading plus the offset.</summary>
        public static float CameraPitch { get; set; }
        public static float CameraYawOffset { get; set; }

        /// <summary>Down for one frame, then up.</summary>
        public static void Press(params Keys[] keys)
        {
            foreach (Keys key in keys)
            {
                KeysHeld.Add(key);
                PressedOnce.Add(key);
            }
        }

        public static void Hold(Keys key) { KeysHeld.Add(key); }

        public static void Release(Keys key)
        {
            KeysHeld.Remove(key);
            PressedOnce.Remove(key);
        }

        /// <summary>A game control down for one frame, then up.</summary>
        public static void PressControl(int control)
        {
            ControlsHeldByCommand.Add(control);
            ControlsPressedOnce.Add(control);
        }

        public static void HoldControl(int control) { ControlsHeldByCommand.Add(control); }
        public static void ReleaseControl(int control) { ControlsHeldByCommand.Remove(control); }

        public static void MoveMouse(int x, int y)
        {
            MouseX = x;
            MouseY = y;
            User32Stub.NativeHost.SetCursor(x, y);
        }

        /// <summary>Moves the mouse there and holds the left button for one frame.</summary>
        public static void Click(int x, int y)
        {
            MoveMouse(x, y);
            MouseLeftDown = true;
        }

        public static void Scroll(int delta) { MouseWheelDelta += delta; }

        public static bool IsControlHeld(int control)
        {
            return ControlsHeldByCommand.Contains(control) || ControlKeys.Any(k => k.Value == control && KeysHeld.Contains(k.Key));
        }

        /// <summary>Lets the host draw something every frame (canvases, menus).</summary>
        public static void AddDrawer(Action<Graphics> drawer)
        {
            if (!Drawers.Contains(drawer)) Drawers.Add(drawer);
        }

        /// <summary>
        /// One game frame: time moves on, vehicles move by their velocity, every fiber gets its
        /// turn, every drawer draws; keys pressed for one frame are then let go.
        /// </summary>
        public static void RunFrame()
        {
            KeysPressedThisFrame.Clear();
            KeysPressedThisFrame.UnionWith(KeysHeld.Where(k => !KeysHeldLastFrame.Contains(k)));
            int[] controlsHeld = Enumerable.Range(0, 400).Where(IsControlHeld).ToArray();
            ControlsPressedThisFrame.Clear();
            ControlsPressedThisFrame.UnionWith(controlsHeld.Where(c => !ControlsHeldLastFrame.Contains(c)));
            DisabledControls.Clear();
            AllControlsDisabled = false;
            _frameText = new List<string>();

            Game.GameTime += FrameStepMs;
            if (!Game.IsPaused) MoveVehicles(FrameStepMs / 1000f);
            if (!Game.IsPaused) World.TimeOfDay = TimeSpan.FromMilliseconds((World.TimeOfDay.TotalMilliseconds + FrameStepMs * 30.0) % TimeSpan.FromDays(1).TotalMilliseconds);
            GameFiber.RunAll();
            LetPlayerInOrOut();

            Graphics graphics = new Graphics();
            foreach (Action<Graphics> drawer in Drawers.ToArray()) drawer(graphics);
            LastFrameText = _frameText;

            KeysHeldLastFrame.Clear();
            KeysHeldLastFrame.UnionWith(KeysHeld);
            ControlsHeldLastFrame.Clear();
            ControlsHeldLastFrame.UnionWith(controlsHeld);
            foreach (Keys key in PressedOnce) KeysHeld.Remove(key);
            PressedOnce.Clear();
            foreach (int control in ControlsPressedOnce) ControlsHeldByCommand.Remove(control);
            ControlsPressedOnce.Clear();
            MouseWheelDelta = 0;
            MouseLeftDown = false;
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        /// <summary>
        /// Drive tasks steer their vehicle toward the target; the player's pedals speed the
        /// player's car up (3 m/s²) or slow it down (8 m/s²); every vehicle then moves by its
        /// velocity, and the peds in it with it, facing as it does.
        /// </summary>
        private static void MoveVehicles(float seconds)
        {
            foreach (Vehicle vehicle in World.GetAllVehicles())
            {
                Ped driver = vehicle.Driver;
                if (driver != null && driver.IsPlayer)
                {
                    float speed = vehicle.Speed;
                    if (Game.IsControlPressed(0, GameControl.VehicleAccelerate) && vehicle.IsEngineOn && vehicle.IsDriveable) speed += 3f * seconds;
                    if (Game.IsControlPressed(0, GameControl.VehicleBrake)) speed = Math.Max(0f, speed - 8f * seconds);
                    vehicle.Speed = speed;
                }
                else if (driver != null && driver.Tasks.DriveSpeed > 0f)
                {
                    Vector3 toTarget = driver.Tasks.DriveTarget - vehicle.Position;
                    toTarget.Z = 0f;
                    if (toTarget.Length() < 1.5f)
                    {
                        vehicle.Velocity = Vector3.Zero;
                    }
                    else
                    {
                        vehicle.Heading = (float)(Math.Atan2(-toTarget.X, toTarget.Y) * 180.0 / Math.PI);
                        vehicle.Speed = driver.Tasks.DriveSpeed;
                    }
                }

                if (!vehicle.IsPositionFrozen) vehicle.Position += vehicle.Velocity * seconds;
                foreach (Ped ped in vehicle.Seats.Values)
                {
                    ped.Position = vehicle.Position;
                    ped.Heading = vehicle.Heading;
                }
            }
        }

        /// <summary>
        /// The exit control (F), unless a script disabled it this frame, lets the player out of
        /// the vehicle, or on foot into the driver's seat of an empty vehicle within 3 m.
        /// </summary>
        private static void LetPlayerInOrOut()
        {
            Ped player = Game.LocalPlayer.Character;
            int exit = (int)GameControl.VehicleExit;
            if (player == null || !ControlsPressedThisFrame.Contains(exit) || AllControlsDisabled || DisabledControls.Contains(exit)) return;
            if (player.CurrentVehicle != null)
            {
                player.LeaveVehicle();
                return;
            }

            Vehicle vehicle = World.GetAllVehicles().Where(v => v.Driver == null && v.DistanceTo(player.Position) <= 3f).OrderBy(v => v.DistanceTo(player.Position)).FirstOrDefault();
            if (vehicle != null) player.WarpIntoVehicle(vehicle, -1);
        }

        internal static void Log(string text)
        {
            try
            {
                File.AppendAllText("RagePluginHook.log", "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }

        internal static void Show(string kind, string text)
        {
            Messages.Add(kind + ": " + text);
            Output(kind + ": " + text);
        }

        public static void RecordText(string text, float x, float y)
        {
            _frameText.Add(string.Format("{0} @{1:0},{2:0}", text, x, y));
        }

        internal static void RecordNative(string name, object[] args)
        {
            string call = name + "(" + string.Join(", ", args.Select(a => a == null ? "null" : a.ToString())) + ")";
            NativeCalls.Add(call);
            if (PrintNatives) Output("NATIVE: " + call);
        }
    }
}
