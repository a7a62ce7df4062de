/*
 * Decides when the player's spray input may be read and which eye-irritation or flinch animation
 * an affected ped plays. Input runs through CanReadOCSprayInput, which checks the player's state
 * and the equip grace period, then IsPrimarySprayTriggerPressed, which checks the mouse and then
 * the native attack control. Reactions run from MaintainOCEyeReaction to PlayOCEyeReaction, which
 * picks a duration from exposure and falls through a chain of helpers. Each helper ends in
 * TryPlayFirstAnimation. PlayOCEyeReaction then writes the AffectedPedState timers that throttle
 * the next reaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;
using PatrolSuite.Utilities;
using RAGENativeUI;
using RAGENativeUI.Elements;

namespace PatrolSuite.Tools
{
    public sealed partial class OCSprayService
    {
        /// <summary>
        /// Returns true when a ped should get no reaction: missing, dead, the player, cuffed,
        /// playing the arrest idle animation, or in a vehicle. Each native check has its own try,
        /// so a throwing native counts as "not in that condition" and the remaining checks still
        /// run.
        /// </summary>
        private static bool IsPedCuffedOrUnavailable(Ped ped)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead || ped.IsPlayer) return true;

            try
            {
                if (NativeFunction.Natives.IS_PED_CUFFED<bool>(ped)) return true;
            }
            catch
            {
            }

            try
            {
                if (NativeFunction.Natives.IS_ENTITY_PLAYING_ANIM<bool>(ped, "mp_arresting", "idle", 3)) return true;
            }
            catch
            {
            }

            try
            {
                if (NativeFunction.Natives.IS_PED_IN_ANY_VEHICLE<bool>(ped, false)) return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A missing ped or a throwing native both give false, so input is not blocked by a failed
        /// check.
        /// </summary>
        private static bool IsPedSwitchingWeapon(Ped ped)
        {
            if (!SafeEntity.Exists(ped)) return false;

            try
            {
                return NativeFunction.Natives.IS_PED_SWITCHING_WEAPON<bool>(ped);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Input is readable only for a live player on foot who is past the equip grace period and
        /// not mid weapon switch. If the vehicle check throws, the method carries on as if the
        /// player were on foot.
        /// </summary>
        private bool CanReadOCSprayInput(Ped player, uint now)
        {
            if (!SafeEntity.Exists(player) || player.IsDead) return false;

            try
            {
                if (player.IsInAnyVehicle(false)) return false;
            }
            catch
            {
            }

            // The unchecked subtraction keeps elapsed time right across uint wraparound, e.g.
            // _equippedSince 4294967000 and now 200 give 496.
            if (unchecked(now - _equippedSince) < EquipGraceMs) return false;

            if (IsPedSwitchingWeapon(player)) return false;

            return true;
        }

        /// <summary>
        /// The left mouse button wins outright. Right button held without left returns false even
        /// when the attack control is pressed.
        /// </summary>
        private static bool IsPrimarySprayTriggerPressed()
        {
            bool mouseTrigger = SafeMouseButtonDown(Keys.LButton);
            if (mouseTrigger) return true;

            if (SafeMouseButtonDown(Keys.RButton)) return false;

            try
            {
                // Control groups 0, 1 and 2 are checked in order and stop at the first hit.
                return IsPrimarySprayTriggerPressedInGroup(0) ||
                       IsPrimarySprayTriggerPressedInGroup(1) ||
                       IsPrimarySprayTriggerPressedInGroup(2);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPrimarySprayTriggerPressedInGroup(int group)
        {
            try
            {
                if (NativeFunction.Natives.IS_CONTROL_PRESSED<bool>(group, InputAttack)) return true;
                // The disabled-control read still reports presses on an attack control that has
                // been disabled.
                if (NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(group, InputAttack)) return true;
            }
            catch
            {
            }

            return false;
        }

        private static bool SafeMouseButtonDown(Keys key)
        {
            try
            {
                return Game.IsKeyDownRightNow(key);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The early return needs both timers in the future, so the reaction replays once either
        /// EyeGuardUntil or NextEyeGuardAt is reached. Example: until 5000, next 6000, now 5500
        /// plays.
        /// </summary>
        private void MaintainOCEyeReaction(AffectedPedState state, uint now)
        {
            if (state == null || !SafeEntity.Exists(state.Target) || state.Target.IsDead || state.Target.IsPlayer) return;
            if (IsPedCuffedOrUnavailable(state.Target)) return;
            if (now < state.NextEyeGuardAt && now < state.EyeGuardUntil) return;

            PlayOCEyeReaction(state, now, false);
        }

        private void PlayOCEyeReaction(AffectedPedState state, uint now, bool immediate)
        {
            if (state == null || !SafeEntity.Exists(state.Target) || state.Target.IsDead || state.Target.IsPlayer) return;
            if (IsPedCuffedOrUnavailable(state.Target)) return;
            // An immediate call skips the grace period after the last task override.
            if (!immediate && unchecked(now - state.LastTaskOverrideAt) < TaskOverrideGraceMs) return;

            int exposureMs = state.FaceExposureMs + state.BodyExposureMs;
            // Face plus body exposure of at least 1650, or a sustained drop, picks the heavy pulse
            // range, with both bounds inclusive because Next excludes its upper bound. For
            // example, 900 + 800 = 1700 is heavy, and 600 + 400 gives 950–1650.
            int durationMs = exposureMs >= 1650 || state.SustainedDropTriggered ? _random.Next(HeavyIrritationPulseMinMs, HeavyIrritationPulseMaxMs + 1) : _random.Next(950, 1651);
            bool played = false;

            // Cover-eyes is tried only for immediate calls, exposure of at least 700, or a
            // sustained drop; otherwise the chain starts at rubbing.
            if (immediate || exposureMs >= 700 || state.SustainedDropTriggered)
            {
                played = TryPlayCoverEyesLoop(state.Target, durationMs);
            }

            if (!played)
            {
                played = TryPlayRubEyesLoop(state.Target, durationMs);
            }

            if (!played)
            {
                played = TryPlayStandingEyeIrritation(state.Target, durationMs);
            }

            if (!played)
            {
                // The stagger's result is ignored, and the timers below are still written.
                TryPlayStandingStagger(state.Target, Math.Min(durationMs, 1100));
            }

            // The timers are set even when no animation played, so a failing chain is not retried
            // on every call.
            state.LastTaskOverrideAt = now;
            state.EyeGuardUntil = unchecked(now + (uint)durationMs);
            state.NextEyeGuardAt = unchecked(now + (uint)_random.Next(EyeGuardReapplyMinMs, EyeGuardReapplyMaxMs + 1));
        }

        /// <summary>
        /// A face hit tries eye irritation for at least 650 ms, else the facial pain clip for at
        /// least 550 ms. A body hit tries a stagger, else the pain clip for at least 450 ms.
        /// </summary>
        private void PlayOCFlinch(Ped ped, bool faceHit, int durationMs)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead || ped.IsPlayer) return;

            if (faceHit)
            {
                if (TryPlayStandingEyeIrritation(ped, Math.Max(650, durationMs))) return;
                PlayAnimation(ped, "facials@gen_male@base", "pain_1", Math.Max(550, durationMs), 32);
                return;
            }

            if (TryPlayStandingStagger(ped, durationMs)) return;

            PlayAnimation(ped, "facials@gen_male@base", "pain_1", Math.Max(450, durationMs), 32);
        }

        /// <summary>
        /// Plays the first non-null choice whose dictionary loads (450 passed to LoadAnimDict) and
        /// whose TASK_PLAY_ANIM call does not throw. Otherwise it returns false, as for a missing
        /// or dead ped or a null array.
        /// </summary>
        private bool TryPlayFirstAnimation(Ped ped, int durationMs, int flags, params AnimChoice[] choices)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead || choices == null) return false;

            for (int i = 0; i < choices.Length; i++)
            {
                AnimChoice choice = choices[i];
                if (choice == null) continue;
                if (!LoadAnimDict(choice.Dictionary, 450)) continue;

                try
                {
                    // The 1.65 blend-in and -1.65 blend-out speeds and the 0 start phase are the
                    // same for every choice; only duration and flags vary by caller.
                    NativeFunction.Natives.TASK_PLAY_ANIM(ped, choice.Dictionary, choice.Animation, 1.65f, -1.65f, durationMs, flags, 0f, false, false, false);
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Falls back from cover-eyes to rubbing to the facial pain clip, which gets the unclamped
        /// duration.
        /// </summary>
        private void TryMakePedShieldFace(Ped ped, int durationMs)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead || ped.IsPlayer) return;

            if (TryPlayCoverEyesLoop(ped, durationMs))
            {
                return;
            }

            if (TryPlayRubEyesLoop(ped, durationMs))
            {
                return;
            }

            PlayAnimation(ped, "facials@gen_male@base", "pain_1", durationMs, 32);
        }

        private bool TryPlayCoverEyesLoop(Ped ped, int durationMs)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead || ped.IsPlayer) return false;

            // Clamped to at most 2600 ms but never below 700 ms, so a short request can play
            // longer than asked.
            int playMs = Math.Max(700, Math.Min(durationMs, 2600));
            return TryPlayFirstAnimation(
                ped,
                playMs,
                48,
                new AnimChoice("anim@heists@ornate_bank@thermal_charge", "cover_eyes_loop"));
        }

        private bool TryPlayRubEyesLoop(Ped ped, int durationMs)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead || ped.IsPlayer) return false;

            // Clamped between 700 ms and HeavyIrritationPulseMaxMs. The crying loop is tried
            // before handsup_base.
            int playMs = Math.Max(700, Math.Min(durationMs, HeavyIrritationPulseMaxMs));
            return TryPlayFirstAnimation(
                ped,
                playMs,
                48,
                new AnimChoice("switch@trevor@floyd_crying", "console_end_loop_floyd"),
                new AnimChoice("missminuteman_1ig_2", "handsup_base"));
        }

        private bool TryPlayStandingEyeIrritation(Ped ped, int durationMs)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead || ped.IsPlayer) return false;

            // Clamped to 450–1250 ms, e.g. 2000 becomes 1250 and 300 becomes 450. Choices run from
            // eye covering through gestures to the facial pain clip.
            int playMs = Math.Max(450, Math.Min(durationMs, 1250));
            return TryPlayFirstAnimation(
                ped,
                playMs,
                48,
                new AnimChoice("anim@heists@ornate_bank@thermal_charge", "cover_eyes_loop"),
                new AnimChoice("switch@trevor@floyd_crying", "console_end_loop_floyd"),
                new AnimChoice("gestures@m@standing@casual", "gesture_damn"),
                new AnimChoice("gestures@f@standing@casual", "gesture_damn"),
                new AnimChoice("gestures@m@standing@casual", "gesture_no_way"),
                new AnimChoice("gestures@f@standing@casual", "gesture_no_way"),
                new AnimChoice("gestures@m@standing@casual", "gesture_head_no_hard"),
                new AnimChoice("gestures@f@standing@casual", "gesture_head_no_hard"),
                new AnimChoice("facials@gen_male@base", "pain_1"));
        }

        private bool TryPlayStandingStagger(Ped ped, int durationMs)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead || ped.IsPlayer) return false;

            // Clamped to 500–1150 ms. Flags 0 are passed here, where the other helpers pass 48.
            int playMs = Math.Max(500, Math.Min(durationMs, 1150));
            return TryPlayFirstAnimation(
                ped,
                playMs,
                0,
                new AnimChoice("reaction@shove", "shoved_back"),
                new AnimChoice("gestures@m@standing@casual", "gesture_damn"),
                new AnimChoice("gestures@f@standing@casual", "gesture_damn"),
                new AnimChoice("gestures@m@standing@casual", "gesture_no_way"),
                new AnimChoice("gestures@f@standing@casual", "gesture_no_way"),
                new AnimChoice("facials@gen_male@base", "pain_1"));
        }
    }
}
