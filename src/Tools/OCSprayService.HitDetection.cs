/*
 * Runs the per-frame hit detection for a handheld irritant spray. ManualSprayFrame throttles work
 * to one application per SprayApplyIntervalMs and spends canister charge. It then asks
 * FindSprayHit for the best nearby non-player ped, and either updates the HUD for a miss or starts
 * or extends that ped's entry in _affectedStates. Candidates come from a short list in
 * _candidatePeds, rebuilt on its own interval and pruned between rebuilds. Each candidate's face,
 * head and body points are projected onto the spray axis, and the best-scoring ped wins. A refresh
 * feeds ApplyExposurePressure, which accumulates face exposure and triggers the blinded and drop
 * behaviors.
 */
using System;
using System.Collections.Generic;
using Rage;
using RAGENativeUI;
using PatrolSuite.Utilities;
using LSPD_First_Response.Mod.API;

namespace PatrolSuite.Tools
{
    public sealed partial class OCSprayService
    {
        /// <summary>
        /// Disables attack, vehicle attack, melee and reload inputs for one control group. Each
        /// native call has its own guard, so a failure in one still lets the remaining inputs be
        /// disabled.
        /// </summary>
        private static void DisableFireControlGroup(int group)
        {
            try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputAttack, true); } catch { }
            try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputAttack2, true); } catch { }
            try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputVehicleAttack, true); } catch { }
            try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputVehicleAttack2, true); } catch { }
            try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputVehiclePassengerAttack, true); } catch { }
            try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputMeleeAttackLight, true); } catch { }
            try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputMeleeAttackHeavy, true); } catch { }
            try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputMeleeAttackAlternate, true); } catch { }
            try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputReload, true); } catch { }
        }

        /// <summary>
        /// Compares the ped's selected weapon hash with _weaponHash. It returns false for a missing
        /// ped or when the native throws.
        /// </summary>
        private bool IsOCSprayEquipped(Ped ped)
        {
            if (!SafeEntity.Exists(ped)) return false;

            try
            {
                uint currentWeapon = Rage.Native.NativeFunction.Natives.GET_SELECTED_PED_WEAPON<uint>(ped);
                return currentWeapon == _weaponHash;
            }
            catch
            {
                return false;
            }
        }

        private void ManualSprayFrame(Ped sprayer, uint now)
        {
            // The unsigned subtraction gives the elapsed time even if the tick counter wraps, as
            // long as the true gap fits in a uint.
            if (now - _lastSprayApply < SprayApplyIntervalMs)
                return;

            // The timestamp is stamped before the canister check, so an empty canister is also
            // retried only once per interval.
            _lastSprayApply = now;

            // When no charge can be spent, the loop sound and particles are stopped and no hit is
            // searched for.
            if (!ConsumeCanisterForSpray(now))
            {
                StopSprayLoopSound();
                StopSprayParticleEffect();
                return;
            }

            SprayHitInfo hit = FindSprayHit(sprayer, true, now);

            // Dead, player or missing targets count as a miss. The HUD shows mist for 320 ms, and
            // self-contamination is still checked with no hit.
            if (hit == null || !SafeEntity.Exists(hit.Target) || hit.Target.IsDead || hit.Target.IsPlayer)
            {
                _debugLastHitText = "Mist / no contact";
                _lastSprayTargetName = "No target";
                _lastSprayModeText = "MIST";
                _lastSpraySignalQuality = 0f;
                _lastSprayVisualUntil = now + 320u;
                TryApplySelfContaminationPressure(sprayer, null, now);
                return;
            }

            _debugLastHitText = "Face / irritant contact";
            _lastSprayTargetName = SafeDisplayPedName(hit.Target);
            _lastSprayModeText = "FACE EXPOSURE";
            _lastSpraySignalQuality = hit.SignalQuality;
            _lastSprayVisualUntil = now + 700u;

            // hit.Distance is the distance along the spray axis, so only targets within 0.82 of
            // the nozzle add self-contamination pressure.
            if (hit.Distance <= 0.82f)
            {
                TryApplySelfContaminationPressure(sprayer, hit, now);
            }

            StartOrRefreshState(hit.Target, sprayer, hit.ImpactType, now);
        }

        /// <summary>
        /// Returns the candidate with the highest Score, or null when none passes BuildHitInfo.
        /// Because the comparison is a strict greater-than, a tie keeps the earlier candidate.
        /// </summary>
        private SprayHitInfo FindSprayHit(Ped sprayer, bool playerSprayer, uint now)
        {
            if (!SafeEntity.Exists(sprayer)) return null;

            RefreshCandidatePeds(sprayer, now);

            SprayHitInfo best = null;

            for (int i = 0; i < _candidatePeds.Count; i++)
            {
                Ped target = _candidatePeds[i];
                SprayHitInfo info = BuildHitInfo(sprayer, target, SprayRange, SprayConeDot);
                if (info == null) continue;

                if (best == null || info.Score > best.Score)
                    best = info;
            }

            return best;
        }

        private void RefreshCandidatePeds(Ped sprayer, uint now)
        {
            // Between rebuilds the list is only pruned, using a wider radius of 6.2 against the
            // 5.2 used to admit peds. A ped that got in stays until it is more than 6.2 away.
            if (now - _lastCandidateRefresh < CandidateRefreshIntervalMs)
            {
                PruneCandidatePeds(sprayer);
                return;
            }

            _lastCandidateRefresh = now;
            // The list is cleared before the world scan, so a rebuild replaces the previous
            // candidates rather than adding to them.
            _candidatePeds.Clear();

            try
            {
                Ped[] peds = World.GetAllPeds();
                Vector3 origin = SprayOrigin(sprayer);
                float candidateRadius = 5.2f;

                for (int i = 0; i < peds.Length; i++)
                {
                    Ped target = peds[i];
                    if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer) continue;
                    if (ReferenceEquals(target, sprayer)) continue;
                    if (Distance(origin, BodyPosition(target)) > candidateRadius) continue;
                    _candidatePeds.Add(target);
                }
            }
            catch
            {
                // Any failure during the scan leaves an empty list, so this frame finds no hit.
                _candidatePeds.Clear();
            }
        }

        private void PruneCandidatePeds(Ped sprayer)
        {
            try
            {
                Vector3 origin = SprayOrigin(sprayer);
                float pruneRadius = 6.2f;

                // Iterating backwards keeps indices valid while RemoveAt shifts later elements
                // down.
                for (int i = _candidatePeds.Count - 1; i >= 0; i--)
                {
                    Ped target = _candidatePeds[i];
                    if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer || Distance(origin, BodyPosition(target)) > pruneRadius)
                        _candidatePeds.RemoveAt(i);
                }
            }
            catch
            {
                _candidatePeds.Clear();
            }
        }

        /// <summary>
        /// Filters with IsValidSprayTarget first, then scores three points on the target. The face
        /// and head use FaceSprayRange with radii 0.40 and 0.44, and the body uses the passed range
        /// with radius 0.62. Their bonus terms are 9, 8 and 5.
        /// </summary>
        private SprayHitInfo BuildHitInfo(Ped sprayer, Ped target, float range, float minDot)
        {
            if (!IsValidSprayTarget(sprayer, target, range, minDot)) return null;

            Vector3 origin = SprayOrigin(sprayer);
            Vector3 forward = SprayDirection(sprayer);
            Vector3 headPosition = HeadPosition(target);
            Vector3 faceVisualPosition = FacePosition(target);
            Vector3 bodyPosition = BodyPosition(target);

            float faceVisualAlong;
            float faceVisualLateral;
            float faceVisualQuality;
            bool visualFaceHit = TryScoreSprayPoint(origin, forward, faceVisualPosition, FaceSprayRange, 0.40f, 9.0f, out faceVisualAlong, out faceVisualLateral, out faceVisualQuality);

            float coreHeadAlong;
            float coreHeadLateral;
            float coreHeadQuality;
            bool coreHeadHit = TryScoreSprayPoint(origin, forward, headPosition, FaceSprayRange, 0.44f, 8.0f, out coreHeadAlong, out coreHeadLateral, out coreHeadQuality);

            float bodyAlong;
            float bodyLateral;
            float bodyQuality;
            bool bodyHit = TryScoreSprayPoint(origin, forward, bodyPosition, range, 0.62f, 5.0f, out bodyAlong, out bodyLateral, out bodyQuality);

            // This is gameplay mist, not a laser. The target only needs to be in the visible stream,
            // close enough to be plausible, and not obviously behind the spray origin.
            if (!visualFaceHit && !coreHeadHit && !bodyHit) return null;

            // Defaults hold the body measurements; the branches below overwrite them when a face
            // or head point hit.
            float selectedAlong = bodyAlong;
            float selectedLateral = bodyLateral;
            float selectedQuality = bodyQuality;
            Vector3 selectedPoint = faceVisualPosition;

            // The face point is chosen over the head when only it hit or when its quality is at
            // least the head's, so ties go to the face.
            if (visualFaceHit && (!coreHeadHit || faceVisualQuality >= coreHeadQuality))
            {
                selectedAlong = faceVisualAlong;
                selectedLateral = faceVisualLateral;
                selectedQuality = faceVisualQuality;
                selectedPoint = faceVisualPosition;
            }
            else if (coreHeadHit)
            {
                selectedAlong = coreHeadAlong;
                selectedLateral = coreHeadLateral;
                selectedQuality = coreHeadQuality;
                selectedPoint = headPosition;
            }
            else
            {
                // Body-only hits still create pressure, but they should not look like necessarily a full eye dump.
                selectedPoint = faceVisualPosition;
                // A body-only hit keeps the body's distance values but raises quality by 0.16,
                // capped at 1, and reports the face position as the impact point.
                selectedQuality = Math.Min(1.0f, bodyQuality + 0.16f);
            }

            // Quality dominates the score: quality 0.8 at 1.5 along gives 12.8 - 1.5 + 6 = 17.3. A
            // quality gain of 1/16 offsets being one unit farther away.
            float score = selectedQuality * 16.0f - selectedAlong + 6.0f;

            // ImpactType is always Face here, whichever point was selected.
            return new SprayHitInfo
            {
                Target = target,
                ImpactType = SprayImpactType.Face,
                ImpactPoint = selectedPoint,
                Distance = selectedAlong,
                Score = score,
                SignalQuality = selectedQuality,
                LateralError = selectedLateral
            };
        }

        /// <summary>
        /// Acts as a coarse gate before exact scoring. Distance gets 0.8 of slack beyond range, and
        /// the angle threshold is relaxed by 0.16. Line of sight is checked only once both of those
        /// pass.
        /// </summary>
        private bool IsValidSprayTarget(Ped sprayer, Ped target, float range, float minDot)
        {
            if (!SafeEntity.Exists(sprayer) || !SafeEntity.Exists(target)) return false;
            if (ReferenceEquals(sprayer, target) || target.IsDead || target.IsPlayer) return false;

            Vector3 origin = SprayOrigin(sprayer);
            Vector3 body = BodyPosition(target);
            if (Distance(origin, body) > range + 0.8f) return false;

            Vector3 forward = SprayDirection(sprayer);
            if (DirectionDot(forward, body - origin) < minDot - 0.16f) return false;

            return HasLineOfSight(sprayer, target);
        }

        /// <summary>
        /// Projects the point onto the normalized spray direction. along is the distance down the
        /// stream, and lateral is the perpendicular miss distance from that line. Points behind the
        /// origin, closer than 0.15 or beyond range are rejected. The accepted radius widens by
        /// SprayStreamRadiusGrowth per unit along.
        /// </summary>
        private static bool TryScoreSprayPoint(Vector3 origin, Vector3 forward, Vector3 point, float range, float baseRadius, float bonus, out float along, out float lateral, out float quality)
        {
            along = 0f;
            // The out values are preset so a rejected point reports a large lateral error and zero
            // quality.
            lateral = 999f;
            quality = 0f;

            Vector3 normalizedForward = Normalize(forward);
            Vector3 toPoint = point - origin;
            along = Dot(normalizedForward, toPoint);
            if (along < 0.15f || along > range) return false;

            Vector3 closestPoint = origin + normalizedForward * along;
            lateral = Distance(point, closestPoint);

            float radius = baseRadius + along * SprayStreamRadiusGrowth;
            if (lateral > radius) return false;

            float lateralScore = 1f - Math.Min(1f, lateral / Math.Max(0.001f, radius));
            float distanceScore = 1f - Math.Min(1f, along / Math.Max(0.001f, range));
            // With lateral 0.2 in a radius of 0.5, along 1 and range 4, the face bonus of 9 gives
            // 0.6*0.74 + 0.75*0.26 + 0.18 = 0.819. Quality is floored at 0.05 and can exceed 1,
            // since the bonus is added on top.
            quality = Math.Max(0.05f, lateralScore * 0.74f + distanceScore * 0.26f + (bonus * 0.02f));
            return true;
        }

        /// <summary>
        /// For a ped that is already affected, this updates the sprayer and timestamps, extends
        /// EndAt and adds exposure. Otherwise it creates a new state, unless the hard limit is
        /// reached.
        /// </summary>
        private void StartOrRefreshState(Ped target, Ped sprayer, SprayImpactType impactType, uint now)
        {
            if (!SafeEntity.Exists(target) || target.IsDead || target.IsPlayer) return;

            AffectedPedState state = FindState(target);
            if (state != null)
            {
                state.Sprayer = sprayer;
                state.LastRefreshedAt = now;

                // OC spray is effectively a face hit. Keep body as a legacy enum only,
                // but never let a body hit become the displayed state.
                if (impactType == SprayImpactType.Face)
                {
                    state.ImpactType = SprayImpactType.Face;
                }

                // Refresh adds a little more burn time, capped so repeated sprays cannot
                // extend the effect forever.
                uint refreshBonus = (uint)(impactType == SprayImpactType.Face ? RefreshBonusFaceMs : RefreshBonusBodyMs);
                uint hardCap = state.StartedAt + MaxRefreshExtendMs;
                uint refreshedEnd = state.EndAt + refreshBonus;
                // EndAt grows by the refresh bonus but never past StartedAt + MaxRefreshExtendMs,
                // so constant spraying still ends at a fixed point.
                state.EndAt = refreshedEnd > hardCap ? hardCap : refreshedEnd;

                // Actual repeated spraying adds real exposure time.
                ApplyExposurePressure(state, impactType, now);

                // This pulls the next symptom pulse to within 300 ms of a fresh spray, while
                // leaving an earlier pulse time unchanged.
                if (state.NextPulseAt > now + 300u)
                    state.NextPulseAt = now + 300u;

                return;
            }

          // The limit blocks only new states; peds already tracked were handled above and keep
          // refreshing.
          if (_affectedStates.Count >= StateHardLimit) return;

            // All OC contacts use the same facial discomfort pattern:
            // ~8.5-12.5 seconds.
            impactType = SprayImpactType.Face;
            // Random.Next has an exclusive upper bound, so the +1 makes SymptomFaceMaxMs
            // reachable.
            int durationMs = _random.Next(SymptomFaceMinMs, SymptomFaceMaxMs + 1);

            // FaceExposureMs starts at one spray interval and LastExposureTickAt at now, so the
            // first refresh measures elapsed time from creation.
            AffectedPedState newState = new AffectedPedState
            {
                Target = target,
                Sprayer = sprayer,
                ImpactType = impactType,
                StartedAt = now,
                EndAt = now + (uint)durationMs,
                LastRefreshedAt = now,

                // A face hit gets its exposure floor immediately; repeated direct spray
                // keeps adding exposure.
              LastExposureTickAt = now,
                NextPulseAt = now,
                NextSpeechAt = now,
                EyeGuardUntil = now + (uint)_random.Next(950, 1651),
                NextEyeGuardAt = now,
                LastTaskOverrideAt = 0u,
                Started = false,
                SustainedDropTriggered = false,
                CoweredFromShielding = false,
                HeavyFlinchPlayed = false,
                FaceExposureMs = OCSprayService.SprayApplyIntervalMs,
                BodyExposureMs = 0,
                PulseCount = 0,
                BlindedBehaviorApplied = false,
                ResolvedOutcome = false,
                RecoveryStarted = false,
                DetainedFlavorPlayed = false,
                RecoveryEndAt = 0u,
                NextRecoveryPulseAt = 0u,
                NextDetainedFlavorAt = 0u,
                OriginalAccuracyGuess = 40
            };

            // BeginState runs before the state is added to _affectedStates.
            BeginState(newState);
            _affectedStates.Add(newState);
        }

        private void ApplyExposurePressure(AffectedPedState state, SprayImpactType impactType, uint now)
        {
            if (state == null || !SafeEntity.Exists(state.Target) || state.Target.IsDead) return;

            uint elapsed = 0u;
            // Elapsed stays 0 when there is no previous tick or when now is earlier, which avoids
            // a wrapped unsigned value.
            if (state.LastExposureTickAt > 0u && now >= state.LastExposureTickAt)
                elapsed = now - state.LastExposureTickAt;

            state.LastExposureTickAt = now;

            // The tick is clamped between SprayApplyIntervalMs and 470. A two-second pause between
            // sprays therefore adds only 470 ms of exposure.
            int tick = (int)Math.Min(Math.Max(elapsed, (uint)SprayApplyIntervalMs), 470u);

            state.ImpactType = SprayImpactType.Face;
            // Each call adds at least 95 ms, and body exposure is zeroed because every contact is
            // counted as face exposure.
            state.FaceExposureMs += Math.Max(95, tick);
            state.BodyExposureMs = 0;

            _debugLastExposureText = "Face " + state.FaceExposureMs.ToString() + "ms";

            // The blinded behavior and the sustained-drop check are reapplied after each exposure
            // increase, so they see the updated total.
            ApplyBlindedBehavior(state);
            TryTriggerSustainedDrop(state, now);
        }
    }
}
