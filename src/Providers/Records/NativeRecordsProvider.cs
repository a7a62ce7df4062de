/*
 * Builds vehicle, person and firearm records from what the game and LSPDFR expose at runtime, and
 * fills every field it has no source for with "Unknown" or another fixed placeholder. Vehicle
 * records start from an ALPR hit when one is given, and fall back to the live vehicle for plate,
 * model and emergency flags. Person records read the LSPDFR persona through the reflection
 * helpers. Firearm records are derived from a hash of the serial and its context.
 * PolicingRedefinedRecordsProvider takes each record returned here as its starting point and calls
 * GetEmergencyVehicleFlags directly.
 */
using System;
using System.Linq;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Providers.Records
{
    /// <summary>
    /// Person record for display; the providers here fill each text field with a placeholder such
    /// as "Unknown" rather than leaving it null. Ped holds whatever reference was looked up, even
    /// one that failed SafeEntity.Exists.
    /// </summary>
    public sealed class CompuProPedRecord
    {
        public string ProviderName { get; set; }
        public string FullName { get; set; }
        public string DateOfBirth { get; set; }
        public string Gender { get; set; }
        public string Address { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseExpiration { get; set; }
        public string WarrantStatus { get; set; }
        public string AlcoholStatus { get; set; }
        public string DrugStatus { get; set; }
        public string Notes { get; set; }
        public Ped Ped { get; set; }
    }

    /// <summary>
    /// Firearm record for display; in both providers here IsFlagged is set exactly when Status is
    /// anything other than "Valid".
    /// </summary>
    public sealed class CompuProFirearmRecord
    {
        public string ProviderName { get; set; }
        public string SerialNumber { get; set; }
        public string WeaponType { get; set; }
        public string ModelName { get; set; }
        public string RegisteredOwner { get; set; }
        public string OwnerDob { get; set; }
        public string Status { get; set; }
        public string PermitStatus { get; set; }
        public string FoundOnPerson { get; set; }
        public string FoundInVehiclePlate { get; set; }
        public string Notes { get; set; }
        public bool IsFlagged { get; set; }
    }

    /// <summary>
    /// Always reports itself available and needs no external plugin;
    /// PolicingRedefinedRecordsProvider wraps it as its fallback.
    /// </summary>
    public sealed class NativeRecordsProvider : IRecordsProvider
    {
        private readonly string _gameDirectory;

        public NativeRecordsProvider()
            : this(string.Empty)
        {
        }

        /// <summary>
        /// A null directory is stored as an empty string, so the field is never null.
        /// </summary>
        public NativeRecordsProvider(string gameDirectory)
        {
            _gameDirectory = gameDirectory ?? string.Empty;
        }

        public string Name
        {
            get { return "Native"; }
        }

        public bool IsAvailable
        {
            get { return true; }
        }

        public string StatusText
        {
            get { return "Native fallback records / limited provider truth"; }
        }

        /// <summary>
        /// Resolves each input in order of preference: the passed vehicle if it still exists, else
        /// the hit's vehicle; the passed plate, else the hit's plate, else the plate read from the
        /// resolved vehicle. Fields that no native source supplies (VIN, insurance, expirations)
        /// are fixed to "Unknown".
        /// </summary>
        public CompuProVehicleRecord GetVehicleRecord(Vehicle vehicle, string plate, AlprHitRecord sourceHit)
        {
            Vehicle resolvedVehicle = SafeEntity.Exists(vehicle) ? vehicle : (sourceHit != null ? sourceHit.Vehicle : null);
            string resolvedPlate = !string.IsNullOrWhiteSpace(plate) ? plate : (sourceHit != null ? sourceHit.Plate : string.Empty);
            if (string.IsNullOrWhiteSpace(resolvedPlate) && SafeEntity.Exists(resolvedVehicle))
            {
                // Any exception here is swallowed and leaves the plate blank, which Clean below
                // turns into "Unknown".
                try { resolvedPlate = resolvedVehicle.LicensePlate; }
                catch { }
            }

            // The hit's model name is used unless it is blank or the "Unknown Vehicle"
            // placeholder, in which case the game's display name is looked up instead.
            string model = sourceHit != null ? sourceHit.VehicleName : string.Empty;
            if (string.IsNullOrWhiteSpace(model) || model == "Unknown Vehicle")
            {
                model = GetVehicleDisplayName(resolvedVehicle);
            }

            // Without a hit the base text is "No flags", which AppendFlagText replaces outright
            // rather than appending to; for example, no hit plus emergency text "Emergency
            // Vehicle" gives Flags "Emergency Vehicle".
            string flags = sourceHit != null ? sourceHit.ReturnStatus : "No flags";
            string emergencyFlags = GetEmergencyVehicleFlags(resolvedVehicle);
            if (!string.IsNullOrWhiteSpace(emergencyFlags))
            {
                flags = AppendFlagText(flags, emergencyFlags);
            }

            bool emergencyVehicle = !string.IsNullOrWhiteSpace(emergencyFlags);
            // A hit counts as flagged only when its status is not clear by IsClear, while an
            // emergency vehicle is flagged even without a hit. With no hit and no emergency flags,
            // IsFlagged is false.
            bool isFlagged = (sourceHit != null && !IsClear(flags)) || emergencyVehicle;

            // RegistrationStatus copies the hit status only when it is not clear, so a hit reading
            // "Clear" shows registration "Unknown".
            return new CompuProVehicleRecord
            {
                ProviderName = "Native / limited",
                Plate = Clean(resolvedPlate, "Unknown"),
                Model = Clean(model, "Unknown Vehicle"),
                OwnerName = sourceHit != null ? Clean(sourceHit.OwnerName, "Unknown Owner") : "Unknown Owner",
                RegistrationStatus = sourceHit != null && !IsClear(sourceHit.ReturnStatus) ? sourceHit.ReturnStatus : "Unknown",
                RegistrationExpiration = "Unknown",
                InsuranceStatus = "Unknown",
                InsuranceExpiration = "Unknown",
                Vin = "Unknown",
                Flags = Clean(flags, "No flags"),
                Notes = "Native fallback has limited database detail. Unknown fields are shown honestly instead of simulated provider records.",
                IsFlagged = isFlagged,
                HasActiveVehicle = SafeEntity.Exists(resolvedVehicle),
                Vehicle = resolvedVehicle,
                SourceHit = sourceHit
            };
        }

        /// <summary>
        /// Starts every field at its placeholder and overwrites it from the LSPDFR persona when the
        /// ped exists. The fields are read in the order name, birth date, gender, licence, warrant,
        /// so an exception partway through keeps the fields already read and leaves the rest at
        /// their placeholders.
        /// </summary>
        public CompuProPedRecord GetPedRecord(Ped ped)
        {
            string name = "Unknown Person";
            string dob = "Unknown";
            string gender = "Unknown";
            string license = "Unknown";
            string warrant = "Unknown";

            try
            {
                if (SafeEntity.Exists(ped))
                {
                    object persona = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(ped);
                    if (persona != null)
                    {
                        name = Clean(RecordReflection.Text(RecordReflection.GetMemberValue(persona, "FullName"), name), name);
                        dob = RecordReflection.DateText(RecordReflection.GetMemberValue(persona, "Birthday"));
                        gender = RecordReflection.Text(RecordReflection.GetMemberValue(persona, "Gender"), gender);
                        license = FormatPersonaLicense(RecordReflection.GetMemberValue(persona, "ELicenseState"));
                        // The warrant only gets a definite answer when a persona was found;
                        // otherwise it stays "Unknown".
                        warrant = RecordReflection.Bool(RecordReflection.GetMemberValue(persona, "Wanted")) ? "Active Warrant" : "No active warrants";
                    }
                }
            }
            catch
            {
            }

            // Notes tests the ped again rather than whether a persona was found, so an existing
            // ped without a persona still gets the persona note.
            return new CompuProPedRecord
            {
                ProviderName = "Native / limited",
                FullName = name,
                DateOfBirth = dob,
                Gender = gender,
                Address = "Unknown",
                LicenseStatus = license,
                LicenseExpiration = "Unknown",
                WarrantStatus = warrant,
                AlcoholStatus = "Unknown",
                DrugStatus = "Unknown",
                Notes = SafeEntity.Exists(ped) ? "Native persona data only. Provider-only fields remain unknown." : "No nearby ped selected.",
                Ped = ped
            };
        }

        /// <summary>
        /// Builds the record from the serial and its context rather than from any database. The
        /// upper-cased serial, the person's name and the plate are joined with "|" into a seed
        /// whose hash picks the model and status, so the same three inputs give the same seed.
        /// </summary>
        public CompuProFirearmRecord GetFirearmRecord(string serialNumber, CompuProPedRecord relatedPerson, CompuProVehicleRecord relatedVehicle)
        {
            serialNumber = Clean(serialNumber, "UNKNOWN").ToUpperInvariant();
            string seed = serialNumber + "|" + (relatedPerson == null ? string.Empty : relatedPerson.FullName) + "|" + (relatedVehicle == null ? string.Empty : relatedVehicle.Plate);
            // Worked case: the model index is hash % 7 because the array has seven entries. Hash
            // 77 gives index 0 ("Pistol"), and 77 % 11 == 0 marks it stolen. Hash 14 also gives
            // index 0, and since 14 % 11 is 3 and 14 % 7 == 0 it is unregistered. Both checks use
            // % 7, so every unregistered result is a "Pistol".
            int hash = Math.Abs(seed.GetHashCode());
            string[] weapons = new string[] { "Pistol", "Combat Pistol", "SNS Pistol", "Revolver", "Micro SMG", "Pump Shotgun", "Carbine Rifle" };
            string weapon = weapons[hash % weapons.Length];
            bool stolen = hash % 11 == 0;
            bool unregistered = !stolen && hash % 7 == 0;
            // A serial containing "SCRATCH" or "XXXX" in any case is unreadable; that status wins
            // over stolen and unregistered in Status, but any of the three sets IsFlagged.
            bool unreadable = serialNumber.IndexOf("SCRATCH", StringComparison.OrdinalIgnoreCase) >= 0 || serialNumber.IndexOf("XXXX", StringComparison.OrdinalIgnoreCase) >= 0;

            // WeaponType follows the model name: a name containing "Rifle" gives "Long Gun", one
            // containing "Shotgun" gives "Shotgun", and any other gives "Handgun"; for example,
            // "Pump Shotgun" gives "Shotgun".
            return new CompuProFirearmRecord
            {
                ProviderName = "CompuPro local / Native context",
                SerialNumber = serialNumber,
                WeaponType = weapon.IndexOf("Rifle", StringComparison.OrdinalIgnoreCase) >= 0 ? "Long Gun" : weapon.IndexOf("Shotgun", StringComparison.OrdinalIgnoreCase) >= 0 ? "Shotgun" : "Handgun",
                ModelName = weapon,
                RegisteredOwner = relatedPerson == null ? "Unknown" : Clean(relatedPerson.FullName, "Unknown"),
                OwnerDob = relatedPerson == null ? "Unknown" : Clean(relatedPerson.DateOfBirth, "Unknown"),
                Status = unreadable ? "Serial Unreadable" : stolen ? "Stolen" : unregistered ? "Not Registered" : "Valid",
                PermitStatus = unregistered || stolen || unreadable ? "No valid permit located" : "Owner record valid",
                FoundOnPerson = relatedPerson == null ? "Unknown" : Clean(relatedPerson.FullName, "Unknown"),
                FoundInVehiclePlate = relatedVehicle == null ? "Unknown" : Clean(relatedVehicle.Plate, "Unknown"),
                Notes = "Local CompuPro serial check generated from serial/context. This is not a provider database return.",
                IsFlagged = stolen || unregistered || unreadable
            };
        }

        /// <summary>
        /// Turns the vehicle's model hash into a readable name. The display-name native gives a
        /// text key, a second native resolves that key to its label text, and the key itself is
        /// used when the label is blank or "NULL". Returns "Unknown Vehicle" for a missing vehicle,
        /// a blank or "CARNOTFOUND" key, or any exception.
        /// </summary>
        internal static string GetVehicleDisplayName(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
            {
                return "Unknown Vehicle";
            }

            try
            {
                uint modelHash = vehicle.Model.Hash;
                string labelKey = NativeFunction.Natives.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL<string>(modelHash);
                string label = NativeFunction.Natives.GET_FILENAME_FOR_AUDIO_CONVERSATION<string>(labelKey);
                if (!string.IsNullOrWhiteSpace(label) && !label.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                {
                    return label;
                }

                if (!string.IsNullOrWhiteSpace(labelKey) && !labelKey.Equals("CARNOTFOUND", StringComparison.OrdinalIgnoreCase))
                {
                    return labelKey;
                }
            }
            catch
            {
            }

            return "Unknown Vehicle";
        }

        /// <summary>
        /// Matches the known states case-insensitively and returns them in fixed casing, for
        /// example "suspended" to "Suspended"; any other text passes through unchanged.
        /// </summary>
        private static string FormatPersonaLicense(object licenseState)
        {
            string text = RecordReflection.Text(licenseState, "Unknown");
            if (string.IsNullOrWhiteSpace(text)) return "Unknown";
            if (text.Equals("Valid", StringComparison.OrdinalIgnoreCase)) return "Valid";
            if (text.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return "Expired";
            if (text.Equals("Suspended", StringComparison.OrdinalIgnoreCase)) return "Suspended";
            if (text.Equals("Revoked", StringComparison.OrdinalIgnoreCase)) return "Revoked";
            if (text.Equals("None", StringComparison.OrdinalIgnoreCase)) return "None";
            return text;
        }

        internal static bool IsEmergencyVehicle(Vehicle vehicle)
        {
            return EmergencyVehicleGuard.HasEmergencyVehicleMetaFlag(vehicle) ||
                   EmergencyVehicleGuard.IsNativeEmergencyClass(vehicle);
        }

        /// <summary>
        /// Shared by both providers; callers treat a blank result as no emergency flags.
        /// </summary>
        internal static string GetEmergencyVehicleFlags(Vehicle vehicle)
        {
            return EmergencyVehicleGuard.GetEmergencyVehicleFlags(vehicle);
        }

        /// <summary>
        /// Merges comma-separated flag text into an existing list. Blank existing text, "No flags"
        /// or "Clear" is replaced outright; otherwise each trimmed part is added only if it is not
        /// already found as a substring. For example, "Stolen" plus "Emergency, Police" gives
        /// "Stolen, Emergency, Police", but existing text "Police Unit" would cause "Police" to be
        /// skipped.
        /// </summary>
        internal static string AppendFlagText(string flags, string flag)
        {
            if (string.IsNullOrWhiteSpace(flag)) return string.IsNullOrWhiteSpace(flags) ? "No flags" : flags;
            if (string.IsNullOrWhiteSpace(flags) || flags.Equals("No flags", StringComparison.OrdinalIgnoreCase) || flags.Equals("Clear", StringComparison.OrdinalIgnoreCase)) return flag;

            string[] parts = flag.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string output = flags;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (string.IsNullOrWhiteSpace(part)) continue;
                if (output.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    output = output + ", " + part;
                }
            }

            return output;
        }

        /// <summary>
        /// Blank text, or text containing "clear" or "no flags" anywhere and in any case, counts as
        /// clear.
        /// </summary>
        private static bool IsClear(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("no flags", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string AppendNote(string existing, string addition)
        {
            if (string.IsNullOrWhiteSpace(addition)) return existing ?? string.Empty;
            if (string.IsNullOrWhiteSpace(existing)) return addition.Trim();
            return existing.TrimEnd() + " " + addition.Trim();
        }

        /// <summary>
        /// Trims and returns the value, or returns the fallback when the value is blank or equals
        /// "Rage.Model" in any case.
        /// </summary>
        internal static string Clean(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            value = value.Trim();
            if (value.Equals("Rage.Model", StringComparison.OrdinalIgnoreCase)) return fallback;
            return value;
        }
    }
}
