/*
 * Keeps the program's runtime records in newest-first in-memory lists and mirrors most of them to
 * one XML file. The records are ALPR hits, plate reads and road evidence, citations, arrests,
 * court cases and impounds, lookup caches for vehicles, peds and firearms, shift history, case
 * files, seized evidence, officer notes and generated person histories. The store is built with a
 * file path, and LoadOrCreate must run once to read the file or write an empty one. After that,
 * each mutating method updates its list and trims it to a fixed cap, often adds linked history,
 * case or court records, and then rewrites the whole file through SaveRuntimeData. Private
 * overloads take a save flag so a public method can chain several additions and write the file
 * only once; ALPR hits and identified-ped sessions stay in memory only and age out by game time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using PatrolSuite.Core;
using PatrolSuite.Providers.Records;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Data
{
    /// <summary>
    /// Every list uses index 0 for the newest entry: new items are inserted at the front and Trim
    /// drops from the tail, so each cap keeps the most recent records. Lookups compare normalized
    /// uppercase keys, so differences in spacing and case in plates, names and serials do not split
    /// records.
    /// </summary>
    public sealed class RuntimeDataStore
    {
        /// <summary>
        /// Used by the two-argument GetRecentAlprHits as the cutoff for gameTime minus
        /// LastSeenGameTime.
        /// </summary>
        private const uint DefaultAlprHitRetentionMs = 300000; // 5 real-world minutes by default.

        /// <summary>
        /// Full path of the XML file; its directory is created again on each save.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Newest-first ALPR hits, one per normalized plate, capped at 12 by RecordAlprHit and
        /// pruned by age on read. SaveRuntimeData does not write this list and LoadRuntimeData does
        /// not fill it, so it starts empty each time a store is created.
        /// </summary>
        private readonly List<AlprHitRecord> _alprHits = new List<AlprHitRecord>();
        /// <summary>
        /// Newest-first locked plate reads, one row per normalized plate, capped at 60 and
        /// persisted under RoadWatchPlateReads.
        /// </summary>
        private readonly List<RoadWatchPlateReadRecord> _roadWatchPlateReads = new List<RoadWatchPlateReadRecord>();
        /// <summary>
        /// In-memory links between live Ped handles and the records returned for them, capped at 30
        /// and pruned after 30 minutes of game time or once the ped no longer exists; this list is
        /// not saved.
        /// </summary>
        private readonly List<IdentifiedPedSessionRecord> _recentIdentifiedPedSessions = new List<IdentifiedPedSessionRecord>();
        /// <summary>
        /// Newest-first road evidence rows, capped at 120 and persisted.
        /// </summary>
        private readonly List<RoadWatchEvidenceRecord> _roadWatchEvidence = new List<RoadWatchEvidenceRecord>();
        /// <summary>
        /// These lists are persisted by SaveRuntimeData and rebuilt by LoadRuntimeData, each
        /// newest-first with its own cap. Citations, arrests, court cases and impounds are capped
        /// at 50; the vehicle, ped and firearm caches at 80; shift history at 150; case files at
        /// 100; seized evidence at 160; notes at 200; and person histories at 250.
        /// </summary>
        private readonly List<CitationRecord> _citations = new List<CitationRecord>();
        private readonly List<ArrestReportRecord> _arrestReports = new List<ArrestReportRecord>();
        private readonly List<CourtCaseRecord> _courtCases = new List<CourtCaseRecord>();
        private readonly List<CachedVehicleRecord> _vehicleCache = new List<CachedVehicleRecord>();
        private readonly List<CachedPedRecord> _pedCache = new List<CachedPedRecord>();
        private readonly List<CachedFirearmRecord> _firearmCache = new List<CachedFirearmRecord>();
        private readonly List<ShiftHistoryEntry> _shiftHistory = new List<ShiftHistoryEntry>();
        private readonly List<EvidenceCaseFileRecord> _caseFiles = new List<EvidenceCaseFileRecord>();
        private readonly List<SeizedEvidenceRecord> _seizedEvidence = new List<SeizedEvidenceRecord>();
        private readonly List<OfficerNoteRecord> _officerNotes = new List<OfficerNoteRecord>();
        private readonly List<ImpoundReportRecord> _impoundReports = new List<ImpoundReportRecord>();
        private readonly List<LocalPersonHistoryProfile> _localPersonHistories = new List<LocalPersonHistoryProfile>();

        /// <summary>
        /// Only stores the path and reads nothing until LoadOrCreate runs. A store used before that
        /// call works on empty lists, and its first save overwrites whatever file is already at the
        /// path.
        /// </summary>
        public RuntimeDataStore(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Call once before use. A missing file is created by saving the current lists, which are
        /// normally empty; an existing file replaces the persisted lists with its contents. Any
        /// exception, such as malformed XML or an I/O error, is logged and swallowed, so startup
        /// continues with whatever the lists hold at that point.
        /// </summary>
        public void LoadOrCreate()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    SaveRuntimeData();
                    return;
                }

                LoadRuntimeData();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load runtime data XML.", ex);
            }
        }

        /// <summary>
        /// Adds or refreshes the hit for a plate and moves it to the front. Blank inputs get
        /// defaults, the status is canonicalized, and any existing hit for the same normalized
        /// plate is pulled out and reused, so the list holds one hit per plate. Severity rules stop
        /// a weaker status from replacing a stronger one, and vehicle and owner names are filled
        /// only when the hit is new or the stored name is still a placeholder. The hit also seeds
        /// the vehicle cache and adds a shift-history entry, but nothing is written to disk here.
        /// </summary>
        public void RecordAlprHit(
            string plate,
            string returnStatus,
            string camera,
            string vehicleName,
            string ownerName,
            string source,
            Vehicle vehicle,
            bool radarLinked,
            uint gameTime)
        {
            if (string.IsNullOrWhiteSpace(plate)) plate = "UNKNOWN";
            if (string.IsNullOrWhiteSpace(returnStatus)) returnStatus = "Flagged";
            if (string.IsNullOrWhiteSpace(camera)) camera = "ALPR";
            // With no source given, a radar-linked read is labelled Radar Link; any other read
            // takes the camera name, which by now is never blank.
            if (string.IsNullOrWhiteSpace(source)) source = radarLinked ? "Radar Link" : camera;

            // Canonicalizing before the severity check lets short inputs such as Stolen be
            // compared as Stolen Vehicle.
            returnStatus = NormalizeAlprVehicleReturnStatus(returnStatus);

            // The key is the uppercase plate with spaces and hyphens removed. Because plate was
            // defaulted to UNKNOWN above, the key is empty only for input that vanishes after that
            // removal, such as a lone hyphen.
            string key = NormalizePlate(plate);
            AlprHitRecord existing = null;
            // Linear search from the newest hit. The first match is removed so it can be
            // reinserted at index 0 below, and the break stops the loop from running on the
            // shifted list.
            for (int i = 0; i < _alprHits.Count; i++)
            {
                AlprHitRecord item = _alprHits[i];
                if (item == null) continue;
                if (!string.IsNullOrEmpty(item.Plate) && NormalizePlate(item.Plate) == key)
                {
                    existing = item;
                    _alprHits.RemoveAt(i);
                    break;
                }
            }

            // createdNew decides below whether the names and the status may be overwritten.
            bool createdNew = existing == null;
            if (existing == null) existing = new AlprHitRecord();

            // Stores the normalized key, falling back to the raw text only when normalization left
            // nothing.
            existing.Plate = key.Length == 0 ? plate : key;
            // A reused hit keeps its old status only when that status is a real value and the new
            // one is not more severe. For example, an existing Stolen Vehicle (severity 3)
            // survives a later Expired Registration (severity 1), while an existing Flagged
            // (severity 0) is replaced by that Expired Registration.
            if (!createdNew && !IsUnknown(existing.ReturnStatus) && !ShouldReplaceAlprReturnStatus(existing.ReturnStatus, returnStatus))
            {
                // Keep the most severe / most useful status for repeated plate reads.
                // This prevents a later Flagged/Cached read from replacing a Wanted/Stolen status.
            }
            else
            {
                existing.ReturnStatus = returnStatus;
            }
            // Camera, source, vehicle handle, radar flag and game time always follow the latest
            // read, unlike the status and the names above.
            existing.Camera = camera;

            // Placeholders such as a blank name or Unknown Vehicle are resolved through the game's
            // model name lookup before the name is considered for storage.
            string cleanVehicleName = CleanVehicleDisplayName(vehicleName, vehicle);
            if (createdNew || IsUnknown(existing.VehicleName)) existing.VehicleName = cleanVehicleName;
            if (createdNew || IsUnknown(existing.OwnerName)) existing.OwnerName = string.IsNullOrWhiteSpace(ownerName) ? "Unknown Owner" : ownerName;
            existing.Source = source;
            existing.Vehicle = vehicle;
            existing.RadarLinked = radarLinked;
            existing.LastSeenGameTime = gameTime;

            // Reinserted at the front whether new or reused, so the list runs from most recently
            // seen to least.
            _alprHits.Insert(0, existing);
            // Caps the list at 12 hits. Because the refreshed hit sits at index 0, the plates seen
            // longest ago are the ones dropped.
            while (_alprHits.Count > 12)
            {
                _alprHits.RemoveAt(_alprHits.Count - 1);
            }

            // Runs on the final hit, so the cache sees the canonical status and the names kept
            // above.
            CacheVehicleFromAlprHit(existing);

            // History records the plate after the UNKNOWN default rather than the normalized key,
            // together with the canonical status and the raw owner argument, which may be blank.
            AddShiftHistory("ALPR", "ALPR hit", plate + " - " + returnStatus, ownerName, plate, null, null, false);
        }


        /// <summary>
        /// Decides whether a repeat read may overwrite a stored status. A blank new status never
        /// does, a blank stored status always yields, and identical text (ignoring case) does not
        /// count as a change. Otherwise only a strictly higher severity wins, so two different
        /// statuses of equal rank, such as Expired Registration and Suspended, keep the first one.
        /// </summary>
        private static bool ShouldReplaceAlprReturnStatus(string existingStatus, string newStatus)
        {
            if (string.IsNullOrWhiteSpace(newStatus)) return false;
            if (string.IsNullOrWhiteSpace(existingStatus)) return true;
            if (existingStatus.Equals(newStatus, StringComparison.OrdinalIgnoreCase)) return false;

            int existingSeverity = GetAlprReturnSeverity(existingStatus);
            int newSeverity = GetAlprReturnSeverity(newStatus);
            return newSeverity > existingSeverity;
        }

        /// <summary>
        /// Ranks status text by case-insensitive substring: 3 for stolen, wanted or warrant; 2 for
        /// BOLO, lookout or officer-safety wording; 1 for expired, insurance, registration,
        /// uninsured, suspended, revoked or invalid wording; and 0 for everything else, including
        /// Flagged. Checks run from the highest rank down, so text such as Wanted Vehicle - Expired
        /// ranks 3.
        /// </summary>
        private static int GetAlprReturnSeverity(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return 0;
            string s = status.ToLowerInvariant();
            if (s.Contains("stolen") || s.Contains("wanted") || s.Contains("warrant")) return 3;
            if (s.Contains("bolo") || s.Contains("be on lookout") || s.Contains("officer safety")) return 2;
            if (s.Contains("expired") || s.Contains("insurance") || s.Contains("registration") || s.Contains("uninsured") || s.Contains("suspended") || s.Contains("revoked") || s.Contains("invalid")) return 1;
            return 0;
        }

        /// <summary>
        /// Rewrites common short statuses into fixed labels, and the order of the checks matters.
        /// The exact words Stolen and Expired are expanded first, then wanted vehicle is matched,
        /// then any warrant or owner-wanted wording becomes Owner Warrant, and only after that does
        /// a leftover wanted become Wanted Vehicle. So Owner Wanted gives Owner Warrant rather than
        /// Wanted Vehicle, and unmatched text is returned trimmed.
        /// </summary>
        private static string NormalizeAlprVehicleReturnStatus(string returnStatus)
        {
            if (string.IsNullOrWhiteSpace(returnStatus)) return "Flagged";

            string clean = returnStatus.Trim();
            if (clean.Equals("Stolen", StringComparison.OrdinalIgnoreCase)) return "Stolen Vehicle";
            if (clean.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return "Expired Registration";
            if (clean.IndexOf("wanted vehicle", StringComparison.OrdinalIgnoreCase) >= 0) return "Wanted Vehicle";
            if (clean.IndexOf("warrant", StringComparison.OrdinalIgnoreCase) >= 0 || clean.IndexOf("owner wanted", StringComparison.OrdinalIgnoreCase) >= 0 || clean.IndexOf("wanted owner", StringComparison.OrdinalIgnoreCase) >= 0) return "Owner Warrant";
            if (clean.IndexOf("wanted", StringComparison.OrdinalIgnoreCase) >= 0) return "Wanted Vehicle";
            return clean;
        }

        /// <summary>
        /// Uses the caller's name unless it is blank or one of the listed placeholder texts,
        /// including the literal Rage.Model. Otherwise it asks the game for a display name and
        /// falls back to Unknown Vehicle.
        /// </summary>
        private static string CleanVehicleDisplayName(string vehicleName, Vehicle vehicle)
        {
            if (!string.IsNullOrWhiteSpace(vehicleName)
                && !vehicleName.Equals("Rage.Model", StringComparison.OrdinalIgnoreCase)
                && !vehicleName.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                && !vehicleName.Equals("Unknown Vehicle", StringComparison.OrdinalIgnoreCase))
            {
                return vehicleName.Trim();
            }

            string nativeName = TryGetVehicleDisplayName(vehicle);
            return string.IsNullOrWhiteSpace(nativeName) ? "Unknown Vehicle" : nativeName;
        }

        /// <summary>
        /// Two native calls turn the model hash into a label key and then into localized text. A
        /// CARNOTFOUND key or a NULL label is treated as no result, and when only the label lookup
        /// fails the key itself is prettified. Any exception yields null, as does a vehicle that no
        /// longer exists; the caller turns null into Unknown Vehicle.
        /// </summary>
        private static string TryGetVehicleDisplayName(Vehicle vehicle)
        {
            try
            {
                // A vanished or invalid vehicle returns null before any native call is made.
                if (!SafeEntity.Exists(vehicle))
                    return null;

                uint hash = vehicle.Model.Hash;
                string modelText = NativeFunction.Natives.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL<string>(hash);
                if (!string.IsNullOrWhiteSpace(modelText)
                    && !modelText.Equals("CARNOTFOUND", StringComparison.OrdinalIgnoreCase))
                {
                    string labelText = NativeFunction.Natives.GET_LABEL_TEXT<string>(modelText);
                    if (!string.IsNullOrWhiteSpace(labelText)
                        && !labelText.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                    {
                        return labelText;
                    }

                    return FormatVehicleModelName(modelText);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Turns an underscore-separated model key into title case. The text is lowercased,
        /// underscores become spaces, and the first letter at the start and after each space or
        /// hyphen is uppercased; for example ABC_DEF-GH becomes Abc Def-Gh.
        /// </summary>
        private static string FormatVehicleModelName(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim().Replace('_', ' ').ToLowerInvariant();
            char[] chars = text.ToCharArray();
            bool cap = true;
            for (int i = 0; i < chars.Length; i++)
            {
                // Separators stay as they are and only arm capitalization of the next character.
                if (char.IsWhiteSpace(chars[i]) || chars[i] == '-')
                {
                    cap = true;
                    continue;
                }

                if (cap)
                {
                    chars[i] = char.ToUpperInvariant(chars[i]);
                    cap = false;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Copies an ALPR hit into the vehicle cache, keyed by normalized plate. A new entry takes
        /// every field from the hit or from a placeholder, while an existing entry only has its
        /// unknown fields filled. If the existing entry's provider name marks it as coming from a
        /// real lookup rather than a camera or radar source, its registration, insurance, VIN, flag
        /// and note fields are left alone. The entry is then stamped, moved to the front and the
        /// cache capped at 80; this method does not save.
        /// </summary>
        private void CacheVehicleFromAlprHit(AlprHitRecord hit)
        {
            if (hit == null || string.IsNullOrWhiteSpace(hit.Plate)) return;

            string plate = NormalizePlate(hit.Plate);
            if (plate.Length == 0) return;

            CachedVehicleRecord existing = FindVehicleCacheInternal(plate);
            bool createdNew = existing == null;
            if (existing == null)
            {
                existing = new CachedVehicleRecord();
                _vehicleCache.Insert(0, existing);
            }

            // Do not let a weak ALPR hit overwrite a full CompuPro vehicle record.
            // If CompuPro/provider data is already cached for this plate, refresh only safe metadata and keep the richer record.
            bool preserveProviderRecord = !createdNew && IsProviderBackedVehicleCacheSource(existing.ProviderName);
            // ProviderName is set only for new entries, so a provider-backed record keeps its
            // provider name and therefore stays protected on later hits.
            if (createdNew)
            {
                existing.ProviderName = string.IsNullOrWhiteSpace(hit.Source) ? "ALPR" : hit.Source;
            }
            existing.Plate = plate;
            if (createdNew || IsUnknown(existing.Model)) existing.Model = Clean(hit.VehicleName, "Unknown Vehicle");
            if (createdNew || IsUnknown(existing.OwnerName)) existing.OwnerName = Clean(hit.OwnerName, "Unknown Owner");

            if (!preserveProviderRecord)
            {
                // Only unknown fields are filled, so an earlier ALPR status in the cache is not
                // overwritten by a later hit, even a more severe one; the severity rule applies
                // only to the hit list.
                if (createdNew || IsUnknown(existing.RegistrationStatus)) existing.RegistrationStatus = Clean(hit.ReturnStatus, "Unknown");
                if (createdNew || IsUnknown(existing.RegistrationExpiration)) existing.RegistrationExpiration = "Unknown";
                if (createdNew || IsUnknown(existing.InsuranceStatus)) existing.InsuranceStatus = "Unknown";
                if (createdNew || IsUnknown(existing.InsuranceExpiration)) existing.InsuranceExpiration = "Unknown";
                if (createdNew || IsUnknown(existing.Vin)) existing.Vin = "Unknown";
                // Flags also treats the literal No flags as empty, so such an entry takes the
                // hit's status.
                if (createdNew || IsUnknown(existing.Flags) || existing.Flags.Equals("No flags", StringComparison.OrdinalIgnoreCase)) existing.Flags = Clean(hit.ReturnStatus, "No flags");
                if (createdNew || IsUnknown(existing.Notes)) existing.Notes = "Cached from first ALPR hit context.";
                // A new entry is flagged when the hit has a status that does not contain clear.
                // For example, Expired Registration flags it, while a status such as Clear Return
                // does not.
                if (createdNew) existing.IsFlagged = !string.IsNullOrWhiteSpace(hit.ReturnStatus) && hit.ReturnStatus.IndexOf("clear", StringComparison.OrdinalIgnoreCase) < 0;
            }
            else if (IsUnknown(existing.Notes))
            {
                // A provider-backed entry only gets this note when its own note is blank or a
                // placeholder.
                existing.Notes = "Provider-backed vehicle record preserved; ALPR hit refreshed last-seen only.";
            }

            // LastSeenUtc uses wall-clock UTC, unlike the game-time stamp on the hit itself.
            existing.LastSeenUtc = DateTime.UtcNow;
            MoveVehicleCacheToTop(existing);
            Trim(_vehicleCache, 80);
        }

        public List<AlprHitRecord> GetRecentAlprHits(uint gameTime, int maxCount)
        {
            return GetRecentAlprHits(gameTime, maxCount, DefaultAlprHitRetentionMs);
        }

        /// <summary>
        /// Prunes expired hits from the stored list itself, so reading has a side effect, then
        /// returns up to maxCount of the newest non-null hits in a new list. A maxCount of zero or
        /// less returns before any pruning. For example, with maxAgeMs 300000 a hit last seen at
        /// game time 100000 is dropped once gameTime passes 400000.
        /// </summary>
        public List<AlprHitRecord> GetRecentAlprHits(uint gameTime, int maxCount, uint maxAgeMs)
        {
            List<AlprHitRecord> result = new List<AlprHitRecord>();
            if (maxCount <= 0) return result;
            // Pruning runs even when the caller asks for fewer items than are stored.
            CleanupExpiredAlprHits(gameTime, maxAgeMs);
            for (int i = 0; i < _alprHits.Count && result.Count < maxCount; i++)
            {
                if (_alprHits[i] != null) result.Add(_alprHits[i]);
            }
            return result;
        }

        /// <summary>
        /// Removes every hit whose normalized plate matches, walking backwards so RemoveAt does not
        /// skip entries. Null slots found on the way are also removed and count as a removal. A
        /// blank or hyphen-only plate returns false without touching the list.
        /// </summary>
        public bool RemoveAlprHit(string plate)
        {
            string key = NormalizePlate(plate);
            if (string.IsNullOrWhiteSpace(key)) return false;

            bool removed = false;
            for (int i = _alprHits.Count - 1; i >= 0; i--)
            {
                AlprHitRecord item = _alprHits[i];
                if (item == null)
                {
                    _alprHits.RemoveAt(i);
                    removed = true;
                    continue;
                }

                if (NormalizePlate(item.Plate) == key)
                {
                    _alprHits.RemoveAt(i);
                    removed = true;
                }
            }

            if (removed) SaveRuntimeData();
            return removed;
        }

        public void ClearAlprHits()
        {
            // An empty list returns early, so no save is triggered.
            if (_alprHits.Count == 0) return;
            _alprHits.Clear();
            SaveRuntimeData();
        }

        /// <summary>
        /// Records a plate lock and returns the row, or returns null for a blank or UNKNOWN plate.
        /// A repeat lock of the same plate from the same source and camera within 12 seconds
        /// refreshes that row in place and moves it to the front, without adding history or
        /// evidence and without saving. Otherwise a new row replaces every row for the plate,
        /// whatever its source, and the method adds a shift-history entry and a Plate Reader
        /// evidence row before a single save.
        /// </summary>
        public RoadWatchPlateReadRecord RecordRoadWatchLockedPlateRead(
            string plate,
            string source,
            string camera,
            string status,
            string vehicleName,
            string detail)
        {
            plate = NormalizePlate(plate);
            // The comparison runs after normalization, so inputs such as unknown or un-known are
            // rejected as well.
            if (string.IsNullOrWhiteSpace(plate) || plate == "UNKNOWN") return null;

            DateTime now = DateTime.UtcNow;
            string cleanSource = Clean(source, "RoadWatch");
            string cleanCamera = Clean(camera, "Plate Reader");
            string cleanStatus = Clean(status, "Locked");

            for (int i = 0; i < _roadWatchPlateReads.Count; i++)
            {
                RoadWatchPlateReadRecord item = _roadWatchPlateReads[i];
                if (item == null) continue;
                if (NormalizePlate(item.Plate) != plate) continue;
                if (!string.Equals(item.Source, cleanSource, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(item.Camera, cleanCamera, StringComparison.OrdinalIgnoreCase)) continue;
                // For example, locks at 10.0 s and 21.5 s on the same plate, source and camera are
                // merged, since 11.5 s is under the limit; a lock at 22.5 s falls through to the
                // new-row path below.
                if ((now - item.CreatedUtc).TotalSeconds < 12.0)
                {
                    item.CreatedUtc = now;
                    item.Status = cleanStatus;
                    // Blank new values keep the row's old vehicle name and detail, because Clean
                    // falls back to the current value.
                    item.VehicleName = Clean(vehicleName, item.VehicleName);
                    item.Detail = Clean(detail, item.Detail);
                    if (i > 0)
                    {
                        _roadWatchPlateReads.RemoveAt(i);
                        _roadWatchPlateReads.Insert(0, item);
                    }
                    return item;
                }
            }

            // The new row uses defaults for blank fields, unlike the refresh path, which keeps the
            // old values.
            RoadWatchPlateReadRecord record = new RoadWatchPlateReadRecord
            {
                CreatedUtc = now,
                Plate = plate,
                Source = cleanSource,
                Camera = cleanCamera,
                Status = cleanStatus,
                VehicleName = Clean(vehicleName, "Unknown Vehicle"),
                Detail = Clean(detail, string.Empty)
            };

            // One locked Plate Reader evidence row per plate. This stays silent,
            // searchable, and lets citations reference the unit/camera. Repeated
            // locks refresh the same row instead of creating new clutter.
            for (int i = _roadWatchPlateReads.Count - 1; i >= 0; i--)
            {
                RoadWatchPlateReadRecord item = _roadWatchPlateReads[i];
                // This also clears rows for the same plate from other sources or cameras, and rows
                // that were too old to refresh, so the plate has exactly one row afterwards.
                if (item != null && NormalizePlate(item.Plate) == plate)
                {
                    _roadWatchPlateReads.RemoveAt(i);
                }
            }

            _roadWatchPlateReads.Insert(0, record);
            // Caps the list at 60, dropping the plates read longest ago.
            Trim(_roadWatchPlateReads, 60);
            AddShiftHistory("Plate Reader", "Locked plate", plate + " / " + record.Source + " / " + record.Status, string.Empty, plate, null, null, false);
            // Uses the unsaved evidence overload, so the save on the next line writes the read,
            // the history entry and the evidence row together.
            AddRoadWatchEvidence("Plate Reader", plate, string.Empty, "Locked plate read", BuildPlateEvidenceDetail(record), record.Source, false);
            SaveRuntimeData();
            return record;
        }

        /// <summary>
        /// Public form that saves at once. It always adds a new row, even when an identical one was
        /// just added, unlike RecordRoadWatchEvidence.
        /// </summary>
        public RoadWatchEvidenceRecord AddRoadWatchEvidence(string evidenceType, string plate, string personName, string title, string detail, string source)
        {
            return AddRoadWatchEvidence(evidenceType, plate, personName, title, detail, source, true);
        }

        /// <summary>
        /// Builds a detail string from the optional measurement fields and either merges it into a
        /// recent matching row or adds a new one. A row matches when its type and normalized plate
        /// are equal and it was created at most 5 seconds ago; the first such row, which is the
        /// newest, is refreshed and saved. For example, speed 54 mph and direction North give
        /// Speed: 54 mph. Direction: North. and the trailing space is removed by Clean when the
        /// detail is stored.
        /// </summary>
        public RoadWatchEvidenceRecord RecordRoadWatchEvidence(
            string evidenceType,
            string plate,
            string speed,
            string direction,
            string camera,
            string status,
            string source,
            string detail,
            uint gameTime)
        {
            string normalizedPlate = NormalizePlate(plate);
            // A plate that normalizes to nothing is kept as trimmed text, or as Unknown when
            // blank.
            string cleanPlate = normalizedPlate.Length == 0 ? Clean(plate, "Unknown") : normalizedPlate;
            string cleanType = Clean(evidenceType, "RoadWatch Evidence");
            string cleanSource = Clean(source, "RoadWatch");
            string combinedDetail = string.Empty;
            if (!string.IsNullOrWhiteSpace(speed)) combinedDetail += "Speed: " + Clean(speed, string.Empty) + ". ";
            if (!string.IsNullOrWhiteSpace(direction)) combinedDetail += "Direction: " + Clean(direction, string.Empty) + ". ";
            if (!string.IsNullOrWhiteSpace(camera)) combinedDetail += "Camera: " + Clean(camera, string.Empty) + ". ";
            if (!string.IsNullOrWhiteSpace(status)) combinedDetail += "Status: " + Clean(status, string.Empty) + ". ";
            if (!string.IsNullOrWhiteSpace(detail)) combinedDetail += Clean(detail, string.Empty);

            DateTime now = DateTime.UtcNow;
            // Scans from newest to oldest, so the newest matching row is the one refreshed.
            for (int i = 0; i < _roadWatchEvidence.Count; i++)
            {
                RoadWatchEvidenceRecord item = _roadWatchEvidence[i];
                if (item == null) continue;
                if (!string.Equals(item.EvidenceType, cleanType, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(NormalizePlate(item.Plate), NormalizePlate(cleanPlate), StringComparison.OrdinalIgnoreCase)) continue;
                // Rows older than 5 seconds are skipped. Because the refresh resets CreatedUtc, a
                // steady stream of events a few seconds apart keeps extending the same row.
                if ((now - item.CreatedUtc).TotalSeconds > 5.0) continue;
                item.CreatedUtc = now;
                item.Plate = cleanPlate;
                item.Title = cleanType;
                // An empty combined detail keeps the row's old detail.
                item.Detail = Clean(combinedDetail, item.Detail);
                item.Source = cleanSource;
                SaveRuntimeData();
                return item;
            }

            return AddRoadWatchEvidence(cleanType, cleanPlate, string.Empty, cleanType, combinedDetail, cleanSource);
        }

        /// <summary>
        /// Creates a row with an EVD id, trims the list to 120 and logs a shift-history entry
        /// linked by the evidence id. save is false when a caller will write the file afterwards.
        /// </summary>
        private RoadWatchEvidenceRecord AddRoadWatchEvidence(string evidenceType, string plate, string personName, string title, string detail, string source, bool save)
        {
            RoadWatchEvidenceRecord record = new RoadWatchEvidenceRecord
            {
                Id = NewId("EVD"),
                CreatedUtc = DateTime.UtcNow,
                EvidenceType = Clean(evidenceType, "RoadWatch"),
                Plate = NormalizePlate(plate),
                PersonName = Clean(personName, string.Empty),
                Title = Clean(title, "RoadWatch Evidence"),
                Detail = Clean(detail, string.Empty),
                Source = Clean(source, "RoadWatch")
            };
            _roadWatchEvidence.Insert(0, record);
            Trim(_roadWatchEvidence, 120);
            AddShiftHistory("Evidence", record.Title, record.Detail, record.PersonName, record.Plate, null, record.Id, false);
            if (save) SaveRuntimeData();
            return record;
        }

        public List<RoadWatchPlateReadRecord> GetRecentRoadWatchPlateReads(int maxCount)
        {
            return CopyRecent(_roadWatchPlateReads, maxCount);
        }

        public List<RoadWatchEvidenceRecord> GetRecentRoadWatchEvidence(int maxCount)
        {
            return CopyRecent(_roadWatchEvidence, maxCount);
        }

        /// <summary>
        /// Returns the newest evidence row for the plate, comparing normalized plates. With a blank
        /// plate the filter is off and the newest row of any plate is returned; the result is null
        /// only when no non-null row qualifies.
        /// </summary>
        public RoadWatchEvidenceRecord FindBestRoadWatchEvidenceForCitation(string plate)
        {
            string normalized = NormalizePlate(plate);
            for (int i = 0; i < _roadWatchEvidence.Count; i++)
            {
                RoadWatchEvidenceRecord item = _roadWatchEvidence[i];
                if (item == null) continue;
                if (!string.IsNullOrWhiteSpace(normalized) && NormalizePlate(item.Plate) != normalized) continue;
                return item;
            }
            return null;
        }

        /// <summary>
        /// For example, plate AB123, source RoadWatch, camera Front, status Locked and an empty
        /// detail give Plate AB123 read by RoadWatch / Front. Status: Locked.
        /// </summary>
        private static string BuildPlateEvidenceDetail(RoadWatchPlateReadRecord record)
        {
            if (record == null) return string.Empty;
            string text = "Plate " + Clean(record.Plate, "UNKNOWN") + " read by " + Clean(record.Source, "RoadWatch") + " / " + Clean(record.Camera, "Plate Reader") + ".";
            if (!string.IsNullOrWhiteSpace(record.Status)) text += " Status: " + record.Status + ".";
            if (!string.IsNullOrWhiteSpace(record.Detail)) text += " " + record.Detail;
            return text;
        }

        /// <summary>
        /// Creates a citation and then, in order, a court case, a case file and a shift-history
        /// entry, and saves once. The court case comes first because its id becomes both the case
        /// file's id and the history entry's case id, which ties the three records together. A
        /// courtDays below 1 becomes 7 in AddCourtCase, and new citations start unserved and
        /// unstaged.
        /// </summary>
        public CitationRecord AddCitation(string plate, string personName, string offense, int fine, string notes, string provider, int courtDays)
        {
            CitationRecord record = new CitationRecord
            {
                Id = NewId("CIT"),
                CreatedUtc = DateTime.UtcNow,
                Plate = Clean(plate, "Unknown"),
                PersonName = Clean(personName, "Unknown"),
                Offense = Clean(offense, "Unspecified Offense"),
                Fine = fine,
                Notes = Clean(notes, string.Empty),
                Provider = Clean(provider, "Native"),
                Served = false,
                ServedUtc = DateTime.MinValue,
                ServedMethod = string.Empty,
                StagedToTrafficStop = false,
                TrafficStopProvider = string.Empty
            };

            _citations.Insert(0, record);
            // Caps citations at 50; Trim removes the oldest ones whether or not they have been
            // served.
            Trim(_citations, 50);
            CourtCaseRecord court = AddCourtCase("Citation", record.PersonName + " / " + record.Plate, record.Offense, courtDays);
            // The case file is added unsaved; the save at the end writes the citation, court case,
            // case file and history together.
            AddCaseFile("Citation", record.PersonName, record.Plate, null, record.Offense, record.Notes, court == null ? null : court.Id, false);
            AddShiftHistory("Citation", record.Offense, record.PersonName + " / " + record.Plate, record.PersonName, record.Plate, null, court == null ? null : court.Id, false);
            SaveRuntimeData();
            return record;
        }

        /// <summary>
        /// Tries an exact name match and then a containment match on this one name, with no
        /// fallback name and no single-ticket guess.
        /// </summary>
        public CitationRecord FindUnservedCitationForPerson(string personName)
        {
            return FindUnservedCitationForPersonFlexible(personName, null, false);
        }

        /// <summary>
        /// Tries looser matches step by step: an exact match on the primary name, then an exact
        /// match on the fallback name, then a containment match on the primary, then on the
        /// fallback, and finally, if allowed, the only serveable citation when exactly one exists.
        /// Each step scans newest first, so the most recent matching ticket wins, and an exact
        /// result for either name beats a containment result for the primary name.
        /// </summary>
        public CitationRecord FindUnservedCitationForPersonFlexible(string personName, string fallbackPersonName, bool allowSinglePendingFallback)
        {
            CitationRecord exact = FindUnservedCitationByNameMatch(personName, false);
            if (exact != null) return exact;

            exact = FindUnservedCitationByNameMatch(fallbackPersonName, false);
            if (exact != null) return exact;

            CitationRecord fuzzy = FindUnservedCitationByNameMatch(personName, true);
            if (fuzzy != null) return fuzzy;

            fuzzy = FindUnservedCitationByNameMatch(fallbackPersonName, true);
            if (fuzzy != null) return fuzzy;

            if (allowSinglePendingFallback)
            {
                CitationRecord candidate = null;
                // Scans every citation; the early return on a second serveable one makes the
                // fallback refuse to guess.
                for (int i = 0; i < _citations.Count; i++)
                {
                    CitationRecord item = _citations[i];
                    if (!IsServeableCitation(item)) continue;
                    if (candidate != null) return null; // Avoid serving the wrong ticket when multiple pending tickets exist.
                    candidate = item;
                }
                // With no serveable citations, candidate stays null and so does the result.
                return candidate;
            }

            return null;
        }

        /// <summary>
        /// Compares trimmed uppercase names. In fuzzy mode either name may contain the other, so a
        /// query AB matches a stored AB CD and a query AB CD matches a stored AB; the first
        /// serveable citation in list order wins. A blank query returns null rather than matching
        /// everything.
        /// </summary>
        private CitationRecord FindUnservedCitationByNameMatch(string personName, bool fuzzy)
        {
            string normalized = NormalizeName(personName);
            if (string.IsNullOrWhiteSpace(normalized)) return null;

            for (int i = 0; i < _citations.Count; i++)
            {
                CitationRecord item = _citations[i];
                if (!IsServeableCitation(item)) continue;
                string itemName = NormalizeName(item.PersonName);
                // Skipping blank stored names matters in fuzzy mode, where an empty name would be
                // contained in any query.
                if (itemName.Length == 0) continue;
                if (itemName == normalized) return item;
                if (fuzzy && (itemName.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0 || normalized.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0)) return item;
            }
            return null;
        }

        /// <summary>
        /// A citation can be served here only when it exists, is not yet served, and has not been
        /// staged to a traffic-stop provider that the text check below recognizes. Staged citations
        /// with any other provider text remain serveable.
        /// </summary>
        private static bool IsServeableCitation(CitationRecord citation)
        {
            if (citation == null || citation.Served) return false;

            // If CompuPro generated/staged a Policing Redefined ticket, it must be
            // served through that traffic-stop flow instead of being silently marked
            // served by the pursuit panel/API. This preserves real tablet use while
            // still allowing normal non-staged citations to be served by CompuPro.
            if (citation.StagedToTrafficStop && IsPolicingRedefinedText(citation.TrafficStopProvider)) return false;

            return true;
        }

        /// <summary>
        /// Strips spaces, underscores and hyphens and lowercases before comparing, so variants that
        /// differ only in separators or case all match. The bare abbreviation pr also counts; for
        /// example P-R compacts to pr.
        /// </summary>
        private static bool IsPolicingRedefinedText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string compact = value.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
            return compact.IndexOf("policingredefined", StringComparison.OrdinalIgnoreCase) >= 0 || compact == "pr";
        }

        /// <summary>
        /// Marks the citation as handed to a traffic-stop flow and records which one, then logs
        /// history with an empty case id and saves. An unknown id returns false and changes
        /// nothing. Staging with a provider that the serveability check recognizes removes the
        /// citation from the name-based searches above.
        /// </summary>
        public bool MarkCitationStaged(string citationId, string trafficStopProvider)
        {
            CitationRecord record = FindCitationById(citationId);
            if (record == null) return false;
            record.StagedToTrafficStop = true;
            record.TrafficStopProvider = Clean(trafficStopProvider, "Traffic Stop");
            AddShiftHistory("Citation", "Citation staged", record.PersonName + " / " + record.Offense, record.PersonName, record.Plate, null, string.Empty, false);
            SaveRuntimeData();
            return true;
        }

        /// <summary>
        /// Marks the citation served with the current UTC time and the given method, storing a
        /// default label when the method is blank. It does not check whether the citation was
        /// already served or staged, so a second call replaces ServedUtc and ServedMethod.
        /// </summary>
        public bool MarkCitationServed(string citationId, string servedMethod)
        {
            CitationRecord record = FindCitationById(citationId);
            if (record == null) return false;
            record.Served = true;
            record.ServedUtc = DateTime.UtcNow;
            record.ServedMethod = Clean(servedMethod, "CompuPro");
            AddShiftHistory("Citation", "Citation served", record.PersonName + " / " + record.Offense, record.PersonName, record.Plate, null, string.Empty, false);
            SaveRuntimeData();
            return true;
        }

        /// <summary>
        /// Case-insensitive id lookup over all citations, served or not.
        /// </summary>
        private CitationRecord FindCitationById(string citationId)
        {
            if (string.IsNullOrWhiteSpace(citationId)) return null;
            for (int i = 0; i < _citations.Count; i++)
            {
                CitationRecord item = _citations[i];
                if (item == null) continue;
                if (string.Equals(item.Id, citationId, StringComparison.OrdinalIgnoreCase)) return item;
            }
            return null;
        }

        /// <summary>
        /// Follows the same pattern as AddCitation without a plate: arrest report, then court case,
        /// then a case file sharing the court id, then history, then a single save.
        /// </summary>
        public ArrestReportRecord AddArrestReport(string personName, string charge, string notes, string provider, int courtDays)
        {
            ArrestReportRecord record = new ArrestReportRecord
            {
                Id = NewId("ARR"),
                CreatedUtc = DateTime.UtcNow,
                PersonName = Clean(personName, "Unknown"),
                Charge = Clean(charge, "Unspecified Charge"),
                Notes = Clean(notes, string.Empty),
                Provider = Clean(provider, "Native")
            };

            _arrestReports.Insert(0, record);
            Trim(_arrestReports, 50);
            CourtCaseRecord court = AddCourtCase("Arrest", record.PersonName, record.Charge, courtDays);
            AddCaseFile("Arrest", record.PersonName, null, null, record.Charge, record.Notes, court == null ? null : court.Id, false);
            AddShiftHistory("Arrest", record.Charge, record.PersonName, record.PersonName, null, null, court == null ? null : court.Id, false);
            SaveRuntimeData();
            return record;
        }

        /// <summary>
        /// Creates an impound report, a case file with a fresh CASE id and a history entry, then
        /// saves once; no court case is opened for impounds.
        /// </summary>
        public ImpoundReportRecord AddImpoundReport(string plate, string ownerName, string vehicleModel, string reason, string notes, string provider)
        {
            ImpoundReportRecord record = new ImpoundReportRecord
            {
                Id = NewId("IMP"),
                CreatedUtc = DateTime.UtcNow,
                Plate = Clean(plate, "Unknown"),
                OwnerName = Clean(ownerName, "Unknown Owner"),
                VehicleModel = Clean(vehicleModel, "Unknown Vehicle"),
                Reason = Clean(reason, "Impound"),
                Notes = Clean(notes, string.Empty),
                Provider = Clean(provider, "Native")
            };

            _impoundReports.Insert(0, record);
            Trim(_impoundReports, 50);
            AddCaseFile("Impound", record.OwnerName, record.Plate, null, record.Reason, record.Notes, null, false);
            AddShiftHistory("Impound", record.Reason, record.Plate + " / " + record.VehicleModel, record.OwnerName, record.Plate, null, null, false);
            SaveRuntimeData();
            return record;
        }

        /// <summary>
        /// Creates a pending court case dated daysUntilCourt days from now in UTC, using 7 for zero
        /// or negative values, and caps the list at 50. It does not save: AddCitation and
        /// AddArrestReport save after calling it, and a case added by a direct caller is written at
        /// the next save from any other method.
        /// </summary>
        public CourtCaseRecord AddCourtCase(string sourceType, string subject, string chargeOrOffense, int daysUntilCourt)
        {
            if (daysUntilCourt < 1) daysUntilCourt = 7;

            CourtCaseRecord record = new CourtCaseRecord
            {
                Id = NewId("CRT"),
                CreatedUtc = DateTime.UtcNow,
                CourtDateUtc = DateTime.UtcNow.AddDays(daysUntilCourt),
                SourceType = Clean(sourceType, "Case"),
                Subject = Clean(subject, "Unknown"),
                ChargeOrOffense = Clean(chargeOrOffense, "Unspecified"),
                Outcome = "Pending",
                Resolved = false
            };

            _courtCases.Insert(0, record);
            Trim(_courtCases, 50);
            return record;
        }

        public List<CitationRecord> GetRecentCitations(int maxCount)
        {
            return CopyRecent(_citations, maxCount);
        }

        public List<ArrestReportRecord> GetRecentArrestReports(int maxCount)
        {
            return CopyRecent(_arrestReports, maxCount);
        }

        /// <summary>
        /// Alias of GetRecentArrestReports.
        /// </summary>
        public List<ArrestReportRecord> GetRecentArrests(int maxCount)
        {
            return GetRecentArrestReports(maxCount);
        }

        public List<CourtCaseRecord> GetRecentCourtCases(int maxCount)
        {
            return CopyRecent(_courtCases, maxCount);
        }


        /// <summary>
        /// Links a live ped to the record that identified it. A session is reused when it holds the
        /// same ped handle or the same normalized name, checked entry by entry from the newest, and
        /// is moved to the front; otherwise a new session is added. It requires a record with a
        /// name and an existing ped, and it prunes the list afterwards. Any exception is swallowed,
        /// leaving the caller unaffected.
        /// </summary>
        public void RecordIdentifiedPedSession(CompuProPedRecord record, Ped ped, string source, string action, uint gameTime)
        {
            // The existence check runs first, so a ped that no longer exists is never stored.
            if (record == null || string.IsNullOrWhiteSpace(record.FullName) || !SafeEntity.Exists(ped)) return;
            try
            {
                IdentifiedPedSessionRecord existing = null;
                for (int i = 0; i < _recentIdentifiedPedSessions.Count; i++)
                {
                    IdentifiedPedSessionRecord item = _recentIdentifiedPedSessions[i];
                    if (item == null) continue;
                    // Both tests run on each entry in turn, so a name match on an earlier entry
                    // wins over a handle match on a later one.
                    if (SafeEntity.Exists(item.Ped) && item.Ped == ped)
                    {
                        existing = item;
                        break;
                    }
                    if (string.Equals(NormalizeName(item.Record == null ? null : item.Record.FullName), NormalizeName(record.FullName), StringComparison.OrdinalIgnoreCase))
                    {
                        existing = item;
                        break;
                    }
                }

                if (existing == null)
                {
                    existing = new IdentifiedPedSessionRecord();
                    // New sessions go to the front.
                    _recentIdentifiedPedSessions.Insert(0, existing);
                }
                else
                {
                    _recentIdentifiedPedSessions.Remove(existing);
                    _recentIdentifiedPedSessions.Insert(0, existing);
                }

                existing.CreatedUtc = DateTime.UtcNow;
                existing.GameTime = gameTime;
                existing.Source = Clean(source, "Provider");
                existing.Action = Clean(action, "ID Received");
                existing.Ped = ped;
                existing.Record = record;
                TrimIdentifiedPedSessions(gameTime);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the record last linked to this exact ped handle, or null; name matches are not
        /// used here. A maxAgeMs below 1000 is raised to 1000, and stale or dead sessions are
        /// pruned first. For example, a session stamped at game time 10000 and checked at 70000
        /// with maxAgeMs 30000 is 60000 ms old and is skipped. When gameTime is smaller than the
        /// stamp, the age test is not applied.
        /// </summary>
        public CompuProPedRecord FindRecentIdentifiedPedSession(Ped ped, uint gameTime, uint maxAgeMs)
        {
            try
            {
                if (!SafeEntity.Exists(ped)) return null;
                if (maxAgeMs < 1000) maxAgeMs = 1000;
                TrimIdentifiedPedSessions(gameTime);

                for (int i = 0; i < _recentIdentifiedPedSessions.Count; i++)
                {
                    IdentifiedPedSessionRecord item = _recentIdentifiedPedSessions[i];
                    if (item == null || item.Record == null) continue;
                    // Skips sessions older than maxAgeMs without removing them; only the fixed
                    // stale limit in TrimIdentifiedPedSessions drops them.
                    if (gameTime >= item.GameTime && gameTime - item.GameTime > maxAgeMs) continue;
                    if (SafeEntity.Exists(item.Ped) && item.Ped == ped)
                    {
                        return item.Record;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Removes sessions that are null, lack a record, point at a ped that no longer exists, or
        /// are older than the stale limit in game time, then keeps the 30 newest. Walking backwards
        /// keeps the indices valid while removing.
        /// </summary>
        private void TrimIdentifiedPedSessions(uint gameTime)
        {
            try
            {
                const uint staleMs = 1800000; // 30 minutes
                for (int i = _recentIdentifiedPedSessions.Count - 1; i >= 0; i--)
                {
                    IdentifiedPedSessionRecord item = _recentIdentifiedPedSessions[i];
                    if (item == null || item.Record == null || !SafeEntity.Exists(item.Ped) || (gameTime >= item.GameTime && gameTime - item.GameTime > staleMs))
                    {
                        _recentIdentifiedPedSessions.RemoveAt(i);
                    }
                }
                // The cap runs after the stale pass, so the 30 newest surviving sessions remain.
                Trim(_recentIdentifiedPedSessions, 30);
            }
            catch
            {
            }
        }

        public List<CachedPedRecord> GetRecentPedCache(int maxCount)
        {
            return CopyRecent(_pedCache, maxCount);
        }

        public List<CachedVehicleRecord> GetRecentVehicleCache(int maxCount)
        {
            return CopyRecent(_vehicleCache, maxCount);
        }

        public List<ImpoundReportRecord> GetRecentImpoundReports(int maxCount)
        {
            return CopyRecent(_impoundReports, maxCount);
        }

        /// <summary>
        /// Marks the first case whose id matches (ignoring case) as resolved, gives it a derived
        /// outcome, and saves. A blank or unknown id does nothing. Resolving the same case again
        /// within a run recomputes the same outcome from the same fields.
        /// </summary>
        public void ResolveCourtCase(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            for (int i = 0; i < _courtCases.Count; i++)
            {
                CourtCaseRecord record = _courtCases[i];
                if (record == null) continue;
                if (!string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase)) continue;
                record.Resolved = true;
                record.Outcome = PickOutcome(record);
                SaveRuntimeData();
                return;
            }
        }

        /// <summary>
        /// Writes a full provider lookup into the vehicle cache, overwriting every field of an
        /// existing entry for the plate, including entries created from ALPR hits. Records with no
        /// provider, a provider containing None or Manual, a blank plate, or a plate containing NO
        /// VEHICLE are ignored. Each field goes through SetIfChanged so the file is written only
        /// when something differs; the last-seen stamp and the move to the front happen either way
        /// but reach disk only with the next save.
        /// </summary>
        public void CacheVehicleRecord(CompuProVehicleRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.Plate)) return;
            // Blank, None or Manual provider names are rejected before any cache change is made.
            if (IsNonCacheProvider(record.ProviderName)) return;
            string normalized = NormalizePlate(record.Plate);
            // Plates that contain the text NO VEHICLE are kept out of the cache.
            if (normalized.Length == 0 || normalized.IndexOf("NO VEHICLE", StringComparison.OrdinalIgnoreCase) >= 0) return;

            CachedVehicleRecord existing = FindVehicleCacheInternal(normalized);
            bool changed = false;
            if (existing == null)
            {
                existing = new CachedVehicleRecord();
                _vehicleCache.Insert(0, existing);
                changed = true;
            }

            changed |= SetIfChanged(() => existing.ProviderName, v => existing.ProviderName = v, Clean(record.ProviderName, "Unknown"));
            changed |= SetIfChanged(() => existing.Plate, v => existing.Plate = v, normalized);
            changed |= SetIfChanged(() => existing.Model, v => existing.Model = v, Clean(record.Model, "Unknown Vehicle"));
            changed |= SetIfChanged(() => existing.OwnerName, v => existing.OwnerName = v, Clean(record.OwnerName, "Unknown Owner"));
            changed |= SetIfChanged(() => existing.RegistrationStatus, v => existing.RegistrationStatus = v, Clean(record.RegistrationStatus, "Unknown"));
            changed |= SetIfChanged(() => existing.RegistrationExpiration, v => existing.RegistrationExpiration = v, Clean(record.RegistrationExpiration, "Unknown"));
            changed |= SetIfChanged(() => existing.InsuranceStatus, v => existing.InsuranceStatus = v, Clean(record.InsuranceStatus, "Unknown"));
            changed |= SetIfChanged(() => existing.InsuranceExpiration, v => existing.InsuranceExpiration = v, Clean(record.InsuranceExpiration, "Unknown"));
            changed |= SetIfChanged(() => existing.Vin, v => existing.Vin = v, Clean(record.Vin, "Unknown"));
            changed |= SetIfChanged(() => existing.Flags, v => existing.Flags = v, Clean(record.Flags, "No flags"));
            // The note is rebuilt from the provider name each time, so it counts as a change only
            // when the provider differs.
            changed |= SetIfChanged(() => existing.Notes, v => existing.Notes = v, "Cached from " + Clean(record.ProviderName, "provider") + " context.");
            // IsFlagged is a bool, so it is compared directly rather than through SetIfChanged.
            if (existing.IsFlagged != record.IsFlagged) { existing.IsFlagged = record.IsFlagged; changed = true; }

            existing.LastSeenUtc = DateTime.UtcNow;
            MoveVehicleCacheToTop(existing);
            Trim(_vehicleCache, 80);
            // A new entry always sets changed, so the first caching of a plate always saves.
            if (changed) SaveRuntimeData();
        }

        /// <summary>
        /// Returns a fresh record built from the cache entry rather than the entry itself. The
        /// provider name is prefixed to mark it as cached, no live vehicle is attached, and the
        /// note gives the last-seen time in local time using the invariant general short pattern.
        /// </summary>
        public CompuProVehicleRecord FindCachedVehicleRecordByPlate(string plate)
        {
            CachedVehicleRecord cached = FindVehicleCacheInternal(NormalizePlate(plate));
            if (cached == null) return null;

            return new CompuProVehicleRecord
            {
                ProviderName = "CompuPro Cache / " + Clean(cached.ProviderName, "Unknown"),
                Plate = Clean(cached.Plate, "Unknown"),
                Model = Clean(cached.Model, "Unknown Vehicle"),
                OwnerName = Clean(cached.OwnerName, "Unknown Owner"),
                RegistrationStatus = Clean(cached.RegistrationStatus, "Unknown"),
                RegistrationExpiration = Clean(cached.RegistrationExpiration, "Unknown"),
                InsuranceStatus = Clean(cached.InsuranceStatus, "Unknown"),
                InsuranceExpiration = Clean(cached.InsuranceExpiration, "Unknown"),
                Vin = Clean(cached.Vin, "Unknown"),
                Flags = Clean(cached.Flags, "No flags"),
                Notes = "Cached record from " + cached.LastSeenUtc.ToLocalTime().ToString("g", CultureInfo.InvariantCulture) + ". Run a fresh ALPR/live lookup to refresh provider data.",
                IsFlagged = cached.IsFlagged,
                HasActiveVehicle = false,
                Vehicle = null,
                SourceHit = null
            };
        }

        /// <summary>
        /// Ped version of CacheVehicleRecord. The name is trimmed and uppercased to form both the
        /// key and the stored FullName, every field is overwritten, and the file is saved only on
        /// change. Because FindPedCacheInternal also matches when one name contains the other, a
        /// record whose name is contained in, or contains, an already cached name updates that
        /// entry instead of adding a new one.
        /// </summary>
        public void CachePedRecord(CompuProPedRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.FullName)) return;
            if (IsNonCacheProvider(record.ProviderName)) return;
            string normalized = NormalizeName(record.FullName);
            // Names containing NO PERSON are not cached.
            if (normalized.Length == 0 || normalized.IndexOf("NO PERSON", StringComparison.OrdinalIgnoreCase) >= 0) return;

            CachedPedRecord existing = FindPedCacheInternal(normalized);
            bool changed = false;
            if (existing == null)
            {
                existing = new CachedPedRecord();
                _pedCache.Insert(0, existing);
                changed = true;
            }

            changed |= SetIfChanged(() => existing.ProviderName, v => existing.ProviderName = v, Clean(record.ProviderName, "Unknown"));
            changed |= SetIfChanged(() => existing.FullName, v => existing.FullName = v, normalized);
            changed |= SetIfChanged(() => existing.DateOfBirth, v => existing.DateOfBirth = v, Clean(record.DateOfBirth, "Unknown"));
            changed |= SetIfChanged(() => existing.Gender, v => existing.Gender = v, Clean(record.Gender, "Unknown"));
            changed |= SetIfChanged(() => existing.Address, v => existing.Address = v, Clean(record.Address, "Unknown"));
            changed |= SetIfChanged(() => existing.LicenseStatus, v => existing.LicenseStatus = v, Clean(record.LicenseStatus, "Unknown"));
            changed |= SetIfChanged(() => existing.LicenseExpiration, v => existing.LicenseExpiration = v, Clean(record.LicenseExpiration, "Unknown"));
            changed |= SetIfChanged(() => existing.WarrantStatus, v => existing.WarrantStatus = v, Clean(record.WarrantStatus, "Unknown"));
            changed |= SetIfChanged(() => existing.AlcoholStatus, v => existing.AlcoholStatus = v, Clean(record.AlcoholStatus, "Unknown"));
            changed |= SetIfChanged(() => existing.DrugStatus, v => existing.DrugStatus = v, Clean(record.DrugStatus, "Unknown"));
            changed |= SetIfChanged(() => existing.Notes, v => existing.Notes = v, "Cached from " + Clean(record.ProviderName, "provider") + " context.");

            existing.LastSeenUtc = DateTime.UtcNow;
            MovePedCacheToTop(existing);
            Trim(_pedCache, 80);
            if (changed) SaveRuntimeData();
        }

        /// <summary>
        /// Converts the cached entry back into a fresh record. FullName comes back uppercased as
        /// stored, and the lookup uses the same containment matching as caching, so a partial name
        /// can return a fuller cached person.
        /// </summary>
        public CompuProPedRecord FindCachedPedRecordByName(string name)
        {
            CachedPedRecord cached = FindPedCacheInternal(NormalizeName(name));
            if (cached == null) return null;

            return new CompuProPedRecord
            {
                ProviderName = "CompuPro Cache / " + Clean(cached.ProviderName, "Unknown"),
                FullName = Clean(cached.FullName, "Unknown Person"),
                DateOfBirth = Clean(cached.DateOfBirth, "Unknown"),
                Gender = Clean(cached.Gender, "Unknown"),
                Address = Clean(cached.Address, "Unknown"),
                LicenseStatus = Clean(cached.LicenseStatus, "Unknown"),
                LicenseExpiration = Clean(cached.LicenseExpiration, "Unknown"),
                WarrantStatus = Clean(cached.WarrantStatus, "Unknown"),
                AlcoholStatus = Clean(cached.AlcoholStatus, "Unknown"),
                DrugStatus = Clean(cached.DrugStatus, "Unknown"),
                Notes = "Cached record from " + cached.LastSeenUtc.ToLocalTime().ToString("g", CultureInfo.InvariantCulture) + ". Select/live-check the ped to refresh provider data.",
                Ped = null
            };
        }

        /// <summary>
        /// Returns the stored background profile for the person's name and date of birth,
        /// generating and saving one the first time. Because the profile is stored, later calls
        /// return the same entries, even though generation stamps dates relative to the current
        /// time. Returns null for a missing record or a blank name.
        /// </summary>
        public LocalPersonHistoryProfile GetOrCreateLocalPersonHistory(CompuProPedRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.FullName)) return null;

            string key = BuildLocalPersonHistoryKey(record.FullName, record.DateOfBirth);
            if (string.IsNullOrWhiteSpace(key)) return null;

            LocalPersonHistoryProfile existing = FindLocalPersonHistoryInternal(key);
            if (existing != null) return existing;

            LocalPersonHistoryProfile generated = GenerateLocalPersonHistory(record, key);
            // Inserted at the front and capped at 250; a dropped profile would be generated again,
            // with the same choices but new dates, if requested later.
            _localPersonHistories.Insert(0, generated);
            Trim(_localPersonHistories, 250);
            SaveRuntimeData();
            return generated;
        }

        /// <summary>
        /// Lookup by the same key that never generates a profile.
        /// </summary>
        public LocalPersonHistoryProfile FindLocalPersonHistory(string personName, string dateOfBirth)
        {
            return FindLocalPersonHistoryInternal(BuildLocalPersonHistoryKey(personName, dateOfBirth));
        }

        /// <summary>
        /// The key is the trimmed uppercase name, a bar, and the uppercase date of birth, with a
        /// blank, UNKNOWN or N/A date becoming NO-DOB. For example, name x y with DOB unknown gives
        /// X Y|NO-DOB, so people with the same name and no date share one profile.
        /// </summary>
        private string BuildLocalPersonHistoryKey(string personName, string dateOfBirth)
        {
            string name = NormalizeName(personName);
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;

            string dob = Clean(dateOfBirth, string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(dob) || dob == "UNKNOWN" || dob == "N/A") dob = "NO-DOB";
            return name + "|" + dob;
        }

        private LocalPersonHistoryProfile FindLocalPersonHistoryInternal(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            for (int i = 0; i < _localPersonHistories.Count; i++)
            {
                LocalPersonHistoryProfile item = _localPersonHistories[i];
                if (item == null) continue;
                if (string.Equals(item.PersonKey, key, StringComparison.OrdinalIgnoreCase)) return item;
            }
            return null;
        }

        /// <summary>
        /// Builds a profile that is empty by default and fills entries from a Random seeded by the
        /// key, so the same name and date of birth give the same entry types and counts. Only the
        /// dates differ between generations, because they are offsets from the current UTC time.
        /// </summary>
        private LocalPersonHistoryProfile GenerateLocalPersonHistory(CompuProPedRecord record, string key)
        {
            LocalPersonHistoryProfile profile = new LocalPersonHistoryProfile
            {
                GeneratedUtc = DateTime.UtcNow,
                PersonKey = key,
                PersonName = Clean(record == null ? null : record.FullName, "Unknown Person"),
                DateOfBirth = Clean(record == null ? null : record.DateOfBirth, "Unknown"),
                ProviderContext = Clean(record == null ? null : record.ProviderName, "Generated Background"),
                HasHistory = false,
                Summary = "No generated background priors",
                Entries = new List<LocalPersonHistoryEntry>()
            };

            // StableHash is used instead of string.GetHashCode, whose value is not guaranteed to
            // match across processes, so the seed is reproducible between sessions.
            int seed = StableHash(key + "|COMPUPRO-LOCAL-HISTORY");
            // A Random built with a fixed seed yields the same sequence each time on the same
            // runtime, which keeps generation repeatable.
            Random random = new Random(seed);
            // Any warrant or notes text containing "warrant", "wanted" or "active" counts as
            // wanted, but for a "no active" or "no warrant" status. A note such as "license
            // active" therefore also selects the stronger history table.
            bool wanted = IsWantedOrWarranted(record);

            // Keep this data non-punitive by default, but emulate a local CompuPro
            // dossier. Wanted/warrant results produce stronger and more varied
            // misdemeanors/court priors. Clean pulls mostly return traffic,
            // licensing, test-deviation, or compliance items.
            int roll = random.Next(100);
            // A person without warrant wording gets no priors when the roll is 0 to 61, which is
            // 62 of the 100 values; wanted people always reach the entry loop.
            if (!wanted && roll < 62)
            {
                profile.Summary = "No generated background priors";
                return profile;
            }

            // Wanted people get 1 to 3 entries and others 1 or 2, since Next(n) returns 0 to n
            // minus 1.
            int historyCount;
            if (wanted)
            {
                historyCount = 1 + random.Next(3);
            }
            else
            {
                historyCount = 1 + random.Next(2);
            }
            // Passing the loop index pushes each later entry further back in time.
            for (int i = 0; i < historyCount; i++)
            {
                AddGeneratedLocalHistoryEntry(profile, random, wanted, i);
            }

            // Entries is non-empty here, because historyCount is at least 1 and each call adds one
            // entry.
            profile.HasHistory = profile.Entries.Count > 0;
            profile.Summary = profile.HasHistory ? "Generated background priors: " + profile.Entries.Count.ToString(CultureInfo.InvariantCulture) + " prior item(s)" : "No generated background priors";
            return profile;
        }

        /// <summary>
        /// Clears the warrant status when it contains no active or no warrant, then searches the
        /// combined text. The notes are never cleared, so a note mentioning a warrant still counts
        /// even when the status says no warrant.
        /// </summary>
        private static bool IsWantedOrWarranted(CompuProPedRecord record)
        {
            if (record == null) return false;
            string status = record.WarrantStatus ?? string.Empty;
            if (status.IndexOf("no active", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("no warrant", StringComparison.OrdinalIgnoreCase) >= 0) status = string.Empty;
            string text = status + " " + (record.Notes ?? string.Empty);
            return text.IndexOf("warrant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("wanted", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("active", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds one entry drawn from the wanted table or the regular table. typeRoll, from 0 to 99,
        /// picks the row by thresholds: the six wanted rows cover 24, 18, 16, 16, 13 and 13 values,
        /// and the five regular rows cover 34, 20, 18, 16 and 12.
        /// </summary>
        private void AddGeneratedLocalHistoryEntry(LocalPersonHistoryProfile profile, Random random, bool wanted, int index)
        {
            if (profile == null || random == null) return;
            // Next(1500) gives 0 to 1499, so daysAgo runs from 45 to 1544.
            int daysAgo = 45 + random.Next(1500);
            DateTime eventUtc = DateTime.UtcNow.AddDays(-daysAgo);
            string category = "Local Record";
            string title = "Prior Contact";
            string detail = "Routine field contact logged by CompuPro.";
            string outcome = "Closed";

            int typeRoll = random.Next(100);
            if (wanted)
            {
                if (typeRoll < 24)
                {
                    category = "Court";
                    title = "Failure to Appear";
                    detail = "Missed scheduled court appearance for a prior misdemeanor or traffic matter.";
                    outcome = "Warrant Review";
                }
                else if (typeRoll < 42)
                {
                    category = "Court";
                    title = "Unpaid Fine / Compliance";
                    detail = "Local court compliance issue involving unpaid fines or incomplete ordered requirements.";
                    outcome = "Pending Compliance";
                }
                else if (typeRoll < 58)
                {
                    category = "Traffic";
                    title = "Suspended License Contact";
                    detail = "Prior stop noted license or registration compliance concerns.";
                    outcome = "Citation Filed";
                }
                else if (typeRoll < 74)
                {
                    category = "Misdemeanor";
                    title = "Misdemeanor Case History";
                    detail = "Prior misdemeanor case listed in local court records.";
                    outcome = "Disposition Logged";
                }
                else if (typeRoll < 87)
                {
                    category = "Property";
                    title = "Vehicle / Property Inquiry";
                    detail = "Prior case connected to a vehicle, property, or theft-related investigation.";
                    outcome = "Case Reviewed";
                }
                else
                {
                    category = "Public Safety";
                    title = "Assault / Weapons Advisory";
                    detail = "Prior safety advisory connected to an assaultive or weapons-related incident.";
                    outcome = "Officer Safety Advisory";
                }
            }
            else
            {
                if (typeRoll < 34)
                {
                    category = "Traffic";
                    title = "Traffic Citation";
                    detail = "Prior local traffic citation or warning on record.";
                    // This extra draw happens only for this row, so it shifts every later value
                    // from the shared Random and changes the rolls for the following entries.
                    outcome = random.Next(2) == 0 ? "Fine Paid" : "Warning Issued";
                }
                else if (typeRoll < 54)
                {
                    category = "Court";
                    title = "Traffic Court History";
                    detail = "Previous traffic court appearance or administrative hearing.";
                    outcome = "Closed";
                }
                else if (typeRoll < 72)
                {
                    category = "Field Contact";
                    title = "Documented Field Contact";
                    detail = "Prior officer contact logged without arrest.";
                    outcome = "No Enforcement";
                }
                else if (typeRoll < 88)
                {
                    category = "Vehicle";
                    title = "Vehicle Compliance Contact";
                    detail = "Previous registration, insurance, or equipment-related contact.";
                    outcome = "Corrected / Closed";
                }
                else
                {
                    category = "Misdemeanor";
                    title = "Minor Misdemeanor History";
                    detail = "Low-level misdemeanor or ordinance history listed locally.";
                    outcome = "Closed";
                }
            }

            // The index offset adds 11 days per position; for example, index 2 with daysAgo 100
            // dates the entry 122 days back.
            profile.Entries.Add(new LocalPersonHistoryEntry
            {
                EventUtc = eventUtc.AddDays(-index * 11),
                Category = category,
                Title = title,
                Detail = detail,
                Outcome = outcome
            });
        }

        /// <summary>
        /// Case-insensitive polynomial hash that starts at 23 and, for each character, multiplies
        /// by 31 and adds the uppercase character code, letting overflow wrap. For example AB gives
        /// (23*31+65)*31+66 = 24184. The result is always zero or positive.
        /// </summary>
        private static int StableHash(string value)
        {
            unchecked
            {
                int hash = 23;
                if (value == null) return hash;
                for (int i = 0; i < value.Length; i++)
                {
                    hash = hash * 31 + char.ToUpperInvariant(value[i]);
                }
                // int.MinValue has no positive counterpart, and negating it would overflow back to
                // itself, so it is mapped to int.MaxValue first.
                if (hash == int.MinValue) hash = int.MaxValue;
                if (hash < 0) hash = -hash;
                return hash;
            }
        }

        /// <summary>
        /// Removes hits that are null or whose LastSeenGameTime is more than maxAgeMs behind
        /// gameTime, using unsigned subtraction. It walks backwards so removals do not shift items
        /// not yet visited.
        /// </summary>
        private void CleanupExpiredAlprHits(uint gameTime, uint maxAgeMs)
        {
            for (int i = _alprHits.Count - 1; i >= 0; i--)
            {
                AlprHitRecord item = _alprHits[i];
                if (item == null || gameTime - item.LastSeenGameTime > maxAgeMs)
                {
                    _alprHits.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Firearm version of the other caches, keyed by serial with spaces and hyphens removed and
        /// uppercased, and with no provider filter. Every call adds a Firearm check shift-history
        /// entry with the serial, status, person and plate, but the file is saved only when a
        /// cached field changed; otherwise that entry reaches disk with the next save.
        /// </summary>
        public void CacheFirearmRecord(CompuProFirearmRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.SerialNumber)) return;
            // Normalization removes spaces and hyphens, so AB-12 and ab12 share one entry.
            string normalized = NormalizeSerial(record.SerialNumber);
            if (normalized.Length == 0) return;

            CachedFirearmRecord existing = FindFirearmCacheInternal(normalized);
            bool changed = false;
            if (existing == null)
            {
                existing = new CachedFirearmRecord();
                _firearmCache.Insert(0, existing);
                changed = true;
            }

            changed |= SetIfChanged(() => existing.ProviderName, v => existing.ProviderName = v, Clean(record.ProviderName, "Unknown"));
            changed |= SetIfChanged(() => existing.SerialNumber, v => existing.SerialNumber = v, normalized);
            changed |= SetIfChanged(() => existing.WeaponType, v => existing.WeaponType = v, Clean(record.WeaponType, "Unknown"));
            changed |= SetIfChanged(() => existing.ModelName, v => existing.ModelName = v, Clean(record.ModelName, "Unknown Weapon"));
            changed |= SetIfChanged(() => existing.RegisteredOwner, v => existing.RegisteredOwner = v, Clean(record.RegisteredOwner, "Unknown"));
            changed |= SetIfChanged(() => existing.OwnerDob, v => existing.OwnerDob = v, Clean(record.OwnerDob, "Unknown"));
            changed |= SetIfChanged(() => existing.Status, v => existing.Status = v, Clean(record.Status, "Unknown"));
            changed |= SetIfChanged(() => existing.PermitStatus, v => existing.PermitStatus = v, Clean(record.PermitStatus, "Unknown"));
            changed |= SetIfChanged(() => existing.FoundOnPerson, v => existing.FoundOnPerson = v, Clean(record.FoundOnPerson, "Unknown"));
            changed |= SetIfChanged(() => existing.FoundInVehiclePlate, v => existing.FoundInVehiclePlate = v, Clean(record.FoundInVehiclePlate, "Unknown"));
            changed |= SetIfChanged(() => existing.Notes, v => existing.Notes = v, Clean(record.Notes, string.Empty));
            if (existing.IsFlagged != record.IsFlagged) { existing.IsFlagged = record.IsFlagged; changed = true; }

            existing.LastSeenUtc = DateTime.UtcNow;
            MoveFirearmCacheToTop(existing);
            Trim(_firearmCache, 80);
            AddShiftHistory("Firearm", "Firearm check", normalized + " - " + existing.Status, existing.FoundOnPerson, existing.FoundInVehiclePlate, normalized, null, false);
            if (changed) SaveRuntimeData();
        }

        /// <summary>
        /// Returns a fresh record from the cache; the serial lookup ignores spaces, hyphens and
        /// case.
        /// </summary>
        public CompuProFirearmRecord FindCachedFirearmRecordBySerial(string serialNumber)
        {
            CachedFirearmRecord cached = FindFirearmCacheInternal(NormalizeSerial(serialNumber));
            if (cached == null) return null;

            return new CompuProFirearmRecord
            {
                ProviderName = "CompuPro Cache / " + Clean(cached.ProviderName, "Unknown"),
                SerialNumber = Clean(cached.SerialNumber, "Unknown"),
                WeaponType = Clean(cached.WeaponType, "Unknown"),
                ModelName = Clean(cached.ModelName, "Unknown Weapon"),
                RegisteredOwner = Clean(cached.RegisteredOwner, "Unknown"),
                OwnerDob = Clean(cached.OwnerDob, "Unknown"),
                Status = Clean(cached.Status, "Unknown"),
                PermitStatus = Clean(cached.PermitStatus, "Unknown"),
                FoundOnPerson = Clean(cached.FoundOnPerson, "Unknown"),
                FoundInVehiclePlate = Clean(cached.FoundInVehiclePlate, "Unknown"),
                Notes = "Cached firearm record from " + cached.LastSeenUtc.ToLocalTime().ToString("g", CultureInfo.InvariantCulture) + ".",
                IsFlagged = cached.IsFlagged
            };
        }

        public List<CachedFirearmRecord> GetRecentFirearmCache(int maxCount)
        {
            return CopyRecent(_firearmCache, maxCount);
        }

        public List<ShiftHistoryEntry> GetRecentShiftHistory(int maxCount)
        {
            return CopyRecent(_shiftHistory, maxCount);
        }

        public List<EvidenceCaseFileRecord> GetRecentCaseFiles(int maxCount)
        {
            return CopyRecent(_caseFiles, maxCount);
        }

        /// <summary>
        /// Returns up to maxCount case files, newest first, that match any given key: person name,
        /// plate or firearm serial. Blank keys are ignored, so with all three blank nothing matches
        /// and the list is empty. A maxCount of zero or less also yields an empty list, because the
        /// loop condition fails at once.
        /// </summary>
        public List<EvidenceCaseFileRecord> GetCaseFilesForContext(string personName, string plate, string firearmSerial, int maxCount)
        {
            List<EvidenceCaseFileRecord> result = new List<EvidenceCaseFileRecord>();
            string personKey = NormalizeName(personName);
            string plateKey = NormalizePlate(plate);
            string serialKey = NormalizeSearchKey(firearmSerial);

            for (int i = 0; i < _caseFiles.Count && result.Count < maxCount; i++)
            {
                EvidenceCaseFileRecord item = _caseFiles[i];
                if (item == null) continue;
                bool match = false;
                if (personKey.Length > 0 && NormalizeName(item.PersonName) == personKey) match = true;
                if (plateKey.Length > 0 && NormalizePlate(item.Plate) == plateKey) match = true;
                // Serials here are only trimmed and uppercased, so unlike the firearm cache a
                // hyphen or space inside a serial still counts.
                if (serialKey.Length > 0 && NormalizeSearchKey(item.FirearmSerial) == serialKey) match = true;
                if (match) result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Adds a seized item with a SEZ id, caps the list at 160, logs history linked by the item
        /// id, and saves. The plate is only trimmed here; the context search normalizes it when
        /// comparing.
        /// </summary>
        public SeizedEvidenceRecord AddSeizedEvidence(string category, string itemName, string detail, string personName, string plate, string source)
        {
            SeizedEvidenceRecord record = new SeizedEvidenceRecord
            {
                Id = NewId("SEZ"),
                CreatedUtc = DateTime.UtcNow,
                Category = Clean(category, "Evidence"),
                ItemName = Clean(itemName, "Seized item"),
                Detail = Clean(detail, string.Empty),
                PersonName = Clean(personName, string.Empty),
                Plate = Clean(plate, string.Empty),
                Source = Clean(source, "CompuPro")
            };
            _seizedEvidence.Insert(0, record);
            Trim(_seizedEvidence, 160);
            AddShiftHistory("Evidence", "Seized evidence", record.Category + ": " + record.ItemName, record.PersonName, record.Plate, null, record.Id, false);
            SaveRuntimeData();
            return record;
        }

        public List<SeizedEvidenceRecord> GetRecentSeizedEvidence(int maxCount)
        {
            return CopyRecent(_seizedEvidence, maxCount);
        }

        /// <summary>
        /// Uses the same either-key matching as the case-file search, but on person and plate only,
        /// with early exits for a non-positive maxCount or when both keys are blank.
        /// </summary>
        public List<SeizedEvidenceRecord> GetSeizedEvidenceForContext(string personName, string plate, int maxCount)
        {
            List<SeizedEvidenceRecord> result = new List<SeizedEvidenceRecord>();
            if (maxCount <= 0) return result;
            string personKey = NormalizeName(personName);
            string plateKey = NormalizePlate(plate);
            if (personKey.Length == 0 && plateKey.Length == 0) return result;

            for (int i = 0; i < _seizedEvidence.Count && result.Count < maxCount; i++)
            {
                SeizedEvidenceRecord item = _seizedEvidence[i];
                if (item == null) continue;
                bool match = false;
                if (personKey.Length > 0 && NormalizeName(item.PersonName) == personKey) match = true;
                if (plateKey.Length > 0 && NormalizePlate(item.Plate) == plateKey) match = true;
                if (match) result.Add(item);
            }

            return result;
        }

        public List<OfficerNoteRecord> GetRecentOfficerNotes(int maxCount)
        {
            return CopyRecent(_officerNotes, maxCount);
        }

        /// <summary>
        /// Uses the same either-key matching as GetCaseFilesForContext, applied to officer notes.
        /// </summary>
        public List<OfficerNoteRecord> GetOfficerNotesForContext(string personName, string plate, string firearmSerial, int maxCount)
        {
            List<OfficerNoteRecord> result = new List<OfficerNoteRecord>();
            string personKey = NormalizeName(personName);
            string plateKey = NormalizePlate(plate);
            string serialKey = NormalizeSearchKey(firearmSerial);

            for (int i = 0; i < _officerNotes.Count && result.Count < maxCount; i++)
            {
                OfficerNoteRecord item = _officerNotes[i];
                if (item == null) continue;
                bool match = false;
                if (personKey.Length > 0 && NormalizeName(item.PersonName) == personKey) match = true;
                if (plateKey.Length > 0 && NormalizePlate(item.Plate) == plateKey) match = true;
                if (serialKey.Length > 0 && NormalizeSearchKey(item.FirearmSerial) == serialKey) match = true;
                if (match) result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Adds a note with a NOTE id, caps notes at 200, logs history whose detail is the note cut
        /// to its first 72 characters, and saves once.
        /// </summary>
        public OfficerNoteRecord AddOfficerNote(string scopeType, string subject, string personName, string plate, string firearmSerial, string note, string officer)
        {
            OfficerNoteRecord record = new OfficerNoteRecord
            {
                Id = NewId("NOTE"),
                CreatedUtc = DateTime.UtcNow,
                ScopeType = Clean(scopeType, "CAD"),
                Subject = Clean(subject, "Record Note"),
                PersonName = Clean(personName, string.Empty),
                Plate = Clean(plate, string.Empty),
                FirearmSerial = Clean(firearmSerial, string.Empty),
                Officer = Clean(officer, string.Empty),
                Note = Clean(note, string.Empty)
            };

            _officerNotes.Insert(0, record);
            Trim(_officerNotes, 200);
            AddShiftHistory("Note", record.Subject, ShortForHistory(record.Note), record.PersonName, record.Plate, record.FirearmSerial, null, false);
            SaveRuntimeData();
            return record;
        }

        /// <summary>
        /// Adds a case file with a fresh CASE id and the caller's title, then replaces its
        /// SourceType, which AddCaseFile set to Attachment, with the caller's source type. History
        /// and the single save come after that change, so the file receives the final source type.
        /// </summary>
        public EvidenceCaseFileRecord AddCaseAttachment(string sourceType, string personName, string plate, string firearmSerial, string title, string notes)
        {
            EvidenceCaseFileRecord record = AddCaseFile("Attachment", personName, plate, firearmSerial, Clean(title, "Case Attachment"), Clean(notes, string.Empty), null, false);
            if (record != null)
            {
                record.SourceType = Clean(sourceType, "Attachment");
                AddShiftHistory("Case", "Case attachment", record.Title, record.PersonName, record.Plate, record.FirearmSerial, record.Id, false);
                SaveRuntimeData();
            }
            return record;
        }

        /// <summary>
        /// Public entry that saves at once; callers inside this class use the overload with save
        /// false and save once at the end.
        /// </summary>
        public void AddShiftHistory(string category, string title, string detail, string personName, string plate, string firearmSerial, string caseId)
        {
            AddShiftHistory(category, title, detail, personName, plate, firearmSerial, caseId, true);
        }

        /// <summary>
        /// Every text field is trimmed. A blank category or title becomes CAD or CAD Event, and
        /// other blanks are stored as empty strings.
        /// </summary>
        private void AddShiftHistory(string category, string title, string detail, string personName, string plate, string firearmSerial, string caseId, bool save)
        {
            ShiftHistoryEntry entry = new ShiftHistoryEntry
            {
                CreatedUtc = DateTime.UtcNow,
                Category = Clean(category, "CAD"),
                Title = Clean(title, "CAD Event"),
                Detail = Clean(detail, string.Empty),
                PersonName = Clean(personName, string.Empty),
                Plate = Clean(plate, string.Empty),
                FirearmSerial = Clean(firearmSerial, string.Empty),
                CaseId = Clean(caseId, string.Empty)
            };

            // Newest first, capped at 150 entries.
            _shiftHistory.Insert(0, entry);
            Trim(_shiftHistory, 150);
            if (save) SaveRuntimeData();
        }

        /// <summary>
        /// Public form that saves at once; a blank existingCaseId gets a new CASE id.
        /// </summary>
        public EvidenceCaseFileRecord AddCaseFile(string sourceType, string personName, string plate, string firearmSerial, string title, string notes, string existingCaseId)
        {
            return AddCaseFile(sourceType, personName, plate, firearmSerial, title, notes, existingCaseId, true);
        }

        /// <summary>
        /// When existingCaseId is given it becomes the id, which lets a case file share the id of a
        /// court case. A second call with the same id adds another file carrying that id.
        /// </summary>
        private EvidenceCaseFileRecord AddCaseFile(string sourceType, string personName, string plate, string firearmSerial, string title, string notes, string existingCaseId, bool save)
        {
            EvidenceCaseFileRecord record = new EvidenceCaseFileRecord
            {
                Id = string.IsNullOrWhiteSpace(existingCaseId) ? NewId("CASE") : existingCaseId,
                CreatedUtc = DateTime.UtcNow,
                Title = Clean(title, "Case File"),
                PersonName = Clean(personName, string.Empty),
                Plate = Clean(plate, string.Empty),
                FirearmSerial = Clean(firearmSerial, string.Empty),
                SourceType = Clean(sourceType, "CAD"),
                Notes = Clean(notes, string.Empty)
            };

            _caseFiles.Insert(0, record);
            // Caps case files at 100; dropping a case file leaves the court case and history
            // entries that share its id in place.
            Trim(_caseFiles, 100);
            if (save) SaveRuntimeData();
            return record;
        }

        /// <summary>
        /// Replaces the persisted lists with the file's contents. All lists are cleared before
        /// parsing, so if XDocument.Load throws, the exception reaches LoadOrCreate with those
        /// lists empty. Every section is optional and every attribute falls back to a default when
        /// absent. Records are appended in file order, which SaveRuntimeData wrote newest first, so
        /// the order survives a round trip; the ALPR hit list and the identified-ped sessions are
        /// not touched.
        /// </summary>
        private void LoadRuntimeData()
        {
            _citations.Clear();
            _arrestReports.Clear();
            _courtCases.Clear();
            _vehicleCache.Clear();
            _pedCache.Clear();
            _firearmCache.Clear();
            _shiftHistory.Clear();
            _caseFiles.Clear();
            _seizedEvidence.Clear();
            _officerNotes.Clear();
            _impoundReports.Clear();
            _localPersonHistories.Clear();
            _roadWatchPlateReads.Clear();
            _roadWatchEvidence.Clear();

            XDocument doc = XDocument.Load(_path);
            XElement root = doc.Root;
            if (root == null) return;

            XElement citations = root.Element("Citations");
            if (citations != null)
            {
                foreach (XElement node in citations.Elements("Citation"))
                {
                    // A citation read without an id gets a fresh tick-based id at load time, and
                    // every other missing attribute falls back to its own default.
                    _citations.Add(new CitationRecord
                    {
                        Id = ReadString(node, "id", NewId("CIT")),
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        Plate = ReadString(node, "plate", "Unknown"),
                        PersonName = ReadString(node, "person", "Unknown"),
                        Offense = ReadString(node, "offense", "Unknown"),
                        Fine = ReadInt(node, "fine", 0),
                        Notes = ReadString(node, "notes", string.Empty),
                        Provider = ReadString(node, "provider", "Native"),
                        Served = ReadBool(node, "served", false),
                        ServedUtc = ReadDate(node, "servedUtc", DateTime.MinValue),
                        ServedMethod = ReadString(node, "servedMethod", string.Empty),
                        StagedToTrafficStop = ReadBool(node, "stagedToTrafficStop", false),
                        TrafficStopProvider = ReadString(node, "trafficStopProvider", string.Empty)
                    });
                }
            }

            XElement arrests = root.Element("ArrestReports");
            if (arrests != null)
            {
                foreach (XElement node in arrests.Elements("ArrestReport"))
                {
                    _arrestReports.Add(new ArrestReportRecord
                    {
                        Id = ReadString(node, "id", NewId("ARR")),
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        PersonName = ReadString(node, "person", "Unknown"),
                        Charge = ReadString(node, "charge", "Unknown"),
                        Notes = ReadString(node, "notes", string.Empty),
                        Provider = ReadString(node, "provider", "Native")
                    });
                }
            }

            XElement court = root.Element("CourtCases");
            if (court != null)
            {
                foreach (XElement node in court.Elements("CourtCase"))
                {
                    // A missing court date becomes seven days after load time.
                    _courtCases.Add(new CourtCaseRecord
                    {
                        Id = ReadString(node, "id", NewId("CRT")),
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        CourtDateUtc = ReadDate(node, "courtDateUtc", DateTime.UtcNow.AddDays(7)),
                        SourceType = ReadString(node, "source", "Case"),
                        Subject = ReadString(node, "subject", "Unknown"),
                        ChargeOrOffense = ReadString(node, "chargeOrOffense", "Unknown"),
                        Outcome = ReadString(node, "outcome", "Pending"),
                        Resolved = ReadBool(node, "resolved", false)
                    });
                }
            }



            XElement roadWatchReads = root.Element("RoadWatchPlateReads");
            if (roadWatchReads != null)
            {
                foreach (XElement node in roadWatchReads.Elements("Read"))
                {
                    _roadWatchPlateReads.Add(new RoadWatchPlateReadRecord
                    {
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        Plate = ReadString(node, "plate", "Unknown"),
                        Source = ReadString(node, "source", "RoadWatch"),
                        Camera = ReadString(node, "camera", "Plate Reader"),
                        Status = ReadString(node, "status", "Locked"),
                        VehicleName = ReadString(node, "vehicle", "Unknown Vehicle"),
                        Detail = ReadString(node, "detail", string.Empty)
                    });
                }
            }
            XElement roadWatchEvidence = root.Element("RoadWatchEvidence");
            if (roadWatchEvidence != null)
            {
                foreach (XElement node in roadWatchEvidence.Elements("Evidence"))
                {
                    _roadWatchEvidence.Add(new RoadWatchEvidenceRecord
                    {
                        Id = ReadString(node, "id", NewId("EVD")),
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        EvidenceType = ReadString(node, "type", "RoadWatch"),
                        Plate = ReadString(node, "plate", string.Empty),
                        PersonName = ReadString(node, "person", string.Empty),
                        Title = ReadString(node, "title", "RoadWatch Evidence"),
                        Detail = ReadString(node, "detail", string.Empty),
                        Source = ReadString(node, "source", "RoadWatch")
                    });
                }
            }

            XElement vehicles = root.Element("VehicleRecordCache");
            if (vehicles != null)
            {
                foreach (XElement node in vehicles.Elements("Vehicle"))
                {
                    _vehicleCache.Add(new CachedVehicleRecord
                    {
                        LastSeenUtc = ReadDate(node, "lastSeenUtc", DateTime.UtcNow),
                        ProviderName = ReadString(node, "provider", "Unknown"),
                        Plate = ReadString(node, "plate", "Unknown"),
                        Model = ReadString(node, "model", "Unknown Vehicle"),
                        OwnerName = ReadString(node, "owner", "Unknown Owner"),
                        RegistrationStatus = ReadString(node, "registration", "Unknown"),
                        RegistrationExpiration = ReadString(node, "registrationExp", "Unknown"),
                        InsuranceStatus = ReadString(node, "insurance", "Unknown"),
                        InsuranceExpiration = ReadString(node, "insuranceExp", "Unknown"),
                        Vin = ReadString(node, "vin", "Unknown"),
                        Flags = ReadString(node, "flags", "No flags"),
                        Notes = ReadString(node, "notes", string.Empty),
                        IsFlagged = ReadBool(node, "flagged", false)
                    });
                }
            }

            XElement peds = root.Element("PedRecordCache");
            if (peds != null)
            {
                foreach (XElement node in peds.Elements("Ped"))
                {
                    _pedCache.Add(new CachedPedRecord
                    {
                        LastSeenUtc = ReadDate(node, "lastSeenUtc", DateTime.UtcNow),
                        ProviderName = ReadString(node, "provider", "Unknown"),
                        FullName = ReadString(node, "name", "Unknown Person"),
                        DateOfBirth = ReadString(node, "dob", "Unknown"),
                        Gender = ReadString(node, "gender", "Unknown"),
                        Address = ReadString(node, "address", "Unknown"),
                        LicenseStatus = ReadString(node, "license", "Unknown"),
                        LicenseExpiration = ReadString(node, "licenseExp", "Unknown"),
                        WarrantStatus = ReadString(node, "warrants", "Unknown"),
                        AlcoholStatus = ReadString(node, "alcohol", "Unknown"),
                        DrugStatus = ReadString(node, "drugs", "Unknown"),
                        Notes = ReadString(node, "notes", string.Empty)
                    });
                }
            }

            XElement localPersonHistories = root.Element("LocalPersonHistories");
            if (localPersonHistories != null)
            {
                foreach (XElement node in localPersonHistories.Elements("Person"))
                {
                    LocalPersonHistoryProfile profile = new LocalPersonHistoryProfile
                    {
                        GeneratedUtc = ReadDate(node, "generatedUtc", DateTime.UtcNow),
                        PersonKey = ReadString(node, "key", string.Empty),
                        PersonName = ReadString(node, "name", "Unknown Person"),
                        DateOfBirth = ReadString(node, "dob", "Unknown"),
                        ProviderContext = ReadString(node, "provider", "CompuPro Local"),
                        HasHistory = ReadBool(node, "hasHistory", false),
                        Summary = ReadString(node, "summary", "No local history")
                    };

                    // Entries are read from Entry elements nested inside each Person element.
                    foreach (XElement entryNode in node.Elements("Entry"))
                    {
                        profile.Entries.Add(new LocalPersonHistoryEntry
                        {
                            EventUtc = ReadDate(entryNode, "eventUtc", DateTime.UtcNow),
                            Category = ReadString(entryNode, "category", "History"),
                            Title = ReadString(entryNode, "title", "Record"),
                            Detail = ReadString(entryNode, "detail", string.Empty),
                            Outcome = ReadString(entryNode, "outcome", string.Empty)
                        });
                    }

                    // A profile without a stored key gets one rebuilt from its name and date of
                    // birth, using the same rules as new profiles.
                    if (string.IsNullOrWhiteSpace(profile.PersonKey)) profile.PersonKey = BuildLocalPersonHistoryKey(profile.PersonName, profile.DateOfBirth);
                    _localPersonHistories.Add(profile);
                }
            }

            XElement firearms = root.Element("FirearmRecordCache");
            if (firearms != null)
            {
                foreach (XElement node in firearms.Elements("Firearm"))
                {
                    _firearmCache.Add(new CachedFirearmRecord
                    {
                        LastSeenUtc = ReadDate(node, "lastSeenUtc", DateTime.UtcNow),
                        ProviderName = ReadString(node, "provider", "Unknown"),
                        SerialNumber = ReadString(node, "serial", "Unknown"),
                        WeaponType = ReadString(node, "type", "Unknown"),
                        ModelName = ReadString(node, "model", "Unknown Weapon"),
                        RegisteredOwner = ReadString(node, "owner", "Unknown"),
                        OwnerDob = ReadString(node, "ownerDob", "Unknown"),
                        Status = ReadString(node, "status", "Unknown"),
                        PermitStatus = ReadString(node, "permit", "Unknown"),
                        FoundOnPerson = ReadString(node, "person", "Unknown"),
                        FoundInVehiclePlate = ReadString(node, "plate", "Unknown"),
                        Notes = ReadString(node, "notes", string.Empty),
                        IsFlagged = ReadBool(node, "flagged", false)
                    });
                }
            }

            XElement shift = root.Element("ShiftHistory");
            if (shift != null)
            {
                foreach (XElement node in shift.Elements("Entry"))
                {
                    _shiftHistory.Add(new ShiftHistoryEntry
                    {
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        Category = ReadString(node, "category", "CAD"),
                        Title = ReadString(node, "title", "CAD Event"),
                        Detail = ReadString(node, "detail", string.Empty),
                        PersonName = ReadString(node, "person", string.Empty),
                        Plate = ReadString(node, "plate", string.Empty),
                        FirearmSerial = ReadString(node, "firearm", string.Empty),
                        CaseId = ReadString(node, "caseId", string.Empty)
                    });
                }
            }

            XElement cases = root.Element("CaseFiles");
            if (cases != null)
            {
                foreach (XElement node in cases.Elements("CaseFile"))
                {
                    _caseFiles.Add(new EvidenceCaseFileRecord
                    {
                        Id = ReadString(node, "id", NewId("CASE")),
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        Title = ReadString(node, "title", "Case File"),
                        PersonName = ReadString(node, "person", string.Empty),
                        Plate = ReadString(node, "plate", string.Empty),
                        FirearmSerial = ReadString(node, "firearm", string.Empty),
                        SourceType = ReadString(node, "source", "CAD"),
                        Notes = ReadString(node, "notes", string.Empty)
                    });
                }
            }

            XElement seized = root.Element("SeizedEvidence");
            if (seized != null)
            {
                foreach (XElement node in seized.Elements("Evidence"))
                {
                    _seizedEvidence.Add(new SeizedEvidenceRecord
                    {
                        Id = ReadString(node, "id", NewId("SEZ")),
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        Category = ReadString(node, "category", "Evidence"),
                        ItemName = ReadString(node, "item", "Seized item"),
                        Detail = ReadString(node, "detail", string.Empty),
                        PersonName = ReadString(node, "person", string.Empty),
                        Plate = ReadString(node, "plate", string.Empty),
                        Source = ReadString(node, "source", "CompuPro")
                    });
                }
            }

            XElement notes = root.Element("Notes");
            if (notes != null)
            {
                foreach (XElement node in notes.Elements("OfficerNote"))
                {
                    _officerNotes.Add(new OfficerNoteRecord
                    {
                        Id = ReadString(node, "id", NewId("NOTE")),
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        ScopeType = ReadString(node, "scope", "CAD"),
                        Subject = ReadString(node, "subject", "Record Note"),
                        PersonName = ReadString(node, "person", string.Empty),
                        Plate = ReadString(node, "plate", string.Empty),
                        FirearmSerial = ReadString(node, "firearm", string.Empty),
                        Officer = ReadString(node, "officer", string.Empty),
                        Note = ReadString(node, "note", string.Empty)
                    });
                }
            }

            XElement impounds = root.Element("ImpoundReports");
            if (impounds != null)
            {
                foreach (XElement node in impounds.Elements("ImpoundReport"))
                {
                    _impoundReports.Add(new ImpoundReportRecord
                    {
                        Id = ReadString(node, "id", NewId("IMP")),
                        CreatedUtc = ReadDate(node, "createdUtc", DateTime.UtcNow),
                        Plate = ReadString(node, "plate", "Unknown"),
                        OwnerName = ReadString(node, "owner", "Unknown Owner"),
                        VehicleModel = ReadString(node, "model", "Unknown Vehicle"),
                        Reason = ReadString(node, "reason", "Impound"),
                        Provider = ReadString(node, "provider", "Native"),
                        Notes = ReadString(node, "notes", string.Empty)
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole document from the in-memory lists, starting from CreateEmpty, and
        /// overwrites the file. Dates are written in the round-trip o format and booleans as true
        /// or false, matching the parsers used on load. Any failure, including a directory or write
        /// error, is logged and swallowed, so the in-memory data is unchanged and the next
        /// successful save writes everything.
        /// </summary>
        private void SaveRuntimeData()
        {
            try
            {
                XDocument doc = CreateEmpty();
                XElement root = doc.Root;

                XElement citations = root.Element("Citations");
                for (int i = 0; i < _citations.Count; i++)
                {
                    CitationRecord citation = _citations[i];
                    // servedUtc is written as an empty string for unserved citations. On load that
                    // fails to parse and falls back to DateTime.MinValue, so the value
                    // round-trips.
                    citations.Add(new XElement("Citation",
                        new XAttribute("id", citation.Id),
                        new XAttribute("createdUtc", citation.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("plate", citation.Plate ?? string.Empty),
                        new XAttribute("person", citation.PersonName ?? string.Empty),
                        new XAttribute("offense", citation.Offense ?? string.Empty),
                        new XAttribute("fine", citation.Fine),
                        new XAttribute("provider", citation.Provider ?? string.Empty),
                        new XAttribute("served", citation.Served),
                        new XAttribute("servedUtc", citation.ServedUtc == DateTime.MinValue ? string.Empty : citation.ServedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("servedMethod", citation.ServedMethod ?? string.Empty),
                        new XAttribute("stagedToTrafficStop", citation.StagedToTrafficStop),
                        new XAttribute("trafficStopProvider", citation.TrafficStopProvider ?? string.Empty),
                        new XAttribute("notes", citation.Notes ?? string.Empty)));
                }

                XElement arrests = root.Element("ArrestReports");
                for (int i = 0; i < _arrestReports.Count; i++)
                {
                    ArrestReportRecord arrest = _arrestReports[i];
                    arrests.Add(new XElement("ArrestReport",
                        new XAttribute("id", arrest.Id),
                        new XAttribute("createdUtc", arrest.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("person", arrest.PersonName ?? string.Empty),
                        new XAttribute("charge", arrest.Charge ?? string.Empty),
                        new XAttribute("provider", arrest.Provider ?? string.Empty),
                        new XAttribute("notes", arrest.Notes ?? string.Empty)));
                }

                XElement court = root.Element("CourtCases");
                for (int i = 0; i < _courtCases.Count; i++)
                {
                    CourtCaseRecord record = _courtCases[i];
                    court.Add(new XElement("CourtCase",
                        new XAttribute("id", record.Id),
                        new XAttribute("createdUtc", record.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("courtDateUtc", record.CourtDateUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("source", record.SourceType ?? string.Empty),
                        new XAttribute("subject", record.Subject ?? string.Empty),
                        new XAttribute("chargeOrOffense", record.ChargeOrOffense ?? string.Empty),
                        new XAttribute("resolved", record.Resolved),
                        new XAttribute("outcome", record.Outcome ?? string.Empty)));
                }


                XElement vehicles = root.Element("VehicleRecordCache");
                for (int i = 0; i < _vehicleCache.Count; i++)
                {
                    CachedVehicleRecord record = _vehicleCache[i];
                    if (record == null) continue;
                    vehicles.Add(new XElement("Vehicle",
                        new XAttribute("lastSeenUtc", record.LastSeenUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("provider", record.ProviderName ?? string.Empty),
                        new XAttribute("plate", record.Plate ?? string.Empty),
                        new XAttribute("model", record.Model ?? string.Empty),
                        new XAttribute("owner", record.OwnerName ?? string.Empty),
                        new XAttribute("registration", record.RegistrationStatus ?? string.Empty),
                        new XAttribute("registrationExp", record.RegistrationExpiration ?? string.Empty),
                        new XAttribute("insurance", record.InsuranceStatus ?? string.Empty),
                        new XAttribute("insuranceExp", record.InsuranceExpiration ?? string.Empty),
                        new XAttribute("vin", record.Vin ?? string.Empty),
                        new XAttribute("flags", record.Flags ?? string.Empty),
                        new XAttribute("flagged", record.IsFlagged),
                        new XAttribute("notes", record.Notes ?? string.Empty)));
                }

                XElement peds = root.Element("PedRecordCache");
                for (int i = 0; i < _pedCache.Count; i++)
                {
                    CachedPedRecord record = _pedCache[i];
                    if (record == null) continue;
                    peds.Add(new XElement("Ped",
                        new XAttribute("lastSeenUtc", record.LastSeenUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("provider", record.ProviderName ?? string.Empty),
                        new XAttribute("name", record.FullName ?? string.Empty),
                        new XAttribute("dob", record.DateOfBirth ?? string.Empty),
                        new XAttribute("gender", record.Gender ?? string.Empty),
                        new XAttribute("address", record.Address ?? string.Empty),
                        new XAttribute("license", record.LicenseStatus ?? string.Empty),
                        new XAttribute("licenseExp", record.LicenseExpiration ?? string.Empty),
                        new XAttribute("warrants", record.WarrantStatus ?? string.Empty),
                        new XAttribute("alcohol", record.AlcoholStatus ?? string.Empty),
                        new XAttribute("drugs", record.DrugStatus ?? string.Empty),
                        new XAttribute("notes", record.Notes ?? string.Empty)));
                }

                XElement localHistories = root.Element("LocalPersonHistories");
                // Each profile becomes a Person element with its entries as nested Entry children,
                // the shape LoadRuntimeData reads back.
                for (int i = 0; i < _localPersonHistories.Count; i++)
                {
                    LocalPersonHistoryProfile profile = _localPersonHistories[i];
                    if (profile == null) continue;
                    XElement personNode = new XElement("Person",
                        new XAttribute("generatedUtc", profile.GeneratedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("key", profile.PersonKey ?? string.Empty),
                        new XAttribute("name", profile.PersonName ?? string.Empty),
                        new XAttribute("dob", profile.DateOfBirth ?? string.Empty),
                        new XAttribute("provider", profile.ProviderContext ?? string.Empty),
                        new XAttribute("hasHistory", profile.HasHistory),
                        new XAttribute("summary", profile.Summary ?? string.Empty));

                    // A null Entries list is saved as a profile with no Entry children.
                    List<LocalPersonHistoryEntry> entries = profile.Entries ?? new List<LocalPersonHistoryEntry>();
                    for (int e = 0; e < entries.Count; e++)
                    {
                        LocalPersonHistoryEntry entry = entries[e];
                        if (entry == null) continue;
                        personNode.Add(new XElement("Entry",
                            new XAttribute("eventUtc", entry.EventUtc.ToString("o", CultureInfo.InvariantCulture)),
                            new XAttribute("category", entry.Category ?? string.Empty),
                            new XAttribute("title", entry.Title ?? string.Empty),
                            new XAttribute("detail", entry.Detail ?? string.Empty),
                            new XAttribute("outcome", entry.Outcome ?? string.Empty)));
                    }

                    localHistories.Add(personNode);
                }

                XElement firearms = root.Element("FirearmRecordCache");
                for (int i = 0; i < _firearmCache.Count; i++)
                {
                    CachedFirearmRecord record = _firearmCache[i];
                    if (record == null) continue;
                    firearms.Add(new XElement("Firearm",
                        new XAttribute("lastSeenUtc", record.LastSeenUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("provider", record.ProviderName ?? string.Empty),
                        new XAttribute("serial", record.SerialNumber ?? string.Empty),
                        new XAttribute("type", record.WeaponType ?? string.Empty),
                        new XAttribute("model", record.ModelName ?? string.Empty),
                        new XAttribute("owner", record.RegisteredOwner ?? string.Empty),
                        new XAttribute("ownerDob", record.OwnerDob ?? string.Empty),
                        new XAttribute("status", record.Status ?? string.Empty),
                        new XAttribute("permit", record.PermitStatus ?? string.Empty),
                        new XAttribute("person", record.FoundOnPerson ?? string.Empty),
                        new XAttribute("plate", record.FoundInVehiclePlate ?? string.Empty),
                        new XAttribute("flagged", record.IsFlagged),
                        new XAttribute("notes", record.Notes ?? string.Empty)));
                }

                XElement shift = root.Element("ShiftHistory");
                for (int i = 0; i < _shiftHistory.Count; i++)
                {
                    ShiftHistoryEntry entry = _shiftHistory[i];
                    if (entry == null) continue;
                    shift.Add(new XElement("Entry",
                        new XAttribute("createdUtc", entry.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("category", entry.Category ?? string.Empty),
                        new XAttribute("title", entry.Title ?? string.Empty),
                        new XAttribute("detail", entry.Detail ?? string.Empty),
                        new XAttribute("person", entry.PersonName ?? string.Empty),
                        new XAttribute("plate", entry.Plate ?? string.Empty),
                        new XAttribute("firearm", entry.FirearmSerial ?? string.Empty),
                        new XAttribute("caseId", entry.CaseId ?? string.Empty)));
                }

                XElement cases = root.Element("CaseFiles");
                for (int i = 0; i < _caseFiles.Count; i++)
                {
                    EvidenceCaseFileRecord item = _caseFiles[i];
                    if (item == null) continue;
                    cases.Add(new XElement("CaseFile",
                        new XAttribute("id", item.Id ?? string.Empty),
                        new XAttribute("createdUtc", item.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("title", item.Title ?? string.Empty),
                        new XAttribute("person", item.PersonName ?? string.Empty),
                        new XAttribute("plate", item.Plate ?? string.Empty),
                        new XAttribute("firearm", item.FirearmSerial ?? string.Empty),
                        new XAttribute("source", item.SourceType ?? string.Empty),
                        new XAttribute("notes", item.Notes ?? string.Empty)));
                }


                XElement roadWatchReadsSave = root.Element("RoadWatchPlateReads");
                if (roadWatchReadsSave == null)
                {
                    roadWatchReadsSave = new XElement("RoadWatchPlateReads");
                    root.Add(roadWatchReadsSave);
                }
                for (int i = 0; i < _roadWatchPlateReads.Count; i++)
                {
                    RoadWatchPlateReadRecord item = _roadWatchPlateReads[i];
                    if (item == null) continue;
                    roadWatchReadsSave.Add(new XElement("Read",
                        new XAttribute("createdUtc", item.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("plate", item.Plate ?? string.Empty),
                        new XAttribute("source", item.Source ?? string.Empty),
                        new XAttribute("camera", item.Camera ?? string.Empty),
                        new XAttribute("status", item.Status ?? string.Empty),
                        new XAttribute("vehicle", item.VehicleName ?? string.Empty),
                        new XAttribute("detail", item.Detail ?? string.Empty)));
                }

                XElement roadWatchEvidenceSave = root.Element("RoadWatchEvidence");
                if (roadWatchEvidenceSave == null)
                {
                    roadWatchEvidenceSave = new XElement("RoadWatchEvidence");
                    root.Add(roadWatchEvidenceSave);
                }
                for (int i = 0; i < _roadWatchEvidence.Count; i++)
                {
                    RoadWatchEvidenceRecord item = _roadWatchEvidence[i];
                    if (item == null) continue;
                    roadWatchEvidenceSave.Add(new XElement("Evidence",
                        new XAttribute("id", item.Id ?? string.Empty),
                        new XAttribute("createdUtc", item.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("type", item.EvidenceType ?? string.Empty),
                        new XAttribute("plate", item.Plate ?? string.Empty),
                        new XAttribute("person", item.PersonName ?? string.Empty),
                        new XAttribute("title", item.Title ?? string.Empty),
                        new XAttribute("detail", item.Detail ?? string.Empty),
                        new XAttribute("source", item.Source ?? string.Empty)));
                }

                XElement seized = root.Element("SeizedEvidence");
                if (seized == null)
                {
                    seized = new XElement("SeizedEvidence");
                    root.Add(seized);
                }
                for (int i = 0; i < _seizedEvidence.Count; i++)
                {
                    SeizedEvidenceRecord item = _seizedEvidence[i];
                    if (item == null) continue;
                    seized.Add(new XElement("Evidence",
                        new XAttribute("id", item.Id ?? string.Empty),
                        new XAttribute("createdUtc", item.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("category", item.Category ?? string.Empty),
                        new XAttribute("item", item.ItemName ?? string.Empty),
                        new XAttribute("detail", item.Detail ?? string.Empty),
                        new XAttribute("person", item.PersonName ?? string.Empty),
                        new XAttribute("plate", item.Plate ?? string.Empty),
                        new XAttribute("source", item.Source ?? string.Empty)));
                }

                XElement notes = root.Element("Notes");
                for (int i = 0; i < _officerNotes.Count; i++)
                {
                    OfficerNoteRecord item = _officerNotes[i];
                    if (item == null) continue;
                    notes.Add(new XElement("OfficerNote",
                        new XAttribute("id", item.Id ?? string.Empty),
                        new XAttribute("createdUtc", item.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("scope", item.ScopeType ?? string.Empty),
                        new XAttribute("subject", item.Subject ?? string.Empty),
                        new XAttribute("person", item.PersonName ?? string.Empty),
                        new XAttribute("plate", item.Plate ?? string.Empty),
                        new XAttribute("firearm", item.FirearmSerial ?? string.Empty),
                        new XAttribute("officer", item.Officer ?? string.Empty),
                        new XAttribute("note", item.Note ?? string.Empty)));
                }

                XElement impounds = root.Element("ImpoundReports");
                for (int i = 0; i < _impoundReports.Count; i++)
                {
                    ImpoundReportRecord item = _impoundReports[i];
                    if (item == null) continue;
                    impounds.Add(new XElement("ImpoundReport",
                        new XAttribute("id", item.Id ?? string.Empty),
                        new XAttribute("createdUtc", item.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("plate", item.Plate ?? string.Empty),
                        new XAttribute("owner", item.OwnerName ?? string.Empty),
                        new XAttribute("model", item.VehicleModel ?? string.Empty),
                        new XAttribute("reason", item.Reason ?? string.Empty),
                        new XAttribute("provider", item.Provider ?? string.Empty),
                        new XAttribute("notes", item.Notes ?? string.Empty)));
                }

                // Creates the target directory if it is missing before writing the file.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                doc.Save(_path);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save runtime data XML.", ex);
            }
        }

        /// <summary>
        /// Fresh document with one empty element per section under the PatrolSuiteData root.
        /// SaveRuntimeData looks these sections up by name, so removing one here leaves the
        /// matching save loop without a parent element.
        /// </summary>
        private static XDocument CreateEmpty()
        {
            return new XDocument(
                new XElement("PatrolSuiteData",
                    new XElement("Citations"),
                    new XElement("ArrestReports"),
                    new XElement("CourtCases"),
                    new XElement("VehicleRecordCache"),
                    new XElement("PedRecordCache"),
                    new XElement("LocalPersonHistories"),
                    new XElement("FirearmRecordCache"),
                    new XElement("ShiftHistory"),
                    new XElement("CaseFiles"),
                    new XElement("SeizedEvidence"),
                    new XElement("ImpoundReports"),
                    new XElement("RoadWatchPlateReads"),
                    new XElement("RoadWatchEvidence"),
                    new XElement("AlprHistory"),
                    new XElement("Notes")));
        }

        /// <summary>
        /// Ids are the prefix, a hyphen and the current UTC tick count, for example CIT- followed
        /// by the ticks.
        /// </summary>
        private static string NewId(string prefix)
        {
            return prefix + "-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Treats blank text and the listed placeholder texts as unknown, so merge code can fill
        /// those fields from newer data.
        /// </summary>
        private static bool IsUnknown(string value)
        {
            return string.IsNullOrWhiteSpace(value) ||
                   value.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("Unknown Owner", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("Unknown Vehicle", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("No lookup loaded", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims and cuts to at most 72 characters, with no ellipsis.
        /// </summary>
        private static string ShortForHistory(string value)
        {
            value = Clean(value, string.Empty);
            return value.Length > 72 ? value.Substring(0, 72) : value;
        }

        /// <summary>
        /// Trims and uppercases only; inner spaces and hyphens stay, unlike NormalizePlate and
        /// NormalizeSerial.
        /// </summary>
        private static string NormalizeSearchKey(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Trims non-blank text and returns fallback for null, empty or whitespace input; the
        /// fallback may itself be null or another field's current value.
        /// </summary>
        private static string Clean(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Drops items from the end, which in these newest-first lists are the oldest.
        /// </summary>
        private static void Trim<T>(List<T> list, int max)
        {
            while (list.Count > max) list.RemoveAt(list.Count - 1);
        }

        /// <summary>
        /// Copies up to maxCount non-null items from the front into a new list; the items are the
        /// stored objects, not copies.
        /// </summary>
        private static List<T> CopyRecent<T>(List<T> list, int maxCount)
        {
            List<T> result = new List<T>();
            if (maxCount <= 0) return result;
            for (int i = 0; i < list.Count && result.Count < maxCount; i++)
            {
                if (list[i] != null) result.Add(list[i]);
            }
            return result;
        }

        /// <summary>
        /// Builds a key from the subject, charge and id, takes the absolute string hash code modulo
        /// 5, and maps the remainders 0 to 3 to the four listed outcomes and 4 to Dismissed.
        /// </summary>
        private static string PickOutcome(CourtCaseRecord record)
        {
            string key = ((record.Subject ?? string.Empty) + (record.ChargeOrOffense ?? string.Empty) + record.Id).ToUpperInvariant();
            int value = Math.Abs(key.GetHashCode());
            switch (value % 5)
            {
                case 0: return "Guilty - Fine Issued";
                case 1: return "Guilty - Probation";
                case 2: return "Guilty - Jail Sentence";
                case 3: return "Plea Agreement";
                default: return "Dismissed";
            }
        }

        /// <summary>
        /// Exact match on normalized plate; the argument is normalized again so callers may pass
        /// raw text.
        /// </summary>
        private CachedVehicleRecord FindVehicleCacheInternal(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate)) return null;
            string normalized = NormalizePlate(plate);
            for (int i = 0; i < _vehicleCache.Count; i++)
            {
                CachedVehicleRecord record = _vehicleCache[i];
                if (record == null) continue;
                if (NormalizePlate(record.Plate) == normalized) return record;
            }
            return null;
        }

        /// <summary>
        /// Matches a cached ped when the trimmed uppercase names are equal or either contains the
        /// other, and returns the first match, which is the most recently cached.
        /// </summary>
        private CachedPedRecord FindPedCacheInternal(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string normalized = NormalizeName(name);
            for (int i = 0; i < _pedCache.Count; i++)
            {
                CachedPedRecord record = _pedCache[i];
                if (record == null) continue;
                string itemName = NormalizeName(record.FullName);
                if (itemName == normalized || itemName.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0 || normalized.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0) return record;
            }
            return null;
        }

        /// <summary>
        /// Remove followed by an insert at index 0 keeps a single reference to the record, now at
        /// the front.
        /// </summary>
        private void MoveVehicleCacheToTop(CachedVehicleRecord record)
        {
            if (record == null) return;
            _vehicleCache.Remove(record);
            _vehicleCache.Insert(0, record);
        }

        private void MovePedCacheToTop(CachedPedRecord record)
        {
            if (record == null) return;
            _pedCache.Remove(record);
            _pedCache.Insert(0, record);
        }

        private void MoveFirearmCacheToTop(CachedFirearmRecord record)
        {
            if (record == null) return;
            _firearmCache.Remove(record);
            _firearmCache.Insert(0, record);
        }

        /// <summary>
        /// Exact match on normalized serial; the argument is normalized again so callers may pass
        /// raw text.
        /// </summary>
        private CachedFirearmRecord FindFirearmCacheInternal(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial)) return null;
            string normalized = NormalizeSerial(serial);
            for (int i = 0; i < _firearmCache.Count; i++)
            {
                CachedFirearmRecord record = _firearmCache[i];
                if (record == null) continue;
                if (NormalizeSerial(record.SerialNumber) == normalized) return record;
            }
            return null;
        }

        /// <summary>
        /// Compares with ordinal string equality, treating null as empty on both sides, writes only
        /// when the values differ, and returns whether it wrote. The getter and setter delegates
        /// let one helper serve every string property.
        /// </summary>
        private static bool SetIfChanged(Func<string> getter, Action<string> setter, string value)
        {
            value = value ?? string.Empty;
            string current = getter == null ? string.Empty : (getter() ?? string.Empty);
            if (current == value) return false;
            if (setter != null) setter(value);
            return true;
        }

        /// <summary>
        /// Blank provider names, and any containing None or Manual in any case, are not cached; for
        /// example Manual Entry is skipped.
        /// </summary>
        private static bool IsNonCacheProvider(string provider)
        {
            if (string.IsNullOrWhiteSpace(provider)) return true;
            return provider.IndexOf("None", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   provider.IndexOf("Manual", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true for a cacheable provider name that mentions none of ALPR, Camera, Radar,
        /// RoadWatch or Plate Reader. A cache entry created from a hit takes the hit's source as
        /// its provider, so an entry created with source ALPR or Radar Link fails this test and
        /// stays open to ALPR updates.
        /// </summary>
        internal static bool IsProviderBackedVehicleCacheSource(string provider)
        {
            if (IsNonCacheProvider(provider)) return false;
            if (provider.IndexOf("ALPR", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (provider.IndexOf("Camera", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (provider.IndexOf("Radar", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (provider.IndexOf("RoadWatch", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (provider.IndexOf("Plate Reader", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Removes spaces and hyphens, trims and uppercases, so ab-12 3 becomes AB123. Blank input
        /// gives an empty string, which callers treat as no plate.
        /// </summary>
        private static string NormalizePlate(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate)) return string.Empty;
            return plate.Replace(" ", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();
        }

        private static string NormalizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            return name.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Follows the same rules as NormalizePlate, applied to firearm serials.
        /// </summary>
        private static string NormalizeSerial(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial)) return string.Empty;
            return serial.Replace(" ", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// A present but empty attribute returns empty text, not the fallback.
        /// </summary>
        private static string ReadString(XElement node, string attr, string fallback)
        {
            XAttribute a = node.Attribute(attr);
            return a == null ? fallback : a.Value;
        }

        /// <summary>
        /// Parses with the invariant culture; missing or unparsable text yields the fallback.
        /// </summary>
        private static int ReadInt(XElement node, string attr, int fallback)
        {
            int value;
            XAttribute a = node.Attribute(attr);
            return a != null && int.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// bool.TryParse accepts true and false in any case, which covers what XAttribute writes
        /// for booleans.
        /// </summary>
        private static bool ReadBool(XElement node, string attr, bool fallback)
        {
            bool value;
            XAttribute a = node.Attribute(attr);
            return a != null && bool.TryParse(a.Value, out value) ? value : fallback;
        }

        /// <summary>
        /// RoundtripKind keeps the UTC kind of values written with the o format; blank or invalid
        /// text yields the fallback.
        /// </summary>
        private static DateTime ReadDate(XElement node, string attr, DateTime fallback)
        {
            DateTime value;
            XAttribute a = node.Attribute(attr);
            return a != null && DateTime.TryParse(a.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value : fallback;
        }
    }
}
