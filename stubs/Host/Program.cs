// The host example: does the game's and the police mod's part and no more. It builds a small
// world, loads the Plugin class from PatrolSuite.dll as the police mod does, calls Initialize and
// runs frames on the commands read from standard input, printing what the game would show.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Plugin plugin = Start(args.Length > 0 ? args[0] : "game");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                try
                {
                    Commands.Run(line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR: " + ex.Message);
                }
            }

            plugin.Finally();
            HostControl.RunFrame();
            return 0;
        }

        /// <summary>Copies the plug-in's game files (its plugins folder) into the game folder, keeping what is there.</summary>
        private static void Install(string gameFolder)
        {
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(gameFolder, "plugins", file.Substring(source.Length + 1));
                if (File.Exists(target)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        /// <summary>
        /// Makes the game folder the working directory, builds the world, finds the Plugin class
        /// in PatrolSuite.dll and calls Initialize.
        /// </summary>
        public static Plugin Start(string gameFolder)
        {
            gameFolder = Path.GetFullPath(gameFolder);
            Directory.CreateDirectory(gameFolder);
            Environment.CurrentDirectory = gameFolder;

            Install(gameFolder);
            HostControl.Reset();
            PoliceModHost.Reset();
            StopThePed.API.StopThePedHost.Reset();
            World.Build();

            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PatrolSuite.dll"));
            Type pluginType = assembly.GetTypes().First(t => typeof(Plugin).IsAssignableFrom(t) && !t.IsAbstract);
            Plugin plugin = (Plugin)Activator.CreateInstance(pluginType);
            plugin.Initialize();
            return plugin;
        }
    }

    /// <summary>The small world: the player on duty in a police car, traffic ahead and behind, peds near by.</summary>
    public static class World
    {
        public static void Build()
        {
            Rage.World.Streets.Add(new Street { Name = "Alta Street", Point = new Vector3(0f, 0f, 0f) });
            Rage.World.Streets.Add(new Street { Name = "Vespucci Boulevard", Point = new Vector3(0f, 400f, 0f) });
            Rage.World.Zones.Add(new Zone { Name = "Pillbox Hill", Point = new Vector3(0f, 0f, 0f) });
            Rage.World.Zones.Add(new Zone { Name = "Little Seoul", Point = new Vector3(0f, 400f, 0f) });
            Rage.World.TimeOfDay = new TimeSpan(9, 0, 0);

            Vehicle police = new Vehicle(new Model("police"), new Vector3(0f, 0f, 0f), 0f)
            {
                LicensePlate = "LSPD 042", IsPoliceVehicle = true, Class = 18, HasSiren = true, IsEngineOn = true,
            };
            Ped player = new Ped(new Model("s_m_y_cop_01"), police.Position, 0f);
            Game.LocalPlayer.Character = player;
            player.WarpIntoVehicle(police, -1);
            PoliceModHost.Cops.Add(player);
            PoliceModHost.PlayerAgency = "lspd";

            AddCar("sultan", "4ABC123", new Vector3(0f, 40f, 0f), 0f, 20f, "Marcus Hale", false);
            AddCar("blista", "7XYZ890", new Vector3(3.5f, 90f, 0f), 0f, 36f, "Dana Whitfield", true);
            AddCar("pounder", "2TRK555", new Vector3(0f, -35f, 0f), 0f, 15f, "Victor Osei", false);

            AddPed(new Vector3(3f, 5f, 0f), "Lena Ortiz", false, false);
            AddPed(new Vector3(-4f, 8f, 0f), "Tom Becker", true, true);
            AddPed(new Vector3(6f, -3f, 0f), "Ruth Kim", false, false);
        }

        private static void AddCar(string model, string plate, Vector3 position, float heading, float speed, string driverName, bool stolen)
        {
            Vehicle vehicle = new Vehicle(new Model(model), position, heading) { LicensePlate = plate, IsStolen = stolen, IsEngineOn = true };
            Ped driver = AddPed(position, driverName, true, false);
            driver.WarpIntoVehicle(vehicle, -1);
            vehicle.Speed = speed;
        }

        private static Ped AddPed(Vector3 position, string name, bool male, bool wanted)
        {
            Ped ped = new Ped(new Model(male ? "a_m_y_business_01" : "a_f_y_business_01"), position, 180f) { IsMale = male };
            PoliceModHost.SetPersona(ped, new Persona
            {
                FullName = name,
                Birthday = new DateTime(1984, 5, 17).AddDays(name.Length * 97),
                Gender = male ? "Male" : "Female",
                ELicenseState = "Valid",
                Wanted = wanted,
            });
            return ped;
        }
    }

    public static class Commands
    {
        public static void Run(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            // Unlike the game, where frames run on their own, this host advances frames only when
            // a command runs them: press, click and scroll run two frames, aim, pullover, callout,
            // askid, weapon and siren run one, wait runs the given count, and hold, release,
            // mouse, screen, car, map and natives run none.
            switch (parts[0])
            {
                case "press":
                    HostControl.Press(argument.Split('+').Select(ParseKey).ToArray());
                    HostControl.RunFrames(2);
                    break;
                case "hold":
                    if (argument.StartsWith("control ")) HostControl.HoldControl(ParseControl(argument.Substring(8).Trim()));
                    else HostControl.Hold(ParseKey(argument));
                    break;
                case "release":
                    if (argument.StartsWith("control ")) HostControl.ReleaseControl(ParseControl(argument.Substring(8).Trim()));
                    else HostControl.Release(ParseKey(argument));
                    break;
                case "aim":
                    Aim(argument);
                    HostControl.RunFrame();
                    break;
                case "walk":
                    float[] to = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    Walk(new Vector3(to[0], to[1], 0f));
                    break;
                case "type":
                    foreach (char c in argument) TypeCharacter(c);
                    break;
                case "control":
                    HostControl.PressControl(ParseControl(argument));
                    HostControl.RunFrames(2);
                    break;
                case "mouse":
                    int[] point = ParsePoint(argument);
                    HostControl.MoveMouse(point[0], point[1]);
                    break;
                case "click":
                    int[] click = ParsePoint(argument);
                    HostControl.Click(click[0], click[1]);
                    HostControl.RunFrames(2);
                    break;
                case "scroll":
                    HostControl.Scroll(int.Parse(argument));
                    HostControl.RunFrames(2);
                    break;
                case "wait":
                    HostControl.RunFrames(int.Parse(argument));
                    break;
                case "pullover":
                    Vehicle stopped = PoliceModHost.StartPullover();
                    Console.WriteLine(stopped == null ? "PULLOVER: no vehicle ahead" : "PULLOVER: " + stopped.Model.Name + " " + stopped.LicensePlate);
                    HostControl.RunFrame();
                    break;
                case "callout":
                    string[] call = argument.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                    Vector3 at = new Vector3(float.Parse(call[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(call[2], System.Globalization.CultureInfo.InvariantCulture), 0f);
                    PoliceModHost.StartCallout(call[0], call[3], at);
                    Console.WriteLine("CALLOUT: " + call[0] + " at " + at);
                    HostControl.RunFrame();
                    break;
                case "askid":
                    Ped subject = Functions.GetPulloverSuspect(Functions.GetCurrentPullover());
                    if (subject == null) throw new InvalidOperationException("no traffic stop");
                    StopThePed.API.StopThePedHost.AskForId(subject);
                    Console.WriteLine("ASKID: " + PoliceModHost.GetPersona(subject).FullName);
                    HostControl.RunFrame();
                    break;
                case "weapon":
                    Game.LocalPlayer.Character.Inventory.GiveNewWeapon(new WeaponAsset(argument), 100, true);
                    HostControl.RunFrame();
                    break;
                case "screen":
                    foreach (string text in HostControl.LastFrameText) Console.WriteLine("SCREEN: " + text);
                    break;
                case "siren":
                    Vehicle car = Game.LocalPlayer.Character.CurrentVehicle;
                    if (car == null || !car.HasSiren) throw new InvalidOperationException("the player is in no vehicle with a siren");
                    car.IsSirenOn = !car.IsSirenOn;
                    Console.WriteLine("SIREN: " + (car.IsSirenOn ? "on" : "off"));
                    HostControl.RunFrame();
                    break;
                case "car":
                    Vehicle shown = Game.LocalPlayer.Character.CurrentVehicle;
                    Console.WriteLine(shown == null ? "CAR: on foot" : string.Format("CAR: {0} {1:0.0} m/s, engine {2}, fuel {3:0.0}, indicators {4}, siren {5}, windows down {6}",
                        shown.Model.Name, shown.Speed, shown.IsEngineOn ? "on" : "off", shown.FuelLevel, shown.IndicatorLightsStatus, shown.IsSirenOn ? "on" : "off", string.Join(",", shown.Windows.Select(w => w ? "1" : "0"))));
                    break;
                case "map":
                    foreach (Blip blip in Rage.World.Blips) Console.WriteLine("MAP: " + blip.Name + " at " + blip.Position + (blip.IsRouteEnabled ? " [route]" : string.Empty));
                    break;
                case "natives":
                    HostControl.PrintNatives = argument == "on";
                    break;
                default:
                    Console.WriteLine("ERROR: unknown command " + parts[0]);
                    break;
            }
        }

        /// <summary>
        /// Holds the aim control (25) and faces the ped (by name) or vehicle (by plate): on foot
        /// the player turns to it, in a vehicle the camera does; the camera pitch points at its
        /// middle. "aim off" lets go.
        /// </summary>
        private static void Aim(string name)
        {
            Ped player = Game.LocalPlayer.Character;
            if (name == "off")
            {
                HostControl.ReleaseControl(25);
                player.IsAiming = false;
                Game.LocalPlayer.AimTarget = null;
                HostControl.CameraYawOffset = 0f;
                HostControl.CameraPitch = 0f;
                return;
            }

            Entity target = Rage.World.GetAllEntities().FirstOrDefault(e =>
                (e is Vehicle && ((Vehicle)e).LicensePlate == name) || (e is Ped && e != player && PoliceModHost.GetPersona((Ped)e).FullName == name));
            if (target == null) throw new ArgumentException("nothing named " + name);

            Vector3 d = target.Position + new Vector3(0f, 0f, target is Vehicle ? 0.65f : 1f) - (player.Position + new Vector3(0f, 0f, 1.6f));
            float yaw = (float)(Math.Atan2(-d.X, d.Y) * 180.0 / Math.PI);
            if (player.CurrentVehicle == null) player.Heading = yaw;
            HostControl.CameraYawOffset = yaw - player.Heading;
            HostControl.CameraPitch = (float)(Math.Atan2(d.Z, Math.Sqrt(d.X * d.X + d.Y * d.Y)) * 180.0 / Math.PI);
            HostControl.HoldControl(25);
            player.IsAiming = true;
            Game.LocalPlayer.AimTarget = target;
        }

        /// <summary>The player walks on foot (1.5 m/s, one step a frame) to the point and faces it.</summary>
        private static void Walk(Vector3 point)
        {
            Ped player = Game.LocalPlayer.Character;
            if (player.CurrentVehicle != null) throw new InvalidOperationException("the player is in a vehicle");
            Vector3 d = point - player.Position;
            d.Z = 0f;
            if (d.Length() > 0.01f) player.Heading = (float)(Math.Atan2(-d.X, d.Y) * 180.0 / Math.PI);
            while (d.Length() > 0.01f)
            {
                float step = Math.Min(d.Length(), 1.5f * HostControl.FrameStepMs / 1000f);
                // The game moves a walking ped through its own movement, but here the position is
                // set directly, one straight step per frame toward the point.
                player.Position += d / d.Length() * step;
                HostControl.RunFrame();
                d = point - player.Position;
                d.Z = 0f;
            }
        }

        private static Keys ParseKey(string name)
        {
            return (Keys)Enum.Parse(typeof(Keys), name.Trim(), true);
        }

        private static int ParseControl(string name)
        {
            int number;
            return int.TryParse(name, out number) ? number : (int)(GameControl)Enum.Parse(typeof(GameControl), name, true);
        }

        private static int[] ParsePoint(string text)
        {
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }

        /// <summary>One frame down, one frame up; capitals hold Shift.</summary>
        private static void TypeCharacter(char c)
        {
            Keys key;
            if (char.IsLetter(c)) key = (Keys)char.ToUpperInvariant(c);
            else if (char.IsDigit(c)) key = Keys.D0 + (c - '0');
            else if (c == ' ') key = Keys.Space;
            else if (c == '-') key = Keys.OemMinus;
            else if (c == '.') key = Keys.OemPeriod;
            else if (c == ',') key = Keys.Oemcomma;
            else if (c == '\'') key = Keys.OemQuotes;
            else return;

            bool shift = char.IsUpper(c);
            if (shift) HostControl.Hold(Keys.LShiftKey);
            HostControl.Press(key);
            HostControl.RunFrame();
            if (shift) HostControl.Release(Keys.LShiftKey);
            HostControl.RunFrame();
        }
    }
}
