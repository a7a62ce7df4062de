/*
 * Reads the player's brake, horn and yelp inputs and finds the nearest emergency vehicle with a
 * living driver and a silent siren, so that vehicle can answer with a delayed horn pulse or siren
 * blip. It also injects synthetic keyboard presses as scan codes, and forces brake lights on for
 * near-stopped vehicles. That brake-light forcing is skipped while a mirrored ELS blackout toggle
 * is active. The blackout mirror flips its state on a key's rising edge and is bound to one
 * vehicle. Its key comes from config, or from an ELS.ini file that is probed at most every five
 * seconds. UpdateElsBlackoutMirror writes the blackout fields that
 * ShouldSuppressAutoBrakeLightsForElsBlackout reads, so AutomaticBrakeLights sees the toggle as it
 * was last updated.
 */
namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        /// <summary>
        /// If the managed control check reports neither brake nor handbrake as held, or throws, the
        /// same question is asked again through the native call with raw control numbers. False
        /// comes back only when that path also says no or throws.
        /// </summary>
        private static bool IsBrakeOrHandbrakePressed()
        {
            try
            {
                if (Rage.Game.IsControlPressed(0, Rage.GameControl.VehicleBrake) ||
                    Rage.Game.IsControlPressed(0, Rage.GameControl.VehicleHandbrake))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                dynamic nativeResult = Rage.Native.NativeFunction.Natives.IS_CONTROL_PRESSED<bool>(0, 72);
                // The native result is held as dynamic, so the || and the bool cast are resolved
                // at run time.
                return (bool)(nativeResult || Rage.Native.NativeFunction.Natives.IS_CONTROL_PRESSED<bool>(0, 76));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on its own game fiber so the caller is not blocked by the 500 ms wait. Any
        /// exception inside the fiber is swallowed.
        /// </summary>
        private static void ScheduleFriendlyHonkResponse(Rage.Vehicle vehicle, bool useHornPulse)
        {
            if (!PatrolSuite.Utilities.SafeEntity.Exists(vehicle))
            {
                return;
            }

            Rage.GameFiber.StartNew(delegate
            {
                try
                {
                    Rage.GameFiber.Sleep(500);
                    // The vehicle or its driver may have gone during the wait, so both are checked
                    // again before any sound is made.
                    if (!PatrolSuite.Utilities.SafeEntity.Exists(vehicle) || !HasLivingDriver(vehicle))
                    {
                        return;
                    }

                    if (useHornPulse)
                    {
                        StartFriendlyHornPulse(vehicle);
                    }
                    else
                    {
                        BlipFriendlySiren(vehicle);
                    }
                }
                catch
                {
                }
            }, "PatrolSuite.FriendlyHonkResponse");
        }

        /// <summary>
        /// A held signal or hazard key makes this return false before any horn input is read.
        /// </summary>
        private bool IsFriendlyHonkPressed()
        {
            if (IsSignalOrHazardKeyPressedForSuppression())
            {
                return false;
            }

            try
            {
                // If the player flag is false or throws, the horn game control is checked next.
                if (Rage.Game.LocalPlayer != null && Rage.Game.LocalPlayer.IsPressingHorn)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                return Rage.Game.IsControlPressed(0, Rage.GameControl.VehicleHorn);
            }
            catch
            {
                return false;
            }
        }

        private bool IsFriendlyYelpPressed()
        {
            return IsKeyPressed(_context.Config.VehicleControl.FriendlyYelpKey);
        }

        /// <summary>
        /// Returns the nearest vehicle by 2D distance that is not the player's, is an emergency
        /// siren vehicle, has no audible siren and has a living driver. For example, with a radius
        /// of 20, cars at 12 and then 8 give the one at 8, and a car at 25 is skipped. Ties keep
        /// the first vehicle found. Any exception drops a partial result and yields null.
        /// </summary>
        private static Rage.Vehicle FindFriendlyHonkTarget(Rage.Vehicle playerVehicle, Rage.Vector3 playerPosition)
        {
            Rage.Vehicle bestVehicle = null;
            // Starting one above the radius means the first candidate within range always replaces
            // it.
            float bestDistance = FriendlyHonkRadius + 1.0f;
            try
            {
                Rage.Vehicle[] vehicles = Rage.World.GetAllVehicles();
                for (int i = 0; i < vehicles.Length; i++)
                {
                    Rage.Vehicle vehicle = vehicles[i];
                    if (!PatrolSuite.Utilities.SafeEntity.Exists(vehicle) || SameVehicle(vehicle, playerVehicle) || !IsEmergencySirenVehicle(vehicle))
                    {
                        continue;
                    }

                    if (IsSirenAudible(vehicle) || !HasLivingDriver(vehicle))
                    {
                        continue;
                    }

                    float distance = vehicle.DistanceTo2D(playerPosition);
                    if (distance > FriendlyHonkRadius || distance >= bestDistance)
                    {
                        continue;
                    }

                    bestVehicle = vehicle;
                    bestDistance = distance;
                }
            }
            catch
            {
                bestVehicle = null;
            }

            return bestVehicle;
        }

        /// <summary>
        /// Each step is guarded by the one before it, so a missing driver short-circuits rather
        /// than being dereferenced. Any exception counts as no living driver.
        /// </summary>
        private static bool HasLivingDriver(Rage.Vehicle vehicle)
        {
            try
            {
                return PatrolSuite.Utilities.SafeEntity.Exists(vehicle) &&
                    vehicle.HasDriver &&
                    PatrolSuite.Utilities.SafeEntity.Exists(vehicle.Driver) &&
                    vehicle.Driver.IsAlive;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If the siren blip throws, a horn pulse is played instead, so the reply still makes a
        /// sound.
        /// </summary>
        private static void BlipFriendlySiren(Rage.Vehicle vehicle)
        {
            if (!PatrolSuite.Utilities.SafeEntity.Exists(vehicle))
            {
                return;
            }

            try
            {
                vehicle.BlipSiren(false);
            }
            catch
            {
                StartFriendlyHornPulse(vehicle);
            }
        }
        /// <summary>
        /// The horn native is first tried in "NORMAL" mode with the value 160. If that throws,
        /// "HELDDOWN" mode is tried, and a failure there is ignored.
        /// </summary>
        private static void StartFriendlyHornPulse(Rage.Vehicle vehicle)
        {
            if (!PatrolSuite.Utilities.SafeEntity.Exists(vehicle))
            {
                return;
            }

            try
            {
                Rage.Native.NativeFunction.Natives.START_VEHICLE_HORN(vehicle, 160, "NORMAL", false);
            }
            catch
            {
                try
                {
                    Rage.Native.NativeFunction.Natives.START_VEHICLE_HORN(vehicle, 160, "HELDDOWN", false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sends count down/up pairs and waits delayMs after each half. This blocks the calling
        /// fiber for about 2 × count × delayMs; for example, count 2 and delay 50 take roughly 200
        /// ms. A None key or a count of zero or less does nothing.
        /// </summary>
        private static void PulseKeyboardKey(System.Windows.Forms.Keys key, int count, int delayMs)
        {
            if (key == System.Windows.Forms.Keys.None || count <= 0)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                SendKeyboardKeyDown(key);
                Rage.GameFiber.Wait(delayMs);
                SendKeyboardKeyUp(key);
                Rage.GameFiber.Wait(delayMs);
            }
        }

        private static void SendKeyboardKeyDown(System.Windows.Forms.Keys key)
        {
            SendKeyboardInput(key, false);
        }

        private static void SendKeyboardKeyUp(System.Windows.Forms.Keys key)
        {
            SendKeyboardInput(key, true);
        }

        /// <summary>
        /// Builds one keyboard Input that carries a scan code rather than a virtual key. The flags
        /// combine the scan-code bit, the extended bit when the key needs it, and the key-up bit
        /// for releases. The marshalled struct size is passed so SendInput can check the layout.
        /// </summary>
        private static void SendKeyboardInput(System.Windows.Forms.Keys key, bool keyUp)
        {
            ScanKey scanKey = GetScanKey((uint)key);
            Input input = new Input();
            input.dwType = InputKeyboard;
            input.mkhi.ki.wScan = (short)scanKey.ScanCode;
            input.mkhi.ki.dwExtraInfo = System.IntPtr.Zero;
            input.mkhi.ki.dwFlags = KeyEventScancode | (scanKey.Extended ? KeyEventExtendedKey : 0) | (keyUp ? KeyEventKeyUp : 0);
            SendInput(1, ref input, System.Runtime.InteropServices.Marshal.SizeOf(typeof(Input)));
        }

        private static ScanKey GetScanKey(uint virtualKey)
        {
            // Converts the virtual key to a hardware scan code, because the input is sent with the
            // scan-code flag.
            uint scanCode = MapVirtualKey(virtualKey, MapVirtualKeyMapTypes.MapVkVkToVsc);
            // The navigation and arrow keys listed here share scan codes with numeric keypad keys.
            // Without the extended flag, the injected press would register as the keypad key
            // instead.
            bool extended = virtualKey == 0xA5 || virtualKey == 0xA3 || virtualKey == (uint)System.Windows.Forms.Keys.Left ||
                virtualKey == (uint)System.Windows.Forms.Keys.Right || virtualKey == (uint)System.Windows.Forms.Keys.Up ||
                virtualKey == (uint)System.Windows.Forms.Keys.Down || virtualKey == (uint)System.Windows.Forms.Keys.Home ||
                virtualKey == (uint)System.Windows.Forms.Keys.Delete || virtualKey == (uint)System.Windows.Forms.Keys.PageUp ||
                virtualKey == (uint)System.Windows.Forms.Keys.PageDown || virtualKey == (uint)System.Windows.Forms.Keys.End ||
                virtualKey == (uint)System.Windows.Forms.Keys.Insert || virtualKey == (uint)System.Windows.Forms.Keys.NumLock ||
                virtualKey == (uint)System.Windows.Forms.Keys.PrintScreen || virtualKey == (uint)System.Windows.Forms.Keys.Divide;
            return new ScanKey(scanCode, extended);
        }

        /// <summary>
        /// Lights are forced on only below a speed of 0.15 and are never switched off here when
        /// moving. For example, at 0.1 they are set on, and at 3.0 they are left alone.
        /// </summary>
        private void AutomaticBrakeLights(Rage.Vehicle vehicle)
        {
            if (!PatrolSuite.Utilities.SafeEntity.Exists(vehicle))
            {
                return;
            }

            // While the mirrored blackout applies to this vehicle, the lights are forced off
            // instead and the speed rule is skipped.
            if (ShouldSuppressAutoBrakeLightsForElsBlackout(vehicle))
            {
                try
                {
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_BRAKE_LIGHTS(vehicle, false);
                }
                catch
                {
                }
                return;
            }

            try
            {
                if (vehicle.Speed < 0.15f)
                {
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_BRAKE_LIGHTS(vehicle, true);
                }
            }
            catch
            {
            }
        }

        private void UpdateElsBlackoutMirror(Rage.Vehicle vehicle)
        {
            try
            {
                // When sync is off or the vehicle is gone, all blackout state is cleared so a
                // later vehicle starts fresh.
                if (!IsElsBlackoutBrakeLightSyncEnabled() || !PatrolSuite.Utilities.SafeEntity.Exists(vehicle))
                {
                    _elsBlackoutActive = false;
                    _elsBlackoutKeyWasDown = false;
                    _elsBlackoutVehicle = null;
                    return;
                }

                // Switching vehicles resets the toggle to off, so blackout never carries over from
                // another car.
                if (!SameVehicle(_elsBlackoutVehicle, vehicle))
                {
                    _elsBlackoutVehicle = vehicle;
                    _elsBlackoutActive = false;
                    _elsBlackoutKeyWasDown = false;
                }

                System.Windows.Forms.Keys key = ResolveElsBlackoutKey();
                // With no known key, this returns before the toggle and the light write, leaving
                // the stored state unchanged.
                if (key == System.Windows.Forms.Keys.None)
                {
                    return;
                }

                bool keyDown = false;
                try
                {
                    keyDown = Rage.Game.IsKeyDownRightNow(key);
                }
                catch
                {
                    keyDown = false;
                }

                // Only a rising edge flips the toggle, so holding the key across frames counts
                // once. For example, frames down, down, up, down turn it on at the first and off
                // at the fourth.
                if (keyDown && !_elsBlackoutKeyWasDown)
                {
                    _elsBlackoutActive = !_elsBlackoutActive;
                    PatrolSuite.Core.Logger.Info("Vehicle Control mirrored ELS blackout " + (_elsBlackoutActive ? "on" : "off") + " from key " + key.ToString() + ".");
                }
                _elsBlackoutKeyWasDown = keyDown;

                // The lights are set off on every call while active, to counter anything that
                // turns them back on between calls.
                if (_elsBlackoutActive)
                {
                    try
                    {
                        Rage.Native.NativeFunction.Natives.SET_VEHICLE_BRAKE_LIGHTS(vehicle, false);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private bool ShouldSuppressAutoBrakeLightsForElsBlackout(Rage.Vehicle vehicle)
        {
            try
            {
                // All three must hold: sync enabled, toggle on, and the same vehicle that the
                // mirror tracked. Any exception means no suppression.
                return IsElsBlackoutBrakeLightSyncEnabled() && _elsBlackoutActive && SameVehicle(_elsBlackoutVehicle, vehicle);
            }
            catch
            {
                return false;
            }
        }

        private bool IsElsBlackoutBrakeLightSyncEnabled()
        {
            try
            {
                // A missing link in the config chain yields false, while an exception yields true.
                return _context != null && _context.Config != null && _context.Config.VehicleControl != null && _context.Config.VehicleControl.ELSBlackoutDisablesAutoBrakeLights;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A configured key always wins. Otherwise the key read from the INI file is cached and
        /// returned for good once found.
        /// </summary>
        private System.Windows.Forms.Keys ResolveElsBlackoutKey()
        {
            try
            {
                System.Windows.Forms.Keys configured = _context != null && _context.Config != null && _context.Config.VehicleControl != null ? _context.Config.VehicleControl.ELSBlackoutKey : System.Windows.Forms.Keys.None;
                if (configured != System.Windows.Forms.Keys.None)
                {
                    return configured;
                }
            }
            catch
            {
            }

            uint now = Rage.Game.GameTime;
            // While nothing has been found, the file is probed at most once per 5000 ms of game
            // time. For example, a failed probe at 10000 allows the next one at 15000.
            if (_resolvedElsBlackoutKey != System.Windows.Forms.Keys.None || now < _nextElsBlackoutKeyProbeAt)
            {
                return _resolvedElsBlackoutKey;
            }

            _nextElsBlackoutKeyProbeAt = now + 5000u;
            _resolvedElsBlackoutKey = TryReadElsBlackoutKeyFromIni();
            return _resolvedElsBlackoutKey;
        }

        /// <summary>
        /// Looks for ELS.ini in the base directory, then in an ELS subfolder. The first line that
        /// mentions "blackout" together with "key", "button" or "control", and whose value parses
        /// to a key, wins. For example, "BlackoutKey = F9 ; note" gives F9. Read errors are logged
        /// and yield None.
        /// </summary>
        private static System.Windows.Forms.Keys TryReadElsBlackoutKeyFromIni()
        {
            try
            {
                string baseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
                string path = System.IO.Path.Combine(baseDirectory, "ELS.ini");
                if (!System.IO.File.Exists(path))
                {
                    path = System.IO.Path.Combine(baseDirectory, "ELS", "ELS.ini");
                }
                if (!System.IO.File.Exists(path))
                {
                    return System.Windows.Forms.Keys.None;
                }

                string[] lines = System.IO.File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string raw = StripVehicleControlComment(lines[i]).Trim();
                    if (raw.Length == 0)
                    {
                        continue;
                    }

                    string lower = raw.ToLowerInvariant();
                    if (!lower.Contains("blackout") || (!lower.Contains("key") && !lower.Contains("button") && !lower.Contains("control")))
                    {
                        continue;
                    }

                    int equals = raw.IndexOf('=');
                    if (equals < 0) equals = raw.IndexOf(':');
                    // If there is no separator, or the separator is the last character, the whole
                    // line is parsed as the value.
                    string value = equals >= 0 && equals < raw.Length - 1 ? raw.Substring(equals + 1) : raw;
                    System.Windows.Forms.Keys key = ParseVehicleControlKey(value);
                    if (key != System.Windows.Forms.Keys.None)
                    {
                        PatrolSuite.Core.Logger.Info("Vehicle Control detected ELS blackout key from ELS.ini: " + key.ToString() + ".");
                        return key;
                    }
                }
            }
            catch (System.Exception ex)
            {
                PatrolSuite.Core.Logger.Warn("Vehicle Control could not read ELS blackout key: " + ex.Message);
            }

            return System.Windows.Forms.Keys.None;
        }

        /// <summary>
        /// Cuts the line at whichever comes first of ';', '#' or "//". For example, "F9 # a ; b"
        /// becomes "F9 ".
        /// </summary>
        private static string StripVehicleControlComment(string raw)
        {
            if (raw == null) return string.Empty;
            int semi = raw.IndexOf(';');
            int hash = raw.IndexOf('#');
            int slash = raw.IndexOf("//", System.StringComparison.Ordinal);
            int cut = -1;
            if (semi >= 0) cut = semi;
            if (hash >= 0 && (cut < 0 || hash < cut)) cut = hash;
            if (slash >= 0 && (cut < 0 || slash < cut)) cut = slash;
            return cut >= 0 ? raw.Substring(0, cut) : raw;
        }

        private static System.Windows.Forms.Keys ParseVehicleControlKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return System.Windows.Forms.Keys.None;
            // Combination separators are turned into commas so each part becomes its own token.
            // The first token that parses wins, so "Ctrl+F9" yields ControlKey alone.
            string clean = value.Replace("Keys.", string.Empty).Replace("+", ",").Replace("|", ",").Replace(";", ",").Replace("\"", string.Empty).Replace("'", string.Empty);
            string[] parts = clean.Split(new char[] { ',', ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string token = NormalizeVehicleControlKeyToken(parts[i]);
                if (string.IsNullOrWhiteSpace(token)) continue;
                System.Windows.Forms.Keys parsed;
                if (System.Enum.TryParse<System.Windows.Forms.Keys>(token, true, out parsed) && parsed != System.Windows.Forms.Keys.None) return parsed;
                int numeric;
                // A plain number from 1 to 255 is taken directly as a virtual key value.
                if (int.TryParse(token, out numeric) && numeric > 0 && numeric < 256) return (System.Windows.Forms.Keys)numeric;
            }
            return System.Windows.Forms.Keys.None;
        }

        /// <summary>
        /// Words that mean unset return empty so the caller skips them. Common aliases are mapped
        /// to Keys enum names, and single letters are upper-cased.
        /// </summary>
        private static string NormalizeVehicleControlKeyToken(string raw)
        {
            if (raw == null) return string.Empty;
            string token = raw.Trim();
            if (token.Length == 0) return string.Empty;
            string lower = token.ToLowerInvariant();
            if (lower == "none" || lower == "false" || lower == "true" || lower == "disabled" || lower == "unbound") return string.Empty;
            if (lower == "ctrl" || lower == "control") return "ControlKey";
            if (lower == "shift") return "ShiftKey";
            if (lower == "alt") return "Menu";
            if (lower == "spacebar") return "Space";
            if (lower == "return") return "Enter";
            if (token.Length == 1 && char.IsLetter(token[0])) return token.ToUpperInvariant();
            // A lone digit gets a "D" prefix, so "5" maps to the D5 key rather than the numeric
            // value 5.
            if (token.Length == 1 && char.IsDigit(token[0])) return "D" + token;
            return token;
        }
    }
}
