/*
 * Builds vehicle, ped and firearm records by first taking the native fallback provider's result
 * and then overlaying data read through reflection from the StopThePed API and, for peds, the
 * LSPDFR persona. Every public lookup calls RefreshReflection first, so the API type can still be
 * found if the plugin loads after this provider is created; IsAvailable only reports whether that
 * type was found. When the type is missing or the entity no longer exists, the fallback record
 * comes back with a note that says so. Errors inside a lookup are logged, and the record is
 * returned as far as it was filled. ProviderName and Notes tell the caller which source the shown
 * values came from.
 */
using System;
using System.Reflection;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Utilities;

namespace PatrolSuite.Providers.Records
{
    public sealed class StopThePedRecordsProvider : IRecordsProvider
    {
        /// <summary>
        /// Root folder that the plugin DLL paths in RefreshReflection are combined with.
        /// </summary>
        private readonly string _gameDirectory;
        /// <summary>
        /// Supplies the base record for every lookup; this provider only overwrites fields on top
        /// of that record.
        /// </summary>
        private readonly NativeRecordsProvider _fallback;
        /// <summary>
        /// The API functions type; it stays null until found, and once set it is not searched for
        /// again.
        /// </summary>
        private Type _functionsType;

        public StopThePedRecordsProvider(string gameDirectory, NativeRecordsProvider fallback)
        {
            _gameDirectory = gameDirectory;
            _fallback = fallback;
            // Resolving at construction is a first attempt; later lookups retry while the type is
            // still null.
            RefreshReflection();
        }

        public string Name
        {
            get { return "StopThePed"; }
        }

        public bool IsAvailable
        {
            // True only means the type was found, not that calls on it will succeed.
            get { return _functionsType != null; }
        }

        public string StatusText
        {
            get { return IsAvailable ? "StopThePed truth-first API bridge" : "StopThePed not detected"; }
        }

        public CompuProVehicleRecord GetVehicleRecord(Rage.Vehicle vehicle, string plate, AlprHitRecord sourceHit)
        {
            RefreshReflection();
            // Taking the fallback record first means that an early return or an exception still
            // leaves native values in every field.
            CompuProVehicleRecord record = _fallback.GetVehicleRecord(vehicle, plate, sourceHit);
            // Set before the live check; for example, with the API found but the vehicle gone, the
            // label reads "StopThePed bridge / no live context". It becomes Name below once both
            // checks pass.
            record.ProviderName = GetTruthProviderLabel(IsAvailable, SafeEntity.Exists(vehicle));

            if (!IsAvailable || !SafeEntity.Exists(vehicle))
            {
                record.Notes = IsAvailable
                    ? "StopThePed bridge is ready, but this lookup has no live vehicle reference. Cached/native fallback values are shown."
                    : "StopThePed is unavailable. Native fallback values are shown.";
                return record;
            }

            record.ProviderName = Name;

            try
            {
                string livePlate = GetLiveVehiclePlate(vehicle);
                // The live plate replaces the fallback plate only when it is non-blank and not a
                // placeholder such as "Unknown".
                if (IsUseful(livePlate))
                {
                    record.Plate = livePlate;
                }

                // A failed reflection call returns null, which FormatStpVehicleStatus turns into
                // "Unknown".
                object registration = InvokeStp("getVehicleRegistrationStatus", vehicle);
                object insurance = InvokeStp("getVehicleInsuranceStatus", vehicle);

                record.RegistrationStatus = FormatStpVehicleStatus(registration, "Registration");
                record.InsuranceStatus = FormatStpVehicleStatus(insurance, "Insurance");

                // Flags build up as comma-separated text. AppendFlag skips values that are clear
                // or unknown, so registration "Expired Registration" with insurance "Valid" gives
                // just "Expired Registration".
                bool flagged = false;
                string flags = string.Empty;
                AppendFlag(ref flags, ref flagged, record.RegistrationStatus);
                AppendFlag(ref flags, ref flagged, record.InsuranceStatus);
                // The ALPR hit's status is added only when it is not already a clear value.
                if (sourceHit != null && !IsClear(sourceHit.ReturnStatus))
                    AppendFlag(ref flags, ref flagged, sourceHit.ReturnStatus);
                if (vehicle.IsStolen)
                    AppendFlag(ref flags, ref flagged, "Stolen Vehicle");
                AppendEmergencyVehicleFlags(ref flags, ref flagged, vehicle);
                record.Flags = string.IsNullOrWhiteSpace(flags) ? "No flags" : flags;
                // IsFlagged is true when any flag was appended or the live vehicle reports stolen.
                record.IsFlagged = flagged || vehicle.IsStolen;
                string vehicleSearchSummary = GetStopThePedVehicleSearchSummary(vehicle);
                // The search sentence is appended only when at least one search field had text.
                record.Notes = "StopThePed API vehicle context active. Registration/insurance are read from STP when available; plate/model truth stays tied to the live vehicle." +
                    (string.IsNullOrWhiteSpace(vehicleSearchSummary) ? string.Empty : " Search data: " + vehicleSearchSummary);
            }
            catch (Exception ex)
            {
                Logger.Warn("StopThePed vehicle record lookup failed: " + ex.Message);
                record.Notes = "StopThePed lookup failed; fallback values shown.";
            }

            return record;
        }

        public CompuProPedRecord GetPedRecord(Rage.Ped ped)
        {
            RefreshReflection();
            // Uses the same fallback-first pattern as the vehicle lookup, so early returns keep
            // native values.
            CompuProPedRecord record = _fallback.GetPedRecord(ped);
            record.ProviderName = GetTruthProviderLabel(IsAvailable, SafeEntity.Exists(ped));

            if (!IsAvailable || !SafeEntity.Exists(ped))
            {
                record.Notes = IsAvailable
                    ? "StopThePed bridge is ready, but this lookup has no live ped reference. Cached/native fallback values are shown."
                    : "StopThePed is unavailable. Native fallback values are shown.";
                return record;
            }

            record.ProviderName = Name;

            try
            {
                // If metadata is null, every GetMemberValue on it below returns null, so those
                // parts fall back to "No flag" or empty summaries.
                object metadata = GetMetadata(ped);
                object alcoholOverLimit = InvokeStp("isPedAlcoholOverLimit", ped);
                object drugsInfluence = InvokeStp("isPedUnderDrugsInfluence", ped);
                // Grabbed wins over stopped in the context wording.
                bool stopped = IsPedStopped(ped);
                bool grabbed = IsPedGrabbed(ped);

                // A status is flagged if either the API call or the metadata member reports true.
                bool alcohol = RecordReflection.Bool(alcoholOverLimit) || RecordReflection.Bool(RecordReflection.GetMemberValue(metadata, "stpAlcoholDetected"));
                bool drugs = RecordReflection.Bool(drugsInfluence) || RecordReflection.Bool(RecordReflection.GetMemberValue(metadata, "stpDrugsDetected"));

                record.AlcoholStatus = alcohol ? "Over limit" : "No flag";
                record.DrugStatus = drugs ? "Under influence" : "No flag";

                string gunPermitSummary = GetStopThePedGunPermitSummary(metadata);
                string searchSummary = GetStopThePedSearchSummary(metadata);
                string extraSummary = GetOptionalMetadataSummary(metadata, "huntingLicense", "fishingLicense");
                string activeSummary = "StopThePed truth-first context: " + (grabbed ? "grabbed ped" : stopped ? "stopped ped" : "nearby ped") + ". STP supplies live stop/search/alcohol/drug/gun-permit context; LSPDFR persona supplies identity/DOB/license/warrant fields.";
                // Runs after the API reads and before the notes are assembled; its result decides
                // whether the sentence about filled-in fields is added.
                bool fabricatedRecordFields = EnsurePedRecordMinimums(ped, record);
                activeSummary = activeSummary + " CommonDataFramework is not used for StopThePed records.";
                if (fabricatedRecordFields)
                    activeSummary = activeSummary + " Missing STP-only fields were filled conservatively. DOB is only trusted from LSPDFR persona/STP-compatible data; CompuPro will show Unknown instead of fabricating DOB.";
                if (!string.IsNullOrWhiteSpace(gunPermitSummary))
                    activeSummary = activeSummary + " " + gunPermitSummary;
                if (!string.IsNullOrWhiteSpace(extraSummary))
                    activeSummary = activeSummary + " " + extraSummary;
                if (!string.IsNullOrWhiteSpace(searchSummary))
                    activeSummary = activeSummary + " Search data: " + searchSummary;
                record.Notes = activeSummary;
            }
            catch (Exception ex)
            {
                Logger.Warn("StopThePed ped record lookup failed: " + ex.Message);
                record.Notes = "StopThePed ped lookup failed; fallback values shown.";
            }

            return record;
        }

        public CompuProFirearmRecord GetFirearmRecord(string serialNumber, CompuProPedRecord relatedPerson, CompuProVehicleRecord relatedVehicle)
        {
            RefreshReflection();
            CompuProFirearmRecord record = _fallback.GetFirearmRecord(serialNumber, relatedPerson, relatedVehicle);
            // The firearm label depends only on availability, since no live entity is involved.
            record.ProviderName = IsAvailable ? "CompuPro local / StopThePed context" : "CompuPro local / StopThePed unavailable";

            if (!IsAvailable)
            {
                record.Notes = "StopThePed is unavailable. This is a local CompuPro serial check, not a provider database return.";
                return record;
            }

            try
            {
                // A blank serial becomes "UNKNOWN", and every serial is compared in upper case.
                string cleanSerial = RecordReflection.Text(serialNumber, "UNKNOWN").ToUpperInvariant();
                // The result is derived from the serial's string hash combined with Name, so the
                // same serial yields the same status only as long as string.GetHashCode returns
                // the same value.
                int roll = Math.Abs((cleanSerial + Name).GetHashCode());
                // A serial containing "SCRATCH" or "XXXX" is marked scratched, which overrides the
                // other checks.
                bool scratched = cleanSerial.IndexOf("SCRATCH", StringComparison.OrdinalIgnoreCase) >= 0 || cleanSerial.IndexOf("XXXX", StringComparison.OrdinalIgnoreCase) >= 0;
                // Worked example: roll 20 gives STOLEN (divisible by 5 is checked first); roll 8
                // gives NOT REGISTERED; roll 7 gives VALID.
                bool stolen = !scratched && roll % 5 == 0;
                bool notRegistered = !scratched && !stolen && roll % 4 == 0;

                record.Status = scratched ? "SCRATCHED" : stolen ? "STOLEN" : notRegistered ? "NOT REGISTERED" : "VALID";
                // Any status other than VALID is flagged for review.
                record.PermitStatus = record.Status == "VALID" ? "No permit flag" : "Flagged for review";
                record.Notes = "Local CompuPro serial check using StopThePed context where available. This is not a direct provider firearm database return.";
                record.IsFlagged = record.Status != "VALID";
            }
            catch (Exception ex)
            {
                // On failure the record keeps the fallback values and whatever fields were already
                // set; Notes is not changed here.
                Logger.Warn("StopThePed firearm record lookup failed: " + ex.Message);
            }

            return record;
        }

        /// <summary>
        /// Ranks the ped's live context: 300 if grabbed, 250 if stopped, otherwise 0. A ped that is
        /// both grabbed and stopped gets 300, and an unavailable API or a missing ped gives 0.
        /// </summary>
        public int GetLivePedContextPriority(Rage.Ped ped)
        {
            RefreshReflection();
            if (!IsAvailable || !SafeEntity.Exists(ped))
                return 0;

            try
            {
                if (IsPedGrabbed(ped)) return 300;
                if (IsPedStopped(ped)) return 250;
            }
            catch
            {
            }

            return 0;
        }

        public bool IsPedStopped(Rage.Ped ped)
        {
            try
            {
                // The checks short-circuit, so no API call is made when the type is missing or the
                // ped is gone; a null result reads as false.
                return IsAvailable && SafeEntity.Exists(ped) && RecordReflection.Bool(InvokeStp("isPedStopped", ped));
            }
            catch
            {
                return false;
            }
        }

        public bool IsPedGrabbed(Rage.Ped ped)
        {
            try
            {
                return IsAvailable && SafeEntity.Exists(ped) && RecordReflection.Bool(InvokeStp("isPedGrabbed", ped));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives one of three labels: unavailable, available with a live entity, or available with
        /// no live entity.
        /// </summary>
        private static string GetTruthProviderLabel(bool available, bool liveContext)
        {
            if (!available)
                return "Native fallback / StopThePed unavailable";
            return liveContext ? "StopThePed" : "StopThePed bridge / no live context";
        }

        private void RefreshReflection()
        {
            try
            {
                // The plugin DLL is tried under either file name, then every loaded assembly is
                // searched for the type by full name, ignoring case. The assembly returned by the
                // load call is not used directly.
                if (_functionsType == null)
                {
                    RecordReflection.LoadAssemblyIfPresent(
                        _gameDirectory,
                        "plugins\\LSPDFR\\StopThePed.dll",
                        "plugins\\LSPDFR\\Stop The Ped.dll");

                    _functionsType = RecordReflection.FindType("StopThePed.API.Functions");
                }
            }
            catch
            {
                if (_functionsType == null)
                    _functionsType = null;
            }
        }

        /// <summary>
        /// Copies persona values into fields that are blank or hold placeholders, then replaces any
        /// field that is still not useful with fixed placeholder text. Returns true when any field
        /// changed; filling Gender with "Unknown" does not count as a change.
        /// </summary>
        private bool EnsurePedRecordMinimums(Rage.Ped ped, CompuProPedRecord record)
        {
            if (record == null)
                return false;

            bool changed = false;
            try
            {
                if (SafeEntity.Exists(ped))
                {
                    // The LSPDFR persona is read with reflection by member name, so missing
                    // members simply give null.
                    object persona = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(ped);
                    if (persona != null)
                    {
                        // ApplyRecordText writes only when the new text is useful and the current
                        // text is blank or a placeholder, so persona values never replace real
                        // fallback data.
                        changed |= ApplyRecordText(record, "FullName", RecordReflection.Text(RecordReflection.GetMemberValue(persona, "FullName"), record.FullName));
                        // DateText gives "Unknown" for a missing birthday or one in year 1901 or
                        // earlier; IsUseful rejects that, so no date of birth is written then.
                        changed |= ApplyRecordText(record, "DateOfBirth", RecordReflection.DateText(RecordReflection.GetMemberValue(persona, "Birthday")));
                        changed |= ApplyRecordText(record, "Gender", RecordReflection.Text(RecordReflection.GetMemberValue(persona, "Gender"), record.Gender));
                        changed |= ApplyRecordText(record, "LicenseStatus", FormatLicenseStatus(RecordReflection.GetMemberValue(persona, "ELicenseState")));
                        // A wanted persona sets the warrant only if one is not already shown. "No
                        // active warrants" contains "no active", so it does not count as active
                        // and is replaced.
                        if (RecordReflection.Bool(RecordReflection.GetMemberValue(persona, "Wanted")) && !IsActiveWarrant(record.WarrantStatus))
                        {
                            record.WarrantStatus = "Active Warrant";
                            changed = true;
                        }
                    }
                }
            }
            catch
            {
            }

            // This pass runs even if the persona read threw, so FullName, DateOfBirth, Address,
            // LicenseStatus, WarrantStatus and Gender always end non-blank.
            if (!IsUseful(record.FullName))
            {
                record.FullName = "Unknown Person";
                changed = true;
            }
            if (!IsUseful(record.DateOfBirth))
            {
                record.DateOfBirth = "Unknown";
                changed = true;
            }
            if (!IsUseful(record.Address))
            {
                record.Address = "Unavailable";
                changed = true;
            }
            if (!IsUseful(record.LicenseStatus))
            {
                record.LicenseStatus = "Unknown";
                changed = true;
            }
            if (!IsUseful(record.WarrantStatus))
            {
                record.WarrantStatus = "No active warrants";
                changed = true;
            }
            if (!IsUseful(record.Gender))
            {
                // Gender is filled without setting changed, so it alone never triggers the
                // filled-fields note.
                record.Gender = "Unknown";
            }

            return changed;
        }

        private static string GetLiveVehiclePlate(Rage.Vehicle vehicle)
        {
            try
            {
                if (!SafeEntity.Exists(vehicle))
                    return string.Empty;

                string plate = vehicle.LicensePlate;
                // The plate is trimmed and upper-cased; a missing vehicle or any error gives empty
                // text, which IsUseful rejects.
                return string.IsNullOrWhiteSpace(plate) ? string.Empty : plate.Trim().ToUpperInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static object GetMetadata(Rage.Entity entity)
        {
            try
            {
                // Reads a member named "Metadata" from the entity; null when the entity has no
                // such member.
                return RecordReflection.GetMemberValue(entity, "Metadata");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// With hasGunPermit true, gives the license text or "Valid", plus any permit text; for
        /// example, a blank license and permit "Concealed" give "Gun permit: Valid / Concealed.".
        /// hasGunPermit counts only if it is an actual bool.
        /// </summary>
        private static string GetStopThePedGunPermitSummary(object metadata)
        {
            try
            {
                object hasPermit = RecordReflection.GetMemberValue(metadata, "hasGunPermit");
                string gunLicense = RecordReflection.Text(RecordReflection.GetMemberValue(metadata, "gunLicense"), string.Empty);
                string gunPermit = RecordReflection.Text(RecordReflection.GetMemberValue(metadata, "gunPermit"), string.Empty);

                if (hasPermit is bool && (bool)hasPermit)
                {
                    return "Gun permit: " + (string.IsNullOrWhiteSpace(gunLicense) ? "Valid" : gunLicense) +
                        (string.IsNullOrWhiteSpace(gunPermit) ? string.Empty : " / " + gunPermit) + ".";
                }

                // Without a true permit flag, a summary is produced only when license or permit
                // text exists.
                if (!string.IsNullOrWhiteSpace(gunLicense) || !string.IsNullOrWhiteSpace(gunPermit))
                {
                    return "Gun permit: " + (string.IsNullOrWhiteSpace(gunLicense) ? "Unknown license" : gunLicense) +
                        (string.IsNullOrWhiteSpace(gunPermit) ? string.Empty : " / " + gunPermit) + ".";
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private static string GetStopThePedSearchSummary(object metadata)
        {
            try
            {
                // Only the "searchPed" member is read, and colour codes are stripped from it.
                string searchPed = RecordReflection.Text(RecordReflection.GetMemberValue(metadata, "searchPed"), string.Empty);
                if (!string.IsNullOrWhiteSpace(searchPed))
                {
                    return CleanSearchText(searchPed);
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Joins non-blank members as "name: value" separated by "; "; for example, huntingLicense
        /// "Valid" with a blank fishingLicense gives "huntingLicense: Valid".
        /// </summary>
        private static string GetOptionalMetadataSummary(object metadata, params string[] names)
        {
            if (metadata == null || names == null || names.Length == 0)
                return string.Empty;
            string result = string.Empty;
            for (int i = 0; i < names.Length; i++)
            {
                string value = RecordReflection.Text(RecordReflection.GetMemberValue(metadata, names[i]), string.Empty);
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                if (!string.IsNullOrWhiteSpace(result)) result += "; ";
                result += names[i] + ": " + value;
            }
            return result;
        }

        private static string GetStopThePedVehicleSearchSummary(Rage.Vehicle vehicle)
        {
            try
            {
                object metadata = GetMetadata(vehicle);
                // Each blank part is left out; for example, driver "Knife" and trunk "Nothing"
                // give "Driver: Knife; Trunk: Nothing".
                string driver = CleanSearchText(RecordReflection.Text(RecordReflection.GetMemberValue(metadata, "searchDriver"), string.Empty));
                string passenger = CleanSearchText(RecordReflection.Text(RecordReflection.GetMemberValue(metadata, "searchPassenger"), string.Empty));
                string trunk = CleanSearchText(RecordReflection.Text(RecordReflection.GetMemberValue(metadata, "searchTrunk"), string.Empty));

                string summary = string.Empty;
                if (!string.IsNullOrWhiteSpace(driver))
                    summary += "Driver: " + driver;
                if (!string.IsNullOrWhiteSpace(passenger))
                    summary += (summary.Length > 0 ? "; " : string.Empty) + "Passenger: " + passenger;
                if (!string.IsNullOrWhiteSpace(trunk))
                    summary += (summary.Length > 0 ? "; " : string.Empty) + "Trunk: " + trunk;

                return summary;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Removes only these six tilde colour tokens from game text; any other tilde code stays in
        /// the text.
        /// </summary>
        private static string CleanSearchText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value
                .Replace("~r~", string.Empty)
                .Replace("~g~", string.Empty)
                .Replace("~y~", string.Empty)
                .Replace("~b~", string.Empty)
                .Replace("~s~", string.Empty)
                .Replace("~o~", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Maps a field name, ignoring case, to a record property, reads it, and writes back only
        /// when ApplyTextIfUseful accepts the new value. An unknown name returns false without any
        /// change. The read chain and the write chain must list the same names.
        /// </summary>
        private static bool ApplyRecordText(CompuProPedRecord record, string fieldName, string value)
        {
            if (record == null)
                return false;

            string current;
            if (string.Equals(fieldName, "FullName", StringComparison.OrdinalIgnoreCase))
                current = record.FullName;
            else if (string.Equals(fieldName, "DateOfBirth", StringComparison.OrdinalIgnoreCase))
                current = record.DateOfBirth;
            else if (string.Equals(fieldName, "Gender", StringComparison.OrdinalIgnoreCase))
                current = record.Gender;
            else if (string.Equals(fieldName, "Address", StringComparison.OrdinalIgnoreCase))
                current = record.Address;
            else if (string.Equals(fieldName, "LicenseStatus", StringComparison.OrdinalIgnoreCase))
                current = record.LicenseStatus;
            else if (string.Equals(fieldName, "LicenseExpiration", StringComparison.OrdinalIgnoreCase))
                current = record.LicenseExpiration;
            else if (string.Equals(fieldName, "WarrantStatus", StringComparison.OrdinalIgnoreCase))
                current = record.WarrantStatus;
            else
                return false;

            string newValue = current;
            if (!ApplyTextIfUseful(ref newValue, value))
                return false;

            if (string.Equals(fieldName, "FullName", StringComparison.OrdinalIgnoreCase))
                record.FullName = newValue;
            else if (string.Equals(fieldName, "DateOfBirth", StringComparison.OrdinalIgnoreCase))
                record.DateOfBirth = newValue;
            else if (string.Equals(fieldName, "Gender", StringComparison.OrdinalIgnoreCase))
                record.Gender = newValue;
            else if (string.Equals(fieldName, "Address", StringComparison.OrdinalIgnoreCase))
                record.Address = newValue;
            else if (string.Equals(fieldName, "LicenseStatus", StringComparison.OrdinalIgnoreCase))
                record.LicenseStatus = newValue;
            else if (string.Equals(fieldName, "LicenseExpiration", StringComparison.OrdinalIgnoreCase))
                record.LicenseExpiration = newValue;
            else if (string.Equals(fieldName, "WarrantStatus", StringComparison.OrdinalIgnoreCase))
                record.WarrantStatus = newValue;
            return true;
        }

        private static bool ApplyTextIfUseful(ref string target, string value)
        {
            // The new value must be useful. The target may be replaced only when IsUseful rejects
            // it or it equals "Unknown Person" or "Unknown"; the stored value is trimmed.
            if (!IsUseful(value))
                return false;
            if (IsUseful(target) && !target.Equals("Unknown Person", StringComparison.OrdinalIgnoreCase) && !target.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                return false;
            target = value.Trim();
            return true;
        }

        /// <summary>
        /// Normalises the persona license state; "None" becomes "No License", null becomes
        /// "Unknown", and other text passes through unchanged.
        /// </summary>
        private static string FormatLicenseStatus(object status)
        {
            string text = RecordReflection.Text(status, "Unknown");
            if (text.Equals("Valid", StringComparison.OrdinalIgnoreCase))
                return "Valid";
            if (text.Equals("Expired", StringComparison.OrdinalIgnoreCase))
                return "Expired";
            if (text.Equals("Suspended", StringComparison.OrdinalIgnoreCase))
                return "Suspended";
            if (text.Equals("Revoked", StringComparison.OrdinalIgnoreCase))
                return "Revoked";
            if (text.Equals("None", StringComparison.OrdinalIgnoreCase))
                return "No License";
            return text;
        }

        /// <summary>
        /// Blank text and a fixed set of placeholders, compared after trimming and ignoring case,
        /// are not useful. "Unknown Person" counts as useful here, which is why ApplyTextIfUseful
        /// checks for it separately.
        /// </summary>
        private static bool IsUseful(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            value = value.Trim();
            return !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("No lookup loaded", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("No person selected", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("N/A", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("NULL", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsActiveWarrant(string value)
        {
            // "Active Warrant" counts as active, while "No active warrants" does not, because of
            // the "no active" check.
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf("active", StringComparison.OrdinalIgnoreCase) >= 0 && value.IndexOf("no active", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static string AppendSentence(string existing, string addition)
        {
            if (string.IsNullOrWhiteSpace(addition))
                return existing ?? string.Empty;
            if (string.IsNullOrWhiteSpace(existing))
                return addition.Trim();
            return existing.TrimEnd() + " " + addition.Trim();
        }

        private object InvokeStp(string methodName, params object[] args)
        {
            // No call is attempted while the API type is unknown.
            if (_functionsType == null)
                return null;
            return RecordReflection.InvokeStatic(_functionsType, methodName, args);
        }

        /// <summary>
        /// For example, "Expired" with label "Registration" becomes "Expired Registration", and
        /// "None" with label "Insurance" becomes "No Insurance"; other text passes through, and
        /// null becomes "Unknown".
        /// </summary>
        private static string FormatStpVehicleStatus(object status, string label)
        {
            string text = RecordReflection.Text(status, "Unknown");
            if (text.Equals("Valid", StringComparison.OrdinalIgnoreCase))
                return "Valid";
            if (text.Equals("Expired", StringComparison.OrdinalIgnoreCase))
                return "Expired " + label;
            if (text.Equals("None", StringComparison.OrdinalIgnoreCase))
                return "No " + label;
            return text;
        }

        private static void AppendEmergencyVehicleFlags(ref string flags, ref bool flagged, Rage.Vehicle vehicle)
        {
            // Emergency flags arrive as comma-separated text and are appended piece by piece, so
            // each piece goes through AppendFlag's filter.
            string emergencyFlags = NativeRecordsProvider.GetEmergencyVehicleFlags(vehicle);
            if (string.IsNullOrWhiteSpace(emergencyFlags))
                return;

            string[] pieces = emergencyFlags.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pieces.Length; i++)
            {
                AppendFlag(ref flags, ref flagged, pieces[i]);
            }
        }

        /// <summary>
        /// Skips anything IsClear matches, so a status like "Valid" is never shown as a flag.
        /// </summary>
        private static void AppendFlag(ref string flags, ref bool flagged, string flag)
        {
            // Blank and "Unknown" values are also skipped. flagged is set only when text is
            // actually appended, and entries are joined with ", ".
            if (IsClear(flag) || string.IsNullOrWhiteSpace(flag) || flag.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                return;

            if (!string.IsNullOrWhiteSpace(flags))
                flags += ", ";

            flags += flag;
            flagged = true;
        }

        /// <summary>
        /// For example, "All clear" and "No flags" count as clear, and so does blank text, while
        /// "Invalid plate" does not.
        /// </summary>
        private static bool IsClear(string value)
        {
            // Matches on substrings; "valid" counts only when the text does not contain "invalid".
            return string.IsNullOrWhiteSpace(value) || value.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0 || (value.IndexOf("valid", StringComparison.OrdinalIgnoreCase) >= 0 && value.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) < 0) || value.IndexOf("no flag", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
