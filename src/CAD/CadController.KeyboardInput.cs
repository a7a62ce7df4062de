/*
 * Handles in-game text entry for the CAD screen and commits what was typed. ReadTypedCharacters
 * turns key presses into text using per-key edge state kept in _textKeyStates, and
 * WasTypingKeyRepeated adds hold-to-repeat timing kept in _textRepeatKeyStates and
 * _textRepeatNextTimes. _keyboardInputField is the shared state that picks the title, hint, length
 * limit, allowed characters and the destination in ApplyKeyboardInputResult. That method reads the
 * field name, so it has to run before EndKeyboardInput sets the name to null and clears all the
 * key trackers. The rest of the file builds note and case-file subjects and finds a plate for
 * reports from a fixed order of sources.
 */
using System;
using System.Collections.Generic;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;
using PatrolSuite.CAD.Models;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Providers.Records;
using PatrolSuite.Utilities;
using WinFormsKeys = System.Windows.Forms.Keys;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Deletes the character under the cursor, not the one before it. For "ABC" with the cursor
        /// at 1 the result is "AC". With the cursor at 3, the end of the text, nothing changes.
        /// </summary>
        private void DeleteKeyboardCharacterAtCursor()
        {
            // The cursor is clamped first, so the bound check below and Remove both use the
            // clamped index.
            ClampKeyboardCursor();

            if (string.IsNullOrEmpty(_keyboardInputValue) || _keyboardInputCursorIndex >= _keyboardInputValue.Length)
            {
                return;
            }

            _keyboardInputValue = _keyboardInputValue.Remove(_keyboardInputCursorIndex, 1);
        }

        /// <summary>
        /// Calls the game native that disables control actions for control group 0. The empty catch
        /// swallows any failure of the native call, so typing still goes on.
        /// </summary>
        private static void BlockTypingGameControls()
        {
            try
            {
                NativeFunction.Natives.DISABLE_ALL_CONTROL_ACTIONS(0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects everything newly pressed during this call in a fixed order: letters A-Z,
        /// top-row digits, numpad digits, then space, hyphen, period, comma and apostrophe. Two
        /// keys that go down on the same tick come out in that order, not in the order they were
        /// pressed. For example, pressing 5 and B together gives "B5".
        /// </summary>
        private string ReadTypedCharacters()
        {
            string typed = string.Empty;
            // Shift is sampled as held right now, not as an edge, because it acts as a modifier
            // for the letters below.
            bool shiftDown = Game.IsKeyDownRightNow(WinFormsKeys.LShiftKey) || Game.IsKeyDownRightNow(WinFormsKeys.RShiftKey);

            // Relies on Keys.A through Keys.Z being consecutive enum values, so each loop step
            // moves to the next letter.
            for (WinFormsKeys key = WinFormsKeys.A; key <= WinFormsKeys.Z; key++)
            {
                if (WasTypingKeyPressed(key))
                {
                    // The offset from Keys.A gives the letter. Keys.C is two past Keys.A, so it
                    // yields 'C'.
                    char baseCharacter = (char)('A' + ((int)key - (int)WinFormsKeys.A));
                    // Plate and firearm fields always get uppercase letters. Every other field is
                    // lowercase unless a Shift key is held.
                    char character = _keyboardInputField == "PlateSearch" || _keyboardInputField == "FirearmSearch" || shiftDown ? baseCharacter : char.ToLowerInvariant(baseCharacter);
                    typed += character.ToString();
                }
            }

            // Top-row digits ignore Shift, so Shift+1 still adds '1'.
            for (WinFormsKeys key = WinFormsKeys.D0; key <= WinFormsKeys.D9; key++)
            {
                if (WasTypingKeyPressed(key))
                {
                    char baseDigit = (char)('0' + ((int)key - (int)WinFormsKeys.D0));
                    typed += baseDigit.ToString();
                }
            }

            // Numpad digits map the same way as top-row digits, by their offset from NumPad0.
            for (WinFormsKeys key = WinFormsKeys.NumPad0; key <= WinFormsKeys.NumPad9; key++)
            {
                if (WasTypingKeyPressed(key))
                {
                    char baseDigit = (char)('0' + ((int)key - (int)WinFormsKeys.NumPad0));
                    typed += baseDigit.ToString();
                }
            }

            // Space, period, comma and apostrophe are dropped for plate and firearm searches.
            // Hyphen, below, is accepted in every field.
            if (_keyboardInputField != "PlateSearch" && _keyboardInputField != "FirearmSearch" && WasTypingKeyPressed(WinFormsKeys.Space))
            {
                typed += " ";
            }

            // Because || short-circuits, Subtract is not sampled on a call where OemMinus
            // registers, so its stored state updates on a later call.
            if (WasTypingKeyPressed(WinFormsKeys.OemMinus) || WasTypingKeyPressed(WinFormsKeys.Subtract))
            {
                typed += "-";
            }

            if (_keyboardInputField != "PlateSearch" && _keyboardInputField != "FirearmSearch" && WasTypingKeyPressed(WinFormsKeys.OemPeriod))
            {
                typed += ".";
            }

            if (_keyboardInputField != "PlateSearch" && _keyboardInputField != "FirearmSearch" && WasTypingKeyPressed(WinFormsKeys.Oemcomma))
            {
                typed += ",";
            }

            if (_keyboardInputField != "PlateSearch" && _keyboardInputField != "FirearmSearch" && WasTypingKeyPressed(WinFormsKeys.OemQuotes))
            {
                typed += "'";
            }

            return typed;
        }

        /// <summary>
        /// Returns true only on the call where the key goes from up to down. _textKeyStates keeps
        /// the last sample for each key. A key with no entry counts as previously up, so a key
        /// already held on its first poll reports a press. A failed read counts as up and is stored
        /// that way.
        /// </summary>
        private bool WasTypingKeyPressed(WinFormsKeys key)
        {
            bool down = false;
            try
            {
                down = Game.IsKeyDownRightNow(key);
            }
            catch
            {
                down = false;
            }

            bool wasDown;
            // When the key has no entry yet, TryGetValue leaves wasDown false.
            _textKeyStates.TryGetValue(key, out wasDown);
            _textKeyStates[key] = down;
            return down && !wasDown;
        }

        /// <summary>
        /// Returns true on the first press, then once more 310 ms later, then about every 35 ms
        /// while the key stays held. Example: down at t=0 returns true; a call at t=100 returns
        /// false; a call at t=320 returns true and schedules t=355. Releasing the key clears its
        /// schedule. Each call reports at most one repeat, so the real rate also depends on how
        /// often this is polled.
        /// </summary>
        private bool WasTypingKeyRepeated(WinFormsKeys key)
        {
            bool down = false;
            try
            {
                down = Game.IsKeyDownRightNow(key);
            }
            catch
            {
                down = false;
            }

            DateTime now = DateTime.UtcNow;
            bool wasDown;
            _textRepeatKeyStates.TryGetValue(key, out wasDown);

            if (!down)
            {
                _textRepeatKeyStates[key] = false;
                if (_textRepeatNextTimes.ContainsKey(key))
                {
                    _textRepeatNextTimes.Remove(key);
                }
                return false;
            }

            if (!wasDown)
            {
                _textRepeatKeyStates[key] = true;
                _textRepeatNextTimes[key] = now.AddMilliseconds(310.0);
                return true;
            }

            DateTime nextTime;
            // A held key that has no stored next time gets one 45 ms ahead, and this call reports
            // no repeat.
            if (!_textRepeatNextTimes.TryGetValue(key, out nextTime))
            {
                _textRepeatNextTimes[key] = now.AddMilliseconds(45.0);
                return false;
            }

            // The next repeat is timed from now, not from nextTime, so a late poll does not make a
            // burst of catch-up repeats.
            if (now >= nextTime)
            {
                _textRepeatNextTimes[key] = now.AddMilliseconds(35.0);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a field name to its input header. OfficerNote and PauseOfficerNote share one title.
        /// Seized-evidence fields add their uppercased category. Any unmatched field gets the
        /// generic title.
        /// </summary>
        private string GetInputTitle(string field)
        {
            if (field == "PlateSearch") return "VEHICLE PLATE SEARCH";
            if (field == "PersonSearch") return "PERSON NAME SEARCH";
            if (field == "FirearmSearch") return "FIREARM SERIAL SEARCH";
            if (field == "CitationReportSearch") return "SEARCH CITATION OFFENSES";
            if (field == "ArrestReportSearch") return "SEARCH ARREST CHARGES";
            if (field == "CitationNotes") return "CITATION NOTES";
            if (field == "ArrestNotes") return "ARREST NARRATIVE";
            if (field == "OfficerNote" || field == "PauseOfficerNote") return "ADD OFFICER NOTE";
            if (field == "CaseAttachmentNote" || IsPauseCaseAttachmentInputField(field)) return "ATTACH TO CASE FILE";
            if (IsSeizedEvidenceInputField(field)) return "ADD SEIZED EVIDENCE - " + GetSeizedEvidenceCategoryFromField(field).ToUpperInvariant();
            if (field == "Badge") return "OFFICER BADGE NUMBER";
            if (field == "Rank") return "OFFICER RANK";
            if (field == "Callsign") return "OFFICER CALLSIGN";
            if (field == "Department") return "OFFICER DEPARTMENT";
            if (field == "AgencyTitle") return "CAD AGENCY TITLE";
            return "COMPUPRO INPUT";
        }

        /// <summary>
        /// Badge, Rank, Callsign, Department and unknown fields all fall through to the generic
        /// save hint.
        /// </summary>
        private string GetInputHint(string field)
        {
            if (field == "PlateSearch") return "Type a license plate. CompuPro will search known/live records when you press ENTER.";
            if (field == "PersonSearch") return "Type a name. CompuPro will search known/person records when you press ENTER.";
            if (field == "FirearmSearch") return "Type a serial number. Press ENTER to stage the firearm lookup.";
            if (field == "CitationReportSearch") return "Type part of an offense/category name. Press ENTER to filter. Submit empty text to clear.";
            if (field == "ArrestReportSearch") return "Type part of a charge/offense/category name. Press ENTER to filter. Submit empty text to clear.";
            if (field == "CitationNotes") return "Type citation notes. Press ENTER to save the notes.";
            if (field == "ArrestNotes") return "Type report narrative. Press ENTER to save the narrative.";
            if (field == "OfficerNote" || field == "PauseOfficerNote") return "Type a short local note for the selected person, vehicle, traffic stop, or firearm record.";
            if (field == "CaseAttachmentNote" || IsPauseCaseAttachmentInputField(field)) return "CompuPro will file the current selected Pause context into a local case file.";
            if (IsSeizedEvidenceInputField(field)) return "Type the item found, like bag of cocaine, illegal firearm, stolen wallet, open container, or paraphernalia.";
            if (field == "AgencyTitle") return "Type the agency/government title shown in the CompuPro header, then press ENTER to save.";
            return "Type the value, then press ENTER to save.";
        }

        /// <summary>
        /// Maximum stored length for each field, applied after trimming. For example, a
        /// 20-character plate keeps its first 12 characters. Any field not listed here gets 80.
        /// </summary>
        private static int GetKeyboardInputSaveLimit(string field)
        {
            if (field == "CitationNotes" || field == "ArrestNotes") return 600;
            if (field == "OfficerNote" || field == "PauseOfficerNote") return 240;
            if (field == "CaseAttachmentNote" || IsPauseCaseAttachmentInputField(field)) return 600;
            if (IsSeizedEvidenceInputField(field)) return 96;
            if (field == "AgencyTitle") return 48;
            if (field == "Department") return 36;
            if (field == "CitationReportSearch" || field == "ArrestReportSearch") return 48;
            if (field == "PersonSearch" || field == "Rank" || field == "Callsign") return 28;
            if (field == "FirearmSearch") return 24;
            if (field == "Badge") return 18;
            if (field == "PlateSearch") return 12;
            return 80;
        }

        /// <summary>
        /// Trims the text and cuts it to the field's limit, then sends it to the matching store.
        /// Narratives, report searches and seized evidence accept blank text, which clears the
        /// value or hands it on. Every other field ignores a blank submission and leaves its status
        /// unchanged. Pause notes, pause case attachments, officer notes and case attachments are
        /// routed after the lookup fields.
        /// </summary>
        private void ApplyKeyboardInputResult(string result)
        {
            result = CleanRuntimeString(result, GetKeyboardInputSaveLimit(_keyboardInputField));

            if (_keyboardInputField == "CitationNotes")
            {
                _citationNotes = result;
                _lastCadStatus = string.IsNullOrWhiteSpace(result) ? "Citation narrative cleared." : "Citation narrative saved.";
                return;
            }

            if (_keyboardInputField == "ArrestNotes")
            {
                _arrestNotes = result;
                _lastCadStatus = string.IsNullOrWhiteSpace(result) ? "Arrest narrative cleared." : "Arrest narrative saved.";
                return;
            }

            if (_keyboardInputField == "CitationReportSearch")
            {
                _citationReportSearch = result;
                // A new filter starts the list at the top. A non-empty search also closes any open
                // category (-1), while an empty search leaves the category state as it was.
                _citationItemScroll = 0;
                if (!string.IsNullOrWhiteSpace(result))
                {
                    _citationOpenCategoryIndex = -1;
                }
                // Called with true here and with false in the arrest branch below.
                ClampReportScrolls(true);
                _lastCadStatus = string.IsNullOrWhiteSpace(result) ? "Citation offense search cleared." : "Citation offense search: " + result;
                return;
            }

            if (_keyboardInputField == "ArrestReportSearch")
            {
                _arrestReportSearch = result;
                _arrestItemScroll = 0;
                if (!string.IsNullOrWhiteSpace(result))
                {
                    _arrestOpenCategoryIndex = -1;
                }
                ClampReportScrolls(false);
                _lastCadStatus = string.IsNullOrWhiteSpace(result) ? "Arrest charge search cleared." : "Arrest charge search: " + result;
                return;
            }

            if (IsSeizedEvidenceInputField(_keyboardInputField))
            {
                SaveSeizedEvidenceFromInput(GetSeizedEvidenceCategoryFromField(_keyboardInputField), result);
                return;
            }

            // From here on a blank result is ignored, so stored config and earlier lookups keep
            // their values.
            if (string.IsNullOrWhiteSpace(result))
            {
                return;
            }

            if (_keyboardInputField == "Badge")
            {
                _context.Config.PatrolLinkCad.OfficerBadgeNumber = CleanRuntimeString(result, 18);
                SaveCadConfigQuietly();
                _lastCadStatus = "Officer badge saved.";
            }
            else if (_keyboardInputField == "Rank")
            {
                _context.Config.PatrolLinkCad.OfficerRank = CleanRuntimeString(result, 28);
                SaveCadConfigQuietly();
                _lastCadStatus = "Officer rank saved.";
            }
            else if (_keyboardInputField == "Callsign")
            {
                _context.Config.PatrolLinkCad.OfficerCallsign = CleanRuntimeString(result, 28);
                SaveCadConfigQuietly();
                _lastCadStatus = "Officer callsign saved.";
            }
            else if (_keyboardInputField == "Department")
            {
                // The same limit of 36 as in GetKeyboardInputSaveLimit, which has already cut the
                // result to it.
                _context.Config.PatrolLinkCad.OfficerDepartment = CleanRuntimeString(result, 36);
                SaveCadConfigQuietly();
                _lastCadStatus = "Officer department saved.";
            }
            else if (_keyboardInputField == "AgencyTitle")
            {
                _context.Config.PatrolLinkCad.CadAgencyTitle = CleanRuntimeString(result, 48);
                SaveCadConfigQuietly();
                _lastCadStatus = "Agency title saved.";
            }
            else if (_keyboardInputField == "PlateSearch")
            {
                // The plate is stored in uppercase. The previous active hit is cleared whatever
                // the new lookup finds. The record context changes only when a record resolves,
                // but the plate goes into recent searches and the page switches either way.
                _manualPlateLookup = CleanRuntimeString(result, 12).ToUpperInvariant();
                _activeVehicleLookupHit = null;
                _manualVehicleLookupRecord = ResolveManualPlateLookup(_manualPlateLookup);
                if (_manualVehicleLookupRecord != null) _recordContext.SetVehicle(_manualVehicleLookupRecord);
                AddRecent(_recentVehicleSearches, _manualPlateLookup);
                _activeVehicleTab = "Vehicle";
                _activePage = "Vehicle Lookup";
            }
            else if (_keyboardInputField == "PersonSearch")
            {
                _manualPersonLookup = CleanRuntimeString(result, 28);
                _manualPedLookupRecord = ResolveManualPersonLookup(_manualPersonLookup);
                if (_manualPedLookupRecord != null) _recordContext.SetPerson(_manualPedLookupRecord);
                AddRecent(_recentPersonSearches, _manualPersonLookup);
                // The typed name always goes into recent searches, but the identified-people list
                // only gets the resolved record's full name.
                if (_manualPedLookupRecord != null) AddRecent(_recentIdentifiedPeople, _manualPedLookupRecord.FullName);
                _activePersonTab = "Profile";
                _activePage = "Ped Lookup";
            }
            else if (_keyboardInputField == "FirearmSearch")
            {
                // Serials are stored in uppercase like plates. Unlike the other lookups, firearm
                // searches are not added to any recent list.
                _manualFirearmLookup = CleanRuntimeString(result, 24).ToUpperInvariant();
                _manualFirearmLookupRecord = ResolveManualFirearmLookup(_manualFirearmLookup);
                if (_manualFirearmLookupRecord != null) _recordContext.SetFirearm(_manualFirearmLookupRecord);
                _activeFirearmTab = "Weapon";
                _activePage = "Firearm Search";
            } else if (_keyboardInputField == "PauseOfficerNote") SavePauseOfficerNote(result); else if (IsPauseCaseAttachmentInputField(_keyboardInputField)) SavePauseCaseAttachment(GetPauseCaseAttachmentSourceFromField(_keyboardInputField), result); else if (_keyboardInputField == "OfficerNote") SaveOfficerNote(result); else if (_keyboardInputField == "CaseAttachmentNote") SaveCaseAttachment(result);
        }

        /// <summary>
        /// Sets the field, then opens input with empty text and a 240 limit, the same as the
        /// OfficerNote save limit. The scope shown in the status is cut to 24 characters.
        /// </summary>
        private void BeginOfficerNoteInput(string scope)
        {
            _keyboardInputField = "OfficerNote";
            BeginKeyboardInput("OfficerNote", string.Empty, 240);
            _lastCadStatus = "Add Note opened for " + CleanRuntimeString(scope, 24) + ".";
        }

        /// <summary>
        /// Opens no input and files straight away with generated text. A scope of "Vehicle" gives
        /// the note "Attached from Vehicle record context."
        /// </summary>
        private void BeginCaseAttachmentInput(string scope)
        {
            SaveCaseAttachment("Attached from " + CleanRuntimeString(scope, 24) + " record context.");
        }

        /// <summary>
        /// Needs at least one of person, plate or firearm from the current record context,
        /// otherwise it only sets a status message. It passes the display page name, the built
        /// subject, the three keys, the note and the configured callsign to the data store.
        /// </summary>
        private void SaveOfficerNote(string note)
        {
            if (_context == null || _context.DataStore == null) return;
            string person; string plate; string firearm;
            GetCurrentRecordContextKeys(out person, out plate, out firearm);
            if (string.IsNullOrWhiteSpace(person) && string.IsNullOrWhiteSpace(plate) && string.IsNullOrWhiteSpace(firearm)) { _lastCadStatus = "Select a person, vehicle, or firearm before adding an officer note."; return; }
            string subject = BuildCurrentContextSubject(person, plate, firearm);
            _context.DataStore.AddOfficerNote(GetActivePageDisplayName(), subject, person, plate, firearm, note, _context.Config.PatrolLinkCad.OfficerCallsign);
            _lastCadStatus = "Note saved for " + Shorten(subject, 42) + ".";
            Game.DisplayNotification("~b~CompuPro~s~ note saved.");
        }

        /// <summary>
        /// Uses the same context check and subject as SaveOfficerNote, but sends the arguments in a
        /// different order and with no callsign.
        /// </summary>
        private void SaveCaseAttachment(string note)
        {
            if (_context == null || _context.DataStore == null) return;
            string person; string plate; string firearm;
            GetCurrentRecordContextKeys(out person, out plate, out firearm);
            if (string.IsNullOrWhiteSpace(person) && string.IsNullOrWhiteSpace(plate) && string.IsNullOrWhiteSpace(firearm)) { _lastCadStatus = "Select a person, vehicle, or firearm before adding to a case file."; return; }
            string subject = BuildCurrentContextSubject(person, plate, firearm);
            _context.DataStore.AddCaseAttachment(GetActivePageDisplayName(), person, plate, firearm, subject, note);
            _lastCadStatus = "Added to case file: " + Shorten(subject, 42) + ".";
            Game.DisplayNotification("~b~CompuPro~s~ added to case file.");
        }

        /// <summary>
        /// Joins the non-blank keys in person, plate, firearm order. For example, plate "12ABC345"
        /// with serial "X1" gives "Plate 12ABC345 / Serial X1".
        /// </summary>
        private string BuildCurrentContextSubject(string person, string plate, string firearm)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(person)) parts.Add(person);
            if (!string.IsNullOrWhiteSpace(plate)) parts.Add("Plate " + plate);
            if (!string.IsNullOrWhiteSpace(firearm)) parts.Add("Serial " + firearm);
            return parts.Count == 0 ? "CompuPro Record" : string.Join(" / ", parts.ToArray());
        }

        /// <summary>
        /// Turns internal page ids into the names saved with notes. A blank page becomes
        /// "CompuPro", and any other page name is used as it is.
        /// </summary>
        private string GetActivePageDisplayName()
        {
            if (_activePage == "Vehicle Lookup") return "Vehicle Search";
            if (_activePage == "Ped Lookup") return "Person Search";
            if (_activePage == "Court Cases") return "Court System";
            return string.IsNullOrWhiteSpace(_activePage) ? "CompuPro" : _activePage;
        }

        /// <summary>
        /// Treats a plate that contains the placeholder text "No vehicle", "No plate" or "Unknown"
        /// in any case as unusable. For example, "UNKNOWN" fails the check.
        /// </summary>
        private static bool IsUsableVehicleRecord(CompuProVehicleRecord vehicle)
        {
            if (vehicle == null || string.IsNullOrWhiteSpace(vehicle.Plate)) return false;
            string p = vehicle.Plate;
            return p.IndexOf("No vehicle", StringComparison.OrdinalIgnoreCase) < 0 && p.IndexOf("No plate", StringComparison.OrdinalIgnoreCase) < 0 && p.IndexOf("Unknown", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// The opposite sense of IsUsableVehicleRecord: it returns true for a missing or
        /// placeholder name.
        /// </summary>
        private static bool IsEmptyPersonRecord(CompuProPedRecord ped)
        {
            if (ped == null || string.IsNullOrWhiteSpace(ped.FullName)) return true;
            string name = ped.FullName;
            return name.IndexOf("No person", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("No name", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Unknown", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GetReportPlate(CompuProVehicleRecord vehicle)
        {
            return IsUsableVehicleRecord(vehicle) ? vehicle.Plate : "N/A";
        }

        /// <summary>
        /// Tries plate sources in order, and the first hit wins: the vehicle the ped is in now,
        /// then the current pullover suspect's vehicle, then the best traffic-stop session plate,
        /// and last the record's plate or "N/A". The session vehicle name is not used.
        /// </summary>
        private string GetReportPlateForCitation(CompuProPedRecord ped, CompuProVehicleRecord vehicle)
        {
            string plate;
            if (TryGetLivePedVehiclePlate(ped, out plate))
            {
                return plate;
            }

            if (TryGetCurrentTrafficStopVehiclePlate(out plate))
            {
                return plate;
            }

            string sourcePlate;
            string sourceVehicleName;
            if (TryGetBestTrafficStopSessionPlate(out sourcePlate, out sourceVehicleName))
            {
                return sourcePlate;
            }

            return GetReportPlate(vehicle);
        }

        /// <summary>
        /// Each failed check returns false with an empty plate. An exception, such as the entity
        /// going away between checks, also returns false. Plates are trimmed and uppercased, so "
        /// ab12 " becomes "AB12".
        /// </summary>
        private bool TryGetLivePedVehiclePlate(CompuProPedRecord ped, out string plate)
        {
            plate = string.Empty;
            try
            {
                if (ped == null || !SafeEntity.Exists(ped.Ped) || !ped.Ped.IsInAnyVehicle(false))
                {
                    return false;
                }

                Vehicle vehicle = ped.Ped.CurrentVehicle;
                if (!SafeEntity.Exists(vehicle))
                {
                    return false;
                }

                string vehiclePlate = vehicle.LicensePlate;
                if (string.IsNullOrWhiteSpace(vehiclePlate))
                {
                    return false;
                }

                plate = vehiclePlate.Trim().ToUpperInvariant();
                return true;
            }
            catch
            {
                plate = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Only works while an LSPDFR pullover is active. It reads the plate of the vehicle the
        /// pullover suspect is in now.
        /// </summary>
        private bool TryGetCurrentTrafficStopVehiclePlate(out string plate)
        {
            plate = string.Empty;

            try
            {
                if (!Functions.IsPlayerPerformingPullover())
                {
                    return false;
                }

                Ped suspect = Functions.GetPulloverSuspect(Functions.GetCurrentPullover());
                if (!SafeEntity.Exists(suspect) || !suspect.IsInAnyVehicle(false))
                {
                    return false;
                }

                Vehicle vehicle = suspect.CurrentVehicle;
                if (!SafeEntity.Exists(vehicle))
                {
                    return false;
                }

                string vehiclePlate = vehicle.LicensePlate;
                if (string.IsNullOrWhiteSpace(vehiclePlate))
                {
                    return false;
                }

                plate = vehiclePlate.Trim().ToUpperInvariant();
                return true;
            }
            catch
            {
                plate = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Resets all input state, including the key trackers. A key still held when input opens
        /// again has no stored state, so it reads as a new press.
        /// </summary>
        private void EndKeyboardInput()
        {
            _keyboardInputActive = false;
            _keyboardInputField = null;
            _keyboardInputValue = string.Empty;
            _keyboardInputMaxLength = 0;
            _keyboardInputCursorIndex = 0;
            _textKeyStates.Clear();
            _textRepeatKeyStates.Clear();
            _textRepeatNextTimes.Clear();
        }

        /// <summary>
        /// Null or whitespace becomes empty. Trimming happens before the cut, so edge spaces don't
        /// count against the limit. For example, "  abc  " with a limit of 2 becomes "ab".
        /// </summary>
        private static string CleanRuntimeString(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            value = value.Trim();
            if (value.Length > maxLength)
            {
                value = value.Substring(0, maxLength);
            }

            return value;
        }
    }
}
