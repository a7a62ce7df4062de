/*
 * Decides whether the local player sits in an emergency vehicle. The player's current vehicle is
 * first checked for law-enforcement or emergency-service flag text, which is found by reflection
 * over the model object and then over the vehicle itself. The native vehicle class decides only
 * when no such text matches. The text tests are also public, so callers can test any string. Every
 * step that touches the game or reflection is wrapped, so a failure yields false or an empty
 * string instead of an exception.
 */
using System;
using System.Collections;
using System.Reflection;
using PatrolSuite.Core;
using Rage;
using Rage.Native;

namespace PatrolSuite.Utilities
{
    // LSPDFR vehicle metadata is checked first.
    // VEHICLE_CLASS 18 still counts as emergency for generic cars without such metadata.
    public static class EmergencyVehicleGuard
    {
        public const int EmergencyVehicleClass = 18;
        public const string LawEnforcementFlag = "FLAG_LAW_ENFORCEMENT";
        /// <summary>
        /// Second spelling of the law-enforcement flag; TextContainsLawEnforcementFlag matches text
        /// in either spelling.
        /// </summary>
        public const string LawEnforcmentFlagLegacyTypo = "FLAG_LAW_ENFORCMENT";
        public const string EmergencyServiceFlag = "FLAG_EMERGENCY_SERVICE";

        /// <summary>
        /// Overload for callers that only need the answer; the vehicle found is discarded.
        /// </summary>
        public static bool IsPlayerInEmergencyVehicle()
        {
            Vehicle ignored;
            return IsPlayerInEmergencyVehicle(out ignored);
        }

        /// <summary>
        /// Returns true only when an existing player ped is in an existing vehicle that passes the
        /// metadata check or, failing that, the class check. The out vehicle is set as soon as the
        /// player's vehicle exists, so it stays non-null when either check returns false; it is
        /// reset to null only when an exception occurs.
        /// </summary>
        public static bool IsPlayerInEmergencyVehicle(out Vehicle vehicle)
        {
            vehicle = null;
            try
            {
                if (Game.LocalPlayer == null || !SafeEntity.Exists(Game.LocalPlayer.Character))
                {
                    return false;
                }

                Ped player = Game.LocalPlayer.Character;
                if (!player.IsInAnyVehicle(false))
                {
                    return false;
                }

                vehicle = player.CurrentVehicle;
                if (!SafeEntity.Exists(vehicle))
                {
                    return false;
                }

                if (HasEmergencyVehicleMetaFlag(vehicle)) return true;
                return IsNativeEmergencyClass(vehicle);
            }
            catch
            {
                // Clears any vehicle assigned before the failure, so callers never get a vehicle
                // together with an exception-driven false.
                vehicle = null;
                return false;
            }
        }

        /// <summary>
        /// Gate for features that need an emergency vehicle: on failure it logs an info line naming
        /// systemName and returns false, leaving the caller to stop. A null systemName only drops
        /// the prefix, since string concatenation treats null as empty.
        /// </summary>
        public static bool EnsurePlayerInEmergencyVehicle(string systemName)
        {
            if (IsPlayerInEmergencyVehicle())
            {
                return true;
            }

            Logger.Info(systemName + " requires an emergency vehicle.");
            return false;
        }

        public static bool IsNativeEmergencyClass(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle)) return false;
            // Any exception from the native call is treated as not emergency.
            try { return NativeFunction.Natives.GET_VEHICLE_CLASS<int>(vehicle) == EmergencyVehicleClass; }
            catch { return false; }
        }

        public static bool HasEmergencyVehicleMetaFlag(Vehicle vehicle)
        {
            return HasLawEnforcementFlag(vehicle) || HasEmergencyServiceFlag(vehicle);
        }

        /// <summary>
        /// Reflects over the vehicle on every call, so GetEmergencyVehicleFlags reads the flag text
        /// twice, once for each flag family.
        /// </summary>
        public static bool HasLawEnforcementFlag(Vehicle vehicle)
        {
            string flags;
            if (!TryGetVehicleModelFlagText(vehicle, out flags)) return false;
            return TextContainsLawEnforcementFlag(flags);
        }

        public static bool HasEmergencyServiceFlag(Vehicle vehicle)
        {
            string flags;
            if (!TryGetVehicleModelFlagText(vehicle, out flags)) return false;
            return TextContainsEmergencyServiceFlag(flags);
        }

        /// <summary>
        /// Works on raw text without a vehicle and combines both families; null or blank input
        /// gives false.
        /// </summary>
        public static bool TextContainsEmergencyVehicleFlag(string value)
        {
            return TextContainsLawEnforcementFlag(value) || TextContainsEmergencyServiceFlag(value);
        }

        /// <summary>
        /// Matching is a case-insensitive substring search on normalized text, so 'law
        /// enforcement', 'Law-Enforcement' and 'FLAG_LAW_ENFORCEMENT' all reduce to text containing
        /// LAWENFORCEMENT and match; the LAWENFORCMENT spelling is accepted the same way.
        /// </summary>
        public static bool TextContainsLawEnforcementFlag(string value)
        {
            string normalized = NormalizeFlagText(value);
            if (string.IsNullOrWhiteSpace(normalized)) return false;

            return normalized.IndexOf("FLAGLAWENFORCEMENT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("FLAGLAWENFORCMENT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("LAWENFORCEMENT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("LAWENFORCMENT", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses the same normalization as the law-enforcement test; for example,
        /// 'emergency_service' becomes 'emergencyservice' and matches EMERGENCYSERVICE regardless
        /// of case.
        /// </summary>
        public static bool TextContainsEmergencyServiceFlag(string value)
        {
            string normalized = NormalizeFlagText(value);
            if (string.IsNullOrWhiteSpace(normalized)) return false;

            return normalized.IndexOf("FLAGEMERGENCYSERVICE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("EMERGENCYSERVICE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds a display string from the matching flag constants, joined by ', ' when both
        /// families match. A vehicle with no flag text but with class 18 is reported as
        /// EmergencyServiceFlag. An empty result means no test passed, which includes a vehicle
        /// that does not exist.
        /// </summary>
        public static string GetEmergencyVehicleFlags(Vehicle vehicle)
        {
            bool law = HasLawEnforcementFlag(vehicle);
            bool service = HasEmergencyServiceFlag(vehicle);
            if (law && service) return LawEnforcementFlag + ", " + EmergencyServiceFlag;
            if (law) return LawEnforcementFlag;
            if (service) return EmergencyServiceFlag;
            if (IsNativeEmergencyClass(vehicle)) return EmergencyServiceFlag;
            return string.Empty;
        }

        /// <summary>
        /// Tries the Vehicle.Model value first and the vehicle object second, stopping at the first
        /// source that yields non-blank text; flags holds no usable text whenever false is
        /// returned.
        /// </summary>
        static bool TryGetVehicleModelFlagText(Vehicle vehicle, out string flags)
        {
            flags = string.Empty;
            if (!SafeEntity.Exists(vehicle)) return false;

            try
            {
                // Assigned to object so the same reflection helper can inspect whatever runtime
                // type backs it.
                object model = vehicle.Model;
                if (TryReadFlagTextFromObject(model, out flags)) return true;

                // Falls back to the Vehicle wrapper when Vehicle.Model exposes no flags.
                if (TryReadFlagTextFromObject(vehicle, out flags)) return true;
            }
            catch { flags = string.Empty; }

            return false;
        }

        /// <summary>
        /// Probes the runtime type for flag text in a fixed order: six property-or-field names,
        /// then four parameterless instance methods, public or not. The first member giving
        /// non-blank text wins, so a 'Flags' member that yields text hides every later name.
        /// </summary>
        static bool TryReadFlagTextFromObject(object source, out string flags)
        {
            flags = string.Empty;
            if (source == null) return false;

            try
            {
                Type type = source.GetType();
                string[] propertyOrFieldNames = new string[] { "Flags", "VehicleFlags", "ModelFlags", "VehicleModelFlags", "MetaFlags", "GameFlags" };
                for (int i = 0; i < propertyOrFieldNames.Length; i++)
                {
                    string value;
                    if (TryReadMemberText(type, source, propertyOrFieldNames[i], out value))
                    {
                        flags = value;
                        if (!string.IsNullOrWhiteSpace(flags)) return true;
                    }
                }

                string[] methodNames = new string[] { "GetFlags", "GetVehicleFlags", "GetModelFlags", "GetVehicleModelFlags" };
                for (int i = 0; i < methodNames.Length; i++)
                {
                    // Type.EmptyTypes limits the lookup to overloads without parameters, which
                    // matches Invoke being called with null arguments.
                    MethodInfo method = type.GetMethod(methodNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (method == null) continue;
                    object value = method.Invoke(source, null);
                    flags = ConvertFlagObjectToText(value);
                    if (!string.IsNullOrWhiteSpace(flags)) return true;
                }
            }
            catch { flags = string.Empty; }

            return false;
        }

        /// <summary>
        /// A property with this name decides the result on its own, even when its text is blank,
        /// and a field of the same name is then not consulted. An indexed property is skipped, so
        /// the lookup falls through to a field. Returns true only for non-blank text.
        /// </summary>
        static bool TryReadMemberText(Type type, object source, string name, out string value)
        {
            value = string.Empty;
            try
            {
                // Checked as a property first, then as a field.
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    value = ConvertFlagObjectToText(property.GetValue(source, null));
                    return !string.IsNullOrWhiteSpace(value);
                }

                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    value = ConvertFlagObjectToText(field.GetValue(source));
                    return !string.IsNullOrWhiteSpace(value);
                }
            }
            catch { value = string.Empty; }

            return false;
        }

        /// <summary>
        /// Turns a member value into text. A non-blank string is returned as is, and any other
        /// sequence becomes its non-blank item texts joined by ', '. Everything else, including a
        /// blank string or an empty sequence, goes through ToString. For example, a list holding
        /// 'A', null and 'B' yields 'A, B'.
        /// </summary>
        static string ConvertFlagObjectToText(object value)
        {
            if (value == null) return string.Empty;
            try
            {
                string text = value as string;
                if (!string.IsNullOrWhiteSpace(text)) return text;

                IEnumerable enumerable = value as IEnumerable;
                if (enumerable != null && !(value is string))
                {
                    string collected = string.Empty;
                    foreach (object item in enumerable)
                    {
                        if (item == null) continue;
                        string itemText = item.ToString();
                        if (string.IsNullOrWhiteSpace(itemText)) continue;
                        collected = string.IsNullOrWhiteSpace(collected) ? itemText : collected + ", " + itemText;
                    }
                    if (!string.IsNullOrWhiteSpace(collected)) return collected;
                }

                return value.ToString();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Removes underscores, spaces and hyphens before trimming, so 'FLAG_LAW_ENFORCEMENT'
        /// becomes 'FLAGLAWENFORCEMENT'; the trim then strips only other whitespace, such as tabs
        /// or line breaks, at the ends.
        /// </summary>
        static string NormalizeFlagText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return value.Replace("_", string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Trim();
        }
    }
}
