/*
 * Builds the citation and arrest report records of the CAD controller and fills the report-builder
 * part of the canvas state. Report notes come from BuildLinkedReportNotes, which joins the officer
 * narrative with whatever callout, vehicle, person, firearm and seized-evidence context is
 * present. RoadWatch evidence for a citation is found through a fallback chain. It tries a direct
 * data-store lookup per candidate plate, then the recent evidence list, then recent plate reads
 * turned into an in-memory evidence record. Submitting writes one data-store record per selected
 * offense or charge, then clears the builder fields and switches to the person's Priors tab. The
 * on-screen selection list merges repeated picks into "xN" entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PatrolSuite.CompuPro.RawCanvas;
using PatrolSuite.Data;
using PatrolSuite.Data.Models;
using PatrolSuite.Providers.Records;
using PatrolSuite.Utilities;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Starts with the trimmed narrative, then appends labeled segments in a fixed order:
        /// callout, vehicle, person, firearm, seized evidence. Each source sits in its own try with
        /// an empty catch, so an exception from one source only drops that segment. Example:
        /// narrative "  Speeding  " plus vehicle plate ABC123 with no model and provider "X" gives
        /// "Speeding | Linked Vehicle: ABC123 / Unknown Vehicle / X".
        /// </summary>
        private string BuildLinkedReportNotes(string narrative, string reportType)
        {
            StringBuilder notes = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(narrative))
            {
                notes.Append(narrative.Trim());
            }

            try
            {
                ActiveCalloutSnapshot callout = GetActiveCalloutSnapshotCached();
                // The callout is linked only when the snapshot reports Available. Each missing
                // field is replaced by a placeholder, so the segment always has four
                // slash-separated parts.
                if (callout != null && callout.Available)
                {
                    AppendLinkedNote(notes, "Linked Callout", FirstNonEmpty(callout.Name, "Active Callout") + " / " + FirstNonEmpty(callout.Status, "Active") + " / " + FirstNonEmpty(callout.Location, "Unknown Location") + " / " + FirstNonEmpty(callout.Source, "Unknown Source"));
                }
            }
            catch
            {
            }

            try
            {
                // Vehicle preference is the record-context vehicle, then the manual lookup record.
                // GetVehicleLookupRecord is called only when both are null and an active lookup
                // hit exists.
                CompuProVehicleRecord vehicle = _recordContext.CurrentVehicle ?? _manualVehicleLookupRecord;
                if (vehicle == null && _activeVehicleLookupHit != null)
                {
                    vehicle = GetVehicleLookupRecord();
                }

                // A plate containing "No vehicle" is treated as placeholder text and is not
                // linked.
                if (vehicle != null && !string.IsNullOrWhiteSpace(vehicle.Plate) && vehicle.Plate.IndexOf("No vehicle", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    AppendLinkedNote(notes, "Linked Vehicle", vehicle.Plate + " / " + FirstNonEmpty(vehicle.Model, "Unknown Vehicle") + " / " + FirstNonEmpty(vehicle.ProviderName, "Unknown Source"));
                }
            }
            catch
            {
            }

            try
            {
                // Unlike the vehicle, the person has no third fallback here. Only the
                // record-context person and the manual lookup record are tried.
                CompuProPedRecord person = _recordContext.CurrentPerson ?? _manualPedLookupRecord;
                if (person != null && !string.IsNullOrWhiteSpace(person.FullName) && person.FullName.IndexOf("No person", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    AppendLinkedNote(notes, "Linked Person", person.FullName + " / " + FirstNonEmpty(person.ProviderName, "Unknown Source"));
                }
            }
            catch
            {
            }

            try
            {
                CompuProFirearmRecord firearm = _recordContext.CurrentFirearm ?? _manualFirearmLookupRecord;
                // A firearm is linked whenever it has a serial number; status and provider fall
                // back to placeholders.
                if (firearm != null && !string.IsNullOrWhiteSpace(firearm.SerialNumber))
                {
                    AppendLinkedNote(notes, "Linked Firearm", firearm.SerialNumber + " / " + FirstNonEmpty(firearm.Status, "Unknown") + " / " + FirstNonEmpty(firearm.ProviderName, "Unknown Source"));
                }
            }
            catch
            {
            }

            try
            {
                // The summary builder is called with 4 and 240 here, whereas the on-screen preview
                // in BuildReportBuilderState uses 3 and 160.
                string evidenceSummary = BuildContextSeizedEvidenceSummary(4, 240);
                if (!string.IsNullOrWhiteSpace(evidenceSummary))
                {
                    AppendLinkedNote(notes, "Linked Seized Evidence", evidenceSummary);
                }
            }
            catch
            {
            }

            // The length is zero only when the narrative was blank and no linked segment was
            // appended. In that case the report type is named in a fixed sentence, for example
            // "Citation created from CompuPro without additional narrative.".
            return notes.Length == 0 ? reportType + " created from CompuPro without additional narrative." : notes.ToString();
        }

        /// <summary>
        /// Null builders and blank values are ignored. The " | " separator is written only when the
        /// builder already has content, so the first segment never starts with it. The value is
        /// trimmed; the label is written as given.
        /// </summary>
        private static void AppendLinkedNote(StringBuilder builder, string label, string value)
        {
            if (builder == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (builder.Length > 0)
            {
                builder.Append(" | ");
            }

            builder.Append(label);
            builder.Append(": ");
            builder.Append(value.Trim());
        }

        /// <summary>
        /// Checks three signals in order: the active records provider's name, the provider status
        /// text, then the configured preferred provider. The status-text check has its own try, so
        /// a failure there falls through to the config check. Any other exception returns false.
        /// </summary>
        private bool IsPolicingRedefinedProviderActive()
        {
            try
            {
                if (_context == null || _context.Providers == null)
                {
                    return false;
                }

                if (_context.Providers.RecordsProvider != null && IsPolicingRedefinedText(_context.Providers.RecordsProvider.Name))
                {
                    return true;
                }

                try
                {
                    if (IsPolicingRedefinedText(_context.Providers.GetRecordsProviderStatusText()))
                    {
                        return true;
                    }
                }
                catch
                {
                }

                // A missing Config or Integrations gives null, which IsPolicingRedefinedText
                // rejects. The preferred-provider match counts only if
                // PolicingRedefinedRecordsAvailable is also true.
                string preferred = _context.Config == null || _context.Config.Integrations == null ? null : _context.Config.Integrations.PreferredProvider;
                return IsPolicingRedefinedText(preferred) && _context.Providers.PolicingRedefinedRecordsAvailable;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matching removes spaces, underscores and hyphens and lowercases the text. It then
        /// accepts any string containing "policingredefined" or exactly equal to "pr". Examples:
        /// "Policing_Redefined v2" becomes "policingredefinedv2" and matches; "P-R" becomes "pr"
        /// and matches; "PRX" does not match.
        /// </summary>
        private static bool IsPolicingRedefinedText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string clean = value.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
            return clean.IndexOf("policingredefined", StringComparison.OrdinalIgnoreCase) >= 0 || clean == "pr";
        }

        /// <summary>
        /// Passes the note through CleanRuntimeString with 600 before use, and does so again after
        /// joining. A blank result is dropped. The first note becomes the whole text; later notes
        /// are space-joined onto the trimmed existing text.
        /// </summary>
        private void AppendCitationNarrative(string note)
        {
            note = CleanRuntimeString(note, 600);
            if (string.IsNullOrWhiteSpace(note))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_citationNotes))
            {
                _citationNotes = note;
            }
            else
            {
                // This is a case-insensitive substring test. Attaching the same evidence twice, or
                // a note already contained in earlier text, leaves _citationNotes unchanged.
                if (_citationNotes.IndexOf(note, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return;
                }

                string combined = _citationNotes.Trim();
                combined += " " + note;
                _citationNotes = CleanRuntimeString(combined, 600);
            }
        }

        /// <summary>
        /// Formats one evidence record as a single narrative line, filling placeholders for missing
        /// fields. Title is preferred over EvidenceType. Example: Title null, EvidenceType "Speed",
        /// Plate "ABC123", Detail "Flagged stolen." and no source gives "RoadWatch evidence
        /// attached: Speed. Plate ABC123. Flagged stolen. Source: RoadWatch. Time: 14:05.".
        /// </summary>
        private string BuildRoadWatchEvidenceNarrative(RoadWatchEvidenceRecord evidence)
        {
            if (evidence == null)
            {
                return string.Empty;
            }

            string type = FirstNonEmpty(evidence.Title, evidence.EvidenceType, "RoadWatch evidence");
            string detail = FirstNonEmpty(evidence.Detail, "No additional detail recorded");
            string source = FirstNonEmpty(evidence.Source, "RoadWatch");
            string plate = FirstNonEmpty(evidence.Plate, "unknown plate");
            // DateTime.MinValue is read as "no timestamp". Any other value is converted to local
            // time and shown as hours and minutes.
            string time = evidence.CreatedUtc == DateTime.MinValue ? "unknown time" : evidence.CreatedUtc.ToLocalTime().ToString("HH:mm");
            return "RoadWatch evidence attached: " + type + ". Plate " + plate + ". " + detail + " Source: " + source + ". Time: " + time + ".";
        }

        /// <summary>
        /// Reports its outcome only through _lastCadStatus and never lets an exception escape.
        /// Vehicle and person use the full fallback chain, including the lookup getters. The plate
        /// chosen by GetReportPlateForCitation becomes the first candidate.
        /// </summary>
        private void AttachLatestRoadWatchEvidenceToCitation()
        {
            try
            {
                if (_context == null || _context.DataStore == null)
                {
                    _lastCadStatus = "Evidence store unavailable.";
                    return;
                }

                CompuProVehicleRecord vehicle = _recordContext.CurrentVehicle ?? _manualVehicleLookupRecord ?? GetVehicleLookupRecord();
                CompuProPedRecord person = _recordContext.CurrentPerson ?? _manualPedLookupRecord ?? GetPedLookupRecord();
                string preferredPlate = GetReportPlateForCitation(person, vehicle);

                // Null here means no candidate matched the store and neither recent list had any
                // entry with usable plate text.
                RoadWatchEvidenceRecord evidence = ResolveRoadWatchEvidenceForCitation(preferredPlate);
                if (evidence == null)
                {
                    _lastCadStatus = "No matching RoadWatch/Plate Reader evidence found. Lock/read the plate first.";
                    return;
                }

                string note = BuildRoadWatchEvidenceNarrative(evidence);
                AppendCitationNarrative(note);
                _lastCadStatus = "Attached RoadWatch evidence narrative to citation notes.";
            }
            catch
            {
                _lastCadStatus = "Evidence attach failed.";
            }
        }

        /// <summary>
        /// Every candidate plate is tried against the store's best-match lookup before any
        /// recent-list scan. Stored evidence for, say, the second candidate therefore wins over a
        /// recent entry matching the first. Exceptions end the chain with null.
        /// </summary>
        private RoadWatchEvidenceRecord ResolveRoadWatchEvidenceForCitation(string preferredPlate)
        {
            try
            {
                if (_context == null || _context.DataStore == null)
                {
                    return null;
                }

                List<string> candidatePlates = BuildRoadWatchEvidenceCandidatePlates(preferredPlate);
                for (int i = 0; i < candidatePlates.Count; i++)
                {
                    RoadWatchEvidenceRecord direct = FindRoadWatchEvidenceByUsablePlate(candidatePlates[i]);
                    if (direct != null)
                    {
                        return direct;
                    }
                }

                // FindRecentRoadWatchEvidence can return an entry whose plate is none of the
                // candidates. Plate reads are therefore reached only when the recent evidence list
                // has no entry with usable plate text.
                RoadWatchEvidenceRecord recentEvidence = FindRecentRoadWatchEvidence(candidatePlates);
                if (recentEvidence != null)
                {
                    return recentEvidence;
                }

                RoadWatchPlateReadRecord plateRead = FindRecentRoadWatchPlateRead(candidatePlates);
                if (plateRead != null)
                {
                    // A plate read is returned wrapped as an evidence record, so the caller
                    // formats it the same way as stored evidence.
                    return BuildEvidenceFromPlateRead(plateRead);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// List order is the match priority: preferred plate, live traffic-stop plate,
        /// record-context vehicle, manual lookup record, active lookup hit. The traffic-stop lookup
        /// and the vehicle reads are in separate tries, so a failure in one keeps the plates
        /// already gathered.
        /// </summary>
        private List<string> BuildRoadWatchEvidenceCandidatePlates(string preferredPlate)
        {
            List<string> plates = new List<string>();
            AddCandidatePlate(plates, preferredPlate);

            try
            {
                string trafficStopPlate;
                if (TryGetCurrentTrafficStopVehiclePlate(out trafficStopPlate))
                {
                    AddCandidatePlate(plates, trafficStopPlate);
                }
            }
            catch
            {
            }

            try
            {
                if (_recordContext.CurrentVehicle != null) AddCandidatePlate(plates, _recordContext.CurrentVehicle.Plate);
                if (_manualVehicleLookupRecord != null) AddCandidatePlate(plates, _manualVehicleLookupRecord.Plate);
                if (_activeVehicleLookupHit != null) AddCandidatePlate(plates, _activeVehicleLookupHit.Plate);
            }
            catch
            {
            }

            return plates;
        }

        /// <summary>
        /// Rejects unusable text and keeps only the first spelling of each normalized plate. The
        /// trimmed original is stored, not the normalized form. Example: "abc-123" is added, and a
        /// later "ABC 123" is skipped because both normalize to "ABC123".
        /// </summary>
        private void AddCandidatePlate(List<string> plates, string plate)
        {
            if (plates == null || !IsUsablePlateText(plate))
            {
                return;
            }

            string normalized = NormalizeCadPlate(plate);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            for (int i = 0; i < plates.Count; i++)
            {
                if (string.Equals(NormalizeCadPlate(plates[i]), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            plates.Add(plate.Trim());
        }

        /// <summary>
        /// Placeholder text such as "N/A" never reaches the store lookup. Any exception from the
        /// store gives null, so the caller moves on to the next candidate.
        /// </summary>
        private RoadWatchEvidenceRecord FindRoadWatchEvidenceByUsablePlate(string plate)
        {
            try
            {
                if (!IsUsablePlateText(plate) || _context == null || _context.DataStore == null)
                {
                    return null;
                }

                return _context.DataStore.FindBestRoadWatchEvidenceForCitation(plate);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans the list the store returns when called with 12. Candidates form the outer loop, so
        /// an earlier candidate wins even if a later candidate matches an entry higher in the list.
        /// </summary>
        private RoadWatchEvidenceRecord FindRecentRoadWatchEvidence(List<string> candidatePlates)
        {
            try
            {
                if (_context == null || _context.DataStore == null)
                {
                    return null;
                }

                List<RoadWatchEvidenceRecord> recentEvidence = _context.DataStore.GetRecentRoadWatchEvidence(12);
                if (recentEvidence == null || recentEvidence.Count == 0)
                {
                    return null;
                }

                if (candidatePlates != null && candidatePlates.Count > 0)
                {
                    for (int p = 0; p < candidatePlates.Count; p++)
                    {
                        string normalizedCandidate = NormalizeCadPlate(candidatePlates[p]);
                        if (string.IsNullOrWhiteSpace(normalizedCandidate))
                        {
                            continue;
                        }

                        for (int i = 0; i < recentEvidence.Count; i++)
                        {
                            RoadWatchEvidenceRecord evidence = recentEvidence[i];
                            if (evidence == null || !IsUsablePlateText(evidence.Plate))
                            {
                                continue;
                            }

                            if (string.Equals(NormalizeCadPlate(evidence.Plate), normalizedCandidate, StringComparison.OrdinalIgnoreCase))
                            {
                                return evidence;
                            }
                        }
                    }
                }

                // No candidate matched, so the first entry in list order with usable plate text is
                // returned regardless of its plate.
                for (int i = 0; i < recentEvidence.Count; i++)
                {
                    RoadWatchEvidenceRecord evidence = recentEvidence[i];
                    if (evidence != null && IsUsablePlateText(evidence.Plate))
                    {
                        return evidence;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Same matching rules as FindRecentRoadWatchEvidence, applied to the plate-read list the
        /// store returns when called with 20. It falls back the same way to the first entry with a
        /// usable plate.
        /// </summary>
        private RoadWatchPlateReadRecord FindRecentRoadWatchPlateRead(List<string> candidatePlates)
        {
            try
            {
                if (_context == null || _context.DataStore == null)
                {
                    return null;
                }

                List<RoadWatchPlateReadRecord> reads = _context.DataStore.GetRecentRoadWatchPlateReads(20);
                if (reads == null || reads.Count == 0)
                {
                    return null;
                }

                if (candidatePlates != null && candidatePlates.Count > 0)
                {
                    for (int p = 0; p < candidatePlates.Count; p++)
                    {
                        string normalizedCandidate = NormalizeCadPlate(candidatePlates[p]);
                        if (string.IsNullOrWhiteSpace(normalizedCandidate))
                        {
                            continue;
                        }

                        for (int i = 0; i < reads.Count; i++)
                        {
                            RoadWatchPlateReadRecord read = reads[i];
                            if (read == null || !IsUsablePlateText(read.Plate))
                            {
                                continue;
                            }

                            if (string.Equals(NormalizeCadPlate(read.Plate), normalizedCandidate, StringComparison.OrdinalIgnoreCase))
                            {
                                return read;
                            }
                        }
                    }
                }

                for (int i = 0; i < reads.Count; i++)
                {
                    RoadWatchPlateReadRecord read = reads[i];
                    if (read != null && IsUsablePlateText(read.Plate))
                    {
                        return read;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Turns a plate read into an evidence record in memory; this method does not write it to
        /// the data store. Detail gets one "Label: value. " part per present field, with raw read
        /// detail last. Example: Status "Stolen" and Camera "Front" give "Status: Stolen. Camera:
        /// Front. ".
        /// </summary>
        private RoadWatchEvidenceRecord BuildEvidenceFromPlateRead(RoadWatchPlateReadRecord read)
        {
            if (read == null)
            {
                return null;
            }

            string detail = string.Empty;
            if (!string.IsNullOrWhiteSpace(read.Status)) detail += "Status: " + read.Status.Trim() + ". ";
            if (!string.IsNullOrWhiteSpace(read.Camera)) detail += "Camera: " + read.Camera.Trim() + ". ";
            if (!string.IsNullOrWhiteSpace(read.VehicleName)) detail += "Vehicle: " + read.VehicleName.Trim() + ". ";
            if (!string.IsNullOrWhiteSpace(read.Detail)) detail += read.Detail.Trim();

            RoadWatchEvidenceRecord evidence = new RoadWatchEvidenceRecord();
            // Every record built here carries the same fixed Id, since it has no stored
            // counterpart.
            evidence.Id = "TEMP-PLATE-READ";
            // A missing read time is replaced with the current UTC time, so the narrative shows a
            // clock time instead of "unknown time".
            evidence.CreatedUtc = read.CreatedUtc == DateTime.MinValue ? DateTime.UtcNow : read.CreatedUtc;
            evidence.EvidenceType = "Plate Reader";
            evidence.Plate = read.Plate;
            evidence.PersonName = string.Empty;
            evidence.Title = "Plate reader read";
            evidence.Detail = detail;
            evidence.Source = FirstNonEmpty(read.Source, "RoadWatch Plate Reader");
            return evidence;
        }

        /// <summary>
        /// Rejects blank text and exact "N/A", "NA" or "NONE", ignoring case. It also rejects
        /// anything containing "Unknown", "No plate" or "No vehicle", and text with no letter or
        /// digit. Examples: "--" normalizes to empty and fails; "NA1" passes because only exact
        /// "NA" is rejected.
        /// </summary>
        private static bool IsUsablePlateText(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate))
            {
                return false;
            }

            string value = plate.Trim();
            if (value.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return false;
            if (value.Equals("NA", StringComparison.OrdinalIgnoreCase)) return false;
            if (value.Equals("NONE", StringComparison.OrdinalIgnoreCase)) return false;
            if (value.IndexOf("Unknown", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (value.IndexOf("No plate", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (value.IndexOf("No vehicle", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return NormalizeCadPlate(value).Length > 0;
        }

        /// <summary>
        /// Uppercases, then keeps only characters char.IsLetterOrDigit accepts, so "ab-12 3"
        /// becomes "AB123". That test is Unicode-aware, so letters outside A to Z are also kept.
        /// </summary>
        private static string NormalizeCadPlate(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate))
            {
                return string.Empty;
            }

            char[] chars = plate.ToUpperInvariant().ToCharArray();
            StringBuilder clean = new StringBuilder(chars.Length);
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsLetterOrDigit(chars[i]))
                {
                    clean.Append(chars[i]);
                }
            }

            return clean.ToString();
        }

        /// <summary>
        /// Creates one citation per selected offense entry. An offense picked twice yields two
        /// records, shown as "x2" in the builder. Each record gets freshly built linked notes, and
        /// null entries are skipped.
        /// </summary>
        private void SubmitCitation()
        {
            if (_citationSelectedOffenses.Count == 0)
            {
                _lastCadStatus = "Add at least one citation offense.";
                return;
            }

            CompuProVehicleRecord vehicle = GetVehicleLookupRecord();
            CompuProPedRecord person = GetPedLookupRecord();
            // Court date is at least 3 days out: a default of 1 becomes 3, while 10 stays 10.
            int days = Math.Max(3, _context.Court.DefaultDaysUntilCourt);
            CitationRecord lastCitation = null;
            int stagedCount = 0;
            for (int i = 0; i < _citationSelectedOffenses.Count; i++)
            {
                OffenseDefinition offense = _citationSelectedOffenses[i];
                if (offense == null)
                {
                    continue;
                }
                // When no person record is found, "Unknown" is written as the cited name. The
                // records source is the active provider's name or "Native".
                lastCitation = _context.DataStore.AddCitation(GetReportPlateForCitation(person, vehicle), person == null ? "Unknown" : person.FullName, offense.Name, offense.Fine, BuildLinkedReportNotes(_citationNotes, "Citation"), GetActiveRecordsName(), days);

                // Staging to Policing Redefined needs a live ped, a created record and an active
                // provider. Only a successful stage marks the citation staged and counts it.
                // Exceptions are swallowed, so the printed citation stands either way.
                if (SafeEntity.Exists(person.Ped) && lastCitation != null && IsPolicingRedefinedProviderActive())
                {
                    try
                    {
                        if (new PolicingRedefinedCitationBridge().TryStageCitation(person.Ped, lastCitation))
                        {
                            _context.DataStore.MarkCitationStaged(lastCitation.Id, "Policing Redefined");
                            stagedCount++;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // If any offense was staged, the staged message replaces the printed-count message.
            _lastCadStatus = stagedCount > 0 ? "Citation printed and staged to traffic stop." : "Citation printed with " + _citationSelectedOffenses.Count.ToString() + " offense(s).";
            // Clears narrative, selections and scroll state so the next citation starts empty. -1
            // means no category is open.
            _citationNotes = string.Empty;
            _citationSelectedOffenses.Clear();
            _reportSelectedWindowOpen = false;
            _reportSelectedScroll = 0;
            _citationOpenCategoryIndex = -1;
            _citationCategoryScroll = 0;
            _citationItemScroll = 0;
            AddRecent(_recentIdentifiedPeople, person.FullName);
            _activePage = "Ped Lookup";
            _activePersonTab = "Priors";
            // Three notification outcomes. Staged points to the traffic-stop menu. Provider active
            // but nothing staged asks to link the live ped. Otherwise the configured serve key is
            // shown.
            if (stagedCount > 0)
            {
                Rage.Game.DisplayNotification("~b~CompuPro~s~ citation staged. Use ~y~Give Citations~s~ in the traffic stop menu.");
            }
            else
            {
                if (IsPolicingRedefinedProviderActive())
                {
                    Rage.Game.DisplayNotification("~b~CompuPro~s~ citation printed" + (lastCitation == null ? "." : ": ~y~" + lastCitation.Offense) + "~s~. Link the live stop ped before using the traffic stop menu.");
                }
                else
                {
                    Rage.Game.DisplayNotification("~b~CompuPro~s~ citation printed" + (lastCitation == null ? "." : ": ~y~" + lastCitation.Offense) + "~s~. Walk up and press ~y~" + _context.Config.PatrolLinkCad.ServeCitationKey.ToString() + "~s~ to serve.");
                }
            }
        }

        /// <summary>
        /// Same flow as SubmitCitation but simpler. It writes one arrest record per selected
        /// charge, with the same minimum of 3 court days and linked notes. There is no vehicle
        /// argument and no staging step.
        /// </summary>
        private void SubmitArrestReport()
        {
            if (_arrestSelectedCharges.Count == 0)
            {
                _lastCadStatus = "Add at least one arrest charge.";
                return;
            }

            CompuProPedRecord person = GetPedLookupRecord();
            int days = Math.Max(3, _context.Court.DefaultDaysUntilCourt);
            ArrestReportRecord lastArrest = null;
            for (int i = 0; i < _arrestSelectedCharges.Count; i++)
            {
                ChargeDefinition charge = _arrestSelectedCharges[i];
                if (charge == null)
                {
                    continue;
                }
                lastArrest = _context.DataStore.AddArrestReport(person.FullName, charge.Name, BuildLinkedReportNotes(_arrestNotes, "Arrest"), GetActiveRecordsName(), days);
            }

            _lastCadStatus = "Arrest report saved with " + _arrestSelectedCharges.Count.ToString() + " charge(s).";
            _arrestNotes = string.Empty;
            _arrestSelectedCharges.Clear();
            _reportSelectedWindowOpen = false;
            _reportSelectedScroll = 0;
            _arrestOpenCategoryIndex = -1;
            _arrestCategoryScroll = 0;
            _arrestItemScroll = 0;
            AddRecent(_recentIdentifiedPeople, person.FullName);
            _activePage = "Ped Lookup";
            _activePersonTab = "Priors";
            Rage.Game.DisplayNotification("~b~CompuPro~s~ arrest report saved" + (lastArrest == null ? "." : ": ~y~" + lastArrest.Charge));
        }

        /// <summary>
        /// Acts only when the active page is "Citation Writer" or "Arrest Report"; on any other
        /// page the state is left untouched. Catalogs are loaded and scrolls clamped before values
        /// are copied. Every field is then picked from the citation or arrest set by the one flag.
        /// </summary>
        private void BuildReportBuilderState(CompuProCanvasState state)
        {
            if (state == null) return;
            bool citation = _activePage == "Citation Writer";
            bool arrest = _activePage == "Arrest Report";
            if (!citation && !arrest) return;
            EnsureLegalCatalogsLoaded(false);
            ClampReportScrolls(citation);
            state.ReportBuilderMode = citation ? "Citation" : "Arrest";
            state.ReportOpenCategoryIndex = citation ? _citationOpenCategoryIndex : _arrestOpenCategoryIndex;
            state.ReportCategoryScroll = citation ? _citationCategoryScroll : _arrestCategoryScroll;
            state.ReportItemScroll = citation ? _citationItemScroll : _arrestItemScroll;
            // Narrative and search text come through InlineEditingValue keyed by field name,
            // rather than straight from the stored fields.
            state.ReportNarrative = citation ? InlineEditingValue("CitationNotes", _citationNotes) : InlineEditingValue("ArrestNotes", _arrestNotes);
            state.ReportSubject = state.PedRecord == null ? "Unknown" : state.PedRecord.FullName;
            // The plate is shown only when IsUsableVehicleRecord accepts the state's vehicle
            // record; otherwise a placeholder is shown.
            state.ReportVehicle = IsUsableVehicleRecord(state.VehicleRecord) ? state.VehicleRecord.Plate : "N/A - no vehicle linked";
            state.ReportLinkedEvidenceSummary = BuildContextSeizedEvidenceSummary(3, 160);
            state.ReportHint = citation ? "Offenses are loaded from non-arrestable PatrolSuite.Offenses.xml entries." : "Charges use PatrolSuite.Charges.xml plus arrestable PatrolSuite.Offenses.xml entries.";
            // When a linked-evidence summary exists, it replaces the catalog hint.
            if (!string.IsNullOrWhiteSpace(state.ReportLinkedEvidenceSummary)) state.ReportHint = "Linked evidence will be included: " + state.ReportLinkedEvidenceSummary;
            state.ReportCategories = citation ? GetCitationCategoryNames() : GetArrestCategoryNames();
            state.ReportSearchQuery = citation ? InlineEditingValue("CitationReportSearch", _citationReportSearch) : InlineEditingValue("ArrestReportSearch", _arrestReportSearch);
            state.ReportSearchActive = !string.IsNullOrWhiteSpace(state.ReportSearchQuery);
            if (citation)
            {
                // A non-blank search overrides the open category. With no search and no open
                // category (index -1), the item list is empty.
                state.ReportItems = state.ReportSearchActive ? Names(GetCitationSearchResults(state.ReportSearchQuery)) : _citationOpenCategoryIndex >= 0 ? Names(GetCitationOffensesForCategory(_citationOpenCategoryIndex)) : new List<string>();
            }
            else
            {
                state.ReportItems = state.ReportSearchActive ? Names(GetArrestSearchResults(state.ReportSearchQuery)) : _arrestOpenCategoryIndex >= 0 ? Names(GetArrestChargesForCategory(_arrestOpenCategoryIndex)) : new List<string>();
            }
            // Counts are taken after both lists are assigned, so they match what is displayed.
            state.ReportCategoryCount = state.ReportCategories.Count;
            state.ReportItemCount = state.ReportItems.Count;
            state.ReportSelectedItems = citation ? SelectionDisplayNames(_citationSelectedOffenses) : SelectionDisplayNames(_arrestSelectedCharges);
            state.ReportSelectionWindowOpen = _reportSelectedWindowOpen;
            state.ReportSelectionScroll = _reportSelectedScroll;
        }

        /// <summary>
        /// Display names come from BuildReportSelectionEntries(true), which reads
        /// _citationSelectedOffenses and merges repeated picks.
        /// </summary>
        private List<string> SelectionDisplayNames(List<OffenseDefinition> offenses)
        {
            List<string> names = new List<string>();
            List<ReportSelectionEntry> selected = BuildReportSelectionEntries(true);
            for (int i = 0; i < selected.Count; i++) names.Add(selected[i].Display);
            return names;
        }

        /// <summary>
        /// Display names come from BuildReportSelectionEntries(false), which reads
        /// _arrestSelectedCharges.
        /// </summary>
        private List<string> SelectionDisplayNames(List<ChargeDefinition> charges)
        {
            List<string> names = new List<string>();
            List<ReportSelectionEntry> selected = BuildReportSelectionEntries(false);
            for (int i = 0; i < selected.Count; i++) names.Add(selected[i].Display);
            return names;
        }

        /// <summary>
        /// Merges picks by key, keeping the position of each key's first pick. For offenses the key
        /// includes the fine, so two offenses with the same name but different fines stay as
        /// separate entries.
        /// </summary>
        private List<ReportSelectionEntry> BuildReportSelectionEntries(bool citation)
        {
            List<ReportSelectionEntry> entries = new List<ReportSelectionEntry>();
            if (citation)
            {
                for (int i = 0; i < _citationSelectedOffenses.Count; i++)
                {
                    OffenseDefinition offense = _citationSelectedOffenses[i];
                    if (offense == null) continue;
                    string key = BuildReportSelectionKey(offense);
                    string label = offense.Name + " / $" + offense.Fine.ToString();
                    AddOrIncrementReportSelection(entries, key, label);
                }
            }
            else
            {
                for (int i = 0; i < _arrestSelectedCharges.Count; i++)
                {
                    ChargeDefinition charge = _arrestSelectedCharges[i];
                    if (charge == null) continue;
                    string key = BuildReportSelectionKey(charge);
                    string label = charge.Name;
                    AddOrIncrementReportSelection(entries, key, label);
                }
            }
            return entries;
        }

        /// <summary>
        /// Uses a linear, case-insensitive key search. Example: adding "Speeding / $150" three
        /// times leaves one entry displayed as "Speeding / $150 x3". A single pick shows no suffix.
        /// </summary>
        private static void AddOrIncrementReportSelection(List<ReportSelectionEntry> entries, string key, string label)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    entries[i].Count++;
                    entries[i].Display = entries[i].BaseLabel + " x" + entries[i].Count.ToString();
                    return;
                }
            }
            entries.Add(new ReportSelectionEntry { Key = key, BaseLabel = label, Display = label, Count = 1 });
        }

        private static string BuildReportSelectionKey(OffenseDefinition offense)
        {
            if (offense == null) return string.Empty;
            // Example: name " speeding " with fine 150 gives the key "SPEEDING|150".
            return SafeText(offense.Name).Trim().ToUpperInvariant() + "|" + offense.Fine.ToString();
        }

        private static string BuildReportSelectionKey(ChargeDefinition charge)
        {
            if (charge == null) return string.Empty;
            return SafeText(charge.Name).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Uses the same "name / $fine" format as the selection entries, so catalog items and
        /// selected items read alike. Null entries are skipped.
        /// </summary>
        private static List<string> Names(List<OffenseDefinition> offenses)
        {
            List<string> names = new List<string>();
            if (offenses == null) return names;
            for (int i = 0; i < offenses.Count; i++) if (offenses[i] != null) names.Add(offenses[i].Name + " / $" + offenses[i].Fine.ToString());
            return names;
        }

        private static List<string> Names(List<ChargeDefinition> charges)
        {
            List<string> names = new List<string>();
            if (charges == null) return names;
            for (int i = 0; i < charges.Count; i++) if (charges[i] != null) names.Add(charges[i].Name);
            return names;
        }

        /// <summary>
        /// Returns "Native" when no records provider is present or reading its name throws. This
        /// name is stored as the source on each citation and arrest record.
        /// </summary>
        private string GetActiveRecordsName()
        {
            try
            {
                if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null)
                {
                    return _context.Providers.RecordsProvider.Name;
                }
            }
            catch
            {
            }

            return "Native";
        }
    }
}
