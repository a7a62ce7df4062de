/*
 * Tracks fuel for the vehicle the player drives and runs an on-foot refuelling flow at pumps the
 * player marks, saving pump positions to an XML file. The constructor loads the pumps once. Tick
 * is the per-frame entry point: it first brings the pump blips in line with the config, then,
 * while the fuel system is on, either burns fuel for the distance the driven vehicle covered or,
 * when the player is on foot, runs the nozzle and pump steps. State carried between ticks is the
 * tracked vehicle and its last position, the two warning flags, and the nozzle and refuelling
 * state. The mark, delete and route commands change the pump list, save it to the file at once and
 * rebuild every blip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using PatrolSuite.Config;
using PatrolSuite.Core;
using PatrolSuite.UI;
using PatrolSuite.Utilities;
using Rage;

namespace PatrolSuite.VehicleControl
{
    /// <summary>
    /// Fuel for the vehicle the player drives. It burns by the distance driven against
    /// FuelRangeKm, warns once at the low and once at the critical level, and is filled at the
    /// pumps the player marks: take the nozzle at a pump, refuel at the tank, hang the nozzle back.
    /// The pumps are kept in PatrolSuitePaths.FuelDataFilePath.
    /// </summary>
    public sealed class FuelSystemService
    {
        /// <summary>
        /// Vehicle.FuelLevel of a full tank, the same 65 units the fuel bar of
        /// VehicleControlService reads against.
        /// </summary>
        private const float FullTankLevel = 65f;

        /// <summary>
        /// The config is read through the context on each call rather than copied, so a setting
        /// changed elsewhere takes effect on the next tick.
        /// </summary>
        private readonly PatrolSuiteContext _context;
        /// <summary>
        /// Pump positions in the order they were marked. Nothing stops two pumps from sharing a
        /// position, and pumps are matched by position value, not by index.
        /// </summary>
        private readonly List<Vector3> _pumps = new List<Vector3>();
        /// <summary>
        /// These blips are owned by this class: RefreshBlips deletes them all and builds them
        /// again, so none of them outlives a refresh.
        /// </summary>
        private readonly List<Blip> _pumpBlips = new List<Blip>();
        /// <summary>
        /// Records whether the last refresh showed every pump. Tick compares it with the config so
        /// that a setting changed outside the toggle methods still rebuilds the blips.
        /// </summary>
        private bool _blipsShown;
        /// <summary>
        /// The routed pump is kept as a position rather than an index, so removing a different pump
        /// does not move the route onto the wrong one.
        /// </summary>
        private Vector3? _routePump;

        /// <summary>
        /// The vehicle last driven. It is kept after the player gets out, so on foot the nozzle
        /// refuels this vehicle.
        /// </summary>
        private Vehicle _vehicle;
        /// <summary>
        /// Position of the vehicle at the previous burn tick, used as the start of the next
        /// distance step.
        /// </summary>
        private Vector3 _lastPosition;
        private bool _lowWarned;
        private bool _criticalWarned;

        /// <summary>
        /// Position of the pump whose nozzle the player holds; null means no nozzle is in hand.
        /// </summary>
        private Vector3? _nozzlePump;
        private bool _refuelling;
        /// <summary>
        /// GameTime in milliseconds of the last refuel step, used as the start of the next time
        /// slice.
        /// </summary>
        private uint _lastRefuelAt;

        public FuelSystemService(PatrolSuiteContext context)
        {
            _context = context;
            // Only the list is filled here. _blipsShown starts false, so the first Tick builds the
            // blips if the config asks for them.
            LoadPumps();
        }

        public string StatusText
        {
            get
            {
                // Only the fuel-system switch is checked here, not VehicleControl.Enabled.
                if (!_context.Config.VehicleControl.EnableFuelSystem)
                    return "Off";

                string pumps = _pumps.Count == 1 ? "1 pump" : _pumps.Count.ToString() + " pumps";
                // The status with the highest precedence wins: refuelling, then nozzle in hand,
                // then no vehicle, then the level.
                if (_refuelling)
                    return "Refuelling, " + GetFuelPercentText(_vehicle) + ", " + pumps;
                if (_nozzlePump.HasValue)
                    return "Nozzle in hand, " + pumps;
                if (!SafeEntity.Exists(_vehicle))
                    return "On, no vehicle yet, " + pumps;

                // A critical warning also sets the low flag, so "(critical)" is tested first.
                string level = _criticalWarned ? " (critical)" : (_lowWarned ? " (low)" : string.Empty);
                return "On, " + GetFuelPercentText(_vehicle) + level + ", " + pumps;
            }
        }

        public void Tick()
        {
            VehicleControlSection settings = _context.Config.VehicleControl;
            // Rebuilds only when the desired visibility differs from what was last built, not on
            // every tick.
            if (ShouldShowBlips() != _blipsShown)
                RefreshBlips();

            if (!settings.EnableFuelSystem)
            {
                // Turning the system off drops the nozzle and forgets the vehicle. On the next
                // driving tick after it is turned back on, BurnFuel treats the vehicle as new and
                // starts from its current position, so distance driven while the system was off is
                // never charged.
                ReleaseNozzle();
                _vehicle = null;
                return;
            }

            Ped player = Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player))
                return;

            if (!player.IsInAnyVehicle(false))
            {
                // On foot the tick ends here, so no fuel is burned.
                HandlePumpInteraction(player, settings);
                return;
            }

            // Getting into any vehicle drops a held nozzle and stops refuelling.
            ReleaseNozzle();
            Vehicle vehicle = player.CurrentVehicle;
            // Fuel is burned only while the player is the driver; as a passenger nothing is
            // charged.
            if (SafeEntity.Exists(vehicle) && vehicle.Driver == player)
                BurnFuel(vehicle, settings);
        }

        public void Shutdown()
        {
            // Clears the route, all blips and the tracked vehicle. The pump list and its file are
            // left as they are.
            ReleaseNozzle();
            _routePump = null;
            DeleteBlips();
            _vehicle = null;
        }

        public void ToggleFuelSystem()
        {
            VehicleControlSection settings = _context.Config.VehicleControl;
            settings.EnableFuelSystem = !settings.EnableFuelSystem;
            // Also clears the route when the system has just been turned off.
            RefreshBlips();
            Game.DisplayNotification("~b~Patrol Suite~s~: Fuel system " + (settings.EnableFuelSystem ? "~g~on" : "~r~off") + "~s~.");
            Logger.Info("Fuel system " + (settings.EnableFuelSystem ? "on." : "off."));
        }

        public void TogglePumpBlips()
        {
            VehicleControlSection settings = _context.Config.VehicleControl;
            settings.FuelShowPumpBlips = !settings.FuelShowPumpBlips;
            RefreshBlips();
        }

        public void MarkPumpHere()
        {
            Ped player = Game.LocalPlayer.Character;
            if (!IsFuelSystemActive() || !SafeEntity.Exists(player))
                return;

            // Marks the player's own position and does not check for an existing pump nearby.
            _pumps.Add(player.Position);
            // The file is rewritten at once, so a mark is kept even if the session ends without a
            // shutdown.
            SavePumps();
            RefreshBlips();
            Game.DisplayNotification("~b~Patrol Suite~s~: Fuel pump marked. Pumps: " + _pumps.Count.ToString() + ".");
        }

        /// <summary>
        /// Deletes the pump nearest to the player, wherever it is.
        /// </summary>
        public void DeleteNearestPump()
        {
            Ped player = Game.LocalPlayer.Character;
            if (!IsFuelSystemActive() || !SafeEntity.Exists(player))
                return;

            // Takes the nearest pump at any distance; there is no radius limit on deletion.
            int index = FindNearestPumpIndex(player.Position);
            if (index < 0)
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: No fuel pumps are marked.");
                return;
            }

            // The distance is read before the pump is removed, for the message.
            float distance = player.DistanceTo(_pumps[index]);
            // A route or a nozzle tied to this pump is cleared before removal, because both match
            // by position and would otherwise point at a pump that no longer exists.
            if (_routePump.HasValue && _routePump.Value.Equals(_pumps[index]))
                _routePump = null;
            if (_nozzlePump.HasValue && _nozzlePump.Value.Equals(_pumps[index]))
                ReleaseNozzle();

            _pumps.RemoveAt(index);
            SavePumps();
            RefreshBlips();
            Game.DisplayNotification("~b~Patrol Suite~s~: Fuel pump deleted (" + ((int)Math.Round(distance)).ToString() + " m away). Pumps: " + _pumps.Count.ToString() + ".");
        }

        /// <summary>
        /// Sets the GPS route on the blip of the pump nearest to the player; the blip is made for
        /// the route alone while pump blips are off.
        /// </summary>
        public void RouteToNearestPump()
        {
            Ped player = Game.LocalPlayer.Character;
            if (!IsFuelSystemActive() || !SafeEntity.Exists(player))
                return;

            int index = FindNearestPumpIndex(player.Position);
            if (index < 0)
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: No fuel pumps are marked.");
                return;
            }

            // Only one pump is routed at a time; a new route replaces the old one.
            _routePump = _pumps[index];
            RefreshBlips();
            Game.DisplayNotification("~b~Patrol Suite~s~: Route set to the nearest fuel pump (" + ((int)Math.Round(player.DistanceTo(_pumps[index]))).ToString() + " m).");
        }

        private bool IsFuelSystemActive()
        {
            // Both switches must be on. When either is off the player is told, so callers can
            // simply return.
            if (_context.Config.VehicleControl.Enabled && _context.Config.VehicleControl.EnableFuelSystem)
                return true;

            Game.DisplayNotification("~b~Patrol Suite~s~: The fuel system is off.");
            return false;
        }

        /// <summary>
        /// Burns the fuel for the distance the vehicle covered since the last tick. The
        /// consumption multiplier is kept in hundredths (500 burns five times as fast), so with the
        /// defaults a full tank lasts 280 km / 5 = 56 km of driving.
        /// </summary>
        private void BurnFuel(Vehicle vehicle, VehicleControlSection settings)
        {
            // A different vehicle restarts tracking. Because _lastPosition is set to its current
            // position, its first tick burns nothing, and both warnings are armed again for it.
            if (vehicle != _vehicle)
            {
                _vehicle = vehicle;
                _lastPosition = vehicle.Position;
                _lowWarned = false;
                _criticalWarned = false;
            }

            // Straight-line distance between ticks, including height change, so any jump in
            // position, such as a warp, is charged like driving.
            float meters = Vector3.Distance(vehicle.Position, _lastPosition);
            _lastPosition = vehicle.Position;
            // Example with range 280 and multiplier 500: 100 m gives 100 / 280000 × 65 × 5 ≈ 0.116
            // units.
            float used = meters / (settings.FuelRangeKm * 1000f) * FullTankLevel * (settings.FuelConsumptionMultiplier / 100f);
            // A tick without movement gives 0 and leaves the level untouched. The clamp keeps the
            // level from going below empty.
            if (used > 0f)
                vehicle.FuelLevel = Math.Max(0f, vehicle.FuelLevel - used);

            WarnAboutFuelLevel(vehicle, settings);
        }

        /// <summary>
        /// Each warning is given once on the way down and given again only after the tank was
        /// filled above its level.
        /// </summary>
        private void WarnAboutFuelLevel(Vehicle vehicle, VehicleControlSection settings)
        {
            // Raising a flag back to false here arms its warning again once the level is above its
            // threshold. Example with low 25 and critical 10: refilling to 20 arms only the
            // critical warning, so dropping to 10 again warns "critical" but never "low" a second
            // time.
            float percent = GetFuelPercent(vehicle);
            if (percent > settings.FuelLowWarningPercent)
                _lowWarned = false;
            if (percent > settings.FuelCriticalWarningPercent)
                _criticalWarned = false;

            // Critical is tested first and also sets the low flag. A level that passes both
            // thresholds in one tick, or a vehicle taken over nearly empty, gets only the critical
            // warning.
            if (percent <= settings.FuelCriticalWarningPercent && !_criticalWarned)
            {
                _criticalWarned = true;
                _lowWarned = true;
                Game.DisplayNotification("~b~Patrol Suite~s~: ~r~Fuel critical~s~ (" + GetFuelPercentText(vehicle) + "). Refuel now.");
            }
            else if (percent <= settings.FuelLowWarningPercent && !_lowWarned)
            {
                _lowWarned = true;
                Game.DisplayNotification("~b~Patrol Suite~s~: ~o~Fuel low~s~ (" + GetFuelPercentText(vehicle) + ").");
            }
        }

        /// <summary>
        /// On foot: take the nozzle at a pump with the interact key, refuel the vehicle last driven
        /// with the interact key at its tank, and hang the nozzle back at the pump with the return
        /// key. The nozzle goes back by itself once the player is further from the pump than the
        /// hose reaches.
        /// </summary>
        private void HandlePumpInteraction(Ped player, VehicleControlSection settings)
        {
            // In RAGE Plugin Hook, Game.IsKeyDown reports a press in this tick rather than a held
            // key. Reading it once means a single press takes the nozzle, or toggles refuelling,
            // only once.
            bool interactPressed = Game.IsKeyDown(settings.FuelInteractKey);
            if (!_nozzlePump.HasValue)
            {
                int index = FindNearestPumpIndex(player.Position);
                // Without a nozzle, only a pump within FuelPumpInteractRadius shows a prompt and
                // can be used.
                if (index < 0 || player.DistanceTo(_pumps[index]) > settings.FuelPumpInteractRadius)
                    return;

                DrawPrompt(_pumps[index], "Fuel Pump", settings.FuelInteractKey.ToString() + ": take the nozzle", settings);
                if (interactPressed)
                    _nozzlePump = _pumps[index];
                // Returning here keeps the same press that took the nozzle from also starting a
                // refuel.
                return;
            }

            // The hose limit is checked before anything else, so walking out of range drops the
            // nozzle even in mid-refuel.
            if (player.DistanceTo(_nozzlePump.Value) > settings.FuelMaxHoseDistance)
            {
                ReleaseNozzle();
                Game.DisplayNotification("~b~Patrol Suite~s~: The hose does not reach that far; the nozzle went back to the pump.");
                return;
            }

            // The nozzle can be hung back only while standing within the interact radius of its
            // pump.
            if (Game.IsKeyDown(settings.FuelReturnKey) && player.DistanceTo(_nozzlePump.Value) <= settings.FuelPumpInteractRadius)
            {
                ReleaseNozzle();
                Game.DisplayNotification("~b~Patrol Suite~s~: Nozzle returned to the pump.");
                return;
            }

            // Vector3.Zero is only a filler. The condition below tests that the vehicle exists
            // before measuring the distance, so the filler is never used.
            Vector3 tank = SafeEntity.Exists(_vehicle) ? GetTankPosition(_vehicle) : Vector3.Zero;
            if (!SafeEntity.Exists(_vehicle) || player.DistanceTo(tank) > settings.FuelTankInteractDistance)
            {
                // Stepping away from the tank stops refuelling but keeps the nozzle in hand.
                _refuelling = false;
                if (player.DistanceTo(_nozzlePump.Value) <= settings.FuelPumpInteractRadius)
                    DrawPrompt(_nozzlePump.Value, "Fuel Pump", settings.FuelReturnKey.ToString() + ": return the nozzle", settings);
                return;
            }

            // Being near the tank is not enough: the vehicle itself must also be within hose reach
            // of the pump before refuelling starts.
            if (interactPressed)
            {
                if (_refuelling)
                    _refuelling = false;
                else if (_vehicle.DistanceTo(_nozzlePump.Value) > settings.FuelMaxHoseDistance)
                    Game.DisplayNotification("~b~Patrol Suite~s~: The hose does not reach the vehicle.");
                else
                {
                    _refuelling = true;
                    // Setting the start time to now makes the first Refuel call in this same tick
                    // add 0 units.
                    _lastRefuelAt = Game.GameTime;
                }
            }

            if (_refuelling)
                Refuel(settings);

            // Drawn after Refuel, so the prompt already reads "refuel" on the tick the tank fills.
            DrawPrompt(tank, "Fuel Tank " + GetFuelPercentText(_vehicle), settings.FuelInteractKey.ToString() + (_refuelling ? ": stop" : ": refuel"), settings);
        }

        /// <summary>
        /// Adds FuelRefuelRate units a second of game time and stops at a full tank.
        /// </summary>
        private void Refuel(VehicleControlSection settings)
        {
            uint now = Game.GameTime;
            // Elapsed game milliseconds times the per-second rate. Example: a rate of 2 and 500 ms
            // add 1 unit.
            float added = settings.FuelRefuelRate * (now - _lastRefuelAt) / 1000f;
            _lastRefuelAt = now;
            // The level is capped at a full tank, not at the vehicle's own maximum.
            _vehicle.FuelLevel = Math.Min(FullTankLevel, _vehicle.FuelLevel + added);
            // Running the warnings while filling arms them again as the level rises above each
            // threshold.
            WarnAboutFuelLevel(_vehicle, settings);

            if (_vehicle.FuelLevel >= FullTankLevel)
            {
                _refuelling = false;
                Game.DisplayNotification("~b~Patrol Suite~s~: Tank full.");
            }
        }

        /// <summary>
        /// The prompt floats 1.15 above the point, as the other world prompts do above a ped; the
        /// distances were checked by the caller.
        /// </summary>
        private static void DrawPrompt(Vector3 point, string title, string text, VehicleControlSection settings)
        {
            // DrawWorldBubble also hides the prompt once the player is farther than
            // FuelMaxHoseDistance from the raised point.
            PromptBubbleRenderer.DrawWorldBubble(point + new Vector3(0f, 0f, 1.15f), title, text, settings.FuelMaxHoseDistance, PromptBubbleType.Fuel);
        }

        private void ReleaseNozzle()
        {
            // Dropping the nozzle always stops refuelling as well.
            _nozzlePump = null;
            _refuelling = false;
        }

        private static Vector3 GetTankPosition(Vehicle vehicle)
        {
            // A vehicle without a "petroltank" bone is refuelled at its origin.
            return vehicle.HasBone("petroltank") ? vehicle.GetBonePosition("petroltank") : vehicle.Position;
        }

        private static float GetFuelPercent(Vehicle vehicle)
        {
            // Clamped to 0–100. Example: a level of 32.5 gives 50.
            return Math.Max(0f, Math.Min(100f, vehicle.FuelLevel / FullTankLevel * 100f));
        }

        private static string GetFuelPercentText(Vehicle vehicle)
        {
            // Rounded to a whole percent; a missing vehicle reads "no vehicle".
            return SafeEntity.Exists(vehicle) ? ((int)Math.Round(GetFuelPercent(vehicle))).ToString() + "%" : "no vehicle";
        }

        private int FindNearestPumpIndex(Vector3 position)
        {
            // Linear scan over all pumps. On a tie the earlier pump is kept, and an empty list
            // returns -1.
            int nearest = -1;
            for (int i = 0; i < _pumps.Count; i++)
            {
                if (nearest < 0 || Vector3.Distance(position, _pumps[i]) < Vector3.Distance(position, _pumps[nearest]))
                    nearest = i;
            }

            return nearest;
        }

        private bool ShouldShowBlips()
        {
            VehicleControlSection settings = _context.Config.VehicleControl;
            // Blips need all three switches, so turning off VehicleControl.Enabled also hides
            // them.
            return settings.Enabled && settings.EnableFuelSystem && settings.FuelShowPumpBlips;
        }

        /// <summary>
        /// Makes a blip for every pump while pump blips are shown, and one for the routed pump
        /// while they are not.
        /// </summary>
        private void RefreshBlips()
        {
            // Everything is rebuilt from scratch, which is why every change to pumps, route or
            // settings calls this method.
            DeleteBlips();
            _blipsShown = ShouldShowBlips();
            if (!_context.Config.VehicleControl.EnableFuelSystem)
                _routePump = null;

            foreach (Vector3 pump in _pumps)
            {
                bool routed = _routePump.HasValue && _routePump.Value.Equals(pump);
                // With blips hidden, only the routed pump, if there is one, still gets a blip.
                if (!_blipsShown && !routed)
                    continue;

                Blip blip = new Blip(pump);
                blip.Name = "Fuel Pump";
                blip.Color = Color.FromArgb(255, 90, 210, 110);
                // Only the routed pump's blip carries the GPS route.
                blip.IsRouteEnabled = routed;
                _pumpBlips.Add(blip);
            }
        }

        private void DeleteBlips()
        {
            foreach (Blip blip in _pumpBlips)
            {
                // An exception from one blip is ignored, so the loop goes on to delete the rest.
                try
                {
                    if (blip.Exists())
                        blip.Delete();
                }
                catch
                {
                }
            }

            _pumpBlips.Clear();
            _blipsShown = false;
        }

        /// <summary>
        /// A missing file means no pumps yet; a pump with an unreadable coordinate is skipped.
        /// </summary>
        private void LoadPumps()
        {
            // Clearing first means a missing file, a missing <Pumps> section or a failed load
            // leaves an empty list rather than stale pumps.
            _pumps.Clear();
            try
            {
                if (!File.Exists(PatrolSuitePaths.FuelDataFilePath))
                    return;

                XDocument doc = XDocument.Load(PatrolSuitePaths.FuelDataFilePath);
                XElement pumps = doc.Root.Element("Pumps");
                if (pumps == null)
                    return;

                foreach (XElement node in pumps.Elements("Pump"))
                {
                    float x, y, z;
                    // All three attributes must parse; a pump missing any one of them is dropped.
                    if (TryReadFloat(node, "x", out x) && TryReadFloat(node, "y", out y) && TryReadFloat(node, "z", out z))
                        _pumps.Add(new Vector3(x, y, z));
                }

                Logger.Info("Loaded " + _pumps.Count.ToString() + " fuel pumps.");
            }
            catch (Exception ex)
            {
                // Only the load itself is caught, so an unreadable file is logged and the service
                // still runs with no pumps.
                Logger.Error("Failed to load fuel XML.", ex);
            }
        }

        private void SavePumps()
        {
            try
            {
                XElement pumps = new XElement("Pumps");
                foreach (Vector3 pump in _pumps)
                {
                    // Written with three decimals in the invariant culture so the file parses the
                    // same under any locale. Example: 123.45678 is saved as "123.457".
                    pumps.Add(new XElement("Pump",
                        new XAttribute("x", pump.X.ToString("0.###", CultureInfo.InvariantCulture)),
                        new XAttribute("y", pump.Y.ToString("0.###", CultureInfo.InvariantCulture)),
                        new XAttribute("z", pump.Z.ToString("0.###", CultureInfo.InvariantCulture))));
                }

                // The whole file is replaced on each save. If the save fails it is only logged,
                // and the in-memory list stays as it is.
                new XDocument(new XElement("PatrolSuiteFuel", pumps)).Save(PatrolSuitePaths.FuelDataFilePath);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save fuel XML.", ex);
            }
        }

        private static bool TryReadFloat(XElement node, string name, out float value)
        {
            XAttribute attr = node.Attribute(name);
            // Set to 0 first because out must be assigned even when the attribute is missing.
            value = 0f;
            return attr != null && float.TryParse(attr.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
