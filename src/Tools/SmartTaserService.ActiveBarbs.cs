/*
 * Holds the probe (barb) logic behind the taser: hit geometry, range-based success rolls,
 * per-probe target state, ragdoll pulses and player-firing control. Shot handling relies on the
 * geometry helpers and chance rolls to decide whether a probe lands. After that, the left and
 * right barb fields (attached flag, target ped, offset) drive the ragdoll, counting and distance
 * queries. Two background game fibers read that shared state while the main code keeps changing
 * it: one re-ragdolls barbed peds, the other clears a shot target's invincibility and tracking.
 * RestorePlayerFiring undoes only a block that DisablePlayerFiring recorded.
 */
using System;
using PatrolSuite.Core;
using PatrolSuite.UI;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Tools
{
    public sealed partial class SmartTaserService
    {
        /// <summary>
        /// Projects the point onto the segment and clamps the parameter to [0,1], so the closest
        /// point never leaves the segment. For example, point (1,1,0) against segment
        /// (0,0,0)-(2,0,0) gives lengthSquared 4, projection 2/4 = 0.5, closest (1,0,0) and
        /// distance 1.
        /// </summary>
        private static float DistancePointToSegment(Vector3 point, Vector3 segmentA, Vector3 segmentB, out Vector3 closest)
        {
            Vector3 segment = segmentB - segmentA;
            float lengthSquared = Dot(segment, segment);

            // A near-zero-length segment would make the division below blow up, so it is treated
            // as the single point segmentA.
            if (lengthSquared <= 0.000001f)
            {
                closest = segmentA;
                return Distance(point, closest);
            }

            float projection = Dot(point - segmentA, segment) / lengthSquared;
            projection = ClampFloat(projection, 0.0f, 1.0f);
            closest = segmentA + (segment * projection);

            return Distance(point, closest);
        }

        /// <summary>
        /// Finds the closest points between two segments, with s as the parameter on the first and
        /// t on the second, both kept in [0,1]. Example: first (0,0,0)-(2,0,0), second
        /// (1,-1,1)-(1,1,1) gives a = e = 4, b = 0, c = -2, f = 2, s = 8/16 = 0.5 and t = 2/4 =
        /// 0.5. The closest points are (1,0,0) and (1,0,1), at distance 1. Any exception returns
        /// 9999, far beyond any usable range.
        /// </summary>
        private static float DistanceSegmentToSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 closestOnSecond)
        {
            // Preset so the out parameter is assigned on every path, including the catch.
            closestOnSecond = p2;

            try
            {
                Vector3 d1 = q1 - p1;
                Vector3 d2 = q2 - p2;
                Vector3 r = p1 - p2;

                float a = Dot(d1, d1);
                float e = Dot(d2, d2);
                float f = Dot(d2, r);

                // Both segments are effectively points, so their plain distance is the answer.
                if (a <= 0.000001f && e <= 0.000001f)
                {
                    closestOnSecond = p2;
                    return Distance(p1, p2);
                }

                float s;
                float t;
                Vector3 closestOnFirst;

                // The first segment is a point, so t comes from projecting p1 onto the second
                // segment.
                if (a <= 0.000001f)
                {
                    s = 0.0f;
                    t = ClampFloat(f / e, 0.0f, 1.0f);
                }
                else
                {
                    float c = Dot(d1, r);

                    // The second segment is a point, so s comes from projecting p2 onto the first
                    // segment.
                    if (e <= 0.000001f)
                    {
                        t = 0.0f;
                        s = ClampFloat(-c / a, 0.0f, 1.0f);
                    }
                    else
                    {
                        float b = Dot(d1, d2);
                        float denom = (a * e) - (b * b);

                        // denom is zero when the segments are parallel. Any s then works, so 0 is
                        // chosen and t is derived from it.
                        if (denom != 0.0f)
                            s = ClampFloat(((b * f) - (c * e)) / denom, 0.0f, 1.0f);
                        else
                            s = 0.0f;

                        // t is computed for the chosen s and may fall outside [0,1]. When it does,
                        // t is clamped and s is recomputed for that endpoint, which keeps the pair
                        // mutually closest.
                        t = ((b * s) + f) / e;

                        if (t < 0.0f)
                        {
                            t = 0.0f;
                            s = ClampFloat(-c / a, 0.0f, 1.0f);
                        }
                        else if (t > 1.0f)
                        {
                            t = 1.0f;
                            s = ClampFloat((b - c) / a, 0.0f, 1.0f);
                        }
                    }
                }

                closestOnFirst = p1 + (d1 * s);
                closestOnSecond = p2 + (d2 * t);

                return Distance(closestOnFirst, closestOnSecond);
            }
            catch
            {
                closestOnSecond = p2;
                return 9999.0f;
            }
        }

        /// <summary>
        /// Casts a ray of length ProbeMaxRange from start along the normalized direction and hands
        /// it to TryFindProjectileBodyHit. On success, projection is the straight-line distance to
        /// the hit point, while rayDistance comes from the body-hit search. On a miss or an
        /// exception it returns false with hitPoint zero, projection 0 and rayDistance
        /// float.MaxValue.
        /// </summary>
        private bool TryFindProbeHitPointOnPed(Ped ped, Vector3 start, Vector3 direction, out Vector3 hitPoint, out float projection, out float rayDistance)
        {
            hitPoint = Vector3.Zero;
            projection = 0.0f;
            rayDistance = float.MaxValue;

            try
            {
                Vector3 fireEnd = start + (Normalize(direction) * ProbeMaxRange);
                float bodyHitDistance;

                if (TryFindProjectileBodyHit(ped, start, fireEnd, out hitPoint, out bodyHitDistance))
                {
                    projection = Distance(start, hitPoint);
                    rayDistance = bodyHitDistance;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Random.Next(1, 101) yields 1 to 100 inclusive, so a chance of 60 passes 60 of 100 rolls.
        /// The cap uses the raw config value, while CalculateRangeSuccessChance clamps it to at
        /// least 5. If the config is 3, the chance becomes 5 and is then capped back to 3. An
        /// exception lets the probe pass.
        /// </summary>
        private bool ProbePassesRangeEffectiveness(Ped player, Ped target)
        {
            try
            {
                int chance = CalculateRangeSuccessChance(player, target);
                int maxChance = _context.Config.PatrolTools.SmartTaserBaseSuccessPercent;

                if (chance > maxChance)
                    chance = maxChance;

                int roll = _random.Next(1, 101);
                return roll <= chance;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// True only when protection is flagged and the given ped is the very instance being
        /// tracked.
        /// </summary>
        private bool IsTrackedProtectedTarget(Ped target)
        {
            try
            {
                return _trackedTargetProtected &&
                       SafeEntity.Exists(_trackedTarget) &&
                       SafeEntity.Exists(target) &&
                       ReferenceEquals(_trackedTarget, target);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the midpoint of the two offsets and rebuilds them symmetrically around it. The
        /// left offset moves by -lateral on X and +ProbeCloseSpreadMeters on Z, and the right
        /// offset moves the opposite way, so two probes on one ped land apart.
        /// </summary>
        private void SeparateSameTargetProbeOffsets(Ped target, ref Vector3 leftOffset, ref Vector3 rightOffset, float distance)
        {
            try
            {
                // Lateral spread grows with range. At 5 m: 0.052 + 0.0475 = 0.0995 m, then capped
                // at 0.155 m.
                float lateralMeters = ClampFloat(0.052f + (distance * 0.0095f), 0.052f, 0.155f);
                // The two target.Position terms are removed again by the subtraction below, so
                // localCenter ends up as (leftOffset + rightOffset) / 2.
                Vector3 target3dCenter = (target.Position + leftOffset + (target.Position + rightOffset)) * 0.5f;
                Vector3 localCenter = target3dCenter - target.Position;

                leftOffset = localCenter + new Vector3(-lateralMeters, 0.0f, ProbeCloseSpreadMeters);
                rightOffset = localCenter + new Vector3(lateralMeters, 0.0f, -ProbeCloseSpreadMeters);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ragdolls each ped an attached probe landed on, using durations from
        /// GetInitialProbeDuration. Any exception silently ends the pass.
        /// </summary>
        private void ApplyInitialProbeEffects(DualProbeShotResult result)
        {
            try
            {
                int targetCount = result.TargetCount;
                int validAttachedCount = result.AttachedCount;

                if (result.Left.Attached && SafeEntity.Exists(result.Left.Target))
                {
                    int leftDuration = GetInitialProbeDuration(result.Left.Target, result.Right, validAttachedCount, targetCount);
                    ApplyTaserRagdoll(result.Left.Target, leftDuration);
                }

                if (result.Right.Attached && SafeEntity.Exists(result.Right.Target))
                {
                    // Avoid two stacked ragdoll commands when both probes hit the same ped.
                    if (!result.Left.Attached || !SafeEntity.Exists(result.Left.Target) || !ReferenceEquals(result.Left.Target, result.Right.Target))
                    {
                        int rightDuration = GetInitialProbeDuration(result.Right.Target, result.Left, validAttachedCount, targetCount);
                        ApplyTaserRagdoll(result.Right.Target, rightDuration);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both probes on one ped give 4300 ms, and both attached across more than one ped give
        /// 3200 ms. Anything else, including attachedCount 2 with targetCount 0, gives 2100 ms.
        /// </summary>
        private int GetInitialProbeDuration(Ped target, ProbeAttachment otherProbe, int attachedCount, int targetCount)
        {
            if (attachedCount >= 2 && targetCount == 1)
                return 4300;

            if (attachedCount >= 2 && targetCount > 1)
                return 3200;

            return 2100;
        }

        /// <summary>
        /// Ragdolls every live barbed ped once for durationMs. A ped held by both barbs gets only
        /// the left command.
        /// </summary>
        private void ApplyTaserRagdollToBarbedTargets(int durationMs)
        {
            try
            {
                if (IsProbeLive(_leftBarbAttached, _leftBarbTarget))
                {
                    ApplyTaserRagdoll(_leftBarbTarget, durationMs);
                }

                if (IsProbeLive(_rightBarbAttached, _rightBarbTarget))
                {
                    if (!IsProbeLive(_leftBarbAttached, _leftBarbTarget) || !ReferenceEquals(_leftBarbTarget, _rightBarbTarget))
                    {
                        ApplyTaserRagdoll(_rightBarbTarget, durationMs);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on its own fiber for up to durationMs and yields every frame. It stops as soon as
        /// no barbs are active. Every 520 ms it sends a 1350 ms ragdoll pulse, so consecutive
        /// pulses overlap and the ped stays down without a gap. A negative durationMs means the
        /// loop never runs.
        /// </summary>
        private void StartReactivationPedControl(int durationMs)
        {
            GameFiber.StartNew(delegate
            {
                try
                {
                    uint startedAt = Game.GameTime;
                    // Starting at 0 makes the first pulse fire on the first loop pass once game
                    // time has passed 520 ms.
                    uint lastPulseAt = 0;

                    // Unsigned subtraction keeps the elapsed time correct even if GameTime wraps.
                    while (Game.GameTime - startedAt < durationMs)
                    {
                        GameFiber.Yield();

                        if (!HasActiveBarbs)
                            break;

                        if (Game.GameTime - lastPulseAt < 520)
                            continue;

                        lastPulseAt = Game.GameTime;
                        ForceReactivationControl(_leftBarbTarget, 1350);

                        // The right pulse is skipped only when both peds exist and are the same
                        // instance. Missing peds are filtered inside ForceReactivationControl
                        // anyway.
                        if (!SafeEntity.Exists(_leftBarbTarget) || !SafeEntity.Exists(_rightBarbTarget) || !ReferenceEquals(_leftBarbTarget, _rightBarbTarget))
                        {
                            ForceReactivationControl(_rightBarbTarget, 1350);
                        }
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Skips missing, dead or seated peds. If the vehicle check throws, the ped is ragdolled
        /// anyway.
        /// </summary>
        private static void ForceReactivationControl(Ped target, int pulseDurationMs)
        {
            if (!SafeEntity.Exists(target) || target.IsDead)
                return;

            try
            {
                if (IsPedInAnyVehicle(target))
                    return;
            }
            catch
            {
            }

            ApplyTaserRagdoll(target, pulseDurationMs);
        }

        /// <summary>
        /// Clears a side whose ped no longer exists or is dead. Passing true tests only the ped,
        /// because the attached flag has already been checked.
        /// </summary>
        private void PruneInvalidBarbs()
        {
            if (_leftBarbAttached && !IsProbeLive(true, _leftBarbTarget))
            {
                _leftBarbAttached = false;
                _leftBarbTarget = null;
                _leftBarbOffset = Vector3.Zero;
            }

            if (_rightBarbAttached && !IsProbeLive(true, _rightBarbTarget))
            {
                _rightBarbAttached = false;
                _rightBarbTarget = null;
                _rightBarbOffset = Vector3.Zero;
            }

            // Prefers the left ped. When left was just pruned, the right ped is used, and it can
            // be null.
            _barbedTarget = SafeEntity.Exists(_leftBarbTarget) ? _leftBarbTarget : _rightBarbTarget;
            _barbsAttached = HasActiveBarbs;
        }

        private static bool IsProbeLive(bool attached, Ped target)
        {
            return attached && SafeEntity.Exists(target) && !target.IsDead;
        }

        private int ActiveProbeCount()
        {
            int count = 0;

            if (IsProbeLive(_leftBarbAttached, _leftBarbTarget))
                count++;

            if (IsProbeLive(_rightBarbAttached, _rightBarbTarget))
                count++;

            return count;
        }

        /// <summary>
        /// Counts distinct peds, so both barbs in one ped count as 1, not 2.
        /// </summary>
        private int ActiveBarbedTargetCount()
        {
            bool leftActive = IsProbeLive(_leftBarbAttached, _leftBarbTarget);
            bool rightActive = IsProbeLive(_rightBarbAttached, _rightBarbTarget);

            if (leftActive && rightActive)
                return ReferenceEquals(_leftBarbTarget, _rightBarbTarget) ? 1 : 2;

            return (leftActive || rightActive) ? 1 : 0;
        }

        /// <summary>
        /// Because of the strict less-than, the left ped wins when both distances are equal.
        /// Returns null if no probe is live or on error.
        /// </summary>
        private Ped GetNearestBarbedTarget(Ped player)
        {
            try
            {
                Ped nearest = null;
                float nearestDistance = float.MaxValue;

                if (IsProbeLive(_leftBarbAttached, _leftBarbTarget))
                {
                    nearestDistance = player.DistanceTo(_leftBarbTarget);
                    nearest = _leftBarbTarget;
                }

                if (IsProbeLive(_rightBarbAttached, _rightBarbTarget))
                {
                    float rightDistance = player.DistanceTo(_rightBarbTarget);
                    if (rightDistance < nearestDistance)
                        nearest = _rightBarbTarget;
                }

                return nearest;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 9999 when no probe is live, the same sentinel the segment distance uses.
        /// </summary>
        private float GetNearestActiveProbeDistance(Ped player)
        {
            float nearest = 9999.0f;

            try
            {
                if (IsProbeLive(_leftBarbAttached, _leftBarbTarget))
                    nearest = System.Math.Min(nearest, player.DistanceTo(_leftBarbTarget));

                if (IsProbeLive(_rightBarbAttached, _rightBarbTarget))
                    nearest = System.Math.Min(nearest, player.DistanceTo(_rightBarbTarget));
            }
            catch
            {
            }

            return nearest;
        }

        /// <summary>
        /// Returns 0 when no probe is live or on error.
        /// </summary>
        private float GetFarthestActiveProbeDistance(Ped player)
        {
            float farthest = 0.0f;

            try
            {
                if (IsProbeLive(_leftBarbAttached, _leftBarbTarget))
                    farthest = System.Math.Max(farthest, player.DistanceTo(_leftBarbTarget));

                if (IsProbeLive(_rightBarbAttached, _rightBarbTarget))
                    farthest = System.Math.Max(farthest, player.DistanceTo(_rightBarbTarget));
            }
            catch
            {
            }

            return farthest;
        }

        /// <summary>
        /// With no valid free-aim target, tracking is reset and invincibility is released. A
        /// different target resets first and is then adopted. Re-aiming at the already evaluated
        /// target changes nothing. A newly adopted target always starts unprotected.
        /// </summary>
        private void EvaluateAimedTarget(Ped player)
        {
            Entity aimTarget = null;

            try
            {
                aimTarget = Game.LocalPlayer.GetFreeAimingTarget();
            }
            catch
            {
                aimTarget = null;
            }

            if (!SafeEntity.Exists(aimTarget) || !aimTarget.IsValid())
            {
                ResetAimState(true);
                return;
            }

            if (SafeEntity.Exists(_trackedTarget) && !ReferenceEquals(_trackedTarget, aimTarget))
            {
                ResetAimState(true);
            }

            if (_effectivenessEvaluated && SafeEntity.Exists(_trackedTarget) && ReferenceEquals(_trackedTarget, aimTarget))
                return;

            _trackedTarget = aimTarget;
            _effectivenessEvaluated = true;
            _trackedTargetProtected = false;
        }

        /// <summary>
        /// The config is clamped to 5–100, and the full chance holds out to 7.5 m. Beyond that,
        /// each metre costs 4.25 points, truncated, with a floor of 8. For example, with max 90 at
        /// 17.5 m: 90 - (int)(10 * 4.25) = 90 - 42 = 48. With max 90 at 27 m the result is 90 - 82
        /// = 8. On an exception, the unclamped config value is returned.
        /// </summary>
        private int CalculateRangeSuccessChance(Ped player, Entity target)
        {
            try
            {
                int maxChance = _context.Config.PatrolTools.SmartTaserBaseSuccessPercent;
                if (maxChance < 5) maxChance = 5;
                if (maxChance > 100) maxChance = 100;

                float distance = player.DistanceTo(target);
                // Distances under 1 m are raised to 1 m, which changes nothing here since the full
                // chance already covers 7.5 m.
                if (distance < 1.0f)
                    distance = 1.0f;

                // Keep a strong short-range baseline, then fall off after 7.5m.
                if (distance <= 7.5f)
                    return maxChance;

                int falloff = maxChance - (int)((distance - 7.5f) * 4.25f);
                if (falloff < 8) falloff = 8;
                if (falloff > maxChance) falloff = maxChance;

                return falloff;
            }
            catch
            {
                return _context.Config.PatrolTools.SmartTaserBaseSuccessPercent;
            }
        }

        /// <summary>
        /// Captures the current target and shot time before the fiber starts. The fiber waits up to
        /// 1200 ms, ending early if the player is gone, dead, or neither ready to shoot nor
        /// shooting.
        /// </summary>
        private void ReleaseTrackedTargetAfterShot()
        {
            Entity protectedTarget = _trackedTarget;
            int shotStamp = unchecked((int)_lastShotTime);

            GameFiber.StartNew(delegate
            {
                try
                {
                    try
                    {
                        uint startedAt = Game.GameTime;

                        while (Game.GameTime - startedAt < 1200)
                        {
                            GameFiber.Yield();

                            Ped player = Game.LocalPlayer.Character;
                            if (!SafeEntity.Exists(player) || player.IsDead)
                                break;

                            if (!player.IsWeaponReadyToShoot && !player.IsShooting)
                                break;
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Runs through finally, so the captured ped always loses invincibility, even
                    // if the wait loop failed.
                    try
                    {
                        if (SafeEntity.Exists(protectedTarget))
                        {
                            protectedTarget.IsInvincible = false;
                        }
                    }
                    catch
                    {
                    }

                    // Tracking is cleared only if no newer shot has changed _lastShotTime
                    // meanwhile, so this fiber cannot wipe a later shot's target. Both sides use
                    // the same truncating cast, so the comparison stays consistent.
                    if (unchecked((int)_lastShotTime) == shotStamp)
                    {
                        _trackedTargetProtected = false;
                        _trackedTarget = null;
                        _effectivenessEvaluated = false;
                    }
                }
            });
        }

        /// <summary>
        /// Clears shot, vehicle, flashlight and key-edge state, then turns the native flashlight
        /// off and resets aim tracking. Barbs are removed only when asked.
        /// </summary>
        private void ResetRuntimeState(bool releaseTarget, bool removeBarbs)
        {
            _lastShotAttempt = false;
            _wasInPoliceVehicle = false;
            _flashlightEnabled = false;
            ResetKeyEdges();
            TrySetNativeFlashlight(false);

            ResetAimState(releaseTarget);

            if (removeBarbs)
            {
                RemoveBarbs(null, true);
            }
        }

        /// <summary>
        /// Invincibility is lifted only when releaseTarget is set and the target was protected. The
        /// three tracking fields are cleared in every case.
        /// </summary>
        private void ResetAimState(bool releaseTarget)
        {
            if (releaseTarget && _trackedTargetProtected)
            {
                try
                {
                    if (SafeEntity.Exists(_trackedTarget))
                    {
                        _trackedTarget.IsInvincible = false;
                    }
                }
                catch
                {
                }
            }

            _trackedTarget = null;
            _trackedTargetProtected = false;
            _effectivenessEvaluated = false;
        }

        /// <summary>
        /// True only when the equipped weapon is the stun gun. A missing ped, no weapon or an
        /// exception gives false.
        /// </summary>
        private bool IsTaserEquipped(Ped player)
        {
            if (!SafeEntity.Exists(player))
                return false;

            try
            {
                WeaponDescriptor weapon = player.Inventory.EquippedWeapon;
                if (weapon == null)
                    return false;

                return weapon.Hash == WeaponHash.StunGun;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPedInAnyVehicle(Ped ped)
        {
            if (!SafeEntity.Exists(ped))
                return false;

            try
            {
                return NativeFunction.Natives.IS_PED_IN_ANY_VEHICLE<bool>(ped, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clamps the configured count to 1–6, so 0 becomes 1 and 10 becomes 6.
        /// </summary>
        private int GetConfiguredCartridges()
        {
            int cartridges = _context.Config.PatrolTools.SmartTaserCartridges;
            if (cartridges < 1) cartridges = 1;
            if (cartridges > 6) cartridges = 6;
            return cartridges;
        }

        /// <summary>
        /// Returns 0 when the native call throws.
        /// </summary>
        private static uint GetHash(string name)
        {
            try
            {
                return NativeFunction.Natives.GET_HASH_KEY<uint>(name);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Firing stays blocked while game time is still before _reloadBlockUntilTime.
        /// </summary>
        private bool IsReloadBlockActive()
        {
            return Game.GameTime < _reloadBlockUntilTime;
        }

        /// <summary>
        /// The flag is set only after the native call succeeds, so RestorePlayerFiring undoes only
        /// a block that was really applied.
        /// </summary>
        private void DisablePlayerFiring()
        {
            try
            {
                NativeFunction.Natives.DISABLE_PLAYER_FIRING(Game.LocalPlayer, true);
                _firingBlockActive = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocks firing without setting _firingBlockActive, so RestorePlayerFiring does not treat
        /// this block as one to undo.
        /// </summary>
        private static void DisablePlayerFiringTransient()
        {
            try
            {
                NativeFunction.Natives.DISABLE_PLAYER_FIRING(Game.LocalPlayer, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns at once when no recorded block exists. The finally clears the flag even if
        /// re-enabling throws, so a failed restore is not retried.
        /// </summary>
        private void RestorePlayerFiring()
        {
            if (!_firingBlockActive)
                return;

            try
            {
                NativeFunction.Natives.DISABLE_PLAYER_FIRING(Game.LocalPlayer, false);
            }
            catch
            {
            }
            finally
            {
                _firingBlockActive = false;
            }
        }

        private static bool IsAttackJustPressed()
        {
            return IsAttackJustPressed(false);
        }
    }
}
