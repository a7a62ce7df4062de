/*
 * Works out where the taser's two barbs should hit a target ped, where their wires start at the
 * player's weapon, and where already attached barbs sit in the world, and draws contact and
 * reactivation effects at those points. Hit selection scores a fixed list of ped bones by their
 * distance from the aim ray, which runs from an estimated muzzle along the gameplay camera
 * direction. SelectBarbHitPoints then splits the winning point into a left and a right offset from
 * the target's root. The per-barb fields hold the target, root offset, bone id and bone offset,
 * which GetProbeWorldPoint turns back into world positions each time it is called. Each step
 * catches native failures and falls back to a fixed point, often 0.82 above the ped's root.
 */
using System;
using Rage;
using Rage.Native;
using PatrolSuite.Utilities;

namespace PatrolSuite.Tools
{
    public sealed partial class SmartTaserService
    {
        /// <summary>
        /// Draws a probe marker at the contact point plus three short crossing lines around it, and
        /// swallows any failure so a bad point or native call never interrupts the caller.
        /// </summary>
        private static void DrawDriveStunContactEffect(Vector3 point)
        {
            try
            {
                DrawProbePoint(point, true);

                // Offset of at most ±0.035 that oscillates with game time, with one full cycle
                // every 2π/0.028, about 224 time units. The two pulsing lines stretch and shrink
                // in opposite directions around the point.
                float tinyPulse = (float)Math.Sin(Game.GameTime * 0.028f) * 0.035f;

                Vector3 a = point + new Vector3(-0.055f + tinyPulse, 0.010f, 0.030f);
                Vector3 b = point + new Vector3(0.060f - tinyPulse, -0.012f, -0.020f);

                Vector3 c = point + new Vector3(0.018f, -0.058f + tinyPulse, 0.045f);
                Vector3 d = point + new Vector3(-0.020f, 0.060f - tinyPulse, -0.035f);

                // The third line, from e to f, has no pulse term, so it stays fixed while the
                // other two flicker.
                Vector3 e = point + new Vector3(0.028f, 0.018f, 0.070f);
                Vector3 f = point + new Vector3(-0.032f, -0.016f, -0.060f);

                NativeFunction.Natives.DRAW_LINE(
                    a.X, a.Y, a.Z,
                    b.X, b.Y, b.Z,
                    (byte)95, (byte)170, (byte)255, (byte)230);

                NativeFunction.Natives.DRAW_LINE(
                    c.X, c.Y, c.Z,
                    d.X, d.Y, d.Z,
                    (byte)120, (byte)195, (byte)255, (byte)215);

                NativeFunction.Natives.DRAW_LINE(
                    e.X, e.Y, e.Z,
                    f.X, f.Y, f.Z,
                    (byte)75, (byte)150, (byte)255, (byte)205);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both outputs are offsets relative to target.Position, not world points, so they follow
        /// the ped's root as it moves. The catch assigns both out parameters, so the method always
        /// returns with them set.
        /// </summary>
        private void SelectBarbHitPoints(Ped player, Ped target, out Vector3 leftOffset, out Vector3 rightOffset)
        {
            Vector3 bestPoint = GetBestTaserHitPoint(player, target);

            try
            {
                float spread = GetProbeSpread(player, target);

                // The two barbs sit either side of the chosen hit point along world X by the
                // spread, with a small vertical split of ±0.018 so they do not line up level.
                leftOffset = (bestPoint - target.Position) + new Vector3(-spread, 0f, 0.018f);
                rightOffset = (bestPoint - target.Position) + new Vector3(spread, 0f, -0.018f);

                // If either offset lies within 0.05 of the ped's root, the chosen point is treated
                // as unusable and replaced with offsets at about chest height, 0.82 and 0.78 above
                // the root.
                if (Distance(leftOffset, Vector3.Zero) < 0.05f || Distance(rightOffset, Vector3.Zero) < 0.05f)
                {
                    leftOffset = new Vector3(-spread, 0f, 0.82f);
                    rightOffset = new Vector3(spread, 0f, 0.78f);
                }
            }
            catch
            {
                // Uses the spread that GetProbeSpread returns when its own distance lookup fails.
                leftOffset = new Vector3(-0.055f, 0f, 0.82f);
                rightOffset = new Vector3(0.055f, 0f, 0.78f);
            }
        }

        private float GetProbeSpread(Ped player, Ped target)
        {
            // Keep a tight spread at close range, but spread probes
            // horizontally as the target gets farther away so the two
            // hits land at separate points.
            try
            {
                float distance = player.DistanceTo(target);
                // Worked values: at 0 m the spread is 0.070, at 5 m it is 0.070 + 0.09 = 0.160,
                // and at 10 m it would be 0.250 but is clamped to 0.210, so the spread is reached
                // at about 7.8 m and stays there beyond.
                float spread = 0.070f + (distance * 0.018f);
                if (spread < 0.070f) spread = 0.070f;
                if (spread > 0.210f) spread = 0.210f;
                return spread;
            }
            catch
            {
                // Fallback when the distance lookup throws; it lies inside the clamped range.
                return 0.085f;
            }
        }

        /// <summary>
        /// Returns a world-space point on the target. The lowest weighted score wins, and a ped
        /// with no reachable bones yields the 0.82 point above the root.
        /// </summary>
        private Vector3 GetBestTaserHitPoint(Ped player, Ped target)
        {
            try
            {
                Vector3 muzzle = GetTaserMuzzleApprox(player);
                Vector3 cameraDirection = GetGameplayCameraDirection();

                // Some ids appear twice. Scoring the same bone again gives the same score, and the
                // strict less-than test leaves the first result in place.
                int[] preferredBones = new int[]
                {
                    24818, 24818,
                    11816, 11816,
                    51826, 58271,
                    40269, 45509,
                    36864, 63931,
                    31086              // head is least preferred for a taser impact.
                };

                // Starting value and also the fallback passed to GetPedBonePoint. It is returned
                // as is only if no bone scores below float.MaxValue.
                Vector3 best = target.Position + new Vector3(0f, 0f, 0.82f);
                float bestScore = float.MaxValue;

                for (int i = 0; i < preferredBones.Length; i++)
                {
                    // Each bone's lookup falls back to the current best point, so a failed lookup
                    // scores the same as the point already held.
                    Vector3 p = GetPedBonePoint(target, preferredBones[i], best);

                    // Distance from current aim ray matters most. This keeps taser
                    // probes from snapping to a weird far body part when you aim
                    // through the chest/ribcage area.
                    float score = DistancePointToRay(p, muzzle, cameraDirection);

                    // Lightly prefer torso and limb areas over head.
                    if (preferredBones[i] == 24818 || preferredBones[i] == 11816) score *= 0.72f;
                    else if (preferredBones[i] == 51826 || preferredBones[i] == 58271) score *= 0.88f;
                    else if (preferredBones[i] == 31086) score *= 1.35f;

                    // Weights are applied before comparing. For example, a bone weighted 0.72 at
                    // 0.30 from the ray scores 0.216 and beats id 31086 at 0.20, which scores
                    // 0.27.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = p;
                    }
                }

                return best;
            }
            catch
            {
                return target.Position + new Vector3(0f, 0f, 0.82f);
            }
        }

        /// <summary>
        /// Returns Vector3.Zero when the left barb is not live. Callers use that value to mean
        /// there is no point.
        /// </summary>
        private Vector3 GetLeftBarbWorldPoint()
        {
            if (IsProbeLive(_leftBarbAttached, _leftBarbTarget))
            {
                return GetProbeWorldPoint(_leftBarbTarget, _leftBarbOffset, _leftBarbBoneId, _leftBarbBoneOffset);
            }

            return Vector3.Zero;
        }

        private Vector3 GetRightBarbWorldPoint()
        {
            if (IsProbeLive(_rightBarbAttached, _rightBarbTarget))
            {
                return GetProbeWorldPoint(_rightBarbTarget, _rightBarbOffset, _rightBarbBoneId, _rightBarbBoneOffset);
            }

            return Vector3.Zero;
        }

        /// <summary>
        /// A boneId of 0 means the barb is stored only as an offset from the ped's root. Any other
        /// id means it follows that bone, with boneOffset added to the bone's world position.
        /// </summary>
        private static Vector3 GetProbeWorldPoint(Ped target, Vector3 rootOffset, int boneId, Vector3 boneOffset)
        {
            if (!SafeEntity.Exists(target))
            {
                return Vector3.Zero;
            }

            try
            {
                if (boneId != 0)
                {
                    // If the bone lookup throws, the root-plus-offset point stands in for the bone
                    // point, and boneOffset is still added.
                    Vector3 boneFallback = target.Position + rootOffset;
                    Vector3 bonePoint = GetPedBonePoint(target, boneId, boneFallback);
                    return bonePoint + boneOffset;
                }
            }
            catch
            {
            }

            // Reached when boneId is 0 or the bone branch threw outside GetPedBonePoint's own
            // handling.
            try
            {
                return target.Position + rootOffset;
            }
            catch
            {
                return Vector3.Zero;
            }
        }

        /// <summary>
        /// Draws a probe point at each live barb. The liveness checks come first, so the
        /// Vector3.Zero returned for a missing barb is never drawn.
        /// </summary>
        private void DrawReactivatePulse()
        {
            try
            {
                if (IsProbeLive(_leftBarbAttached, _leftBarbTarget))
                {
                    DrawProbePoint(GetLeftBarbWorldPoint(), true);
                }

                if (IsProbeLive(_rightBarbAttached, _rightBarbTarget))
                {
                    DrawProbePoint(GetRightBarbWorldPoint(), true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Estimates the weapon tip position. Each branch tries sources in a set order, and the
        /// last resort is the ped's root plus 0.82, or the world origin if the player no longer
        /// exists, so the method never throws out of the camera-position calls.
        /// </summary>
        private static Vector3 GetTaserMuzzleApprox(Ped player)
        {
            Vector3 forward = GetGameplayCameraDirection();
            Vector3 right = GetGameplayCameraRightVector();
            Vector3 up = GetGameplayCameraUpVector();

            Vector3 muzzle;
            // First person puts the weapon near the camera, so camera-relative offsets come first:
            // 0.54 forward, 0.082 right and 0.112 down.
            if (IsFirstPersonCamera())
            {
                try
                {
                    Vector3 cameraPosition = GetGameplayCameraPosition();
                    muzzle = cameraPosition + (forward * 0.54f) + (right * 0.082f) - (up * 0.112f);
                }
                catch
                {
                    if (SafeEntity.Exists(player))
                    {
                        try
                        {
                            // Position of bone 57005 with a local offset, pushed a little further
                            // along the camera's forward and right axes to reach past the hand
                            // toward the tip.
                            Vector3 handHint = NativeFunction.Natives.GET_PED_BONE_COORDS<Vector3>(
                                player,
                                57005,
                                0.075f,
                                0.030f,
                                -0.034f);

                            muzzle = handHint + (forward * 0.115f) + (right * 0.075f) - (up * 0.010f);
                        }
                        catch
                        {
                            try
                            {
                                Vector3 pos = GetGameplayCameraPosition();
                                // Camera-relative estimate with wider right and down offsets than
                                // the first-person case.
                                muzzle = pos + (forward * 0.46f) + (right * 0.165f) - (up * 0.140f);
                            }
                            catch
                            {
                                if (SafeEntity.Exists(player))
                                {
                                    muzzle = player.Position + new Vector3(0f, 0f, 0.82f);
                                }
                                else
                                {
                                    muzzle = new Vector3(0f, 0f, 0f);
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            Vector3 pos = GetGameplayCameraPosition();
                            muzzle = pos + (forward * 0.46f) + (right * 0.165f) - (up * 0.140f);
                        }
                        catch
                        {
                            if (SafeEntity.Exists(player))
                            {
                                muzzle = player.Position + new Vector3(0f, 0f, 0.82f);
                            }
                            else
                            {
                                muzzle = new Vector3(0f, 0f, 0f);
                            }
                        }
                    }
                }
            }
            else
            {
                // Outside first person, the hand bone is tried before the camera, because the
                // camera sits behind the player.
                if (SafeEntity.Exists(player))
                {
                    try
                    {
                        Vector3 handHint = NativeFunction.Natives.GET_PED_BONE_COORDS<Vector3>(
                            player,
                            57005,
                            0.075f,
                            0.030f,
                            -0.034f);

                        muzzle = handHint + (forward * 0.115f) + (right * 0.075f) - (up * 0.010f);
                    }
                    catch
                    {
                        try
                        {
                            Vector3 pos = GetGameplayCameraPosition();
                            muzzle = pos + (forward * 0.46f) + (right * 0.165f) - (up * 0.140f);
                        }
                        catch
                        {
                            muzzle = player.Position + new Vector3(0f, 0f, 0.82f);
                        }
                    }
                }
                else
                {
                    try
                    {
                        Vector3 pos = GetGameplayCameraPosition();
                        muzzle = pos + (forward * 0.46f) + (right * 0.165f) - (up * 0.140f);
                    }
                    catch
                    {
                        if (SafeEntity.Exists(player))
                        {
                            muzzle = player.Position + new Vector3(0f, 0f, 0.82f);
                        }
                        else
                        {
                            muzzle = new Vector3(0f, 0f, 0f);
                        }
                    }
                }
            }
            return muzzle;
        }

        /// <summary>
        /// The upper probe's wire starts above and slightly left of the muzzle, and the lower one
        /// starts below and to the right. In first person the vertical gap is 0.015 each way, 0.030
        /// in total, compared with 0.020 in total in third person.
        /// </summary>
        private static Vector3 GetTaserProbeWireStart(Ped player, bool upperProbe)
        {
            try
            {
                Vector3 muzzle = GetTaserMuzzleApprox(player);
                Vector3 right = GetGameplayCameraRightVector();
                Vector3 up = GetGameplayCameraUpVector();

                float verticalSpread = IsFirstPersonCamera() ? 0.015f : 0.010f;
                float lateralSpread = IsFirstPersonCamera() ? 0.006f : 0.004f;

                return muzzle + (up * (upperProbe ? verticalSpread : -verticalSpread)) + (right * (upperProbe ? -lateralSpread : lateralSpread));
            }
            catch
            {
                // If the offset vectors fail, both wires start at the bare muzzle estimate.
                return GetTaserMuzzleApprox(player);
            }
        }

        /// <summary>
        /// The bone's world position with zero local offset. The caller's fallback is used only if
        /// the native call throws.
        /// </summary>
        private static Vector3 GetPedBonePoint(Ped ped, int bone, Vector3 fallback)
        {
            try
            {
                return NativeFunction.Natives.GET_PED_BONE_COORDS<Vector3>(
                    ped,
                    bone,
                    0f,
                    0f,
                    0f);
            }
            catch
            {
                return fallback;
            }
        }

        private static bool IsFirstPersonCamera()
        {
            try
            {
                // Treats follow-cam view mode 4 as first person. Any failure counts as not first
                // person, which selects the hand-bone path for the muzzle.
                return NativeFunction.Natives.GET_FOLLOW_PED_CAM_VIEW_MODE<int>() == 4;
            }
            catch
            {
                return false;
            }
        }

        private static Vector3 GetGameplayCameraDirection()
        {
            try
            {
                // Rotation order 2 is passed to the native. X is read as pitch and Z as yaw, both
                // in degrees.
                Vector3 rot = NativeFunction.Natives.GET_GAMEPLAY_CAM_ROT<Vector3>(2);
                float pitch = DegreesToRadians(rot.X);
                float yaw = DegreesToRadians(rot.Z);
                float cosPitch = (float)Math.Cos(pitch);

                // Unit vector built from yaw and pitch. For example, yaw 0 and pitch 0 gives (0,
                // 1, 0), yaw 90 gives (-1, 0, 0), and pitch 90 gives (0, 0, 1).
                return new Vector3(
                    (float)(-Math.Sin(yaw) * cosPitch),
                    (float)(Math.Cos(yaw) * cosPitch),
                    (float)Math.Sin(pitch));
            }
            catch
            {
                // World +Y, which matches the result for zero yaw and zero pitch.
                return new Vector3(0f, 1f, 0f);
            }
        }
    }
}
