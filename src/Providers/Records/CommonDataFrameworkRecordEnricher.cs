/*
 * Fills gaps in ped and vehicle records from an optional data API found by reflection. EnsureApi
 * loads the assembly from one of several candidate paths and looks up the API type, caching it in
 * static state shared by all callers. The enrich methods call the first API method name that
 * returns data and read values through lists of alternative member names. They normalise those
 * values with the Format helpers and write them only over empty or placeholder fields. Each
 * returns true when the record or the summary changed, and logs any failure and returns false.
 */
using System;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;

namespace PatrolSuite.Providers.Records
{
    internal static class CommonDataFrameworkRecordEnricher
    {
        /// <summary>
        /// _scanned records that a scan has run. EnsureApi returns early only when the type was
        /// also found, so a missing API is searched for again on every call.
        /// </summary>
        private static bool _scanned;
        private static Type _apiType;

        public static bool IsAvailable(string gameDirectory)
        {
            EnsureApi(gameDirectory);
            return _apiType != null;
        }

        public static bool TryEnrichPedRecord(string gameDirectory, Ped ped, CompuProPedRecord record, out string summary)
        {
            summary = string.Empty;
            // Nothing is looked up for a ped that no longer exists or for a null record, and
            // summary stays empty.
            if (!SafeEntity.Exists(ped) || record == null) return false;
            try
            {
                EnsureApi(gameDirectory);
                if (_apiType == null) return false;

                // Candidate method names are tried in order with the ped as the only argument, and
                // the first non-null result is used.
                object data = InvokeFirst(new[] { "GetPedData", "GetPedRecord", "GetPedAttributes", "GetPedInfo", "GetPed" }, new object[] { ped });
                if (data == null) return false;

                bool changed = false;
                // Each field is written only when the record still holds an empty or placeholder
                // value, so values already in the record win over CDF data.
                changed |= ApplyPedText(record, "FullName", FirstText(data, string.Empty, "FullName", "Name", "DisplayName", "PedName"));
                changed |= ApplyPedText(record, "DateOfBirth", FirstDateText(data, "DateOfBirth", "Birthday", "BirthDate", "DOB"));
                changed |= ApplyPedText(record, "Gender", FirstText(data, string.Empty, "Gender", "Sex", "PedGender"));
                changed |= ApplyPedText(record, "Address", FormatAddress(FirstObject(data, "Address", "HomeAddress", "Residence", "PedAddress")));
                changed |= ApplyPedText(record, "LicenseStatus", FormatLicenseStatus(FirstObject(data, "DriversLicenseState", "DriverLicenseState", "ELicenseState", "LicenseState", "LicenseStatus")));
                changed |= ApplyPedText(record, "LicenseExpiration", FirstDateText(data, "DriversLicenseExpiration", "LicenseExpiration", "DriverLicenseExpiration", "ExpirationDate"));

                object wantedObject = FirstObject(data, "Wanted", "IsWanted", "HasWarrant", "Warrant", "WantedInfo", "WantedInformation");
                string warrantText = FormatWantedText(wantedObject);
                // A warrant counts as active when the member reads as true or its text passes
                // IsActiveWarrant. An active warrant already in the record is never overwritten,
                // and a non-active warrant text only fills a placeholder. For example, with
                // warrantText Active Warrant and a record WarrantStatus of No active warrants,
                // IsActiveWarrant fails on the record, so the field becomes Active Warrant.
                if (RecordReflection.Bool(wantedObject) || IsActiveWarrant(warrantText))
                {
                    if (!IsActiveWarrant(record.WarrantStatus))
                    {
                        record.WarrantStatus = string.IsNullOrWhiteSpace(warrantText) ? "Active Warrant" : warrantText;
                        changed = true;
                    }
                }
                else
                {
                    changed |= ApplyPedText(record, "WarrantStatus", warrantText);
                }

                // The background summary does not touch the record, but a useful one still counts
                // as a change.
                string extra = BuildPedBackgroundSummary(data);
                if (IsUseful(extra))
                {
                    summary = extra;
                    changed = true;
                }
                return changed;
            }
            catch (Exception ex)
            {
                Logger.Warn("CommonDataFramework ped enrichment failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same contract as TryEnrichPedRecord: it returns false with an empty summary when the
        /// vehicle is gone, the API is missing, no data comes back or anything throws.
        /// </summary>
        public static bool TryEnrichVehicleRecord(string gameDirectory, Vehicle vehicle, CompuProVehicleRecord record, out string summary)
        {
            summary = string.Empty;
            if (!SafeEntity.Exists(vehicle) || record == null) return false;
            try
            {
                EnsureApi(gameDirectory);
                if (_apiType == null) return false;

                // Lookup is first by the vehicle object. Only if that yields nothing and the plate
                // can be read does it try again by plate string, with a partly different list of
                // method names.
                object data = InvokeFirst(new[] { "GetVehicleData", "GetVehicleRecord", "GetVehicleAttributes", "GetVehicleInfo", "GetVehicle" }, new object[] { vehicle });
                if (data == null)
                {
                    string plate = string.Empty;
                    // A failing plate read is treated as no plate and does not abort the
                    // enrichment.
                    try { plate = vehicle.LicensePlate; } catch { plate = string.Empty; }
                    if (!string.IsNullOrWhiteSpace(plate))
                    {
                        data = InvokeFirst(new[] { "GetVehicleData", "GetVehicleRecord", "GetVehicleByPlate", "GetVehicleInfo" }, new object[] { plate });
                    }
                }
                if (data == null) return false;

                bool changed = false;
                changed |= ApplyVehicleText(record, "Plate", FirstText(data, string.Empty, "Plate", "LicensePlate", "NumberPlate", "RegistrationPlate"));
                changed |= ApplyVehicleText(record, "Model", FirstText(data, string.Empty, "Model", "ModelName", "VehicleModel", "DisplayName"));
                changed |= ApplyVehicleText(record, "OwnerName", FirstOwnerName(data));
                changed |= ApplyVehicleText(record, "RegistrationStatus", FormatDocumentStatus(FirstObject(data, "RegistrationStatus", "RegistrationState", "Registration"), "Registration"));
                changed |= ApplyVehicleText(record, "RegistrationExpiration", FirstDateText(data, "RegistrationExpiration", "RegistrationExpirationDate", "RegistrationExpiry"));
                changed |= ApplyVehicleText(record, "InsuranceStatus", FormatDocumentStatus(FirstObject(data, "InsuranceStatus", "InsuranceState", "Insurance"), "Insurance"));
                changed |= ApplyVehicleText(record, "InsuranceExpiration", FirstDateText(data, "InsuranceExpiration", "InsuranceExpirationDate", "InsuranceExpiry"));
                changed |= ApplyVehicleText(record, "Vin", FirstText(data, string.Empty, "Vin", "VIN", "VehicleIdentificationNumber", "SerialNumber"));

                // Stolen, wanted and flagged markers are folded into one boolean, so any of them
                // raises IsFlagged.
                bool cdfFlagged = RecordReflection.Bool(FirstObject(data, "Stolen", "IsStolen", "Wanted", "IsWanted", "Flagged", "IsFlagged"));
                string flags = BuildVehicleFlagsSummary(data, cdfFlagged);
                // Flags are merged into existing ones, and IsFlagged is only ever raised here,
                // never cleared. For example, no CDF flag and a Status of Clear give a summary of
                // No flags. That merges as a clear addition, leaving record.Flags as it was (or No
                // flags if it was empty) and IsFlagged unchanged, while still counting as a
                // change.
                if (IsUseful(flags))
                {
                    record.Flags = MergeFlags(record.Flags, flags);
                    record.IsFlagged = record.IsFlagged || cdfFlagged || !IsClear(flags);
                    changed = true;
                }

                // Notes go only into summary; CompuProVehicleRecord.Notes is not written.
                string notes = FirstText(data, string.Empty, "Notes", "RecordNotes", "Comment", "Comments");
                if (IsUseful(notes))
                {
                    summary = "CDF vehicle notes: " + notes + ".";
                    changed = true;
                }
                return changed;
            }
            catch (Exception ex)
            {
                Logger.Warn("CommonDataFramework vehicle enrichment failed: " + ex.Message);
                return false;
            }
        }

        private static void EnsureApi(string gameDirectory)
        {
            if (_scanned && _apiType != null) return;
            try
            {
                RecordReflection.LoadAssemblyIfPresent(gameDirectory, "CommonDataFramework.dll", "plugins\\LSPDFR\\CommonDataFramework.dll", "plugins\\LSPDFR\\PolicingRedefined\\CommonDataFramework.dll", "plugins\\LSPDFR\\Policing Redefined\\CommonDataFramework.dll");
                // The first candidate type name that resolves wins. A load or lookup exception
                // leaves the API unset, and the finally block marks the scan as done either way.
                _apiType = RecordReflection.FindType("CommonDataFramework.API") ?? RecordReflection.FindType("CommonDataFramework.API.Functions") ?? RecordReflection.FindType("CommonDataFramework.Functions") ?? RecordReflection.FindType("CommonDataFramework.CommonDataAPI");
            }
            catch
            {
                _apiType = null;
            }
            finally
            {
                _scanned = true;
            }
        }

        /// <summary>
        /// Each name is tried on its own: an exception or null result from one moves on to the
        /// next, and a null return means no name produced data.
        /// </summary>
        private static object InvokeFirst(string[] methodNames, object[] args)
        {
            if (_apiType == null || methodNames == null) return null;
            for (int i = 0; i < methodNames.Length; i++)
            {
                try
                {
                    object result = RecordReflection.InvokeStatic(_apiType, methodNames[i], args);
                    if (result != null) return result;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// FirstObject, FirstText and FirstDateText share one rule: alternative member names are
        /// read in order and the first acceptable value wins. The order of names therefore sets
        /// precedence when the API exposes several of them.
        /// </summary>
        private static object FirstObject(object instance, params string[] names)
        {
            if (instance == null || names == null) return null;
            for (int i = 0; i < names.Length; i++)
            {
                object value = RecordReflection.GetMemberValue(instance, names[i]);
                if (value != null) return value;
            }
            return null;
        }

        /// <summary>
        /// A value counts only if IsUseful accepts it, so a member holding Unknown or False is
        /// skipped in favour of the next name.
        /// </summary>
        private static string FirstText(object instance, string fallback, params string[] names)
        {
            if (instance == null || names == null) return fallback;
            for (int i = 0; i < names.Length; i++)
            {
                string value = RecordReflection.Text(RecordReflection.GetMemberValue(instance, names[i]), string.Empty);
                if (IsUseful(value)) return value;
            }
            return fallback;
        }

        private static string FirstDateText(object instance, params string[] names)
        {
            if (instance == null || names == null) return string.Empty;
            for (int i = 0; i < names.Length; i++)
            {
                string value = RecordReflection.DateText(RecordReflection.GetMemberValue(instance, names[i]));
                if (IsUseful(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Prefers a flat owner-name member, and otherwise reads a name from a nested owner object.
        /// </summary>
        private static string FirstOwnerName(object data)
        {
            string direct = FirstText(data, string.Empty, "OwnerName", "RegisteredOwner", "RegisteredOwnerName");
            if (IsUseful(direct)) return direct;
            object owner = FirstObject(data, "Owner", "RegisteredOwner", "VehicleOwner");
            if (owner == null) return string.Empty;
            return FirstText(owner, string.Empty, "FullName", "Name", "DisplayName", "PedName");
        }

        /// <summary>
        /// The field name selects which property to fill. An unknown name or a field that already
        /// holds real data returns false, and written values are trimmed.
        /// </summary>
        private static bool ApplyPedText(CompuProPedRecord record, string fieldName, string value)
        {
            if (record == null || !IsUseful(value)) return false;
            if (fieldName == "FullName" && ShouldReplace(record.FullName)) { record.FullName = value.Trim(); return true; }
            if (fieldName == "DateOfBirth" && ShouldReplace(record.DateOfBirth)) { record.DateOfBirth = value.Trim(); return true; }
            if (fieldName == "Gender" && ShouldReplace(record.Gender)) { record.Gender = value.Trim(); return true; }
            if (fieldName == "Address" && ShouldReplace(record.Address)) { record.Address = value.Trim(); return true; }
            if (fieldName == "LicenseStatus" && ShouldReplace(record.LicenseStatus)) { record.LicenseStatus = value.Trim(); return true; }
            if (fieldName == "LicenseExpiration" && ShouldReplace(record.LicenseExpiration)) { record.LicenseExpiration = value.Trim(); return true; }
            if (fieldName == "WarrantStatus" && ShouldReplace(record.WarrantStatus)) { record.WarrantStatus = value.Trim(); return true; }
            return false;
        }

        private static bool ApplyVehicleText(CompuProVehicleRecord record, string fieldName, string value)
        {
            if (record == null || !IsUseful(value)) return false;
            if (fieldName == "Plate" && ShouldReplace(record.Plate)) { record.Plate = value.Trim(); return true; }
            if (fieldName == "Model" && ShouldReplace(record.Model)) { record.Model = value.Trim(); return true; }
            if (fieldName == "OwnerName" && ShouldReplace(record.OwnerName)) { record.OwnerName = value.Trim(); return true; }
            if (fieldName == "RegistrationStatus" && ShouldReplace(record.RegistrationStatus)) { record.RegistrationStatus = value.Trim(); return true; }
            if (fieldName == "RegistrationExpiration" && ShouldReplace(record.RegistrationExpiration)) { record.RegistrationExpiration = value.Trim(); return true; }
            if (fieldName == "InsuranceStatus" && ShouldReplace(record.InsuranceStatus)) { record.InsuranceStatus = value.Trim(); return true; }
            if (fieldName == "InsuranceExpiration" && ShouldReplace(record.InsuranceExpiration)) { record.InsuranceExpiration = value.Trim(); return true; }
            if (fieldName == "Vin" && ShouldReplace(record.Vin)) { record.Vin = value.Trim(); return true; }
            return false;
        }

        /// <summary>
        /// Placeholder check: anything IsUseful rejects, plus the fixed unknown-person,
        /// unknown-owner, unknown-vehicle and native/limited texts, may be overwritten. For
        /// example, a current FullName of Unknown Person is replaced, while a real name is kept.
        /// </summary>
        private static bool ShouldReplace(string current)
        {
            if (!IsUseful(current)) return true;
            if (current.Equals("Unknown Person", StringComparison.OrdinalIgnoreCase)) return true;
            if (current.Equals("Unknown Owner", StringComparison.OrdinalIgnoreCase)) return true;
            if (current.Equals("Unknown Vehicle", StringComparison.OrdinalIgnoreCase)) return true;
            if (current.Equals("Native / limited", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string FormatAddress(object address)
        {
            if (address == null) return string.Empty;
            string direct = RecordReflection.Text(address, string.Empty);
            // The text is used directly unless it contains the type's full name, which marks a
            // default object-to-string result; in that case the parts are read from members.
            if (IsUseful(direct) && direct.IndexOf(address.GetType().FullName, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return direct;
            }

            string number = FirstText(address, string.Empty, "Number", "StreetNumber", "HouseNumber");
            string street = FirstText(address, string.Empty, "Name", "StreetName", "Street", "Address", "PedAddress");
            string postal = FirstText(address, string.Empty, "PostalCode", "AddressPostal", "Postal", "Code");
            string zone = FirstText(address, string.Empty, "Zone", "ZoneName", "Area", "City");
            string value = string.Empty;
            // Parts join as number, street, #postal and then a comma before the zone, and missing
            // parts are skipped. For example, number 12, street A, postal 7 and zone B give 12 A
            // #7, B, while only street A with zone B gives A, B.
            if (IsUseful(number)) value = number;
            if (IsUseful(street)) value += (value.Length == 0 ? string.Empty : " ") + street;
            if (IsUseful(postal)) value += (value.Length == 0 ? string.Empty : " ") + "#" + postal;
            if (IsUseful(zone)) value += (value.Length == 0 ? string.Empty : ", ") + zone;
            return value;
        }

        /// <summary>
        /// Returns only text that speaks of a warrant or being wanted, so an unrelated status
        /// string yields empty and is never written.
        /// </summary>
        private static string FormatWantedText(object value)
        {
            if (value == null) return string.Empty;
            if (RecordReflection.Bool(value)) return "Active Warrant";
            string text = RecordReflection.Text(value, string.Empty);
            if (!IsUseful(text)) return string.Empty;
            if (text.Equals("False", StringComparison.OrdinalIgnoreCase)) return "No active warrants";
            if (text.IndexOf("wanted", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("warrant", StringComparison.OrdinalIgnoreCase) >= 0) return text;
            return string.Empty;
        }

        private static string FormatLicenseStatus(object value)
        {
            string text = RecordReflection.Text(value, string.Empty);
            if (!IsUseful(text)) return string.Empty;
            if (text.Equals("Valid", StringComparison.OrdinalIgnoreCase)) return "Valid";
            if (text.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return "Expired";
            if (text.Equals("Suspended", StringComparison.OrdinalIgnoreCase)) return "Suspended";
            if (text.Equals("Revoked", StringComparison.OrdinalIgnoreCase)) return "Revoked";
            if (text.Equals("None", StringComparison.OrdinalIgnoreCase)) return "No License";
            return text;
        }

        /// <summary>
        /// Reads a nested Status, State or DocumentStatus member when present, and otherwise the
        /// object itself, then labels the states that are not valid. For example, with the label
        /// Insurance, Expired gives Expired Insurance and None gives No Insurance, while
        /// unrecognised text passes through.
        /// </summary>
        private static string FormatDocumentStatus(object value, string label)
        {
            if (value == null) return string.Empty;
            object state = FirstObject(value, "Status", "State", "DocumentStatus");
            string text = RecordReflection.Text(state ?? value, string.Empty);
            if (!IsUseful(text)) return string.Empty;
            if (text.Equals("Valid", StringComparison.OrdinalIgnoreCase)) return "Valid";
            if (text.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return "Expired " + label;
            if (text.Equals("Revoked", StringComparison.OrdinalIgnoreCase)) return "Revoked " + label;
            if (text.Equals("None", StringComparison.OrdinalIgnoreCase)) return "No " + label;
            return text;
        }

        /// <summary>
        /// Sentences are appended in a fixed order: parole, probation, citations, arrests. A
        /// reflection failure part way keeps the sentences built so far.
        /// </summary>
        private static string BuildPedBackgroundSummary(object data)
        {
            string result = string.Empty;
            try
            {
                if (RecordReflection.Bool(FirstObject(data, "IsOnParole", "OnParole"))) result = AppendSentence(result, "CDF: parole flag present.");
                if (RecordReflection.Bool(FirstObject(data, "IsOnProbation", "OnProbation"))) result = AppendSentence(result, "CDF: probation flag present.");
                string citations = RecordReflection.Text(FirstObject(data, "Citations", "PriorCitations", "CitationHistory"), string.Empty);
                if (IsUseful(citations)) result = AppendSentence(result, "CDF citations: " + citations + ".");
                string arrests = RecordReflection.Text(FirstObject(data, "Arrests", "PriorArrests", "ArrestHistory"), string.Empty);
                if (IsUseful(arrests)) result = AppendSentence(result, "CDF arrests: " + arrests + ".");
            }
            catch { }
            return result;
        }

        /// <summary>
        /// When cdfFlagged is set, a CDF Flag marker is added first, and any flag or status text is
        /// merged after it.
        /// </summary>
        private static string BuildVehicleFlagsSummary(object data, bool cdfFlagged)
        {
            string result = string.Empty;
            try
            {
                if (cdfFlagged) result = MergeFlags(result, "CDF Flag");
                string text = RecordReflection.Text(FirstObject(data, "Flags", "Flag", "Status", "ReturnStatus"), string.Empty);
                if (IsUseful(text)) result = MergeFlags(result, text);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Clear or empty additions never overwrite real flags, and a current value of No flags or
        /// Clear is replaced by the first real flag. For example, Stolen and then CDF Flag give
        /// Stolen, CDF Flag, and adding Stolen again is skipped by a case-insensitive substring
        /// check.
        /// </summary>
        private static string MergeFlags(string current, string addition)
        {
            if (!IsUseful(addition) || IsClear(addition)) return string.IsNullOrWhiteSpace(current) ? "No flags" : current;
            if (string.IsNullOrWhiteSpace(current) || current.Equals("No flags", StringComparison.OrdinalIgnoreCase) || current.Equals("Clear", StringComparison.OrdinalIgnoreCase)) return addition.Trim();
            if (current.IndexOf(addition, StringComparison.OrdinalIgnoreCase) >= 0) return current;
            return current.TrimEnd() + ", " + addition.Trim();
        }

        private static string AppendSentence(string existing, string addition)
        {
            if (string.IsNullOrWhiteSpace(addition)) return existing ?? string.Empty;
            if (string.IsNullOrWhiteSpace(existing)) return addition.Trim();
            return existing.TrimEnd() + " " + addition.Trim();
        }

        /// <summary>
        /// Rejects blank text and a set of placeholder words, compared after trimming and ignoring
        /// case. False is included, so a boolean member read as text never counts as useful.
        /// </summary>
        private static bool IsUseful(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = value.Trim();
            return !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase) && !value.Equals("No lookup loaded", StringComparison.OrdinalIgnoreCase) && !value.Equals("No person selected", StringComparison.OrdinalIgnoreCase) && !value.Equals("N/A", StringComparison.OrdinalIgnoreCase) && !value.Equals("NULL", StringComparison.OrdinalIgnoreCase) && !value.Equals("False", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Active means some mention of active or warrant without a negation. For example, Active
        /// Warrant is true, No active warrants is false because of its No prefix, and Inactive is
        /// false.
        /// </summary>
        private static bool IsActiveWarrant(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && !value.Trim().StartsWith("No ", StringComparison.OrdinalIgnoreCase)
                && value.IndexOf("no active", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("no warrant", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("inactive", StringComparison.OrdinalIgnoreCase) < 0
                && (value.IndexOf("active", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("warrant", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// This is a substring match; "valid" counts only when the text does not contain
        /// "invalid".
        /// </summary>
        private static bool IsClear(string value)
        {
            // For example, No flags and Clear are clear, while Invalid Registration and Stolen are
            // not.
            return string.IsNullOrWhiteSpace(value)
                || value.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0
                || (value.IndexOf("valid", StringComparison.OrdinalIgnoreCase) >= 0 && value.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) < 0)
                || value.IndexOf("no flag", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
