/*
 * Each tick, finds the nearest living ped within the configured serve distance who has an unserved
 * citation, draws a prompt over them, and serves the citation once per key press. Serving plays a
 * hand-off animation, marks the citation served in the data store and posts a notification. When
 * the Policing Redefined records provider is detected, the prompt stays off, and
 * TryStageCitationToPolicingRedefined hands citations to that bridge and marks them staged
 * instead. Two fields carry state across ticks: the previous key state for press-edge detection
 * and the last serve time for a cooldown. A serve blocks the calling fiber for up to about 1.35
 * seconds while the animation is set up.
 */
using System;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Providers;
using PatrolSuite.Providers.Records;
using PatrolSuite.UI;
using PatrolSuite.Utilities;

namespace PatrolSuite.CAD
{
    /// <summary>
    /// Lets the player serve an unserved CompuPro/PatrolLink citation to a nearby person with the configured key.
    /// Citations can also be staged into a Policing Redefined traffic stop when that provider is active.
    /// </summary>
    public sealed class CompuProTrafficStopBridge
    {
        private readonly PatrolSuiteContext _context;
        /// <summary>
        /// Key state from the previous Tick, so a held key fires only once. Every early return in
        /// Tick clears it, so a key already held when a target comes into range counts as a new
        /// press.
        /// </summary>
        private bool _serveKeyWasDown;
        /// <summary>
        /// Game time in milliseconds of the last serve attempt, used by ServeCitation's cooldown;
        /// it starts at zero.
        /// </summary>
        private uint _lastServeGameTime;
        private readonly PolicingRedefinedCitationBridge _policingRedefinedBridge;

        public CompuProTrafficStopBridge(PatrolSuiteContext context)
        {
            _context = context;
            _policingRedefinedBridge = new PolicingRedefinedCitationBridge();
        }

        /// <summary>
        /// Runs one frame of the prompt. It bails out on missing config or data store, on the
        /// prompt being disabled, on Policing Redefined being active, on the player being in a
        /// vehicle, and on no target being found.
        /// </summary>
        public void Tick()
        {
            if (_context == null || _context.Config == null || _context.Config.PatrolLinkCad == null ||
                _context.DataStore == null)
            {
                return;
            }

            if (!_context.Config.PatrolLinkCad.EnableServeCitationPrompt || IsPolicingRedefinedProviderActive())
            {
                _serveKeyWasDown = false;
                return;
            }

            Ped player = Game.LocalPlayer == null ? null : Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player) || player.IsInAnyVehicle(false))
            {
                _serveKeyWasDown = false;
                return;
            }

            Ped target;
            CompuProPedRecord pedRecord;
            CitationRecord pendingCitation;
            if (!TryFindCitationTarget(out target, out pedRecord, out pendingCitation))
            {
                _serveKeyWasDown = false;
                return;
            }

            string keyLabel = KeyLabel(_context.Config.PatrolLinkCad.ServeCitationKey, _context.Config.PatrolLinkCad.ServeCitationModifierKey);
            PromptBubbleRenderer.DrawWorldBubble(GetServePromptPosition(target), "CompuPro Citation", "Press " + keyLabel + " to serve", 6.5f, PromptBubbleType.Neutral);

            bool keyDown = InputManager.IsKeyComboDown(_context.Config.PatrolLinkCad.ServeCitationKey, _context.Config.PatrolLinkCad.ServeCitationModifierKey);
            // Serves only on the transition from up to down, so holding the combo serves one
            // citation rather than one per frame.
            if (keyDown && !_serveKeyWasDown)
            {
                ServeCitation(target, pedRecord, pendingCitation);
            }

            _serveKeyWasDown = keyDown;
        }

        /// <summary>
        /// Returns the bridge's result even if recording the staged state in the data store throws,
        /// since that failure is swallowed.
        /// </summary>
        public bool TryStageCitationToPolicingRedefined(Ped ped, CitationRecord citation)
        {
            if (!SafeEntity.Exists(ped) || citation == null)
            {
                return false;
            }

            bool staged = _policingRedefinedBridge.TryStageCitation(ped, citation);
            if (staged)
            {
                try
                {
                    _context.DataStore.MarkCitationStaged(citation.Id, "Policing Redefined");
                }
                catch
                {
                }
            }
            return staged;
        }

        private bool TryFindCitationTarget(out Ped ped, out CompuProPedRecord pedRecord, out CitationRecord citation)
        {
            ped = null;
            pedRecord = null;
            citation = null;

            // A configured distance of 0.5 or less falls back to 3.0; for example, 0 becomes 3.0,
            // while 0.6 is kept.
            float maxDistance = _context.Config.PatrolLinkCad.ServeCitationDistance;
            if (maxDistance <= 0.5f)
            {
                maxDistance = 3.0f;
            }

            Ped player = Game.LocalPlayer == null ? null : Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player))
            {
                return false;
            }

            try
            {
                // Scans every ped in the world each tick, keeping the closest candidate that
                // passes all checks.
                Ped[] peds = World.GetAllPeds();
                float bestDistance = 999999f;
                Ped bestPed = null;
                CompuProPedRecord bestRecord = null;
                CitationRecord bestCitation = null;

                for (int i = 0; i < peds.Length; i++)
                {
                    Ped candidate = peds[i];
                    if (!SafeEntity.Exists(candidate) || candidate == player || candidate.IsDead)
                    {
                        continue;
                    }

                    float distance = player.DistanceTo(candidate);
                    // Skipping anything not strictly closer than the current best means ties keep
                    // the earlier ped, and records are only resolved for peds that could become
                    // the new best.
                    if (distance > maxDistance || distance >= bestDistance)
                    {
                        continue;
                    }

                    CompuProPedRecord record = ResolvePedRecord(candidate);
                    if (record == null || string.IsNullOrWhiteSpace(record.FullName))
                    {
                        continue;
                    }

                    // Citations are matched by full name, so any ped resolving to the same name
                    // finds the same citation.
                    CitationRecord pending = _context.DataStore.FindUnservedCitationForPerson(record.FullName);
                    if (pending == null)
                    {
                        continue;
                    }

                    // Policing Redefined owns citations that are staged into its own traffic stop.
                    // CompuPro only serves plain paper citations directly.
                    if (IsPolicingRedefinedCitation(pending))
                    {
                        continue;
                    }

                    bestPed = candidate;
                    bestRecord = record;
                    bestCitation = pending;
                    bestDistance = distance;
                }

                ped = bestPed;
                pedRecord = bestRecord;
                citation = bestCitation;
                // Any exception during the scan reports no target rather than a partial result.
                return SafeEntity.Exists(ped) && citation != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers the configured records provider and attaches the ped to its record. If that
        /// provider returns null or throws, it falls back to a new NativeRecordsProvider created on
        /// each call.
        /// </summary>
        private CompuProPedRecord ResolvePedRecord(Ped ped)
        {
            if (!SafeEntity.Exists(ped))
            {
                return null;
            }

            try
            {
                if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null)
                {
                    CompuProPedRecord providerRecord = _context.Providers.RecordsProvider.GetPedRecord(ped);
                    if (providerRecord != null)
                    {
                        providerRecord.Ped = ped;
                        return providerRecord;
                    }
                }
            }
            catch
            {
            }

            try
            {
                return new NativeRecordsProvider().GetPedRecord(ped);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Raises the bubble to 1.55 above a vehicle the ped sits in, or 1.15 above the ped
        /// otherwise. If reading the ped's position throws, it uses the player's position instead.
        /// </summary>
        private Vector3 GetServePromptPosition(Ped ped)
        {
            try
            {
                if (SafeEntity.Exists(ped) && ped.IsInAnyVehicle(false))
                {
                    Vehicle veh = ped.CurrentVehicle;
                    if (SafeEntity.Exists(veh))
                    {
                        return veh.Position + new Vector3(0f, 0f, 1.55f);
                    }
                }
            }
            catch
            {
            }

            try
            {
                return ped.Position + new Vector3(0f, 0f, 1.15f);
            }
            catch
            {
                return Game.LocalPlayer.Character.Position + new Vector3(0f, 0f, 1.0f);
            }
        }

        private void ServeCitation(Ped ped, CompuProPedRecord pedRecord, CitationRecord citation)
        {
            if (citation == null || !SafeEntity.Exists(ped))
            {
                return;
            }

            // 1200 ms cooldown with unsigned arithmetic; for example, a last serve at 10000 and a
            // press at 10900 gives 900, which is ignored. The timestamp is set before staging or
            // serving, so an attempt that fails still starts the cooldown.
            if (Game.GameTime - _lastServeGameTime < 1200)
            {
                return;
            }
            _lastServeGameTime = Game.GameTime;

            // If Policing Redefined is not active or staging fails, execution falls through to the
            // plain paper serve below.
            if (IsPolicingRedefinedProviderActive())
            {
                if (TryStageCitationToPolicingRedefined(ped, citation))
                {
                    Game.DisplayNotification("~b~CompuPro~s~ citation staged to traffic stop. Use ~y~Give Citations~s~ in the stop menu.");
                    return;
                }
            }

            // Blocks this fiber while the turn and animation are set up, so the data store update
            // and notification come after it.
            PlayCitationServeAnimation(ped);

            try
            {
                // A failure to mark the citation served is swallowed, and the served notification
                // is still shown.
                _context.DataStore.MarkCitationServed(citation.Id, "CompuPro Serve Citation");
            }
            catch
            {
            }

            // Uses the resolved ped name when a record exists, otherwise the name stored on the
            // citation.
            string personName = pedRecord == null ? citation.PersonName : pedRecord.FullName;
            Game.DisplayNotification("~b~CompuPro~s~ citation served to ~y~" + CleanForNotification(personName) + "~s~.");
        }

        /// <summary>
        /// Every failure is swallowed, so a serve never fails because of the animation.
        /// </summary>
        private void PlayCitationServeAnimation(Ped target)
        {
            try
            {
                Ped player = Game.LocalPlayer.Character;
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(target))
                {
                    return;
                }

                // Face each other first. For vehicle peds, use the vehicle as the face target.
                bool targetInVehicle = false;
                Vehicle targetVehicle = null;
                try
                {
                    targetInVehicle = target.IsInAnyVehicle(false);
                    if (targetInVehicle)
                    {
                        targetVehicle = target.CurrentVehicle;
                    }
                }
                catch
                {
                    targetInVehicle = false;
                }

                try
                {
                    // For a ped in a vehicle only the player turns, toward the vehicle; a ped on
                    // foot and the player turn to face each other.
                    if (targetInVehicle && SafeEntity.Exists(targetVehicle))
                    {
                        NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(player, targetVehicle, 500);
                    }
                    else
                    {
                        NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(player, target, 500);
                        NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(target, player, 500);
                    }
                }
                catch { }

                // Gives the 500 ms turn tasks time to start before the animation task is issued.
                GameFiber.Sleep(350);

                // Waits up to 1000 ms of game time for the dictionary, yielding each frame; the
                // animation is requested even if loading times out.
                NativeFunction.Natives.REQUEST_ANIM_DICT("mp_common");
                uint start = Game.GameTime;
                while (!NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>("mp_common") && Game.GameTime - start < 1000)
                {
                    GameFiber.Yield();
                }

                // Plays the give/take clip on the player for 1150 ms; the target gets no
                // animation.
                NativeFunction.Natives.TASK_PLAY_ANIM(player, "mp_common", "givetake1_a", 4.0f, -4.0f, 1150, 49, 0f, false, false, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Three checks, each of which can report true: the provider's name, the provider status
        /// text, and a preferred-provider setting naming Policing Redefined together with its
        /// records being available. Any exception reports false.
        /// </summary>
        private bool IsPolicingRedefinedProviderActive()
        {
            try
            {
                string providerName = null;
                if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null)
                {
                    providerName = _context.Providers.RecordsProvider.Name;
                    if (IsPolicingRedefinedText(providerName))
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
                }

                string preferred = _context != null && _context.Config != null && _context.Config.Integrations != null
                    ? _context.Config.Integrations.PreferredProvider
                    : null;
                if (IsPolicingRedefinedText(preferred) && _context != null && _context.Providers != null && _context.Providers.PolicingRedefinedRecordsAvailable)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPolicingRedefinedText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Strips spaces, underscores and hyphens before lowercasing; for example,
            // "Policing_Redefined" becomes "policingredefined" and matches by substring, while "P
            // R" becomes "pr" and matches exactly.
            string clean = value.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
            return clean.IndexOf("policingredefined", StringComparison.OrdinalIgnoreCase) >= 0 || clean == "pr";
        }

        /// <summary>
        /// A citation belongs to Policing Redefined only when it is both staged to a traffic stop
        /// and its stop provider text names Policing Redefined.
        /// </summary>
        private static bool IsPolicingRedefinedCitation(CitationRecord citation)
        {
            if (citation == null)
            {
                return false;
            }

            if (citation.StagedToTrafficStop && IsPolicingRedefinedText(citation.TrafficStopProvider))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the prompt text from enum names; for example, F with ShiftKey gives "ShiftKey+F",
        /// and Keys.None as the main key shows "key".
        /// </summary>
        private static string KeyLabel(Keys key, Keys modifier)
        {
            string value = key == Keys.None ? "key" : key.ToString();
            if (modifier != Keys.None)
            {
                value = modifier.ToString() + "+" + value;
            }
            return value;
        }

        /// <summary>
        /// Removes tildes so a name cannot inject the ~x~ formatting codes used in the notification
        /// strings, trims it and cuts it to 32 characters. A blank name becomes "person".
        /// </summary>
        private static string CleanForNotification(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "person";
            }

            value = value.Replace("~", "").Trim();
            if (value.Length > 32)
            {
                value = value.Substring(0, 32);
            }
            return value;
        }
    }
}
