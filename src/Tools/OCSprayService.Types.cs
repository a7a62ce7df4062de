/*
 * Supporting types and helpers for the spray service: a record for one spray hit, a record for a
 * ped's ongoing spray effect, an animation name pair, a restraint check, recovery speech and a
 * timed screen blur on the player. Apply sets a deadline and turns the blur on once. Update,
 * called with the current time, clears it when the deadline passes, and Clear resets the shared
 * flag and deadline. Two static collections keyed case-insensitively hold sound players and sound
 * file names.
 */
using System;
using System.Collections.Generic;
using System.Media;
using Rage.Native;
using PatrolSuite.Utilities;

namespace PatrolSuite.Tools
{
    public sealed partial class OCSprayService
    {
        private sealed class SprayHitInfo
        {
            public Rage.Ped Target;
            public SprayImpactType ImpactType;
            public Rage.Vector3 ImpactPoint = Rage.Vector3.Zero;
            public float Distance = 0f;
            public float Score = 0f;
            public float SignalQuality = 0f;
            public float LateralError = 0f;
        }

        /// <summary>
        /// Per-target effect record; the uint fields are tick times compared against the same clock
        /// as the now values passed to the helpers below.
        /// </summary>
        private sealed class AffectedPedState
        {
            public Rage.Ped Target;
            public Rage.Ped Sprayer;
            public SprayImpactType ImpactType;
            public uint StartedAt;
            public uint EndAt;
            public uint LastRefreshedAt;
            public uint LastExposureTickAt;
            public uint NextPulseAt;
            public uint NextSpeechAt;
            public uint EyeGuardUntil;
            public uint NextEyeGuardAt;
            public uint LastTaskOverrideAt;
            public bool TargetPursuitDisabled;
            public bool SprayerPursuitDisabled;
            public bool Started;
            public bool SustainedDropTriggered;
            public bool CoweredFromShielding;
            public bool HeavyFlinchPlayed;
            public int FaceExposureMs;
            public int BodyExposureMs;
            public int PulseCount;
            public bool BlindedBehaviorApplied;
            public bool ResolvedOutcome;
            public bool RecoveryStarted;
            public bool DetainedFlavorPlayed;
            public uint RecoveryEndAt;
            public uint NextRecoveryPulseAt;
            public uint NextDetainedFlavorAt;
            public int OriginalAccuracyGuess;
        }

        private sealed class AnimChoice
        {
            public readonly string Dictionary;
            public readonly string Animation;

            public AnimChoice(string dictionary, string animation)
            {
                Dictionary = dictionary;
                Animation = animation;
            }
        }

        /// <summary>
        /// Dead or missing peds count as not restrained; otherwise either being cuffed or playing
        /// the arrest idle animation counts as restrained.
        /// </summary>
        private static bool IsPedRestrained(Rage.Ped ped)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead) return false;

            // Each native check has its own try so a throw from the cuff check still lets the
            // animation check run.
            try
            {
                if (NativeFunction.Natives.IS_PED_CUFFED<bool>(ped)) return true;
            }
            catch { }

            try
            {
                if (NativeFunction.Natives.IS_ENTITY_PLAYING_ANIM<bool>(ped, "mp_arresting", "idle", 3)) return true;
            }
            catch { }

            return false;
        }

        private void PlayRecoverySpeech(Rage.Ped ped)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead) return;

            try
            {
                // Values 0 to 61 of 0 to 99 pick pain speech, so about 62 percent of calls play
                // pain and the rest play a curse.
                if (_random.Next(0, 100) < 62)
                {
                    PlayPainSpeech(ped, 0);
                }
                else
                {
                    ped.PlayAmbientSpeech("GENERIC_CURSE_HIGH");
                }
            }
            catch { }
        }

        private void ApplySelfContaminationScreenEffect(uint now)
        {
            if (!IsPlayerScreenEffectEnabled()) return;

            // The deadline is pushed out on every call, even while the blur is already on, so
            // repeated contamination keeps it alive; a call at 10000 sets it to 12200.
            _selfScreenEffectUntil = now + 2200u;
            // Returning here avoids reapplying the timecycle modifier when only the deadline
            // needed extending.
            if (_selfScreenEffectActive) return;

            _selfScreenEffectActive = true;

            try
            {
                NativeFunction.Natives.SET_TIMECYCLE_MODIFIER("hud_def_blur");
                NativeFunction.Natives.SET_TIMECYCLE_MODIFIER_STRENGTH(0.18f);
            }
            catch { }
        }

        private void UpdateSelfContaminationScreenEffect(uint now)
        {
            if (!_selfScreenEffectActive) return;
            // With a deadline of 12200, an update at 12199 keeps the blur and one at 12200 clears
            // it.
            if (now < _selfScreenEffectUntil) return;

            ClearSelfContaminationScreenEffect();
        }

        private void ClearSelfContaminationScreenEffect()
        {
            if (!_selfScreenEffectActive) return;

            // State is reset before the native call, so a throwing clear still leaves the service
            // treating the blur as off.
            _selfScreenEffectActive = false;
            _selfScreenEffectUntil = 0u;

            try
            {
                NativeFunction.Natives.CLEAR_TIMECYCLE_MODIFIER();
            }
            catch { }
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// A throwing native yields 0 rather than an exception, so callers receive 0 in place of a
        /// hash.
        /// </summary>
        private static uint GetWeaponHash()
        {
            try
            {
                return NativeFunction.Natives.GET_HASH_KEY<uint>(WeaponName);
            }
            catch
            {
                return 0u;
            }
        }

        private static readonly Dictionary<string, SoundPlayer> _soundCache =
            new Dictionary<string, SoundPlayer>(StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> _missingSoundFiles =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
