/*
 * Wraps NativeRecordsProvider and overlays Policing Redefined data read through reflection. Each
 * lookup first calls RefreshReflection, which keeps loading the plugin assemblies and searching
 * for the two runtime-data controller types until either one is found. The lookup then builds the
 * native record and, when the controller type exists and a live entity was passed, replaces its
 * fields with values from the plugin's record object and lets CommonDataFrameworkRecordEnricher
 * add more. Flags are rebuilt from the overlaid statuses, and the firearm status is recalculated
 * from a separate hash. Failures are logged and reported in Notes, and any fields overwritten
 * before a failure are kept.
 */
using System;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;

namespace PatrolSuite.Providers.Records
{
    /// <summary>
    /// Counts as available when either controller type has been resolved, even if the other is
    /// missing.
    /// </summary>
    public sealed class PolicingRedefinedRecordsProvider : IRecordsProvider
    {
        private readonly string _gameDirectory;
        private readonly NativeRecordsProvider _fallback;
        /// <summary>
        /// Cached reflection types, null until found and reset to null if loading throws. Once
        /// either one is set, RefreshReflection stops searching, so a type that is still null at
        /// that point stays null.
        /// </summary>
        private Type _vehicleRuntimeType;
        private Type _pedRuntimeType;

        /// <summary>
        /// Every lookup uses the fallback without a null check, so it must be non-null.
        /// </summary>
        public PolicingRedefinedRecordsProvider(string gameDirectory, NativeRecordsProvider fallback)
        {
            _gameDirectory = gameDirectory;
            _fallback = fallback;
            RefreshReflection();
        }

        public string Name
        {
            get { return "Policing Redefined"; }
        }

        public bool IsAvailable
        {
            get { return _vehicleRuntimeType != null || _pedRuntimeType != null; }
        }

        public string StatusText
        {
            get { return IsAvailable ? "Policing Redefined / CDF records bridge" : "Policing Redefined not detected"; }
        }

        /// <summary>
        /// ProviderName passes through three states: unavailable; "no live context" when the
        /// controller exists but the passed vehicle does not; and Name once the reflected lookup
        /// starts. Only the passed vehicle counts as live context, so a lookup given only an ALPR
        /// hit takes the fallback path even when the native record resolved the hit's vehicle.
        /// </summary>
        public CompuProVehicleRecord GetVehicleRecord(Vehicle vehicle, string plate, Data.AlprHitRecord sourceHit)
        {
            RefreshReflection();
            CompuProVehicleRecord fallback = _fallback.GetVehicleRecord(vehicle, plate, sourceHit);
            bool bridgeReady = _vehicleRuntimeType != null;
            fallback.ProviderName = GetTruthProviderLabel(bridgeReady, SafeEntity.Exists(vehicle));

            if (!bridgeReady || !SafeEntity.Exists(vehicle))
            {
                fallback.Notes = bridgeReady
                    ? "Policing Redefined vehicle bridge is ready, but this lookup has no live vehicle reference. Cached/native fallback values are shown."
                    : "Policing Redefined vehicle records are unavailable. Native fallback values are shown.";
                return fallback;
            }

            fallback.ProviderName = Name;
            try
            {
                // Calls the static GetVehicleRuntimeData on the controller and reads its Record
                // member. A null record returns early with Name as ProviderName and only the
                // native fields.
                object data = RecordReflection.InvokeStatic(_vehicleRuntimeType, "GetVehicleRuntimeData", new object[] { vehicle });
                object record = RecordReflection.GetMemberValue(data, "Record");
                if (record == null)
                {
                    fallback.Notes = "Policing Redefined record was not available; fallback values shown.";
                    return fallback;
                }

                object owner = RecordReflection.GetMemberValue(record, "Owner");
                object registration = RecordReflection.GetMemberValue(record, "Registration");
                object insurance = RecordReflection.GetMemberValue(record, "Insurance");
                object vinObj = RecordReflection.GetMemberValue(record, "Vin");

                // Each overlay keeps the native value when the plugin object is missing, except
                // Vin, which FormatVin always sets from the plugin value or "Unknown".
                fallback.OwnerName = RecordReflection.Text(RecordReflection.GetMemberValue(owner, "FullName"), fallback.OwnerName);
                // For example, a status of "Expired" becomes "Expired Registration", and "None" on
                // insurance becomes "No Insurance".
                fallback.RegistrationStatus = registration != null ? FormatDocumentStatus(RecordReflection.GetMemberValue(registration, "Status"), "Registration") : fallback.RegistrationStatus;
                fallback.RegistrationExpiration = registration != null ? RecordReflection.DateText(RecordReflection.GetMemberValue(registration, "ExpirationDate")) : fallback.RegistrationExpiration;
                fallback.InsuranceStatus = insurance != null ? FormatDocumentStatus(RecordReflection.GetMemberValue(insurance, "Status"), "Insurance") : fallback.InsuranceStatus;
                fallback.InsuranceExpiration = insurance != null ? RecordReflection.DateText(RecordReflection.GetMemberValue(insurance, "ExpirationDate")) : fallback.InsuranceExpiration;
                fallback.Vin = FormatVin(vinObj);

                // The flags are rebuilt from scratch here, so the native hit text is dropped
                // unless the source-hit check below adds it back.
                bool flagged = false;
                string flags = string.Empty;
                // Worked case: registration "Expired Registration", insurance "Valid" and a wanted
                // owner give "Expired Registration, Owner Warrant" with flagged true, because
                // AppendVehicleFlag drops "Valid" and "Unknown".
                AppendVehicleFlag(ref flags, ref flagged, fallback.RegistrationStatus);
                AppendVehicleFlag(ref flags, ref flagged, fallback.InsuranceStatus);
                if (RecordReflection.Bool(RecordReflection.GetMemberValue(owner, "Wanted"))) AppendFlag(ref flags, ref flagged, "Owner Warrant");
                if (vehicle.IsStolen) AppendFlag(ref flags, ref flagged, "Stolen Vehicle");
                AppendEmergencyVehicleFlags(ref flags, ref flagged, vehicle);
                // The hit status is appended as it is, with no check for text that is already
                // present.
                if (sourceHit != null && !IsClear(sourceHit.ReturnStatus)) AppendFlag(ref flags, ref flagged, sourceHit.ReturnStatus);

                fallback.Flags = string.IsNullOrWhiteSpace(flags) ? "No flags" : flags;
                fallback.IsFlagged = flagged;
                fallback.Notes = "Policing Redefined / CDF vehicle record active.";

                string cdfSummary;
                // Enrichment may change fields further; its summary text, when there is any, is
                // appended to Notes.
                if (CommonDataFrameworkRecordEnricher.TryEnrichVehicleRecord(_gameDirectory, vehicle, fallback, out cdfSummary))
                {
                    fallback.Notes = AppendNote(fallback.Notes, "CommonDataFramework soft-enrichment applied." + (string.IsNullOrWhiteSpace(cdfSummary) ? string.Empty : " " + cdfSummary));
                }
            }
            catch (Exception ex)
            {
                // Fields overwritten before the exception stay in the record, and only Notes
                // reports the failure.
                Logger.Warn("Policing Redefined vehicle record lookup failed: " + ex.Message);
                fallback.Notes = "Policing Redefined lookup failed; fallback values shown.";
            }

            return fallback;
        }

        /// <summary>
        /// Follows the same steps as GetVehicleRecord, with the passed ped as the only live context
        /// and GetPedRuntimeData as the reflected call.
        /// </summary>
        public CompuProPedRecord GetPedRecord(Ped ped)
        {
            RefreshReflection();
            CompuProPedRecord fallback = _fallback.GetPedRecord(ped);
            bool bridgeReady = _pedRuntimeType != null;
            fallback.ProviderName = GetTruthProviderLabel(bridgeReady, SafeEntity.Exists(ped));

            if (!bridgeReady || !SafeEntity.Exists(ped))
            {
                fallback.Notes = bridgeReady
                    ? "Policing Redefined ped bridge is ready, but this lookup has no live ped reference. Cached/native fallback values are shown."
                    : "Policing Redefined ped records are unavailable. Native fallback values are shown.";
                return fallback;
            }

            fallback.ProviderName = Name;
            try
            {
                object data = RecordReflection.InvokeStatic(_pedRuntimeType, "GetPedRuntimeData", new object[] { ped });
                object record = RecordReflection.GetMemberValue(data, "Record");
                if (record == null)
                {
                    fallback.Notes = "Policing Redefined ped record was not available; fallback values shown.";
                    return fallback;
                }

                fallback.FullName = RecordReflection.Text(RecordReflection.GetMemberValue(record, "FullName"), fallback.FullName);
                // The native birth date is not kept here: "Birthday" is tried when "DateOfBirth"
                // reads as "Unknown", and if both give "Unknown" that is what is shown.
                // LicenseStatus and LicenseExpiration are likewise replaced without a native
                // fallback.
                fallback.DateOfBirth = RecordReflection.DateText(RecordReflection.GetMemberValue(record, "DateOfBirth"));
                if (fallback.DateOfBirth == "Unknown") fallback.DateOfBirth = RecordReflection.DateText(RecordReflection.GetMemberValue(record, "Birthday"));
                fallback.Gender = RecordReflection.Text(RecordReflection.GetMemberValue(record, "Gender"), fallback.Gender);
                fallback.Address = RecordReflection.Text(RecordReflection.GetMemberValue(record, "Address"), fallback.Address);
                fallback.LicenseStatus = FormatLicenseStatus(RecordReflection.GetMemberValue(record, "DriversLicenseState"));
                fallback.LicenseExpiration = RecordReflection.DateText(RecordReflection.GetMemberValue(record, "DriversLicenseExpiration"));
                fallback.WarrantStatus = RecordReflection.Bool(RecordReflection.GetMemberValue(record, "Wanted")) ? "Active Warrant" : "No active warrants";
                // The intoxication and narcotics indicators come from the runtime data object
                // itself, not from its Record.
                fallback.AlcoholStatus = RecordReflection.Bool(RecordReflection.GetMemberValue(data, "IsDrunk")) ? "Possible intoxication" : "No flag";
                fallback.DrugStatus = RecordReflection.Bool(RecordReflection.GetMemberValue(data, "IsHigh")) ? "Possible narcotics" : "No flag";
                fallback.Notes = "Policing Redefined / CDF ped record active.";

                string cdfSummary;
                if (CommonDataFrameworkRecordEnricher.TryEnrichPedRecord(_gameDirectory, ped, fallback, out cdfSummary))
                {
                    fallback.Notes = AppendNote(fallback.Notes, "CommonDataFramework soft-enrichment applied." + (string.IsNullOrWhiteSpace(cdfSummary) ? string.Empty : " " + cdfSummary));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Policing Redefined ped record lookup failed: " + ex.Message);
                fallback.Notes = "Policing Redefined ped lookup failed; fallback values shown.";
            }

            return fallback;
        }

        /// <summary>
        /// Keeps the native model name and weapon type, and replaces the status fields using a
        /// second hash of the serial plus "PR", which ignores the person and the vehicle. This runs
        /// whenever either controller type exists, without needing a live entity.
        /// </summary>
        public CompuProFirearmRecord GetFirearmRecord(string serialNumber, CompuProPedRecord relatedPerson, CompuProVehicleRecord relatedVehicle)
        {
            RefreshReflection();
            CompuProFirearmRecord fallback = _fallback.GetFirearmRecord(serialNumber, relatedPerson, relatedVehicle);
            fallback.ProviderName = IsAvailable ? "CompuPro local / Policing Redefined context" : "CompuPro local / Policing Redefined unavailable";
            if (!IsAvailable)
            {
                fallback.Notes = "Policing Redefined is unavailable. This is a local CompuPro serial check, not a provider database return.";
                return fallback;
            }

            try
            {
                string serial = RecordReflection.Text(serialNumber, "UNKNOWN").ToUpperInvariant();
                // Worked case: a tampered serial wins over everything else. Hash 30 gives 30 % 6
                // == 0, so "Stolen"; hash 25 gives 25 % 6 of 1 and 25 % 5 == 0, so "Unregistered";
                // any other hash gives "Valid". Because the seeds differ, this status can differ
                // from the native one.
                int hash = Math.Abs((serial + "PR").GetHashCode());
                bool tampered = serial.IndexOf("SCRATCH", StringComparison.OrdinalIgnoreCase) >= 0 || serial.IndexOf("XXXX", StringComparison.OrdinalIgnoreCase) >= 0;
                bool stolen = !tampered && hash % 6 == 0;
                bool unregistered = !tampered && !stolen && hash % 5 == 0;
                fallback.Status = tampered ? "Tampered Serial" : stolen ? "Stolen" : unregistered ? "Unregistered" : "Valid";
                // PermitStatus and IsFlagged both follow only from whether Status is "Valid".
                fallback.PermitStatus = fallback.Status == "Valid" ? "Record clear" : "Provider flag";
                fallback.Notes = "Local CompuPro serial check using Policing Redefined context where available. This is not a direct provider firearm database return.";
                fallback.IsFlagged = fallback.Status != "Valid";
            }
            catch (Exception ex)
            {
                // On an exception the native status fields remain, under the Policing Redefined
                // ProviderName.
                Logger.Warn("Policing Redefined firearm record lookup failed: " + ex.Message);
            }

            return fallback;
        }

        /// <summary>
        /// Covers three cases: no bridge; a bridge but no live entity; and both present.
        /// </summary>
        private static string GetTruthProviderLabel(bool available, bool liveContext)
        {
            if (!available) return "Native fallback / Policing Redefined unavailable";
            if (!liveContext) return "Policing Redefined bridge / no live context";
            return "Policing Redefined";
        }

        /// <summary>
        /// Returns at once when either type is already known. Otherwise it tries both file-name
        /// spellings of the plugin and two locations for CommonDataFramework under the game
        /// directory, then looks up the controller types by full name. Any exception clears both
        /// types, so IsAvailable is false and the next lookup tries again.
        /// </summary>
        private void RefreshReflection()
        {
            if (_vehicleRuntimeType != null || _pedRuntimeType != null) return;
            try
            {
                RecordReflection.LoadAssemblyIfPresent(_gameDirectory, new string[] { "plugins\\LSPDFR\\PolicingRedefined.dll", "plugins\\LSPDFR\\Policing Redefined.dll" });
                RecordReflection.LoadAssemblyIfPresent(_gameDirectory, new string[] { "CommonDataFramework.dll", "plugins\\LSPDFR\\CommonDataFramework.dll" });
                _vehicleRuntimeType = RecordReflection.FindType("PolicingRedefined.Interaction.Assets.VehicleAttributes.VehicleRuntimeDataController");
                _pedRuntimeType = RecordReflection.FindType("PolicingRedefined.Interaction.Assets.PedAttributes.PedRuntimeDataController");
            }
            catch
            {
                _vehicleRuntimeType = null;
                _pedRuntimeType = null;
            }
        }

        /// <summary>
        /// Maps a plugin status to display text and adds the document label to the known non-valid
        /// states; for example, "Revoked" with label "Registration" gives "Revoked Registration".
        /// Unknown states pass through unchanged.
        /// </summary>
        private static string FormatDocumentStatus(object status, string label)
        {
            string text = RecordReflection.Text(status, "Unknown");
            if (text.Equals("Valid", StringComparison.OrdinalIgnoreCase)) return "Valid";
            if (text.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return "Expired " + label;
            if (text.Equals("Revoked", StringComparison.OrdinalIgnoreCase)) return "Revoked " + label;
            if (text.Equals("None", StringComparison.OrdinalIgnoreCase)) return "No " + label;
            return text;
        }

        /// <summary>
        /// "None" becomes "No License"; the other known states keep their name without a label, and
        /// unknown text passes through.
        /// </summary>
        private static string FormatLicenseStatus(object status)
        {
            string text = RecordReflection.Text(status, "Unknown");
            if (text.Equals("Valid", StringComparison.OrdinalIgnoreCase)) return "Valid";
            if (text.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return "Expired";
            if (text.Equals("Suspended", StringComparison.OrdinalIgnoreCase)) return "Suspended";
            if (text.Equals("None", StringComparison.OrdinalIgnoreCase)) return "No License";
            return text;
        }

        /// <summary>
        /// Prefers a "Number" member of the VIN object and otherwise uses the object's own text.
        /// </summary>
        private static string FormatVin(object vin)
        {
            if (vin == null) return "Unknown";
            object number = RecordReflection.GetMemberValue(vin, "Number");
            if (number != null) return RecordReflection.Text(number, "Unknown");
            return RecordReflection.Text(vin, "Unknown");
        }

        /// <summary>
        /// Skips blank text, "Valid", "Unknown" and anything containing "No flags" before
        /// AppendFlag applies its own clear check.
        /// </summary>
        private static void AppendVehicleFlag(ref string flags, ref bool flagged, string flag)
        {
            if (string.IsNullOrWhiteSpace(flag) || flag.Equals("Valid", StringComparison.OrdinalIgnoreCase) || flag.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) return;
            if (flag.IndexOf("No flags", StringComparison.OrdinalIgnoreCase) >= 0) return;
            AppendFlag(ref flags, ref flagged, flag);
        }

        /// <summary>
        /// Each comma-separated emergency part is added as its own flag, and any part added sets
        /// flagged.
        /// </summary>
        private static void AppendEmergencyVehicleFlags(ref string flags, ref bool flagged, Vehicle vehicle)
        {
            string emergencyFlags = NativeRecordsProvider.GetEmergencyVehicleFlags(vehicle);
            if (string.IsNullOrWhiteSpace(emergencyFlags)) return;

            string[] parts = emergencyFlags.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                AppendFlag(ref flags, ref flagged, parts[i]);
            }
        }

        /// <summary>
        /// Appends with ", " and sets flagged; clear text is ignored, and repeats are not removed.
        /// </summary>
        private static void AppendFlag(ref string flags, ref bool flagged, string flag)
        {
            if (IsClear(flag) || string.IsNullOrWhiteSpace(flag)) return;
            if (!string.IsNullOrWhiteSpace(flags)) flags += ", ";
            flags += flag;
            flagged = true;
        }

        /// <summary>
        /// Broader than NativeRecordsProvider.IsClear, which does not treat "valid" as clear and
        /// needs "no flags" rather than "no flag".
        /// </summary>
        private static bool IsClear(string value)
        {
            // Any text containing "valid" (but not "invalid"), "clear" or "no flag" counts as clear,
            // so such statuses are never added as flags.
            return string.IsNullOrWhiteSpace(value) || value.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0 || (value.IndexOf("valid", StringComparison.OrdinalIgnoreCase) >= 0 && value.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) < 0) || value.IndexOf("no flag", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Joins with a single space after trimming, so a note such as "record active." plus
        /// "CommonDataFramework soft-enrichment applied." gives "record active. CommonDataFramework
        /// soft-enrichment applied."
        /// </summary>
        private static string AppendNote(string existing, string addition)
        {
            if (string.IsNullOrWhiteSpace(addition)) return existing ?? string.Empty;
            if (string.IsNullOrWhiteSpace(existing)) return addition.Trim();
            return existing.TrimEnd() + " " + addition.Trim();
        }
    }
}
