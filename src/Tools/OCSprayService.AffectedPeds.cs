/*
 * Runs pepper-spray effects on peds the spray has hit: each tracked AffectedPedState moves from an
 * immediate eye-shield reaction, through timed symptom pulses, to a rolled outcome, a recovery
 * window and a final cleanup. BeginState starts a state, and ProcessAffectedStates advances every
 * tracked state on each tick using Game.GameTime. Exposure totals collected on the state decide
 * whether a sustained drop fires early and how severe the outcome is. Ped flags and pursuit AI
 * switched off at the start are recorded on the state so FinishState can turn them back on.
 * Canister helpers drain spray units per tick and refill them inside a vehicle with a siren.
 */
using System;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using PatrolSuite.Utilities;

namespace PatrolSuite.Tools
{
    public sealed partial class OCSprayService
    {
        /// <summary>
        /// Fires at most once per state. It needs at least 650 ms since the spray started and a
        /// refresh within the last 450 ms, so only continuous spraying qualifies. Example:
        /// StartedAt 1000, LastRefreshedAt 1700, now 2000 gives 1000 and 300 ms, and both checks
        /// pass.
        /// </summary>
        private void TryTriggerSustainedDrop(AffectedPedState state, uint now)
        {
            if (state == null || state.SustainedDropTriggered || !SafeEntity.Exists(state.Target) || state.Target.IsDead)
                return;

            if (now - state.StartedAt < 650)
                return;

            if (now - state.LastRefreshedAt > 450)
                return;

            int totalExposure = state.FaceExposureMs + state.BodyExposureMs;
            // The face threshold never drops below 1650 ms, whatever
            // GetSustainedFaceDropThresholdMs returns. The combined-exposure route also needs a
            // face impact.
            bool hardFaceDump = state.FaceExposureMs >= Math.Max(1650, GetSustainedFaceDropThresholdMs());
            bool directBodyDump = state.ImpactType == SprayImpactType.Face && totalExposure >= GetSustainedTotalDropThresholdMs();

            if (!hardFaceDump && !directBodyDump)
                return;

            // The flag is set before the drop runs, so the timers below are rescheduled even when
            // PerformSustainedSprayDrop returns early for a cuffed or player target.
            state.SustainedDropTriggered = true;

            PerformSustainedSprayDrop(state, now);
            // Math.Max means the symptom phase can only be extended here, never shortened.
            state.EndAt = Math.Max(state.EndAt, now + (uint)_random.Next(3200, 5200));
            state.NextPulseAt = now + (uint)_random.Next(850, 1350);
            state.NextSpeechAt = now + (uint)_random.Next(650, 1100);
            // Random.Next has an exclusive upper bound, so the + 1 gives 650–1150 ms and
            // 1450–2400 ms.
            state.NextEyeGuardAt = now + (uint)_random.Next(EyeGuardReapplyMinMs, EyeGuardReapplyMaxMs + 1);
            state.EyeGuardUntil = now + (uint)_random.Next(HeavyIrritationPulseMinMs, HeavyIrritationPulseMaxMs + 1);
        }

        /// <summary>
        /// Only reads the global cooldown and window limit and never increments _ragdollsThisWindow
        /// or sets _lastRagdollAt. A zero window start or an expired window opens a new one with a
        /// count of zero, so a fresh window returns true once the cooldown has passed.
        /// </summary>
        private bool CanTriggerRagdoll(uint now)
        {
            if (now - _lastRagdollAt < RagdollGlobalCooldownMs)
                return false;

            if (_ragdollWindowStartedAt == 0 || now - _ragdollWindowStartedAt > RagdollWindowMs)
            {
                _ragdollWindowStartedAt = now;
                _ragdollsThisWindow = 0;
            }

            return _ragdollsThisWindow < MaxRagdollsPerWindow;
        }

        /// <summary>
        /// Interrupts the target's current task and plays the heaviest eye reaction that works.
        /// Each side step has its own try so one failing call does not stop the rest.
        /// </summary>
        private void PerformSustainedSprayDrop(AffectedPedState state, uint now)
        {
            Ped target = state.Target;
            if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer)
                return;

            if (IsPedCuffedOrUnavailable(target))
                return;

            try
            {
                ClearPedTasks(target);
            }
            catch
            {
            }

            try
            {
                PlayPainSpeech(target, 1);
            }
            catch
            {
            }

            try
            {
                // A roll of 0–25 out of 0–99 gives armed targets a 26% chance to drop their
                // weapon.
                if (IsArmed(target) && _random.Next(0, 100) < 26)
                    TryDropCurrentWeapon(target);
            }
            catch
            {
            }

            // Fallback chain: cover eyes first, then rub eyes if that fails, then a standing
            // stagger if both fail.
            if (!TryPlayCoverEyesLoop(target, _random.Next(HeavyIrritationPulseMinMs, HeavyIrritationPulseMaxMs + 1)))
            {
                if (!TryPlayRubEyesLoop(target, _random.Next(1250, 2100)))
                    TryPlayStandingStagger(target, _random.Next(850, 1300));
            }

            // Records the time of the task override and re-arms the eye-guard window, so the
            // maintenance code does not re-task the ped right away.
            state.LastTaskOverrideAt = now;
            state.EyeGuardUntil = now + (uint)_random.Next(HeavyIrritationPulseMinMs, HeavyIrritationPulseMaxMs + 1);
            state.NextEyeGuardAt = now + (uint)_random.Next(EyeGuardReapplyMinMs, EyeGuardReapplyMaxMs + 1);
        }

        /// <summary>
        /// Linear search that skips states whose target entity is gone. It returns the first match,
        /// or null when the ped is not tracked.
        /// </summary>
        private AffectedPedState FindState(Ped target)
        {
            for (int i = 0; i < _affectedStates.Count; i++)
            {
                AffectedPedState state = _affectedStates[i];
                if (SafeEntity.Exists(state.Target) && state.Target == target)
                    return state;
            }

            return null;
        }

        /// <summary>
        /// Locks the target into scripted behaviour before any animation runs. Permanent events are
        /// blocked and tasks kept so ambient reactions do not override the spray response. Pursuit
        /// AI is disabled for the target and a non-player sprayer only if they are in a pursuit,
        /// and each change is flagged on the state so FinishState undoes only what was done here.
        /// </summary>
        private void BeginState(AffectedPedState state)
        {
            Ped target = state.Target;
            Ped sprayer = state.Sprayer;

            try
            {
                if (SafeEntity.Exists(target) && !target.IsPlayer)
                {
                    target.BlockPermanentEvents = true;
                    target.KeepTasks = true;
                }
            }
            catch
            {
            }

            try
            {
                if (SafeEntity.Exists(target) && Functions.IsPedInPursuit(target) && !target.IsPlayer)
                {
                    Functions.SetPursuitDisableAIForPed(target, true);
                    state.TargetPursuitDisabled = true;
                }
            }
            catch
            {
            }

            try
            {
                if (SafeEntity.Exists(sprayer) && !sprayer.IsPlayer && Functions.IsPedInPursuit(sprayer))
                {
                    Functions.SetPursuitDisableAIForPed(sprayer, true);
                    state.SprayerPursuitDisabled = true;
                }
            }
            catch
            {
            }

            // Clearing tasks happens after the flags and pursuit changes, so nothing re-tasks the
            // ped between the clear and the immediate reaction.
            ClearPedTasks(target);
            state.Started = true;
            PlayImmediateOCReaction(state);
        }


        private void PlayImmediateOCReaction(AffectedPedState state)
        {
            if (state == null || !SafeEntity.Exists(state.Target) || state.Target.IsDead || state.Target.IsPlayer)
                return;

            try
            {
                PlayPainSpeech(state.Target, 1);
            }
            catch
            {
            }

            // The instant sprayed reaction is an eye-shield/cover reaction, not a full collapse.
            PlayOCEyeReaction(state, Game.GameTime, true);
            // The state is marked as already shielding, and HeavyFlinchPlayed is reset so a later
            // pulse can still play the heavier flinch.
            state.CoweredFromShielding = true;
            state.HeavyFlinchPlayed = false;
            state.NextPulseAt = Game.GameTime + (uint)_random.Next(700, 1200);
            state.NextEyeGuardAt = Game.GameTime + (uint)_random.Next(EyeGuardReapplyMinMs, EyeGuardReapplyMaxMs + 1);
        }

        /// <summary>
        /// Per-tick driver. It walks the list backwards so RemoveAt(i) does not shift entries that
        /// have not been visited yet. Each state is in one of two phases: symptoms until EndAt,
        /// then resolve the outcome and recover until RecoveryEndAt. A missing or dead target is
        /// dropped with FinishState(false).
        /// </summary>
        private void ProcessAffectedStates()
        {
            uint now = Game.GameTime;
            for (int i = _affectedStates.Count - 1; i >= 0; i--)
            {
                AffectedPedState state = _affectedStates[i];
                if (state == null || !SafeEntity.Exists(state.Target) || state.Target.IsDead)
                {
                    if (state != null)
                        FinishState(state, false);

                    _affectedStates.RemoveAt(i);
                    continue;
                }

                if (!state.ResolvedOutcome)
                    MaintainOCEyeReaction(state, now);

                // On the tick the outcome resolves, neither a symptom pulse nor a recovery pulse
                // plays. Recovery pulses begin on a later tick.
                if (!state.ResolvedOutcome && now >= state.EndAt)
                {
                    ResolveSprayOutcome(state);
                    BeginRecoveryState(state, now);
                }
                else if (state.ResolvedOutcome)
                {
                    if (now >= state.RecoveryEndAt)
                    {
                        FinishState(state, true);
                        _affectedStates.RemoveAt(i);
                    }
                    else if (now >= state.NextRecoveryPulseAt)
                    {
                        PlayRecoveryPulse(state, now);
                    }
                }
                else if (now >= state.NextPulseAt)
                {
                    PlaySymptomPulse(state, now);
                }
            }
        }

        /// <summary>
        /// Switches the state into recovery and releases the ped's event and task locks so the
        /// rolled outcome task can play with normal AI. A negative configured duration is clamped
        /// to 0, so recovery ends on the next tick. For example, 8 seconds gives RecoveryEndAt =
        /// now + 8000.
        /// </summary>
        private void BeginRecoveryState(AffectedPedState state, uint now)
        {
            if (state == null) return;
            state.ResolvedOutcome = true;
            state.RecoveryStarted = true;

            int secs = Math.Max(0, GetRecoverySeconds());
            int durationMs = secs * 1000;

            state.RecoveryEndAt = now + (uint)durationMs;
            state.NextRecoveryPulseAt = now + (uint)_random.Next(900, 1800);
            state.NextDetainedFlavorAt = now + (uint)_random.Next(1700, 2900);

            try
            {
                if (SafeEntity.Exists(state.Target) && !state.Target.IsPlayer)
                {
                    state.Target.BlockPermanentEvents = false;
                    state.Target.KeepTasks = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Speaks when the scheduled detained line is due, or otherwise on a 42% roll, so speech
        /// comes at irregular times. Either way the next pulse is 2.4–4.2 s away.
        /// </summary>
        private void PlayRecoveryPulse(AffectedPedState state, uint now)
        {
            Ped target = state.Target;
            if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer)
                return;

            if (now >= state.NextDetainedFlavorAt || _random.Next(0, 100) < 42)
            {
                PlayRecoverySpeech(target);
                state.DetainedFlavorPlayed = true;
                state.NextDetainedFlavorAt = now + (uint)_random.Next(3200, 5200);
            }

            state.NextRecoveryPulseAt = now + (uint)_random.Next(2400, 4200);
        }

        /// <summary>
        /// One symptom tick. Speech is rate-limited by NextSpeechAt on its own clock, while the eye
        /// reaction replays on every pulse. The next pulse is 1.05–1.85 s away.
        /// </summary>
        private void PlaySymptomPulse(AffectedPedState state, uint now)
        {
            Ped target = state.Target;
            if (!SafeEntity.Exists(target) || target.IsDead)
                return;

            state.PulseCount++;

            if (now >= state.NextSpeechAt)
            {
                PlayPainSpeech(target, 1);
                state.NextSpeechAt = now + (uint)_random.Next(1500, 2600);
            }

            PlayOCEyeReaction(state, now, false);

            state.NextPulseAt = now + (uint)_random.Next(1050, 1850);
        }

        /// <summary>
        /// The curse plays before the cop check, so cops curse too but otherwise keep their own
        /// behaviour and get no rolled outcome. An exception from IsPedACop counts as not a cop.
        /// </summary>
        private void ResolveSprayOutcome(AffectedPedState state)
        {
            Ped target = state.Target;
            Ped sprayer = state.Sprayer;
            if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer)
                return;

            try
            {
                target.PlayAmbientSpeech("GENERIC_CURSE_HIGH");
            }
            catch
            {
            }

            bool isCop = false;
            try
            {
                isCop = Functions.IsPedACop(target);
            }
            catch
            {
                isCop = false;
            }

            if (isCop)
                return;

            ResolveOutcomeByExposure(state, target, sprayer);
        }

        /// <summary>
        /// Maps severity and a 0–99 roll onto surrender, flee or fight, each with its own duration.
        /// Armed peds have higher fight odds in every severity band. Example: an unarmed ped with
        /// severity 2 and roll 80 passes the 72 check, falls under 93, and flees for 5600 ms.
        /// </summary>
        private void ResolveOutcomeByExposure(AffectedPedState state, Ped target, Ped sprayer)
        {
            bool armed = IsArmed(target);
            int severity = GetExposureScore(state);
            int roll = _random.Next(0, 100);

            if (armed)
            {
                if (severity >= 3)
                {
                    if (roll < 35)
                    {
                        TryDropCurrentWeapon(target);
                        ForceHandsUp(target, sprayer, 9500);
                    }
                    else if (roll < 78)
                    {
                        ForceHandsUp(target, sprayer, 9000);
                    }
                    else if (roll < 90)
                    {
                        TryBlindFlee(target, sprayer, 6500);
                    }
                    else
                    {
                        ForceFight(target, sprayer, 6500);
                    }
                }
                else if (severity >= 2)
                {
                    if (roll < 58)
                        ForceHandsUp(target, sprayer, 7800);
                    else if (roll < 78)
                        TryBlindFlee(target, sprayer, 6200);
                    else
                        ForceFight(target, sprayer, 8500);
                }
                else
                {
                    if (roll < 38)
                        ForceHandsUp(target, sprayer, 6000);
                    else if (roll < 68)
                        TryBlindFlee(target, sprayer, 5200);
                    else
                        ForceFight(target, sprayer, 10000);
                }
                // Armed peds end here so the unarmed table below never applies to them.
                return;
            }

            // Unarmed: mostly surrender, occasional flee, rare fight.
            if (severity >= 3)
            {
                if (roll < 86)
                    ForceHandsUp(target, sprayer, 9500);
                else
                    TryBlindFlee(target, sprayer, 6200);
                return;
            }

            if (severity >= 2)
            {
                if (roll < 72)
                    ForceHandsUp(target, sprayer, 8200);
                else if (roll < 93)
                    TryBlindFlee(target, sprayer, 5600);
                else
                    ForceFight(target, sprayer, 4500);
                return;
            }

            if (roll < 55)
                ForceHandsUp(target, sprayer, 6200);
            else if (roll < 86)
                TryBlindFlee(target, sprayer, 4200);
            else
                ForceFight(target, sprayer, 4000);
        }

        /// <summary>
        /// Adds one point per condition met, giving a score from 0 to 4. Example: a face impact
        /// with 800 ms of face exposure and no sustained drop scores at least 2, and the last two
        /// points depend on the configured thresholds. Resolution only checks for 2 or 3 and above,
        /// so a score of 4 is treated the same as 3.
        /// </summary>
        private int GetExposureScore(AffectedPedState state)
        {
            if (state == null) return 0;

            int score = 0;
            if (state.ImpactType == SprayImpactType.Face)
                score++;

            // 700 ms of face exposure or 1300 ms of body exposure earns a point.
            if (state.FaceExposureMs >= 700 || state.BodyExposureMs >= 1300)
                score++;

            // Any state that has had a sustained drop earns this point even if its face exposure
            // stayed under the threshold.
            if (state.FaceExposureMs >= GetSustainedFaceDropThresholdMs() || state.SustainedDropTriggered)
                score++;

            if (state.FaceExposureMs + state.BodyExposureMs >= GetSustainedTotalDropThresholdMs() + 700)
                score++;

            return score;
        }

        /// <summary>
        /// Falls back to the local player as the ped to face when the sprayer no longer exists. For
        /// a ped in a pursuit, pursuit AI is turned back on and the surrender time set to zero, so
        /// the pursuit itself handles the surrender as well.
        /// </summary>
        private void ForceHandsUp(Ped target, Ped sprayer, int durationMs)
        {
            if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer)
                return;

            try
            {
                Ped sprayerOrPlayer = SafeEntity.Exists(sprayer) ? sprayer : Game.LocalPlayer.Character;
                target.Tasks.PutHandsUp(durationMs, sprayerOrPlayer);

                if (Functions.IsPedInPursuit(target))
                {
                    Functions.SetPursuitDisableAIForPed(target, false);
                    PedPursuitAttributes pursuitAttrs = Functions.GetPedPursuitAttributes(target);
                    pursuitAttrs.AverageSurrenderTime = 0;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Needs a live sprayer as the opponent and, unlike hands-up, has no player fallback. In a
        /// pursuit, the fight is left to the pursuit AI with a zero fight time and no direct task
        /// is given. If any pursuit call throws, it falls back to a direct FightAgainst.
        /// </summary>
        private void ForceFight(Ped target, Ped sprayer, int durationMs)
        {
            if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer || !SafeEntity.Exists(sprayer))
                return;

            try
            {
                if (Functions.IsPedInPursuit(target))
                {
                    Functions.SetPursuitDisableAIForPed(target, false);
                    PedPursuitAttributes pursuitAttrs = Functions.GetPedPursuitAttributes(target);
                    pursuitAttrs.AverageFightTime = 0;
                }
                else
                {
                    target.Tasks.FightAgainst(sprayer, durationMs);
                }
            }
            catch
            {
                try
                {
                    target.Tasks.FightAgainst(sprayer, durationMs);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A ped in a pursuit is handed back to pursuit AI with a zero surrender time and the
        /// method returns without a flee task. Otherwise a smart-flee native runs from the sprayer,
        /// or from the player when the sprayer is gone, using a radius of 11.0.
        /// </summary>
        private void TryBlindFlee(Ped target, Ped sprayer, int durationMs)
        {
            if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer)
                return;

            try
            {
                if (Functions.IsPedInPursuit(target))
                {
                    Functions.SetPursuitDisableAIForPed(target, false);
                    PedPursuitAttributes pursuitAttrs = Functions.GetPedPursuitAttributes(target);
                    pursuitAttrs.AverageSurrenderTime = 0;
                    return;
                }
            }
            catch
            {
            }

            try
            {
                Ped sprayerOrPlayer = SafeEntity.Exists(sprayer) ? sprayer : Game.LocalPlayer.Character;
                NativeFunction.Natives.TASK_SMART_FLEE_PED(target, sprayerOrPlayer, 11.0f, durationMs, false, false);
            }
            catch
            {
                try
                {
                    // If the flee native throws, a short stagger plays instead, capped at 1200 ms.
                    TryPlayStandingStagger(target, Math.Min(durationMs, 1200));
                }
                catch
                {
                }
            }
        }

        private static void TryDropCurrentWeapon(Ped target)
        {
            if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer)
                return;

            try
            {
                NativeFunction.Natives.SET_PED_DROPS_WEAPON(target);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cleanup for both normal completion and dead or missing targets. Both branches clear
        /// BlockPermanentEvents and KeepTasks on a non-player target. The false branch wraps each
        /// assignment separately so one failure does not skip the other. Pursuit AI is re-enabled
        /// only where BeginState recorded disabling it.
        /// </summary>
        private void FinishState(AffectedPedState state, bool restoreBehavior)
        {
            if (state == null) return;

            Ped target = state.Target;
            Ped sprayer = state.Sprayer;

            if (restoreBehavior && SafeEntity.Exists(target) && !target.IsPlayer)
            {
                try
                {
                    target.BlockPermanentEvents = false;
                    target.KeepTasks = false;
                }
                catch
                {
                }
            }
            else if (SafeEntity.Exists(target) && !target.IsPlayer)
            {
                try
                {
                    target.BlockPermanentEvents = false;
                }
                catch
                {
                }

                try
                {
                    target.KeepTasks = false;
                }
                catch
                {
                }
            }

            try
            {
                RestoreBlindedBehavior(state);
            }
            catch
            {
            }

            try
            {
                if (state.TargetPursuitDisabled && SafeEntity.Exists(target))
                    Functions.SetPursuitDisableAIForPed(target, false);
            }
            catch
            {
            }

            try
            {
                if (state.SprayerPursuitDisabled && SafeEntity.Exists(sprayer))
                {
                    Functions.SetPursuitDisableAIForPed(sprayer, false);
                    // A non-player sprayer's tasks are cleared so it does not keep a task it held
                    // while its pursuit AI was off.
                    if (!sprayer.IsPlayer)
                        sprayer.Tasks.Clear();
                }
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------
        // canister / vehicle refill support
        // ------------------------------------------------------------
        private bool ConsumeCanisterForSpray(uint now)
        {
            // An empty canister shows the throttled dry notice and refuses the spray tick.
            if (_canisterUnits <= 0)
            {
                _canisterUnits = 0;
                ShowDryCanisterNotice(now);
                return false;
            }

            // The tick that drains the canister to zero also returns false, so the last units
            // never produce a spray. The loop sound stops and the weapon ammo is synced to the
            // empty canister.
            _canisterUnits -= GetCanisterDrainPerSprayTick();
            if (_canisterUnits < 0)
                _canisterUnits = 0;

            if (_canisterUnits <= 0)
            {
                StopSprayLoopSound();
                try
                {
                    SyncOCWeaponAmmo(Game.LocalPlayer.Character);
                }
                catch
                {
                }
                ShowDryCanisterNotice(now);
                return false;
            }

            // The low warning is throttled by LowCanisterNoticeCooldownMs, so continuous spraying
            // below the low mark shows it only now and then.
            if (_canisterUnits <= CanisterLowUnits && _canisterUnits > 0 && now - _lastLowCanisterNotice > LowCanisterNoticeCooldownMs)
            {
                _lastLowCanisterNotice = now;
                ShowOCSubtitle("Canister low (" + GetCanisterPercent() + "%). Return to a patrol vehicle to refill.", 950);
            }

            return true;
        }

        private void ShowDryCanisterNotice(uint now)
        {
            if (now - _lastDrySprayNotice < DrySprayNoticeCooldownMs)
                return;

            _lastDrySprayNotice = now;
            PlayDrySpraySound();
            ShowOCSubtitle("Canister empty. Return to a patrol vehicle to refill.", 850);
        }

        /// <summary>
        /// Refills to CanisterMaxUnits whenever the player is inside a siren vehicle and the
        /// canister is not full, and syncs the weapon ammo. Only the sound and log line are
        /// throttled; the refill itself is not.
        /// </summary>
        private void HandleCanisterRefill(Ped player)
        {
            if (!SafeEntity.Exists(player) || _canisterUnits >= CanisterMaxUnits)
                return;

            Vehicle playerVehicle = null;
            try
            {
                playerVehicle = player.CurrentVehicle;
            }
            catch
            {
                playerVehicle = null;
            }

            if (!SafeEntity.Exists(playerVehicle) || !IsEmergencySirenVehicle(playerVehicle))
                return;

            uint now = Game.GameTime;
            _canisterUnits = CanisterMaxUnits;

            SyncOCWeaponAmmo(player);

            if (now - _lastRefillNotice > RefillNoticeCooldownMs)
            {
                _lastRefillNotice = now;
                PlayRefillSound();
                Logger.Info("OC Spray canister replaced.");
            }
        }

        /// <summary>
        /// Returns null while the player is in any vehicle. A cached vehicle is reused within
        /// RefillVehicleScanIntervalMs if it is still inside the radius and still qualifies.
        /// Otherwise every world vehicle is scanned.
        /// </summary>
        private Vehicle FindNearestRefillVehicle(Ped player, uint now)
        {
            if (!SafeEntity.Exists(player))
                return null;

            try
            {
                if (player.IsInAnyVehicle(false))
                    return null;
            }
            catch
            {
            }

            if (SafeEntity.Exists(_cachedRefillVehicle) && now - _lastRefillVehicleScan < RefillVehicleScanIntervalMs)
            {
                try
                {
                    if (Distance(player.Position, _cachedRefillVehicle.Position) <= RefillVehicleRadius && IsEmergencySirenVehicle(_cachedRefillVehicle))
                        return _cachedRefillVehicle;
                }
                catch
                {
                }
            }

            _lastRefillVehicleScan = now;
            _cachedRefillVehicle = null;

            try
            {
                Vehicle[] nearby = World.GetAllVehicles();
                // Starting best at the radius limits the result to vehicles within range. Because
                // the comparison is <=, a later vehicle at an equal distance replaces an earlier
                // one.
                float best = RefillVehicleRadius;

                for (int i = 0; i < nearby.Length; i++)
                {
                    Vehicle vehicle = nearby[i];
                    if (!SafeEntity.Exists(vehicle) || !IsEmergencySirenVehicle(vehicle))
                        continue;

                    float distance = Distance(player.Position, vehicle.Position);
                    if (distance <= best)
                    {
                        best = distance;
                        _cachedRefillVehicle = vehicle;
                    }
                }
            }
            catch
            {
                // A failed scan leaves no cache, so the next call scans again only after the
                // interval has passed.
                _cachedRefillVehicle = null;
            }

            return _cachedRefillVehicle;
        }

        private int GetCanisterPercent()
        {
            if (_canisterUnits <= 0)
                return 0;

            // Math.Round rounds halves to even by default. For example, 37 units of 200 gives
            // 18.5, which rounds to 18. The result is clamped to 0–100.
            int percent = (int)Math.Round((_canisterUnits / (double)CanisterMaxUnits) * 100.0);
            if (percent < 0) return 0;
            if (percent > 100) return 100;
            return percent;
        }

        /// <summary>
        /// A vehicle qualifies if it has a siren, or if the native vehicle class is 18. If either
        /// check throws, that check is skipped, and a failed class read returns false.
        /// </summary>
        private static bool IsEmergencySirenVehicle(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
                return false;

            try
            {
                if (vehicle.HasSiren)
                    return true;
            }
            catch
            {
            }

            try
            {
                return NativeFunction.Natives.GET_VEHICLE_CLASS<int>(vehicle) == 18;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any exception from the native is reported as unarmed.
        /// </summary>
        private static bool IsArmed(Ped ped)
        {
            if (!SafeEntity.Exists(ped)) return false;

            try
            {
                return NativeFunction.Natives.IS_PED_ARMED<bool>(ped, 7);
            }
            catch
            {
                return false;
            }
        }
    }
}
