/*
 * Tracks the player's current traffic stop and the active callout, and fills a CompuProCanvasState
 * with linked notes, local person history, visual status and callout details.
 * RefreshTrafficStopSessionContext gathers the pullover suspect, their vehicle and a plate into
 * the _trafficStopSession fields. When the live vehicle gives no usable plate, it falls back to a
 * recent RoadWatch plate read. Callout data comes from GetActiveCalloutSnapshotCached, which
 * reprobes at most once per interval: first CalloutInterface through reflection, then LSPDFR. Each
 * probe records a source text that the settings display reuses. Warrant history entries are picked
 * from a case-insensitive hash of the person's details, so the same person keeps getting the same
 * warrant wording.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using PatrolSuite.CAD.Models;
using Rage;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Providers;
using PatrolSuite.CompuPro.RawCanvas;
using PatrolSuite.Providers.Records;
using PatrolSuite.Utilities;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Returns whether a pullover is in progress and refreshes the session fields to match. If
        /// no pullover is in progress, or the LSPDFR check throws, it clears the session and
        /// returns false. Otherwise it records the suspect and the vehicle they are in, and the
        /// vehicle can supply the plate. A RoadWatch read is consulted only if no usable plate is
        /// held afterwards. Each lookup has its own try block, so a failure in one still lets the
        /// later ones run.
        /// </summary>
        private bool RefreshTrafficStopSessionContext()
        {
            bool active = false;

            try
            {
                active = Functions.IsPlayerPerformingPullover();
            }
            catch
            {
                active = false;
            }

            if (!active)
            {
                ClearTrafficStopSessionContext();
                return false;
            }

            // This must be set before the RoadWatch fallback below, because
            // TryGetRecentRoadWatchTrafficStopPlate returns false while the session is inactive.
            _trafficStopSessionActive = true;

            try
            {
                Ped suspect = Functions.GetPulloverSuspect(Functions.GetCurrentPullover());
                if (SafeEntity.Exists(suspect))
                {
                    _trafficStopSessionSuspect = suspect;

                    try
                    {
                        // Passing false should leave out a vehicle the suspect is only getting
                        // into, so only a vehicle they are actually in is remembered.
                        if (suspect.IsInAnyVehicle(false) && SafeEntity.Exists(suspect.CurrentVehicle))
                        {
                            RememberTrafficStopSessionVehicle(suspect.CurrentVehicle, null);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                string recentPlate;
                string recentVehicleName;

                // A plate already held from the live vehicle takes priority; RoadWatch only fills
                // an empty or unusable one. The vehicle name keeps its earlier value when the read
                // has none.
                if (!IsUsablePlateText(_trafficStopSessionPlate) && TryGetRecentRoadWatchTrafficStopPlate(out recentPlate, out recentVehicleName))
                {
                    _trafficStopSessionPlate = NormalizePlateText(recentPlate);
                    _trafficStopSessionVehicleName = FirstNonEmpty(recentVehicleName, _trafficStopSessionVehicleName, "RoadWatch locked vehicle");
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Resets every session field. Empty strings are used instead of null so the plate and name
        /// checks elsewhere see "no value" without a null case.
        /// </summary>
        private void ClearTrafficStopSessionContext()
        {
            _trafficStopSessionActive = false;
            _trafficStopSessionSuspect = null;
            _trafficStopSessionVehicle = null;
            _trafficStopSessionPlate = string.Empty;
            _trafficStopSessionVehicleName = string.Empty;
        }

        /// <summary>
        /// Stores the vehicle and, when it reports a usable plate, that plate in normalized form.
        /// An unusable plate leaves the previous session plate in place. The display name falls
        /// back in order to the caller's fallbackName, the name already held, and then the generic
        /// label. A missing vehicle changes nothing, and any exception is swallowed.
        /// </summary>
        private void RememberTrafficStopSessionVehicle(Vehicle vehicle, string fallbackName)
        {
            try
            {
                if (!SafeEntity.Exists(vehicle))
                {
                    return;
                }

                _trafficStopSessionVehicle = vehicle;

                string rawPlate = string.Empty;
                try
                {
                    rawPlate = vehicle.LicensePlate;
                }
                catch
                {
                    rawPlate = string.Empty;
                }

                if (IsUsablePlateText(rawPlate))
                {
                    string normalized = NormalizePlateText(rawPlate);
                    if (!string.Equals(_trafficStopSessionPlate, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        _trafficStopSessionPlate = normalized;
                    }
                }

                string displayName = TryGetVehicleDisplayName(vehicle);
                _trafficStopSessionVehicleName = FirstNonEmpty(displayName, fallbackName, _trafficStopSessionVehicleName, "Traffic stop vehicle");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up an identified-person record for the current suspect. It only accepts a record
        /// seen within 20 * 60 * 1000 = 1,200,000 ms of game time, which is 20 minutes. An empty
        /// person record is treated as no match.
        /// </summary>
        private CompuProPedRecord ResolveTrafficStopSessionSubjectRecord()
        {
            try
            {
                if (_context == null || _context.DataStore == null || !SafeEntity.Exists(_trafficStopSessionSuspect))
                {
                    return null;
                }

                CompuProPedRecord record = _context.DataStore.FindRecentIdentifiedPedSession(_trafficStopSessionSuspect, Game.GameTime, 20 * 60 * 1000);
                if (record != null && !IsEmptyPersonRecord(record))
                {
                    // Linking the live ped to the record lets PopulateVisualRecordState later
                    // report "Live ped linked" for it.
                    record.Ped = _trafficStopSessionSuspect;
                    return record;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Picks a plate from the store's six most recent RoadWatch reads. It takes the first
        /// entry, in the order the store returns them, that has a plate, is at most 10 minutes old
        /// in UTC, and is still usable after normalizing. For example, a read 12 minutes old is
        /// skipped and the next one is tried.
        /// </summary>
        private bool TryGetRecentRoadWatchTrafficStopPlate(out string plate, out string vehicleName)
        {
            plate = string.Empty;
            vehicleName = string.Empty;

            try
            {
                if (_context == null || _context.DataStore == null)
                {
                    return false;
                }

                if (!_trafficStopSessionActive)
                {
                    return false;
                }

                List<RoadWatchPlateReadRecord> reads = _context.DataStore.GetRecentRoadWatchPlateReads(6);
                DateTime now = DateTime.UtcNow;

                for (int i = 0; i < reads.Count; i++)
                {
                    RoadWatchPlateReadRecord read = reads[i];
                    if (read == null || string.IsNullOrWhiteSpace(read.Plate))
                    {
                        continue;
                    }

                    // Compares against the read's UTC creation time, not game time. The age limit
                    // here is therefore in real minutes.
                    if ((now - read.CreatedUtc).TotalMinutes > 10.0)
                    {
                        continue;
                    }

                    string normalized = NormalizePlateText(read.Plate);
                    if (!IsUsablePlateText(normalized))
                    {
                        continue;
                    }

                    plate = normalized;
                    vehicleName = FirstNonEmpty(read.VehicleName, "RoadWatch locked vehicle");
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Gives the plate to use for the current stop, or false when no pullover is active. The
        /// plate held in the session comes first, whether it was taken from the live vehicle or
        /// from a RoadWatch read during the refresh. A fresh RoadWatch lookup is the last resort.
        /// </summary>
        private bool TryGetBestTrafficStopSessionPlate(out string plate, out string vehicleName)
        {
            plate = string.Empty;
            vehicleName = string.Empty;

            if (!RefreshTrafficStopSessionContext())
            {
                return false;
            }

            if (IsUsablePlateText(_trafficStopSessionPlate))
            {
                plate = NormalizePlateText(_trafficStopSessionPlate);
                vehicleName = FirstNonEmpty(_trafficStopSessionVehicleName, "Traffic stop vehicle");
                return true;
            }

            string recentPlate;
            string recentVehicleName;
            if (TryGetRecentRoadWatchTrafficStopPlate(out recentPlate, out recentVehicleName))
            {
                plate = NormalizePlateText(recentPlate);
                vehicleName = FirstNonEmpty(recentVehicleName, "RoadWatch locked vehicle");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Puts plate text into one comparable form: trims it, removes spaces, and converts it to
        /// invariant upper case. For example, " ab 12 c " becomes "AB12C". Null or whitespace-only
        /// input gives an empty string. Tabs or other characters inside the text are kept.
        /// </summary>
        private static string NormalizePlateText(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate))
            {
                return string.Empty;
            }

            return plate.Trim().Replace(" ", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Fills the context notes, case files and seized evidence for the record in view, passing
        /// 5 as the count argument to each query. Seized evidence is queried by person and plate
        /// only, with no firearm key. The keys may be empty when no record of that kind is
        /// selected. A failure leaves those state fields as they were.
        /// </summary>
        private void PopulateOfficerNotesAndCaseAttachments(CompuProCanvasState state)
        {
            if (state == null || _context == null || _context.DataStore == null)
            {
                return;
            }

            try
            {
                string personKey;
                string plateKey;
                string firearmKey;
                GetCurrentRecordContextKeys(out personKey, out plateKey, out firearmKey);

                state.ContextOfficerNotes = _context.DataStore.GetOfficerNotesForContext(personKey, plateKey, firearmKey, 5);
                state.ContextCaseAttachments = _context.DataStore.GetCaseFilesForContext(personKey, plateKey, firearmKey, 5);
                state.ContextSeizedEvidence = _context.DataStore.GetSeizedEvidenceForContext(personKey, plateKey, 5);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the person, plate and firearm keys in priority order. The current record context
        /// comes first, then the manual lookup record. The page's own lookup record is used only
        /// while a matching page is active. Each key has its own try block, so an exception
        /// resolving one still lets the others be filled.
        /// </summary>
        private void GetCurrentRecordContextKeys(out string person, out string plate, out string firearm)
        {
            person = string.Empty;
            plate = string.Empty;
            firearm = string.Empty;

            try
            {
                CompuProPedRecord pedRecord = _recordContext.CurrentPerson ?? _manualPedLookupRecord;
                // Only these pages have a ped lookup record worth reading. On other pages the
                // person key stays empty unless the record context or a manual lookup supplies it.
                if (pedRecord == null && (_activePage == "Ped Lookup" || _activePage == "Citation Writer" || _activePage == "Arrest Report"))
                {
                    pedRecord = GetPedLookupRecord();
                }

                if (pedRecord != null && !IsEmptyPersonRecord(pedRecord))
                {
                    person = SafeText(pedRecord.FullName);
                }
            }
            catch
            {
            }

            try
            {
                CompuProVehicleRecord vehicleRecord = _recordContext.CurrentVehicle ?? _manualVehicleLookupRecord;
                if (vehicleRecord == null && (_activePage == "Vehicle Lookup" || _activePage == "Citation Writer"))
                {
                    vehicleRecord = GetVehicleLookupRecord();
                }

                if (IsUsableVehicleRecord(vehicleRecord))
                {
                    plate = SafeText(vehicleRecord.Plate);
                }
            }
            catch
            {
            }

            try
            {
                CompuProFirearmRecord firearmRecord = _recordContext.CurrentFirearm ?? _manualFirearmLookupRecord;
                if (firearmRecord == null && _activePage == "Firearm Search")
                {
                    firearmRecord = GetFirearmLookupRecord();
                }

                // Serials containing the "No firearm" placeholder text are not real serials, so
                // they produce no firearm key.
                if (firearmRecord != null && !string.IsNullOrWhiteSpace(firearmRecord.SerialNumber) && firearmRecord.SerialNumber.IndexOf("No firearm", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    firearm = SafeText(firearmRecord.SerialNumber);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the display-only visual fields. The headshot texture fields are always cleared, on
        /// both the normal path and the exception path. The ped status reads "Live ped linked" only
        /// when the record carries a ped that still exists. The vehicle and firearm class labels
        /// are set outside the try block, so they are written even if the ped step throws.
        /// </summary>
        private void PopulateVisualRecordState(CompuProCanvasState state)
        {
            if (state == null)
            {
                return;
            }

            try
            {
                CompuProPedRecord pedRecord = state.PedRecord;
                Ped ped = pedRecord == null ? null : pedRecord.Ped;

                state.PedHeadshotTextureDictionary = null;
                state.PedHeadshotTextureName = null;
                state.PedVisualStatus = SafeEntity.Exists(ped) ? "Live ped linked" : "Database profile";
            }
            catch
            {
                state.PedHeadshotTextureDictionary = null;
                state.PedHeadshotTextureName = null;
                state.PedVisualStatus = "Database profile";
            }

            state.VehicleVisualClass = GetVehicleClassLabel(state.VehicleRecord);
            state.FirearmVisualClass = GetFirearmClassLabel(state.FirearmRecord);
        }

        /// <summary>
        /// Resets the history summary and entry list, then refills them from
        /// BuildDisplayLocalPersonHistoryEntries. The existing list instance is cleared and reused
        /// rather than replaced. An early return therefore leaves "No local history loaded" with an
        /// empty list, and a failure leaves "Local history unavailable".
        /// </summary>
        private void PopulateLocalPersonHistoryState(CompuProCanvasState state)
        {
            if (state == null)
            {
                return;
            }

            state.LocalPersonHistorySummary = "No local history loaded";
            if (state.LocalPersonHistoryEntries == null)
            {
                state.LocalPersonHistoryEntries = new List<LocalPersonHistoryEntry>();
            }

            state.LocalPersonHistoryEntries.Clear();

            try
            {
                if (state.PedRecord == null || _context == null || _context.DataStore == null)
                {
                    return;
                }

                string displaySummary;
                List<LocalPersonHistoryEntry> displayEntries = BuildDisplayLocalPersonHistoryEntries(state.PedRecord, out displaySummary);

                // An empty summary from the builder is shown as "No local prior history". This
                // keeps the summary line from ever being blank once a ped record is present.
                state.LocalPersonHistorySummary = string.IsNullOrWhiteSpace(displaySummary) ? "No local prior history" : displaySummary;
                for (int i = 0; i < displayEntries.Count; i++)
                {
                    if (displayEntries[i] != null)
                    {
                        state.LocalPersonHistoryEntries.Add(displayEntries[i]);
                    }
                }
            }
            catch
            {
                state.LocalPersonHistorySummary = "Local history unavailable";
                if (state.LocalPersonHistoryEntries != null)
                {
                    state.LocalPersonHistoryEntries.Clear();
                }
            }
        }

        /// <summary>
        /// Merges the stored history profile with a generated warrant entry. When the record's
        /// warrant status is active, the generated warrant entry comes first. The summary then
        /// starts with "Active warrant detail available", and the profile summary is appended only
        /// if it is not a "No generated" or "No local" placeholder. For example, a profile summary
        /// of "2 prior arrests" gives "Active warrant detail available / 2 prior arrests". On any
        /// exception the list is emptied and the summary becomes "Local history unavailable".
        /// </summary>
        private List<LocalPersonHistoryEntry> BuildDisplayLocalPersonHistoryEntries(CompuProPedRecord record, out string summary)
        {
            List<LocalPersonHistoryEntry> outputEntries = new List<LocalPersonHistoryEntry>();
            summary = "No local prior history";

            try
            {
                if (record == null || _context == null || _context.DataStore == null)
                {
                    return outputEntries;
                }

                LocalPersonHistoryProfile profile = _context.DataStore.GetOrCreateLocalPersonHistory(record);
                string baseSummary = profile != null && !string.IsNullOrWhiteSpace(profile.Summary)
                    ? profile.Summary
                    : "No generated background priors";

                if (IsActiveWarrantStatus(record.WarrantStatus))
                {
                    LocalPersonHistoryEntry warrantEntry = BuildGeneratedWarrantHistoryEntry(record);
                    if (warrantEntry != null)
                    {
                        outputEntries.Add(warrantEntry);
                    }

                    summary = "Active warrant detail available";
                    if (!string.IsNullOrWhiteSpace(baseSummary) && baseSummary.IndexOf("No generated", StringComparison.OrdinalIgnoreCase) < 0 && baseSummary.IndexOf("No local", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        summary = summary + " / " + baseSummary;
                    }
                }
                else
                {
                    summary = baseSummary;
                }

                if (profile != null && profile.Entries != null)
                {
                    for (int i = 0; i < profile.Entries.Count; i++)
                    {
                        LocalPersonHistoryEntry entry = profile.Entries[i];
                        if (entry == null)
                        {
                            continue;
                        }

                        // With an active warrant the generated warrant entry replaces stored warrant entries.
                        if (IsWarrantHistoryEntry(entry) && IsActiveWarrantStatus(record.WarrantStatus))
                        {
                            continue;
                        }

                        outputEntries.Add(entry);
                    }
                }
            }
            catch
            {
                summary = "Local history unavailable";
                outputEntries.Clear();
            }

            return outputEntries;
        }

        /// <summary>
        /// Builds one of five warrant descriptions, chosen by hashing the name, date of birth and
        /// warrant status, each with a fallback when empty. The hash is stable and never negative,
        /// so the same person always gets the same variant, and hash % 5 is always 0 to 4. EventUtc
        /// is the time of each call, so only the timestamp changes between calls.
        /// </summary>
        private LocalPersonHistoryEntry BuildGeneratedWarrantHistoryEntry(CompuProPedRecord record)
        {
            if (record == null)
            {
                return null;
            }

            string name = FirstNonEmpty(record.FullName, "Unknown Person");
            string seed = name + "|" + FirstNonEmpty(record.DateOfBirth, "NO-DOB") + "|" + FirstNonEmpty(record.WarrantStatus, "Active Warrant");
            int hash = StableLocalHash(seed);
            int mode = hash % 5;

            string title;
            string detail;
            string outcome;

            if (mode == 0)
            {
                title = "Active Warrant - Failure to Appear";
                detail = "Bench warrant issued after a missed court appearance on a prior traffic or misdemeanor matter. Verify through dispatch/provider records before enforcement.";
                outcome = "FTA / Court appearance required";
            }
            else if (mode == 1)
            {
                title = "Active Warrant - Probation Violation";
                detail = "Warrant entry indicates a possible probation compliance violation. Subject may require transport for court/probation review.";
                outcome = "Probation review hold";
            }
            else if (mode == 2)
            {
                title = "Active Warrant - Unpaid Fines";
                detail = "Court compliance warrant connected to unpaid fines, fees, or incomplete court-ordered requirements.";
                outcome = "Compliance warrant";
            }
            else if (mode == 3)
            {
                title = "Active Warrant - Misdemeanor Case";
                detail = "Active warrant connected to an unresolved misdemeanor case in local records. Confirm the pickup status before arrest.";
                outcome = "Misdemeanor warrant";
            }
            else
            {
                title = "Active Warrant - Officer Safety Advisory";
                detail = "Provider/local warrant flag includes an officer-safety advisory. Approach with caution and verify the warrant hit before transport.";
                outcome = "Warrant / officer safety";
            }

            return new LocalPersonHistoryEntry
            {
                EventUtc = DateTime.UtcNow,
                Category = "Active Warrant",
                Title = title,
                Detail = detail,
                Outcome = outcome
            };
        }

        /// <summary>
        /// Classifies a free-text warrant status. Any negative phrase wins, including "clear"
        /// anywhere in the text, so "Warrant cleared" is inactive. Otherwise the text is active if
        /// it contains "warrant" or "wanted", or is exactly "active" in any case. For example,
        /// "ACTIVE WARRANT" and "Wanted" are active, while "Active - misc" is not. Null or blank
        /// input is inactive.
        /// </summary>
        private static bool IsActiveWarrantStatus(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.Trim();
            // Negative phrases are checked before positive ones, so "No active warrant", "No
            // warrants" and "Warrant: none" count as inactive even though they contain "warrant".
            if (normalized.IndexOf("no active", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (normalized.IndexOf("no warrant", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (normalized.IndexOf("none", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (normalized.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            return normalized.IndexOf("warrant", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("wanted", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.Equals("active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins category, title, detail and outcome, with null parts treated as empty. It then
        /// matches "warrant", "failure to appear" or "FTA" anywhere in the text, ignoring case.
        /// This is how stored warrant entries are recognised and hidden when a generated warrant
        /// entry replaces them.
        /// </summary>
        private static bool IsWarrantHistoryEntry(LocalPersonHistoryEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            string text = (entry.Category ?? string.Empty) + " " + (entry.Title ?? string.Empty) + " " + (entry.Detail ?? string.Empty) + " " + (entry.Outcome ?? string.Empty);
            return text.IndexOf("warrant", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("failure to appear", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("FTA", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Computes a case-insensitive 31-multiplier string hash starting at 23, with unchecked
        /// wrap-around. It does not rely on string.GetHashCode, so the result is reproducible. For
        /// example, "A" gives 23 * 31 + 65 = 778, and 778 % 5 = 3. Null or an empty string returns
        /// 23.
        /// </summary>
        private static int StableLocalHash(string value)
        {
            unchecked
            {
                int hash = 23;
                if (value == null)
                {
                    return hash;
                }
                for (int i = 0; i < value.Length; i++)
                {
                    hash = (hash * 31) + char.ToUpperInvariant(value[i]);
                }
                // Negating int.MinValue overflows back to int.MinValue, so it is mapped to
                // int.MaxValue first. Without this step the result could still be negative, and
                // the % 5 in the caller could produce a negative mode.
                if (hash == int.MinValue)
                {
                    hash = int.MaxValue;
                }
                if (hash < 0)
                {
                    hash = -hash;
                }
                return hash;
            }
        }

        /// <summary>
        /// Writes placeholder values for every callout field, then overwrites them from the cached
        /// snapshot when one exists. The description falls back to the callout name, and the unit
        /// falls back to the configured officer callsign.
        /// </summary>
        private void PopulateActiveCalloutState(CompuProCanvasState state)
        {
            if (state == null)
            {
                return;
            }

            state.ActiveCalloutAvailable = false;
            state.ActiveCalloutName = "No active callout";
            state.ActiveCalloutStatus = "Unavailable";
            state.ActiveCalloutSource = GetCalloutSourceStatusForSettings();
            state.ActiveCalloutLocation = "Unknown";
            state.ActiveCalloutArea = "Unknown";
            state.ActiveCalloutPriority = "Unknown";
            state.ActiveCalloutAgency = "Unknown";
            state.ActiveCalloutDistance = "Unknown";
            state.ActiveCalloutDescription = string.Empty;
            state.ActiveCalloutAdvisory = string.Empty;
            state.ActiveCalloutUnit = _context.Config.PatrolLinkCad.OfficerCallsign;

            // The first source text is read before this call, which may probe and update
            // _lastActiveCalloutSourceText. Both branches below therefore read the source again
            // after the probe.
            ActiveCalloutSnapshot snapshot = GetActiveCalloutSnapshotCached();
            if (snapshot == null)
            {
                state.ActiveCalloutSource = GetCalloutSourceStatusForSettings();
                return;
            }

            state.ActiveCalloutAvailable = snapshot.Available;
            state.ActiveCalloutName = FirstNonEmpty(snapshot.Name, "Active Callout");
            state.ActiveCalloutStatus = FirstNonEmpty(snapshot.Status, "Active");
            state.ActiveCalloutSource = FirstNonEmpty(snapshot.Source, GetCalloutSourceStatusForSettings());
            state.ActiveCalloutLocation = FirstNonEmpty(snapshot.Location, "Unknown");
            state.ActiveCalloutArea = FirstNonEmpty(snapshot.Area, "Unknown");
            state.ActiveCalloutPriority = FirstNonEmpty(snapshot.Priority, "Unknown");
            state.ActiveCalloutAgency = FirstNonEmpty(snapshot.Agency, "Unknown");
            state.ActiveCalloutDistance = FirstNonEmpty(snapshot.Distance, "Unknown");
            state.ActiveCalloutDescription = FirstNonEmpty(snapshot.Description, state.ActiveCalloutName);
            state.ActiveCalloutAdvisory = FirstNonEmpty(snapshot.Advisory, "No advisory attached.");
            state.ActiveCalloutUnit = FirstNonEmpty(snapshot.Unit, _context.Config.PatrolLinkCad.OfficerCallsign);
        }

        /// <summary>
        /// Returns the last snapshot while the game time is still within
        /// ActiveCalloutProbeIntervalMs of the last probe. A null "no callout" result is cached the
        /// same way. If game time is lower than the stored probe time, for example after a reset,
        /// the check fails and a fresh probe runs immediately.
        /// </summary>
        private ActiveCalloutSnapshot GetActiveCalloutSnapshotCached()
        {
            uint gameTime = Game.GameTime;
            if (_activeCalloutProbeComplete && gameTime >= _lastActiveCalloutProbeTime && gameTime - _lastActiveCalloutProbeTime < ActiveCalloutProbeIntervalMs)
            {
                return _activeCalloutSnapshot;
            }

            _activeCalloutSnapshot = ProbeActiveCalloutSnapshot();
            _lastActiveCalloutProbeTime = gameTime;
            _activeCalloutProbeComplete = true;
            return _activeCalloutSnapshot;
        }

        /// <summary>
        /// Tries CalloutInterface first and LSPDFR second, and returns the first snapshot found. It
        /// records a matching source text for GetCalloutSourceStatusForSettings to show. When
        /// neither source has a callout, it returns null. The text then reports whether the
        /// CalloutInterface bridge is at least present.
        /// </summary>
        private ActiveCalloutSnapshot ProbeActiveCalloutSnapshot()
        {
            ActiveCalloutSnapshot snapshot;

            if (TryBuildCalloutInterfaceSnapshot(out snapshot))
            {
                _lastActiveCalloutSourceText = "CalloutInterface active incident";
                return snapshot;
            }

            if (TryBuildLspdfrCalloutSnapshot(out snapshot))
            {
                _lastActiveCalloutSourceText = "Native / LSPDFR active callout";
                return snapshot;
            }

            _lastActiveCalloutSourceText = _context != null && _context.Providers != null && _context.Providers.CalloutBridgeAvailable
                ? "CalloutInterface detected / no active incident"
                : "Native / LSPDFR / no active callout";
            return null;
        }


        /// <summary>
        /// Reads CalloutInterface's incident list through reflection. The path runs from the static
        /// "instance" field of CalloutInterface.CalloutInterface to terminal,
        /// IncidentViewController, Model and Items. If any step is missing, the method returns
        /// false, and the LSPDFR path is tried instead. Exceptions anywhere also give false.
        /// </summary>
        private bool TryBuildCalloutInterfaceSnapshot(out ActiveCalloutSnapshot snapshot)
        {
            snapshot = null;

            try
            {
                System.Reflection.Assembly calloutInterfaceAssembly = FindLoadedAssembly("CalloutInterface");
                if (calloutInterfaceAssembly == null)
                {
                    return false;
                }

                Type mainType = calloutInterfaceAssembly.GetType("CalloutInterface.CalloutInterface", false);
                if (mainType == null)
                {
                    return false;
                }

                object instance = GetStaticFieldValue(mainType, "instance");
                if (instance == null)
                {
                    return false;
                }

                object terminal = GetAnyMemberValue(instance, "terminal");
                if (terminal == null)
                {
                    return false;
                }

                object controller = GetAnyMemberValue(terminal, "IncidentViewController");
                if (controller == null)
                {
                    return false;
                }

                object model = GetAnyMemberValue(controller, "Model");
                if (model == null)
                {
                    return false;
                }

                object itemsObject = GetAnyMemberValue(model, "Items");
                System.Collections.IEnumerable enumerable = itemsObject as System.Collections.IEnumerable;
                if (enumerable == null)
                {
                    return false;
                }

                object selectedIncident = null;
                int selectedScore = int.MaxValue;
                DateTime selectedTime = DateTime.MinValue;

                foreach (object incident in enumerable)
                {
                    if (incident == null)
                    {
                        continue;
                    }

                    string status = GetAnyStringMember(incident, "Status");
                    int score = GetCalloutInterfaceIncidentScore(status);

                    // Closed and Invalid incidents score 999 and are skipped. Unknown or blank
                    // statuses score 50 and can still be chosen, but only if nothing better
                    // exists.
                    if (score >= 900)
                    {
                        continue;
                    }

                    DateTime lastUpdated;
                    if (!TryGetDateTimeMember(incident, "LastUpdated", out lastUpdated))
                    {
                        lastUpdated = DateTime.MinValue;
                    }

                    // The lowest score wins, and a tie goes to the later LastUpdated. For example,
                    // an Accepted incident (score 0) beats an Open one (score 3) even if the Open
                    // one is newer. An incident without a readable LastUpdated counts as
                    // DateTime.MinValue, so it loses ties to dated ones.
                    if (selectedIncident == null || score < selectedScore || (score == selectedScore && lastUpdated > selectedTime))
                    {
                        selectedIncident = incident;
                        selectedScore = score;
                        selectedTime = lastUpdated;
                    }
                }

                if (selectedIncident == null)
                {
                    return false;
                }

                snapshot = BuildSnapshotFromCalloutInterfaceIncident(selectedIncident);
                return snapshot != null;
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Maps the incident's members into a snapshot, with each field using the listed fallbacks
        /// in order. The advisory is the summary of the last incident messages. If the incident has
        /// a Callout object with a non-zero position, that position fills Location and Area only
        /// where they are still "Unknown". Distance is always computed from that position.
        /// </summary>
        private ActiveCalloutSnapshot BuildSnapshotFromCalloutInterfaceIncident(object incident)
        {
            if (incident == null)
            {
                return null;
            }

            ActiveCalloutSnapshot snapshot = new ActiveCalloutSnapshot();
            snapshot.Available = true;
            snapshot.Source = "CalloutInterface";
            snapshot.Status = FirstNonEmpty(GetAnyStringMember(incident, "Status"), "Active");
            snapshot.Name = FirstNonEmpty(GetAnyStringMember(incident, "FriendlyName"), GetAnyStringMember(incident, "Description"), "Active Callout");
            snapshot.Priority = FirstNonEmpty(GetAnyStringMember(incident, "Priority"), "Unknown");
            snapshot.Agency = FirstNonEmpty(GetAnyStringMember(incident, "Agency"), GetCurrentAgencyName(), "Unknown");
            snapshot.Unit = FirstNonEmpty(GetAnyStringMember(incident, "Unit"), _context.Config.PatrolLinkCad.OfficerCallsign);
            snapshot.Location = FirstNonEmpty(GetAnyStringMember(incident, "Address"), "Unknown");
            snapshot.Area = FirstNonEmpty(GetAnyStringMember(incident, "Area"), GetAnyStringMember(incident, "County"), "Unknown");
            snapshot.Description = FirstNonEmpty(GetAnyStringMember(incident, "Description"), snapshot.Name);
            snapshot.Advisory = FirstNonEmpty(BuildCalloutInterfaceMessageSummary(GetAnyMemberValue(incident, "Messages")), "No advisory attached.");
            snapshot.Distance = "Unknown";

            object calloutObject = GetAnyMemberValue(incident, "Callout");
            if (calloutObject != null)
            {
                snapshot.Description = FirstNonEmpty(
                    snapshot.Description,
                    GetStringProperty(calloutObject, "CalloutMessage"),
                    GetStringProperty(calloutObject, "FriendlyName"));

                snapshot.Advisory = FirstNonEmpty(
                    snapshot.Advisory,
                    GetStringProperty(calloutObject, "CalloutAdvisory"),
                    "No advisory attached.");

                Vector3 position;
                if (TryGetVector3AnyMember(calloutObject, "CalloutPosition", out position) ||
                    TryGetVector3AnyMember(calloutObject, "Position", out position))
                {
                    // A position within 0.01 of the origin on every axis is treated as unset. This
                    // avoids labelling a callout with the streets around world zero.
                    if (Math.Abs(position.X) > 0.01f || Math.Abs(position.Y) > 0.01f || Math.Abs(position.Z) > 0.01f)
                    {
                        if (string.IsNullOrWhiteSpace(snapshot.Location) || snapshot.Location == "Unknown")
                        {
                            snapshot.Location = GetStreetText(position);
                        }
                        if (string.IsNullOrWhiteSpace(snapshot.Area) || snapshot.Area == "Unknown")
                        {
                            snapshot.Area = GetAreaText(position);
                        }
                        snapshot.Distance = GetDistanceText(position);
                    }
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Builds a snapshot from the current LSPDFR callout handle. When the handle exists but no
        /// callout object can be taken from it, it still returns true with a generic snapshot. An
        /// accepted LSPDFR callout is therefore shown as available even without its details.
        /// Location, area and distance are filled only from a non-zero position.
        /// </summary>
        private bool TryBuildLspdfrCalloutSnapshot(out ActiveCalloutSnapshot snapshot)
        {
            snapshot = null;

            object calloutHandle = GetCurrentLspdfrCalloutHandle();
            if (calloutHandle == null)
            {
                return false;
            }

            object callout = ExtractCalloutObject(calloutHandle);
            if (callout == null)
            {
                snapshot = new ActiveCalloutSnapshot();
                snapshot.Available = true;
                snapshot.Source = "Native / LSPDFR";
                snapshot.Name = "Active LSPDFR callout";
                snapshot.Status = GetCalloutAcceptanceStatus(calloutHandle);
                snapshot.Priority = "Unknown";
                snapshot.Agency = FirstNonEmpty(GetCurrentAgencyName(), "Unknown");
                snapshot.Location = "Unknown";
                snapshot.Area = "Unknown";
                snapshot.Distance = "Unknown";
                snapshot.Description = "LSPDFR reported an active callout handle, but detailed callout properties were unavailable.";
                snapshot.Advisory = "No advisory attached.";
                snapshot.Unit = _context.Config.PatrolLinkCad.OfficerCallsign;
                return true;
            }

            snapshot = new ActiveCalloutSnapshot();
            snapshot.Available = true;
            snapshot.Source = "Native / LSPDFR";
            snapshot.Status = GetCalloutAcceptanceStatus(calloutHandle);
            snapshot.Name = FirstNonEmpty(
                GetStringProperty(callout, "FriendlyName"),
                GetStringProperty(callout, "CalloutName"),
                "Active Callout");
            snapshot.Description = FirstNonEmpty(
                GetStringProperty(callout, "CalloutMessage"),
                GetStringProperty(callout, "Message"),
                snapshot.Name);
            snapshot.Advisory = FirstNonEmpty(
                GetStringProperty(callout, "CalloutAdvisory"),
                GetStringProperty(callout, "Advisory"),
                "No advisory attached.");
            snapshot.Priority = FirstNonEmpty(GetStringProperty(callout, "Priority"), "Unknown");
            snapshot.Agency = FirstNonEmpty(GetStringProperty(callout, "Agency"), GetCurrentAgencyName(), "Unknown");
            snapshot.Unit = _context.Config.PatrolLinkCad.OfficerCallsign;
            snapshot.Location = "Unknown";
            snapshot.Area = "Unknown";
            snapshot.Distance = "Unknown";

            Vector3 position;
            if (TryGetVector3Property(callout, "CalloutPosition", out position) ||
                TryGetVector3Property(callout, "Position", out position))
            {
                if (Math.Abs(position.X) > 0.01f || Math.Abs(position.Y) > 0.01f || Math.Abs(position.Z) > 0.01f)
                {
                    snapshot.Location = GetStreetText(position);
                    snapshot.Area = GetAreaText(position);
                    snapshot.Distance = GetDistanceText(position);
                }
            }

            return true;
        }

        /// <summary>
        /// Prefers the text recorded by the last probe and treats "Unavailable" as not set.
        /// Otherwise it reports whether the CalloutInterface bridge is available, or falls back to
        /// "Native / LSPDFR".
        /// </summary>
        private string GetCalloutSourceStatusForSettings()
        {
            if (!string.IsNullOrWhiteSpace(_lastActiveCalloutSourceText) && _lastActiveCalloutSourceText != "Unavailable")
            {
                return _lastActiveCalloutSourceText;
            }

            if (_context != null && _context.Providers != null && _context.Providers.CalloutBridgeAvailable)
            {
                return "CalloutInterface detected";
            }

            return "Native / LSPDFR";
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name matches, ignoring case. An assembly
        /// whose GetName throws is skipped rather than stopping the search.
        /// </summary>
        private static System.Reflection.Assembly FindLoadedAssembly(string simpleName)
        {
            if (string.IsNullOrWhiteSpace(simpleName))
            {
                return null;
            }

            try
            {
                System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    System.Reflection.Assembly assembly = assemblies[i];
                    if (assembly == null)
                    {
                        continue;
                    }

                    System.Reflection.AssemblyName name = null;
                    try
                    {
                        name = assembly.GetName();
                    }
                    catch
                    {
                        name = null;
                    }

                    if (name != null && string.Equals(name.Name, simpleName, StringComparison.OrdinalIgnoreCase))
                    {
                        return assembly;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reads a public or non-public static field. It returns null when the field is missing or
        /// reading it throws.
        /// </summary>
        private static object GetStaticFieldValue(Type type, string name)
        {
            if (type == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                System.Reflection.FieldInfo field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                return field == null ? null : field.GetValue(null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, trying an instance property and
        /// then a field of the given name at each level. The walk is needed because NonPublic
        /// binding on a derived type does not return private members declared on a base class.
        /// Indexed properties are ignored. A getter that throws falls through to the field at the
        /// same level and then to the base type. The method returns null when nothing matches.
        /// </summary>
        private static object GetAnyMemberValue(object target, string name)
        {
            if (target == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            Type type = target.GetType();
            while (type != null)
            {
                try
                {
                    System.Reflection.PropertyInfo property = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (property != null && property.GetIndexParameters().Length == 0)
                    {
                        return property.GetValue(target, null);
                    }
                }
                catch
                {
                }

                try
                {
                    System.Reflection.FieldInfo field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (field != null)
                    {
                        return field.GetValue(target);
                    }
                }
                catch
                {
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Turns the member's value into text with ToString, so an enum status gives its name. Null
        /// or whitespace-only results come back as an empty string.
        /// </summary>
        private static string GetAnyStringMember(object target, string name)
        {
            object value = GetAnyMemberValue(target, name);
            if (value == null)
            {
                return string.Empty;
            }

            string text = value.ToString();
            return string.IsNullOrWhiteSpace(text) ? string.Empty : text;
        }

        /// <summary>
        /// Only a boxed DateTime counts. A nullable DateTime that holds a value also boxes to
        /// DateTime, but a string is not parsed, so the method returns false.
        /// </summary>
        private static bool TryGetDateTimeMember(object target, string name, out DateTime value)
        {
            value = DateTime.MinValue;
            object raw = GetAnyMemberValue(target, name);
            if (raw is DateTime)
            {
                value = (DateTime)raw;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts only a boxed Vector3. Otherwise value stays Vector3.Zero, which callers already
        /// treat as "no position".
        /// </summary>
        private static bool TryGetVector3AnyMember(object target, string name, out Vector3 value)
        {
            value = Vector3.Zero;
            object raw = GetAnyMemberValue(target, name);
            if (raw is Vector3)
            {
                value = (Vector3)raw;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ranks CalloutInterface statuses, with exact matches ignoring case. Accepted is 0, Active
        /// 1, New 2 and Open 3. Closed and Invalid are 999, which the caller skips because it is
        /// 900 or more. Blank or any other status is 50.
        /// </summary>
        private static int GetCalloutInterfaceIncidentScore(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return 50;
            }

            if (string.Equals(status, "Closed", StringComparison.OrdinalIgnoreCase))
            {
                return 999;
            }

            if (string.Equals(status, "Invalid", StringComparison.OrdinalIgnoreCase))
            {
                return 999;
            }

            if (string.Equals(status, "Accepted", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(status, "New", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (string.Equals(status, "Open", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            return 50;
        }

        /// <summary>
        /// Collects the message texts, dropping null, blank and "------" separator lines, and keeps
        /// only the last three. For example, messages A, B, C, D and E give "C  |  D  |  E". When
        /// no message remains, it returns an empty string so the caller's "No advisory attached."
        /// fallback applies.
        /// </summary>
        private static string BuildCalloutInterfaceMessageSummary(object messagesObject)
        {
            System.Collections.IEnumerable enumerable = messagesObject as System.Collections.IEnumerable;
            if (enumerable == null)
            {
                return string.Empty;
            }

            List<string> messages = new List<string>();
            foreach (object item in enumerable)
            {
                if (item == null)
                {
                    continue;
                }

                string text = item.ToString();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (text.StartsWith("------", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                messages.Add(text.Trim());
                // Removing from the front after each add keeps a sliding window of the newest
                // three, without counting the messages in advance.
                while (messages.Count > 3)
                {
                    messages.RemoveAt(0);
                }
            }

            if (messages.Count == 0)
            {
                return string.Empty;
            }

            return string.Join("  |  ", messages.ToArray());
        }
    }
}
