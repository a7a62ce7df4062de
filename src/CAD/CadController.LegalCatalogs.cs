/*
 * Supplies the legal-catalog and evidence helpers for the CAD screens, plus a cached picture
 * texture for a selected ped. EnsureLegalCatalogsLoaded reloads the offense, charge and court
 * catalogs only when a file's last-write stamp changes, and the category, row, search and
 * flat-list methods read the loaded groups afterwards. Citation views take only non-arrestable
 * offenses. Arrest views list charge groups first, then arrestable offenses turned into charge
 * rows. A category is addressed by its position among the groups that pass each view's filter, so
 * the name and row methods must apply identical filters. The evidence helpers choose a person or
 * plate key and format the matching records into one capped line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rage;
using Rage.Native;
using RAGENativeUI;
using RAGENativeUI.Elements;
using PatrolSuite.Providers.Records;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using System.Text;
namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Returns the texture name for the selected ped, or null while it is not ready. The handle
        /// from the first native call is cached together with its ped, so repeated calls for the
        /// same ped keep polling one handle instead of requesting a new one each time.
        /// </summary>
        private string GetPedHeadshotTexture(Ped selectedPed)
        {
            try
            {
                // A missing ped clears the cache, which also releases any handle still held for
                // the previous ped.
                if (!SafeEntity.Exists(selectedPed))
                {
                    ClearPedHeadshot();
                    return null;
                }

                // A new request is made only when the cached ped is gone, is a different ped, or
                // has no valid handle. A value of -1 from ClearPedHeadshot counts as no valid
                // handle.
                if (!SafeEntity.Exists(_pedHeadshotPed) || _pedHeadshotPed != selectedPed || _pedHeadshotHandle < 0)
                {
                    ClearPedHeadshot();
                    _pedHeadshotPed = selectedPed;
                    _pedHeadshotHandle = NativeFunction.Natives.x4462658788425076<int>(selectedPed);
                    // A new handle has no texture name yet, so callers get null until the
                    // readiness checks below pass.
                    _pedHeadshotTxd = null;
                }

                // The && chain skips both boolean natives when the handle is negative. Both must
                // return true before the string native is read.
                object rawReady = _pedHeadshotHandle >= 0 && NativeFunction.Natives.xA0A9668F158129A2<bool>(_pedHeadshotHandle) && NativeFunction.Natives.x7085228842B13A67<bool>(_pedHeadshotHandle);
                if (rawReady is bool && (bool)rawReady)
                    _pedHeadshotTxd = NativeFunction.Natives.xDB4EACD4AD0A5D6B<string>(_pedHeadshotHandle);
                // When the handle is not ready, this returns the name read on an earlier ready
                // call, or null after a fresh request.
                return _pedHeadshotTxd;
            }
            catch
            {
                // Any native failure is treated as "no picture", so the caller can draw the screen
                // without one.
                return null;
            }
        }

        private Ped GetPreviewPed()
        {
            _lastPedPreviewRefreshTime = Game.GameTime;
            return null;
        }

        /// <summary>
        /// Releases the cached handle through a native only when one is held, then resets all three
        /// cache fields. Errors from the release are ignored so the reset always happens.
        /// </summary>
        private void ClearPedHeadshot()
        {
            try { if (_pedHeadshotHandle >= 0) NativeFunction.Natives.x96B1361D9B24C2FF(_pedHeadshotHandle); } catch { }
            _pedHeadshotHandle = -1;
            _pedHeadshotTxd = null;
            _pedHeadshotPed = null;
        }

        /// <summary>
        /// An offense chosen explicitly takes priority, and the most recently added one wins.
        /// Otherwise the flat list is indexed after clamping the stored index, and the clamp is
        /// written back to the field. For example, index 7 with 5 rows becomes 4.
        /// </summary>
        private global::PatrolSuite.Data.Models.OffenseDefinition GetSelectedOffense()
        {
            if (_citationSelectedOffenses.Count > 0)
                return _citationSelectedOffenses[_citationSelectedOffenses.Count - 1];
            List<global::PatrolSuite.Data.Models.OffenseDefinition> rows = GetFlatOffenses();
            if (rows.Count == 0) return null;
            if (_citationOffenseIndex < 0) _citationOffenseIndex = 0;
            if (_citationOffenseIndex >= rows.Count) _citationOffenseIndex = rows.Count - 1;
            return rows[_citationOffenseIndex];
        }

        /// <summary>
        /// Mirrors GetSelectedOffense. The flat list here also contains charge rows built from
        /// arrestable offenses.
        /// </summary>
        private global::PatrolSuite.Data.Models.ChargeDefinition GetSelectedCharge()
        {
            if (_arrestSelectedCharges.Count > 0)
                return _arrestSelectedCharges[_arrestSelectedCharges.Count - 1];
            List<global::PatrolSuite.Data.Models.ChargeDefinition> rows = GetFlatCharges();
            if (rows.Count == 0) return null;
            if (_arrestChargeIndex < 0) _arrestChargeIndex = 0;
            if (_arrestChargeIndex >= rows.Count) _arrestChargeIndex = rows.Count - 1;
            return rows[_arrestChargeIndex];
        }

        /// <summary>
        /// Reloads catalogs only if their files changed, switches the page, and resets both scroll
        /// positions. An open category index that no longer exists is reset to -1. For example,
        /// index 5 with 3 categories becomes -1.
        /// </summary>
        private void OpenLegalReport(bool citation, string status)
        {
            EnsureLegalCatalogsLoaded(false);
            _activePage = citation ? "Citation Writer" : "Arrest Report";
            if (citation)
            {
                _citationCategoryScroll = 0;
                _citationItemScroll = 0;
                if (_citationOpenCategoryIndex >= GetCitationCategoryNames().Count)
                    _citationOpenCategoryIndex = -1;
            }
            else
            {
                _arrestCategoryScroll = 0;
                _arrestItemScroll = 0;
                if (_arrestOpenCategoryIndex >= GetArrestCategoryNames().Count)
                    _arrestOpenCategoryIndex = -1;
            }
            _lastCadStatus = status;
        }

        /// <summary>
        /// Reloads all three catalogs when forced, when nothing has loaded yet, or when any file's
        /// stamp differs from the one stored. A missing file stamps as DateTime.MinValue, so a file
        /// appearing or disappearing also triggers a reload. The stamps and the loaded flag are
        /// stored only after every Load returns. A failed load therefore leaves the old stamps in
        /// place, and the next call tries again.
        /// </summary>
        private void EnsureLegalCatalogsLoaded(bool force)
        {
            try
            {
                DateTime offenses = GetFileStamp(PatrolSuitePaths.OffensesFilePath);
                DateTime charges = GetFileStamp(PatrolSuitePaths.ChargesFilePath);
                DateTime court = GetFileStamp(PatrolSuitePaths.CourtFilePath);
                if (!force && _legalCatalogLoaded && offenses == _offensesLastWriteUtc && charges == _chargesLastWriteUtc && court == _courtLastWriteUtc)
                    return;

                if (_context != null && _context.Offenses != null) _context.Offenses.Load();
                if (_context != null && _context.Charges != null) _context.Charges.Load();
                if (_context != null && _context.Court != null) _context.Court.Load();
                _offensesLastWriteUtc = offenses;
                _chargesLastWriteUtc = charges;
                _courtLastWriteUtc = court;
                _legalCatalogLoaded = true;
                // Groups may have shrunk after a reload, so scroll offsets for both report types
                // are clamped to the new sizes.
                ClampReportScrolls(true);
                ClampReportScrolls(false);
            }
            catch
            {
                // Charge/offense XML is a support file; the CAD must still open even if it has validation problems.
            }
        }

        /// <summary>
        /// Returns the file's last-write time in UTC. A blank path, a missing file or a read error
        /// all give DateTime.MinValue, which is the value the change check compares against.
        /// </summary>
        private static DateTime GetFileStamp(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    return File.GetLastWriteTimeUtc(path);
            }
            catch
            {
                // Unreadable support files simply mean no file stamp.
            }
            return DateTime.MinValue;
        }

        private void RefreshLegalCatalogs()
        {
            // Forcing skips the stamp comparison, so the catalogs reload even when no file has
            // changed.
            EnsureLegalCatalogsLoaded(true);
        }

        /// <summary>
        /// Lists, in catalog order, each offense group with at least one non-null, non-arrestable
        /// offense. A name's position here is the categoryIndex that GetCitationOffensesForCategory
        /// expects. A null context or catalog throws inside the try and yields an empty list.
        /// </summary>
        private List<string> GetCitationCategoryNames()
        {
            List<string> names = new List<string>();
            try
            {
                for (int i = 0; i < _context.Offenses.Groups.Count; i++)
                {
                    global::PatrolSuite.Data.Models.OffenseGroup group = _context.Offenses.Groups[i];
                    if (group == null || CountCitationOffenses(group) == 0) continue;
                    names.Add(group.Name);
                }
            }
            catch
            {
                // Leave the list empty if the catalog cannot be read.
            }
            return names;
        }

        /// <summary>
        /// Names charge groups first, prefixed "Charges: ", then offense groups holding arrestable
        /// offenses, prefixed "Offenses: ". For example, 2 charge groups and 3 such offense groups
        /// give indexes 0 to 1 for charges and 2 to 4 for offenses.
        /// </summary>
        private List<string> GetArrestCategoryNames()
        {
            List<string> names = new List<string>();
            try
            {
                for (int i = 0; i < _context.Charges.Groups.Count; i++)
                {
                    global::PatrolSuite.Data.Models.ChargeGroup group = _context.Charges.Groups[i];
                    if (group == null || group.Charges.Count == 0) continue;
                    names.Add("Charges: " + group.Name);
                }

                for (int i = 0; i < _context.Offenses.Groups.Count; i++)
                {
                    global::PatrolSuite.Data.Models.OffenseGroup group = _context.Offenses.Groups[i];
                    if (group == null || CountArrestableOffenses(group) == 0) continue;
                    names.Add("Offenses: " + group.Name);
                }
            }
            catch
            {
                // Leave the list empty if the catalog cannot be read.
            }
            return names;
        }

        private List<global::PatrolSuite.Data.Models.OffenseDefinition> GetCitationOffensesForCategory(int categoryIndex)
        {
            List<global::PatrolSuite.Data.Models.OffenseDefinition> rows = new List<global::PatrolSuite.Data.Models.OffenseDefinition>();
            // Counts only the groups that pass the same filter as GetCitationCategoryNames, so
            // categoryIndex means the same thing in both methods. An index past the end returns an
            // empty list.
            int visible = -1;
            try
            {
                for (int i = 0; i < _context.Offenses.Groups.Count; i++)
                {
                    global::PatrolSuite.Data.Models.OffenseGroup group = _context.Offenses.Groups[i];
                    if (group == null || CountCitationOffenses(group) == 0) continue;
                    visible++;
                    if (visible != categoryIndex) continue;
                    for (int j = 0; j < group.Offenses.Count; j++)
                    {
                        global::PatrolSuite.Data.Models.OffenseDefinition item = group.Offenses[j];
                        if (item != null && !item.Arrestable) rows.Add(item);
                    }
                    break;
                }
            }
            catch
            {
                // Return what has been found.
            }
            return rows;
        }

        private List<global::PatrolSuite.Data.Models.ChargeDefinition> GetArrestChargesForCategory(int categoryIndex)
        {
            List<global::PatrolSuite.Data.Models.ChargeDefinition> rows = new List<global::PatrolSuite.Data.Models.ChargeDefinition>();
            // One counter runs across both loops, matching the combined order of
            // GetArrestCategoryNames. In the example above, index 2 falls through the charge loop
            // and lands on the first qualifying offense group.
            int visible = -1;
            try
            {
                for (int i = 0; i < _context.Charges.Groups.Count; i++)
                {
                    global::PatrolSuite.Data.Models.ChargeGroup group = _context.Charges.Groups[i];
                    if (group == null || group.Charges.Count == 0) continue;
                    visible++;
                    if (visible != categoryIndex) continue;
                    for (int j = 0; j < group.Charges.Count; j++)
                    {
                        if (group.Charges[j] != null)
                            rows.Add(group.Charges[j]);
                    }
                    return rows;
                }

                for (int i = 0; i < _context.Offenses.Groups.Count; i++)
                {
                    global::PatrolSuite.Data.Models.OffenseGroup group = _context.Offenses.Groups[i];
                    if (group == null || CountArrestableOffenses(group) == 0) continue;
                    visible++;
                    if (visible != categoryIndex) continue;
                    for (int j = 0; j < group.Offenses.Count; j++)
                    {
                        global::PatrolSuite.Data.Models.OffenseDefinition item = group.Offenses[j];
                        if (item == null || !item.Arrestable) continue;
                        // Each arrestable offense becomes a new ChargeDefinition with fixed
                        // sentence text and zero probation. Because the object is built on every
                        // call, the same offense never comes back as the same instance twice.
                        rows.Add(new global::PatrolSuite.Data.Models.ChargeDefinition
                        {
                            Name = item.Name,
                            IsTraffic = true,
                            Fine = item.Fine,
                            ProbationChance = 0,
                            MinimumSentence = "Officer discretion",
                            MaximumSentence = "Court discretion"
                        });
                    }
                    return rows;
                }
            }
            catch
            {
                // Return what has been found.
            }
            return rows;
        }

        /// <summary>
        /// Searches only non-arrestable offenses, matching on the offense name, group name, the
        /// word "fine" and the fine amount. For example, "speed fine" matches an offense whose name
        /// contains "speed". A blank query returns no rows instead of every offense.
        /// </summary>
        private List<global::PatrolSuite.Data.Models.OffenseDefinition> GetCitationSearchResults(string query)
        {
            List<global::PatrolSuite.Data.Models.OffenseDefinition> rows = new List<global::PatrolSuite.Data.Models.OffenseDefinition>();
            try
            {
                string needle = SafeText(query).Trim();
                if (string.IsNullOrWhiteSpace(needle)) return rows;
                for (int i = 0; i < _context.Offenses.Groups.Count; i++)
                {
                    global::PatrolSuite.Data.Models.OffenseGroup group = _context.Offenses.Groups[i];
                    // Groups with a null offense list are skipped here, whereas the Count helpers
                    // would throw on them.
                    if (group == null || group.Offenses == null) continue;
                    string categoryName = SafeText(group.Name);
                    for (int j = 0; j < group.Offenses.Count; j++)
                    {
                        global::PatrolSuite.Data.Models.OffenseDefinition item = group.Offenses[j];
                        if (item == null || item.Arrestable) continue;
                        string searchable = SafeText(item.Name) + " " + categoryName + " fine " + item.Fine.ToString();
                        if (MatchesReportSearch(searchable, needle)) rows.Add(item);
                    }
                }
            }
            catch
            {
                // empty search result is acceptable
            }
            return rows;
        }

        /// <summary>
        /// Charges are listed first, matched on name, group, both sentence texts and the fine.
        /// Arrestable offenses follow and are converted the same way as in
        /// GetArrestChargesForCategory. Their searchable text adds "arrestable offense", so that
        /// phrase finds all of them.
        /// </summary>
        private List<global::PatrolSuite.Data.Models.ChargeDefinition> GetArrestSearchResults(string query)
        {
            List<global::PatrolSuite.Data.Models.ChargeDefinition> rows = new List<global::PatrolSuite.Data.Models.ChargeDefinition>();
            try
            {
                string needle = SafeText(query).Trim();
                if (string.IsNullOrWhiteSpace(needle)) return rows;
                for (int i = 0; i < _context.Charges.Groups.Count; i++)
                {
                    global::PatrolSuite.Data.Models.ChargeGroup group = _context.Charges.Groups[i];
                    if (group == null || group.Charges == null) continue;
                    string categoryName = SafeText(group.Name);
                    for (int j = 0; j < group.Charges.Count; j++)
                    {
                        global::PatrolSuite.Data.Models.ChargeDefinition item = group.Charges[j];
                        if (item == null) continue;
                        string searchable = SafeText(item.Name) + " " + categoryName + " " + SafeText(item.MinimumSentence) + " " + SafeText(item.MaximumSentence) + " fine " + item.Fine.ToString();
                        if (MatchesReportSearch(searchable, needle)) rows.Add(item);
                    }
                }
                for (int i = 0; i < _context.Offenses.Groups.Count; i++)
                {
                    global::PatrolSuite.Data.Models.OffenseGroup group = _context.Offenses.Groups[i];
                    if (group == null || group.Offenses == null) continue;
                    string categoryName = SafeText(group.Name);
                    for (int j = 0; j < group.Offenses.Count; j++)
                    {
                        global::PatrolSuite.Data.Models.OffenseDefinition item = group.Offenses[j];
                        if (item == null || !item.Arrestable) continue;
                        string searchable = SafeText(item.Name) + " " + categoryName + " arrestable offense fine " + item.Fine.ToString();
                        if (!MatchesReportSearch(searchable, needle)) continue;
                        rows.Add(new global::PatrolSuite.Data.Models.ChargeDefinition
                        {
                            Name = item.Name,
                            IsTraffic = true,
                            Fine = item.Fine,
                            ProbationChance = 0,
                            MinimumSentence = "Officer discretion",
                            MaximumSentence = "Court discretion"
                        });
                    }
                }
            }
            catch
            {
                // empty search result is acceptable
            }
            return rows;
        }

        /// <summary>
        /// Every space-separated term must appear somewhere in the haystack, in any order, ignoring
        /// case. For example, "dui fine" against "Driving DUI Traffic fine 500" finds both terms
        /// and returns true. A blank query returns false.
        /// </summary>
        private static bool MatchesReportSearch(string haystack, string query)
        {
            try
            {
                haystack = SafeText(haystack).ToLowerInvariant();
                query = SafeText(query).ToLowerInvariant().Trim();
                if (string.IsNullOrWhiteSpace(query)) return false;
                string[] terms = query.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (terms.Length == 0) return false;
                for (int i = 0; i < terms.Length; i++)
                {
                    if (haystack.IndexOf(terms[i], StringComparison.OrdinalIgnoreCase) < 0) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts non-null, non-arrestable offenses in a group. A null Offenses list throws here,
        /// and the callers' try blocks absorb it.
        /// </summary>
        private static int CountCitationOffenses(global::PatrolSuite.Data.Models.OffenseGroup group)
        {
            if (group == null) return 0;
            int count = 0;
            for (int i = 0; i < group.Offenses.Count; i++) if (group.Offenses[i] != null && !group.Offenses[i].Arrestable) count++;
            return count;
        }

        /// <summary>
        /// The arrestable counterpart of CountCitationOffenses. A non-zero result is what makes an
        /// offense group visible as an arrest category.
        /// </summary>
        private static int CountArrestableOffenses(global::PatrolSuite.Data.Models.OffenseGroup group)
        {
            if (group == null) return 0;
            int count = 0;
            for (int i = 0; i < group.Offenses.Count; i++) if (group.Offenses[i] != null && group.Offenses[i].Arrestable) count++;
            return count;
        }

        /// <summary>
        /// Joins every citation category's rows in category order. Each category call rescans the
        /// groups from the start, so the cost grows with the group count squared.
        /// </summary>
        private List<global::PatrolSuite.Data.Models.OffenseDefinition> GetFlatOffenses()
        {
            List<global::PatrolSuite.Data.Models.OffenseDefinition> rows = new List<global::PatrolSuite.Data.Models.OffenseDefinition>();
            List<string> names = GetCitationCategoryNames();
            // Rows come from the same visible-index scheme the screens use, so a flat index points
            // at the same offense shown in the categories.
            for (int i = 0; i < names.Count; i++) rows.AddRange(GetCitationOffensesForCategory(i));
            return rows;
        }

        /// <summary>
        /// Produces the arrest list that GetSelectedCharge and CycleArrestCharge index into: charge
        /// rows first, then converted arrestable offenses.
        /// </summary>
        private List<global::PatrolSuite.Data.Models.ChargeDefinition> GetFlatCharges()
        {
            List<global::PatrolSuite.Data.Models.ChargeDefinition> rows = new List<global::PatrolSuite.Data.Models.ChargeDefinition>();
            List<string> names = GetArrestCategoryNames();
            for (int i = 0; i < names.Count; i++) rows.AddRange(GetArrestChargesForCategory(i));
            return rows;
        }

        /// <summary>
        /// Advances the fallback selection and wraps at the end. For example, with 3 rows the index
        /// goes 2 to 3, then back to 0. An empty catalog leaves the index untouched.
        /// </summary>
        private void CycleCitationOffense()
        {
            List<global::PatrolSuite.Data.Models.OffenseDefinition> rows = GetFlatOffenses();
            if (rows.Count == 0) return;
            _citationOffenseIndex++;
            if (_citationOffenseIndex >= rows.Count) _citationOffenseIndex = 0;
        }

        /// <summary>
        /// Same wrapping as CycleCitationOffense, applied to the combined arrest list.
        /// </summary>
        private void CycleArrestCharge()
        {
            List<global::PatrolSuite.Data.Models.ChargeDefinition> rows = GetFlatCharges();
            if (rows.Count == 0) return;
            _arrestChargeIndex++;
            if (_arrestChargeIndex >= rows.Count) _arrestChargeIndex = 0;
        }

        /// <summary>
        /// Fetches up to maxItems records for the current subject and formats them. Any failure
        /// yields an empty string, so the report still renders.
        /// </summary>
        private string BuildContextSeizedEvidenceSummary(int maxItems, int maxLength)
        {
            try
            {
                List<global::PatrolSuite.Data.SeizedEvidenceRecord> rows = GetCurrentContextSeizedEvidence(maxItems);
                return BuildSeizedEvidenceSummary(rows, maxItems, maxLength);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A traffic stop session takes priority. It counts as active when the flag is set, the
        /// session page is open, or LSPD First Response reports a pullover. Outside a session, or
        /// when the session yields neither a name nor a plate, the current record context keys are
        /// used instead. The firearm serial is read but not used for filtering.
        /// </summary>
        private List<global::PatrolSuite.Data.SeizedEvidenceRecord> GetCurrentContextSeizedEvidence(int maxItems)
        {
            List<global::PatrolSuite.Data.SeizedEvidenceRecord> empty = new List<global::PatrolSuite.Data.SeizedEvidenceRecord>();
            // With no data store there is nothing to query, so an empty list is returned.
            if (_context == null || _context.DataStore == null)
                return empty;

            string sessionPersonName = string.Empty;
            string sessionVehicleKey = string.Empty;
            try
            {
                bool sessionPullover = _trafficStopSessionActive || _activePage == "Traffic Stop Session" || LSPD_First_Response.Mod.API.Functions.IsPlayerPerformingPullover();
                if (sessionPullover)
                {
                    // Session context is refreshed before the subject is resolved, so the name and
                    // plate reflect the current stop.
                    RefreshTrafficStopSessionContext();
                    CompuProPedRecord sessionPed = ResolveTrafficStopSessionSubjectRecord();
                    // A resolved but empty person record contributes no name. This lets the
                    // fallback below run when the session yields no plate either.
                    sessionPersonName = sessionPed != null && !IsEmptyPersonRecord(sessionPed) ? SafeText(sessionPed.FullName) : string.Empty;
                    // The plate is normalized so it can be compared with the plate keys the store
                    // uses.
                    sessionVehicleKey = NormalizePlateText(_trafficStopSessionPlate);
                }
            }
            catch
            {
                // Evidence filtering must never break the CAD screens.
            }

            // The fallback replaces both keys only when neither is set. A session that yields only
            // a plate therefore queries by plate alone, with no name.
            if (string.IsNullOrWhiteSpace(sessionPersonName) && string.IsNullOrWhiteSpace(sessionVehicleKey))
            {
                string personName;
                string vehicleKey;
                string firearm;
                GetCurrentRecordContextKeys(out personName, out vehicleKey, out firearm);
                sessionPersonName = personName;
                sessionVehicleKey = vehicleKey;
            }

            return _context.DataStore.GetSeizedEvidenceForContext(
                sessionPersonName,
                sessionVehicleKey,
                maxItems);
        }

        /// <summary>
        /// Joins records as "Category - Item" with "; " between them, using placeholder text for
        /// blank fields. A maxItems of zero or less means every record. Null records are skipped
        /// but still count toward the limit.
        /// </summary>
        private static string BuildSeizedEvidenceSummary(List<global::PatrolSuite.Data.SeizedEvidenceRecord> evidence, int maxItems, int maxLength)
        {
            if (evidence == null || evidence.Count == 0)
                return string.Empty;
            if (maxItems <= 0) maxItems = evidence.Count;
            StringBuilder sb = new StringBuilder();
            int count = Math.Min(maxItems, evidence.Count);
            for (int i = 0; i < count; i++)
            {
                global::PatrolSuite.Data.SeizedEvidenceRecord record = evidence[i];
                if (record == null) continue;
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(FirstNonEmpty(record.Category, "Evidence"));
                sb.Append(" - ");
                sb.Append(FirstNonEmpty(record.ItemName, "Seized item"));
            }
            // For example, 5 records with maxItems 3 give three entries followed by "; +2 more".
            if (evidence.Count > count)
            {
                sb.Append("; +");
                sb.Append((evidence.Count - count).ToString());
                sb.Append(" more");
            }

            string value = sb.ToString();
            // Longer text is cut so that text plus the "..." suffix fits exactly. For example, a
            // 30-character summary with maxLength 20 keeps 17 characters and adds "...".
            if (maxLength > 0 && value.Length > maxLength)
                value = value.Substring(0, Math.Max(0, maxLength - 3)) + "...";
            return value;
        }
    }
}
