/*
 * Holds the OC spray tool's settings readers, its on-screen canister panel and the effects spray
 * has on peds and on the player. Each config getter reads _context.Config.PatrolTools inside a try
 * and, if that chain throws, falls back to a fixed default, clamping numeric values into a range.
 * The panel draw reads the canister percent, last mode text, target name and contact quality kept
 * in shared fields. It adds a debug strip when _ocSprayDebug, which RefreshDebugFlag rereads on an
 * interval, is set. ApplyBlindedBehavior and RestoreBlindedBehavior lower and then reset a
 * non-player ped's accuracy, senses and alertness, while TryApplySelfContaminationPressure builds
 * up player blowback exposure between notices.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using PatrolSuite.UI;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Tools
{
    public sealed partial class OCSprayService
    {

        private void DrawOCCanisterNativeMiniDisplay(uint now)
        {
            try
            {
                // The panel is drawn when the display setting is on, and also whenever debug is
                // on, even if the setting is off.
                if (!IsCanisterDisplayEnabled() && !_ocSprayDebug)
                {
                    return;
                }

                var percent = GetCanisterPercent();
                // Colour bands are 10% or less, then 11 to 25%, then above 25%.
                var borderA = percent <= 10 ? 235 : percent <= 25 ? 235 : 255;
                var borderG = percent <= 10 ? 80 : percent <= 25 ? 180 : 145;
                var borderB = percent <= 10 ? 70 : percent <= 25 ? 80 : 70;

                // The configured scale percent is clamped to 70..150, so 100 draws the panel at its
                // base size.
                var scale = Clamp(GetOCSprayDisplayScale(), 70, 150) / 100f;
                // Position settings are pixels on a 1920x1080 layout turned into screen fractions,
                // so a setting of 960, 540 gives 0.5, 0.5.
                var x = GetOCSprayDisplayX() / 1920f;
                var y = GetOCSprayDisplayY() / 1080f;
                // Scale resizes the box and the text sizes only; the bar width and every text
                // offset stay fixed.
                var boxWidth = 0.165f * scale;
                var boxHeight = 0.086f * scale;

                TerminalRenderer.DrawRect(x, y, boxWidth, boxHeight, 4, 8, 12, 172);
                TerminalRenderer.DrawRect(x, y - 0.040f, boxWidth, 0.005f, 255, 112, 64, 220);

                TerminalRenderer.DrawText("OC SPRAY", x - 0.076f, y - 0.033f, 0.245f * scale, 255, 180, 120, 245, false);
                TerminalRenderer.DrawText(_lastSprayModeText, x - 0.076f, y - 0.012f, 0.190f * scale, 220, 235, 245, 230, false);

                var barWidth = 0.130f;
                TerminalRenderer.DrawRect(x - 0.003f, y + 0.016f, barWidth, 0.007f, 18, 24, 30, 220);
                // Shifting the fill left by half its missing width keeps its left edge on the
                // track's left edge, as both rects are placed by centre; at 40% the fill is 0.052
                // wide and shifted by 0.039.
                TerminalRenderer.DrawRect(x - 0.003f - ((barWidth * (1f - (percent / 100f))) / 2f), y + 0.016f, barWidth * (percent / 100f), 0.007f, borderA, borderG, borderB, 235);
                TerminalRenderer.DrawText((percent + "% CAN"), x + 0.036f, y - 0.033f, 0.210f * scale, borderA, borderG, borderB, 245, false);

                var targetLine = ShortDebugText(_lastSprayTargetName);
                // While the spray visual window is active, the signal quality is clamped to 0..1
                // and shown as a whole percent, so 0.874 shows 87% CONTACT; otherwise the line
                // reads READY.
                var contactLine = now <= _lastSprayVisualUntil
                    ? (((int)Math.Round((double)(Math.Max(0f, Math.Min(1f, _lastSpraySignalQuality)) * 100f))) + "% CONTACT")
                    : "READY";
                TerminalRenderer.DrawText(targetLine, x - 0.076f, y + 0.027f, 0.175f * scale, 220, 230, 235, 220, false);
                TerminalRenderer.DrawText(contactLine, x - 0.076f, y + 0.044f, 0.165f * scale, 255, 180, 110, 225, false);

                // The debug strip sits below the main box and shows the last hit text and the
                // exposure text, cut to 34 characters.
                if (_ocSprayDebug)
                {
                    TerminalRenderer.DrawRect(x, y + 0.075f, 0.170f, 0.034f, 4, 8, 12, 140);
                    TerminalRenderer.DrawText("DBG " + _debugLastHitText, x - 0.080f, y + 0.061f, 0.165f * scale, 235, 215, 120, 230, false);
                    TerminalRenderer.DrawText(ShortDebugText(_debugLastExposureText), x - 0.080f, y + 0.076f, 0.150f * scale, 200, 210, 220, 220, false);
                }
            }
            catch { }
        }

        private static void DrawOCSprayReticle(bool hasContact)
        {
        }

        /// <summary>
        /// Falls back to "Unknown Person" both for a missing ped and when the persona lookup
        /// throws.
        /// </summary>
        private static string SafeDisplayPedName(Ped ped)
        {
            if (!SafeEntity.Exists(ped))
            {
                return "Unknown Person";
            }

            try
            {
                return Functions.GetPersonaForPed(ped).FullName;
            }
            catch
            {
                return "Unknown Person";
            }
        }

        /// <summary>
        /// Null or empty text gives "No exposure"; longer text is cut to its first 34 characters so
        /// it fits one panel line, which also applies to the target name.
        /// </summary>
        private static string ShortDebugText(string text)
        {
            if ((string.IsNullOrEmpty(text)))
            {
                return "No exposure";
            }

            return text.Length <= 34 ? text : text.Substring(0, 34);
        }

        private void RefreshDebugFlag(uint now)
        {
            // The config flag is reread at most every 2500 ms, so toggling debug takes up to that
            // long to appear; unsigned subtraction keeps the check correct across tick
            // wraparound.
            if ((now - _lastDebugRefreshAt) < DebugRefreshIntervalMs)
            {
                return;
            }

            // Stamping the time before the read means a throwing config still waits a full
            // interval before the next try, with debug off meanwhile.
            _lastDebugRefreshAt = now;
            try
            {
                _ocSprayDebug = _context != null && _context.Config != null && _context.Config.PatrolTools != null && _context.Config.PatrolTools.OCSprayDebug;
            }
            catch
            {
                _ocSprayDebug = false;
            }
        }

        private void ApplyBlindedBehavior(AffectedPedState state)
        {
            // Runs once per state: it is skipped for a missing or dead ped, for the player, or
            // when the applied flag is already set.
            if (!(state != null && state.BlindedBehaviorApplied !=  true && SafeEntity.Exists(state.Target) && !state.Target.IsDead) || state.Target.IsPlayer)
            {
                return;
            }

            // Blinding starts once face exposure reaches 500 ms or body exposure reaches 1300 ms,
            // so 400 face and 1400 body still applies it.
            if (state.FaceExposureMs < 500 ? state.BodyExposureMs < 1300 : false)
            {
                return;
            }

            // The flag is set before the natives run and each native has its own try, so one
            // failing call neither stops the others nor gets retried on a later tick.
            state.BlindedBehaviorApplied = true;

            try
            {
                // Face hits weaken more than body hits: accuracy 5 against 12, seeing range 5
                // against 10, hearing range 7 against 12.
                NativeFunction.Natives.SET_PED_ACCURACY(state.Target, state.ImpactType == SprayImpactType.Face ? 5 : 12);
            }
            catch { }

            try
            {
                NativeFunction.Natives.SET_PED_SEEING_RANGE(state.Target, state.ImpactType == SprayImpactType.Face ? 5f : 10f);
            }
            catch { }

            try
            {
                NativeFunction.Natives.SET_PED_HEARING_RANGE(state.Target, state.ImpactType == SprayImpactType.Face ? 7f : 12f);
            }
            catch { }

            try
            {
                NativeFunction.Natives.SET_PED_ALERTNESS(state.Target, 0);
            }
            catch { }
        }

        /// <summary>
        /// Writes fixed values (accuracy 35, both ranges 50, alertness 1) rather than values saved
        /// before blinding, and leaves BlindedBehaviorApplied set, so ApplyBlindedBehavior will not
        /// blind the same state again.
        /// </summary>
        private static void RestoreBlindedBehavior(AffectedPedState state)
        {
            if (!(state != null && state.BlindedBehaviorApplied && SafeEntity.Exists(state.Target) && !state.Target.IsDead) || state.Target.IsPlayer)
            {
                return;
            }

            try
            {
                NativeFunction.Natives.SET_PED_ACCURACY(state.Target, 35);
            }
            catch { }

            try
            {
                NativeFunction.Natives.SET_PED_SEEING_RANGE(state.Target, 50f);
            }
            catch { }

            try
            {
                NativeFunction.Natives.SET_PED_HEARING_RANGE(state.Target, 50f);
            }
            catch { }

            try
            {
                NativeFunction.Natives.SET_PED_ALERTNESS(state.Target, 1);
            }
            catch { }
        }

        private void TryApplySelfContaminationPressure(Ped player, SprayHitInfo hit, uint now)
        {
            if (!IsSelfContaminationEnabled())
            {
                return;
            }

            if (!(SafeEntity.Exists(player) && !player.IsDead))
            {
                return;
            }

            // Elapsed time stays 0 on the first call, when the stamp is 0, or if now is behind the
            // stamp.
            uint elapsedMs = 0;
            if ((_lastSelfContamTickAt > 0 ? now >= _lastSelfContamTickAt : false))
            {
                elapsedMs = now - _lastSelfContamTickAt;
            }

            _lastSelfContamTickAt = now;
            // Gain is the elapsed time raised to at least SprayApplyIntervalMs and capped at 350
            // ms, so a long gap between calls cannot add a large burst.
            var exposureGain = (int)Math.Min(Math.Max(elapsedMs, SprayApplyIntervalMs), 350u);
            // A hit within 0.82 adds 90 ms; with no hit the gain is halved with a floor of 60, so
            // 350 becomes 175 and 100 becomes 60.
            if ((hit != null && (hit.Distance <= 0.82f)))
            {
                exposureGain += 90;
            }
            else if ((hit == null))
            {
                exposureGain = Math.Max(60, exposureGain / 2);
            }

            _selfContamExposureMs += exposureGain;
            if (_selfContamExposureMs < SelfContamExposureThresholdMs)
            {
                return;
            }

            // The accumulator resets on reaching the threshold even when the cooldown below
            // suppresses the notice, so exposure built up during the cooldown is dropped.
            _selfContamExposureMs = 0;
            if ((now - _lastSelfContamNoticeAt) < SelfContamCooldownMs)
            {
                return;
            }

            _lastSelfContamNoticeAt = now;

            try
            {
                NativeFunction.Natives.SHAKE_GAMEPLAY_CAM("SMALL_EXPLOSION_SHAKE", 0.045f);
            }
            catch { }

            try
            {
                player.PlayAmbientSpeech("GENERIC_CURSE_HIGH");
            }
            catch { }

            ApplySelfContaminationScreenEffect(now);
            Logger.Info("OC Spray blowback detected.");
        }

        /// <summary>
        /// Spreads 10000 units over the spray ticks in the capacity window, rounding up; with 20 s
        /// capacity and a 100 ms interval, 200 ticks give 50 per tick.
        /// </summary>
        private int GetCanisterDrainPerSprayTick()
        {
            var capacitySeconds = GetCapacitySeconds();
            var tickCount = Math.Max(1, (capacitySeconds * 1000) / SprayApplyIntervalMs);
            var perTick = (int)Math.Ceiling(10000d / tickCount);
            return Math.Max(1, perTick);
        }

        /// <summary>
        /// Capacity is clamped to 20..60 seconds, and 20 is used when the config cannot be read.
        /// </summary>
        private int GetCapacitySeconds()
        {
            try
            {
                var value = _context.Config.PatrolTools.OCSprayCapacitySeconds;
                return Math.Max(20, Math.Min(60, value));
            }
            catch
            {
                return 20;
            }
        }

        /// <summary>
        /// Recovery is clamped to 3..30 seconds, with 10 used when the config cannot be read.
        /// </summary>
        private int GetRecoverySeconds()
        {
            try
            {
                var value = _context.Config.PatrolTools.OCSprayRecoverySeconds;
                return Math.Max(3, Math.Min(30, value));
            }
            catch
            {
                return 10;
            }
        }

        /// <summary>
        /// The setting is in seconds, clamped to 0.75..4 and turned into ms, so 2.5 gives 2500; on
        /// failure the SustainedFaceDropThresholdMs constant is returned without clamping.
        /// </summary>
        private int GetSustainedFaceDropThresholdMs()
        {
            try
            {
                var seconds = _context.Config.PatrolTools.OCSprayFaceExposureDropSeconds;
                seconds = Math.Max(0.75f, Math.Min(4f, seconds));
                return (int)(seconds * 1000f);
            }
            catch
            {
                return SustainedFaceDropThresholdMs;
            }
        }

        /// <summary>
        /// Keeps the total threshold at least 650 ms above the face threshold; a 4 s face setting
        /// gives 4650 unless the constant is larger.
        /// </summary>
        private int GetSustainedTotalDropThresholdMs()
        {
            return Math.Max(SustainedTotalDropThresholdMs, GetSustainedFaceDropThresholdMs() + 650);
        }

        /// <summary>
        /// This toggle and the two below default to true when the config cannot be read.
        /// </summary>
        private bool IsCanisterDisplayEnabled()
        {
            try
            {
                return _context.Config.PatrolTools.OCSprayShowCanisterDisplay;
            }
            catch
            {
                return true;
            }
        }

        private bool IsSelfContaminationEnabled()
        {
            try
            {
                return _context.Config.PatrolTools.OCSpraySelfContamination;
            }
            catch
            {
                return true;
            }
        }

        private bool IsPlayerScreenEffectEnabled()
        {
            try
            {
                return _context.Config.PatrolTools.OCSprayPlayerScreenEffect;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Skipped while the player is in any vehicle; if that vehicle check throws, the animation
        /// is still tried.
        /// </summary>
        private void TryPlayCanisterReplaceAnimation(Ped player)
        {
            if (!(SafeEntity.Exists(player) && !player.IsDead))
            {
                return;
            }

            try
            {
                if (player.IsInAnyVehicle(false))
                {
                    return;
                }
            }
            catch { }

            try
            {
                // The animation plays only if the dictionary loads, and runs for 850 ms with a
                // blend-in of 2 and a blend-out of -2.
                if (LoadAnimDict("mp_common", 350u))
                {
                    NativeFunction.Natives.TASK_PLAY_ANIM(player, "mp_common", "givetake1_a", 2f, -2f, 850, 48, 0f, false, false, false);
                }
            }
            catch { }
        }
    }
}
