/*
 * Works out where the two darts of a taser shot land and which peds they stick to, using a simple
 * body model of capsules and spheres built around each ped's bone positions. TraceProbePath scans
 * every live ped outside a vehicle along one dart's ray and keeps the nearest body hit. The other
 * methods then adjust the DualProbeShotResult that is passed around by ref: they re-catch missed
 * darts on the aimed ped with a wider silhouette, fill in missing darts, or look for a second ped
 * for a split shot. Every attachment stores an offset from the ped position and, where found, the
 * nearest listed bone with an offset from that bone. A final chance roll, capped by range, decides
 * whether the shot works. Almost every method catches its own exceptions and returns a neutral
 * default, so callers never see a throw.
 */
using System;
using Rage;
using PatrolSuite.Core;
using PatrolSuite.Utilities;

namespace PatrolSuite.Tools
{
    public sealed partial class SmartTaserService
    {
        /// <summary>
        /// Builds the up axis for spreading darts as the cross product of the shot direction and
        /// the right vector. When the two are nearly parallel the product has length 0.001 or less,
        /// so the gameplay camera's up vector is used instead.
        /// </summary>
        private static Vector3 GetProjectileSpreadUpVector(Vector3 projectileDirection, Vector3 right)
        {
            try
            {
                Vector3 clearUp = Cross(projectileDirection, right);
                if (Length(clearUp) > 0.001f) return Normalize(clearUp);
            }
            catch { }

            return GetGameplayCameraUpVector();
        }

        /// <summary>
        /// Gives the distance used to scale spread: the distance from the muzzle to the aimed ped's
        /// best taser point, clamped to 1..ProbeMaxRange. When there is no aimed ped, or anything
        /// throws, it falls back to a fixed 7 m.
        /// </summary>
        private float GetProjectileReferenceDistance(Ped player, Vector3 start, Vector3 direction)
        {
            try
            {
                Ped aimed = GetCurrentAimedPed();
                if (SafeEntity.Exists(aimed)) return ClampFloat(Distance(start, GetBestTaserHitPoint(player, aimed)), 1f, ProbeMaxRange);
            }
            catch { }

            return 7f;
        }

        /// <summary>
        /// Gives a second chance to darts that missed the aimed ped. Each dart not yet on that ped
        /// is re-cast along its own direction against a silhouette widened by
        /// ProbeHandFootCapsuleRadius. A catch replaces that side of the result, and a dart that is
        /// already on the ped is left alone.
        /// </summary>
        private void ImproveAimedTargetProbePair(
            Ped player,
            Vector3 start,
            Vector3 centerDirection,
            Vector3 leftDirection,
            Vector3 rightDirection,
            ref DualProbeShotResult result)
        {
            try
            {
                Ped aimed = GetCurrentAimedPed();
                // Peds that are dead or inside a vehicle are never caught this way, and neither is
                // an aim that IsAimedShotPlausible rejects.
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(aimed) || aimed.IsDead || IsPedInAnyVehicle(aimed)) return;
                if (!IsAimedShotPlausible(player, aimed, start, centerDirection)) return;
                // When either dart already sits on another ped, the shot is treated as a
                // deliberate split and nothing is changed. So from here on, any dart that is not
                // on the aimed ped is unattached or its target no longer exists.
                if (IsAnyProbeOnNonAimedTarget(result, aimed)) return;

                bool leftHit = IsProbeOnTarget(result.Left, aimed);
                bool rightHit = IsProbeOnTarget(result.Right, aimed);

                if (!leftHit)
                {
                    ProbeAttachment catchLeft;
                    if (TryProbeCatchAimedTarget(aimed, start, leftDirection, ProbeHandFootCapsuleRadius, out catchLeft))
                    {
                        result.Left = catchLeft;
                        leftHit = true;
                    }
                }

                if (!rightHit)
                {
                    ProbeAttachment catchRight;
                    if (TryProbeCatchAimedTarget(aimed, start, rightDirection, ProbeHandFootCapsuleRadius, out catchRight))
                    {
                        result.Right = catchRight;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True only when the dart is attached and its recorded target is the very same existing
        /// Ped instance as the one given, compared by reference.
        /// </summary>
        private static bool IsProbeOnTarget(ProbeAttachment probe, Ped target)
        {
            return probe.Attached && SafeEntity.Exists(probe.Target) && SafeEntity.Exists(target) && ReferenceEquals(probe.Target, target);
        }

        /// <summary>
        /// Detects a split shot: an attached dart whose existing target is a different Ped instance
        /// from the aimed one. Left is checked before right, and a throw counts as no split.
        /// </summary>
        private static bool IsAnyProbeOnNonAimedTarget(DualProbeShotResult result, Ped aimedPed)
        {
            try
            {
                if (result.Left.Attached && SafeEntity.Exists(result.Left.Target) && !ReferenceEquals(result.Left.Target, aimedPed)) return true;
                if (result.Right.Attached && SafeEntity.Exists(result.Right.Target) && !ReferenceEquals(result.Right.Target, aimedPed)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Casts one dart from just ahead of the muzzle (0.025 m) out to ProbeMaxRange, against one
        /// given ped only, using the expanded body model. It returns true only when a hit is found
        /// and CreateProbeAttachmentFromHit accepts the target, so a dead ped gives false even on a
        /// geometric hit. The out attachment is always assigned, and is empty on failure.
        /// </summary>
        private bool TryProbeCatchAimedTarget(Ped target, Vector3 start, Vector3 direction, float extraSilhouetteRadius, out ProbeAttachment attachment)
        {
            attachment = new ProbeAttachment();
            try
            {
                direction = Normalize(direction);
                // A direction that is near zero length after normalising cannot define a ray, so
                // the dart is rejected.
                if (Length(direction) <= 0.001f) return false;

                Vector3 segmentStart = start + direction * 0.025f;
                Vector3 segmentEnd = start + direction * ProbeMaxRange;

                Vector3 hit;
                float score;
                if (!TryFindProjectileBodyHitExpanded(target, segmentStart, segmentEnd, extraSilhouetteRadius, out hit, out score))
                {
                    return false;
                }

                attachment = CreateProbeAttachmentFromHit(target, hit);
                return attachment.Attached;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a world hit point into an attachment. The Offset is taken from the ped position,
        /// and bone data is filled in afterwards. Offset has to be set before
        /// SetProbeAttachmentBoneData runs, because that method uses Position + Offset. A missing
        /// or dead target gives an unattached default.
        /// </summary>
        private ProbeAttachment CreateProbeAttachmentFromHit(Ped target, Vector3 hitPoint)
        {
            ProbeAttachment attachment = new ProbeAttachment();

            try
            {
                if (!SafeEntity.Exists(target) || target.IsDead) return attachment;

                attachment.Attached = true;
                attachment.Target = target;
                attachment.WorldPoint = hitPoint;
                attachment.Offset = hitPoint - target.Position;
                SetProbeAttachmentBoneData(target, hitPoint, ref attachment);
            }
            catch { }

            return attachment;
        }

        /// <summary>
        /// A more forgiving copy of TryFindProjectileBodyHit, used when re-catching darts on the
        /// aimed ped. Its base radii are larger and its per-part penalties smaller, extraRadius
        /// (floored at zero) is added on top of the distance-based dart radius, and it has no
        /// separate head sphere. The score is the dart-to-part distance plus that part's penalty,
        /// and the lowest score wins.
        /// </summary>
        private bool TryFindProjectileBodyHitExpanded(Ped ped, Vector3 segmentStart, Vector3 segmentEnd, float extraRadius, out Vector3 hitPoint, out float score)
        {
            hitPoint = Vector3.Zero;
            score = float.MaxValue;

            try
            {
                if (!SafeEntity.Exists(ped)) return false;

                // The root is 0.82 m above the ped position. Each bone lookup is paired with a
                // position estimated from the root or from an already resolved point, for example
                // the hands from the upper arms and the feet from the thighs, so the order of
                // these lines matters.
                Vector3 root = ped.Position + new Vector3(0f, 0f, 0.82f);
                Vector3 spine2 = GetPedBonePoint(ped, 24818, root + new Vector3(0f, 0f, 0.10f));
                Vector3 pelvis = GetPedBonePoint(ped, 11816, root - new Vector3(0f, 0f, 0.22f));
                Vector3 head = GetPedBonePoint(ped, 31086, root + new Vector3(0f, 0f, 0.54f));
                Vector3 leftUpperArm = GetPedBonePoint(ped, 40269, spine2);
                Vector3 rightUpperArm = GetPedBonePoint(ped, 45509, spine2);
                Vector3 leftHand = GetPedBonePoint(ped, 28252, leftUpperArm);
                Vector3 rightHand = GetPedBonePoint(ped, 61163, rightUpperArm);
                Vector3 leftThigh = GetPedBonePoint(ped, 51826, pelvis);
                Vector3 rightThigh = GetPedBonePoint(ped, 58271, pelvis);
                Vector3 leftFoot = GetPedBonePoint(ped, 36864, leftThigh);
                Vector3 rightFoot = GetPedBonePoint(ped, 63931, rightThigh);
                float pedDistance = Distance(segmentStart, ped.Position);
                float dartRadius = GetProbeDartHitboxRadius(pedDistance);
                float expansion = dartRadius + Math.Max(0f, extraRadius);

                Vector3 bestPoint = Vector3.Zero;
                float bestScore = float.MaxValue;

                // Torso shapes carry the smallest penalties, so the torso wins over a limb when
                // both are within range. For example, a torso distance of 0.20 scores 0.20, while
                // an upper-arm distance of 0.10 scores 0.10 + 0.13 = 0.23.
                CheckProbeCapsule(segmentStart, segmentEnd, pelvis, spine2, 0.365f + expansion, 0f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, spine2, head, 0.245f + expansion, 0.08f, ref bestPoint, ref bestScore);
                CheckProbeSphere(segmentStart, segmentEnd, spine2, 0.405f + expansion, 0.020f, ref bestPoint, ref bestScore);
                CheckProbeSphere(segmentStart, segmentEnd, pelvis, 0.355f + expansion, 0.05f, ref bestPoint, ref bestScore);

                CheckProbeCapsule(segmentStart, segmentEnd, spine2, leftUpperArm, 0.165f + expansion, 0.13f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, spine2, rightUpperArm, 0.165f + expansion, 0.13f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, leftUpperArm, leftHand, ProbeLimbCapsuleRadius + expansion, 0.170f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, rightUpperArm, rightHand, ProbeLimbCapsuleRadius + expansion, 0.170f, ref bestPoint, ref bestScore);

                CheckProbeCapsule(segmentStart, segmentEnd, pelvis, leftThigh, 0.19f + expansion, 0.12f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, pelvis, rightThigh, 0.19f + expansion, 0.12f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, leftThigh, leftFoot, 0.16f + expansion, 0.16f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, rightThigh, rightFoot, 0.16f + expansion, 0.16f, ref bestPoint, ref bestScore);

                // bestScore stays at float.MaxValue only when no shape was within its radius. That
                // is how a miss is told apart from a hit.
                if (bestScore < float.MaxValue)
                {
                    hitPoint = bestPoint;
                    score = bestScore;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns a uniform value in [min, max). Reversed bounds are swapped first, so (1.2, 0.8)
        /// behaves like (0.8, 1.2). It returns 1.0 if the random source throws.
        /// </summary>
        private float RandomSpreadScale(float min, float max)
        {
            try
            {
                if (max < min)
                {
                    float tmp = min;
                    min = max;
                    max = tmp;
                }

                return (float)(min + _random.NextDouble() * (max - min));
            }
            catch
            {
                return 1.0f;
            }
        }

        /// <summary>
        /// Picks a magnitude in the given range and then flips its sign with even odds. For
        /// example, (0.5, 1.0) can give 0.7 or -0.7.
        /// </summary>
        private float RandomSignedSpreadScale(float minMagnitude, float maxMagnitude)
        {
            float value = RandomSpreadScale(minMagnitude, maxMagnitude);
            return _random.Next(0, 2) == 0 ? -value : value;
        }

        /// <summary>
        /// Finds where a dart ray ends: it line-traces everything from start out to ProbeMaxRange,
        /// leaving out the player's own entity. It returns the first hit position, or the
        /// full-range end point when nothing is hit or the trace throws.
        /// </summary>
        private Vector3 ResolveProbeWorldPoint(Ped player, Vector3 start, Vector3 direction)
        {
            try
            {
                direction = Normalize(direction);
                Vector3 target = start + direction * ProbeMaxRange;

                HitResult hit = World.TraceLine(
                    start,
                    target,
                    TraceFlags.IntersectEverything,
                    new Entity[] { player }
                );

                return hit.Hit ? hit.HitPosition : target;
            }
            catch
            {
                return start + Normalize(direction) * ProbeMaxRange;
            }
        }

        /// <summary>
        /// Turns a lateral dart spread in metres into an angle, for small angles, by dividing by
        /// the distance. The distance is floored at 1 m so close shots do not blow up. The spread
        /// in metres grows with distance and is clamped, and the resulting angle is held between
        /// 0.006 and ProbeDirectionSpread.
        /// </summary>
        private float GetProbeAngularSpread(float distance)
        {
            try
            {
                if (distance < 1.0f) distance = 1.0f;
                float meters = ProbeCloseSpreadMeters + distance * ProbeDistanceSpreadMeters;
                meters = ClampFloat(meters, ProbeCloseSpreadMeters, ProbeMaxSpreadMeters);
                return ClampFloat(meters / distance, 0.006f, ProbeDirectionSpread);
            }
            catch { return ProbeDirectionSpread; }
        }

        /// <summary>
        /// Works like GetProbeAngularSpread, but with fixed vertical constants. For example, at 10
        /// m the spread is 0.065 + 0.26 = 0.325 m, giving 0.0325. At 30 m the spread of 0.845 m is
        /// clamped to 0.72 m, giving 0.024. Both results are then held between 0.010 and
        /// ProbeVerticalSpread.
        /// </summary>
        private float GetProbeVerticalAngularSpread(float distance)
        {
            try
            {
                if (distance < 1.0f) distance = 1.0f;
                float meters = 0.065f + distance * 0.026f;
                meters = ClampFloat(meters, 0.065f, 0.72f);
                return ClampFloat(meters / distance, 0.010f, ProbeVerticalSpread);
            }
            catch { return ProbeVerticalSpread; }
        }

        /// <summary>
        /// Completes a two-dart shot around the aimed ped, taking the current aimed ped when none
        /// is passed. It only acts when the aim passes IsAimedShotPlausible. The attachments it
        /// adds are synthetic, made by CreateProbeAttachmentForTarget rather than by a cast.
        /// </summary>
        private void RefineDualProbeAttachments(Ped player, Ped aimedPed, Vector3 start, Vector3 direction, Vector3 right, ref DualProbeShotResult result)
        {
            try
            {
                if (!SafeEntity.Exists(player)) return;
                if (!SafeEntity.Exists(aimedPed)) aimedPed = GetCurrentAimedPed();
                if (!SafeEntity.Exists(aimedPed)) return;
                if (!IsAimedShotPlausible(player, aimedPed, start, direction)) return;

                bool leftHitsAimed = result.Left.Attached && SafeEntity.Exists(result.Left.Target) && ReferenceEquals(result.Left.Target, aimedPed);
                bool rightHitsAimed = result.Right.Attached && SafeEntity.Exists(result.Right.Target) && ReferenceEquals(result.Right.Target, aimedPed);
                // A split means at least one dart is attached to an existing ped other than the
                // aimed one.
                bool hasSplit =
                    (result.Left.Attached && SafeEntity.Exists(result.Left.Target) && !ReferenceEquals(result.Left.Target, aimedPed)) ||
                    (result.Right.Attached && SafeEntity.Exists(result.Right.Target) && !ReferenceEquals(result.Right.Target, aimedPed));

                // With no split, each unattached dart is placed on the aimed ped, so a single hit
                // or a full miss can become two darts on that ped.
                if (!hasSplit)
                {
                    if (!result.Left.Attached)
                    {
                        result.Left = CreateProbeAttachmentForTarget(player, aimedPed, true);
                        leftHitsAimed = result.Left.Attached;
                    }
                    if (!result.Right.Attached)
                    {
                        result.Right = CreateProbeAttachmentForTarget(player, aimedPed, false);
                        rightHitsAimed = result.Right.Attached;
                    }
                }
                else
                {
                    // With a split, only the missing partner of a dart that is already on the
                    // aimed ped is filled in. A dart on another ped is never moved.
                    if (leftHitsAimed && !result.Right.Attached) result.Right = CreateProbeAttachmentForTarget(player, aimedPed, false);
                    else if (rightHitsAimed && !result.Left.Attached) result.Left = CreateProbeAttachmentForTarget(player, aimedPed, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Picks the ped that best matches the aim ray. Candidates must be alive, outside any
        /// vehicle, not the player, within maxRange of the player, and 0.35..maxRange along the
        /// ray. Their best taser point must also lie inside a lateral radius that grows by 0.018
        /// per metre from baseRadius up to 1.35. Returns null when there is no candidate or on
        /// error.
        /// </summary>
        private Ped FindBestPedNearAimRay(Ped player, Vector3 start, Vector3 direction, float maxRange, float baseRadius)
        {
            try
            {
                Ped best = null;
                float bestScore = float.MaxValue;
                Ped[] peds = World.GetAllPeds();

                foreach (Ped ped in peds)
                {
                    if (!SafeEntity.Exists(ped) || ReferenceEquals(ped, player) || ped.IsDead || IsPedInAnyVehicle(ped)) continue;

                    float playerDistance = player.DistanceTo(ped);
                    if (playerDistance > maxRange) continue;

                    Vector3 point = GetBestTaserHitPoint(player, ped);
                    float along;
                    float lateral = DistancePointToRayWithProjection(point, start, direction, out along);

                    if (along < 0.35f || along > maxRange) continue;

                    float allowedRadius = ClampFloat(baseRadius + playerDistance * 0.018f, baseRadius, 1.35f);
                    if (lateral > allowedRadius) continue;

                    // Lateral miss costs five times as much as depth. For example, a ped 8 m along
                    // and 0.2 m off scores 9.0, which beats one 6 m along and 0.7 m off, which
                    // scores 9.5.
                    float score = along + lateral * 5.0f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = ped;
                    }
                }

                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for a second ped that the given dart (left or right) could hit while the other
        /// dart stays on the anchor. The anchor, the player and any ped already holding a dart are
        /// excluded. Candidates must be within the split radius of the anchor, which grows with the
        /// anchor's distance, and within ProbeMaxRange of the player.
        /// </summary>
        private Ped FindSplitProbeTarget(Ped player, Ped anchor, Vector3 start, Vector3 direction, Vector3 right, bool leftProbe, DualProbeShotResult current)
        {
            try
            {
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(anchor)) return null;

                Ped best = null;
                float bestScore = float.MaxValue;
                float anchorDistance = player.DistanceTo(anchor);
                float splitRadius = ClampFloat(ProbeSplitBaseRadius + anchorDistance * ProbeSplitDistanceScale, ProbeSplitBaseRadius, ProbeSplitMaxRadius);
                float spread = GetProbeAngularSpread(anchorDistance);
                float verticalSpread = GetProbeVerticalAngularSpread(anchorDistance);
                Vector3 gameplayUp = GetGameplayCameraUpVector();
                // The dart's lane is the aim direction pushed sideways by the horizontal spread
                // and tilted by the vertical spread in opposite senses. The left lane goes against
                // right and up; the right lane goes with right and down.
                Vector3 laneDirection = leftProbe ? Normalize(direction - right * spread + gameplayUp * verticalSpread) : Normalize(direction + right * spread - gameplayUp * verticalSpread);
                Ped[] peds = World.GetAllPeds();

                foreach (Ped ped in peds)
                {
                    if (!SafeEntity.Exists(ped) || ReferenceEquals(ped, player) || ReferenceEquals(ped, anchor) || ped.IsDead || IsPedInAnyVehicle(ped)) continue;
                    if ((current.Left.Attached && SafeEntity.Exists(current.Left.Target) && ReferenceEquals(current.Left.Target, ped)) ||
                        (current.Right.Attached && SafeEntity.Exists(current.Right.Target) && ReferenceEquals(current.Right.Target, ped)))
                    {
                        continue;
                    }

                    float playerDistance = player.DistanceTo(ped);
                    if (playerDistance > ProbeMaxRange) continue;

                    float anchorPedDistance = anchor.DistanceTo(ped);
                    if (anchorPedDistance > splitRadius) continue;

                    Vector3 hit;
                    float along;
                    float lateral;
                    if (!TryFindProbeHitPointOnPed(ped, start, laneDirection, out hit, out along, out lateral)) continue;
                    if (along < 0.35f || along > ProbeMaxRange) continue;

                    // The lane window grows with the candidate's distance from the player and is
                    // clamped between ProbeLaneBaseWindow and ProbeLaneMaxWindow.
                    float allowedLane = ClampFloat(ProbeLaneBaseWindow + playerDistance * ProbeLaneDistanceScale, ProbeLaneBaseWindow, ProbeLaneMaxWindow);
                    if (lateral > allowedLane) continue;

                    Vector3 side = ped.Position - anchor.Position;
                    float sideValue = Dot(side, right);
                    // A candidate on the dart's own side of the anchor, beyond a 0.08 m dead zone
                    // measured along right, gets no penalty; any other candidate gets 0.55. For
                    // example, for the right dart, a ped 0.5 m to the anchor's right gives a
                    // sideValue of 0.5 and no penalty.
                    float wrongSidePenalty = (leftProbe && sideValue < -0.08f) || (!leftProbe && sideValue > 0.08f) ? 0.0f : 0.55f;

                    // Lateral error is weighted by 1.30, anchor proximity by 0.22 per metre, and
                    // depth only slightly at 0.03 per metre.
                    float score = lateral * 1.30f + anchorPedDistance * 0.22f + along * 0.03f + wrongSidePenalty;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = ped;
                    }
                }

                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first existing target, with the left dart taking precedence over the right,
        /// or null when neither dart is on an existing ped.
        /// </summary>
        private Ped GetFirstAttachedTarget(DualProbeShotResult result)
        {
            if (result.Left.Attached && SafeEntity.Exists(result.Left.Target)) return result.Left.Target;
            if (result.Right.Attached && SafeEntity.Exists(result.Right.Target)) return result.Right.Target;
            return null;
        }

        /// <summary>
        /// Checks whether the aim ray really points at the target. The target must be alive,
        /// outside any vehicle, within ProbeMaxRange, and 0.25 m or more along the ray. Its best
        /// taser point must also lie within a lateral tolerance of 0.025 per metre of distance,
        /// clamped to 0.55..1.05. For example, at 10 m the tolerance is 0.55, at 30 m it is 0.75,
        /// and at 50 m it is capped at 1.05.
        /// </summary>
        private bool IsAimedShotPlausible(Ped player, Ped target, Vector3 start, Vector3 direction)
        {
            try
            {
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(target) || target.IsDead || IsPedInAnyVehicle(target)) return false;
                float playerDistance = player.DistanceTo(target);
                if (playerDistance > ProbeMaxRange) return false;

                Vector3 point = GetBestTaserHitPoint(player, target);
                float along;
                float lateral = DistancePointToRayWithProjection(point, start, direction, out along);
                if (along < 0.25f || along > ProbeMaxRange) return false;

                float allowed = ClampFloat(0.0f + playerDistance * 0.025f, 0.55f, 1.05f);
                return lateral <= allowed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Records the nearest listed bone and the hit's offset from that bone. A bone id of 0
        /// means no bone was found, and the attachment then keeps only its position-based Offset.
        /// Any failure resets BoneId and BoneOffset.
        /// </summary>
        private static void SetProbeAttachmentBoneData(Ped target, Vector3 worldPoint, ref ProbeAttachment attachment)
        {
            try
            {
                if (!SafeEntity.Exists(target)) return;
                int boneId = GetClosestProbeAttachmentBone(target, worldPoint);
                if (boneId == 0) return;

                // The value paired with the bone lookup is built from attachment.Offset, so
                // callers must set Offset before calling this.
                Vector3 bonePosition = GetPedBonePoint(target, boneId, target.Position + attachment.Offset);
                attachment.BoneId = boneId;
                attachment.BoneOffset = worldPoint - bonePosition;
            }
            catch
            {
                attachment.BoneId = 0;
                attachment.BoneOffset = Vector3.Zero;
            }
        }

        /// <summary>
        /// Scans a fixed list of 11 bone ids and returns the one whose point is nearest to
        /// worldPoint. Ties keep the bone that comes earlier in the list, and any failure gives 0.
        /// </summary>
        private static int GetClosestProbeAttachmentBone(Ped target, Vector3 worldPoint)
        {
            try
            {
                int[] bones = new int[]
                {
                    24818,
                    11816,
                    51826,
                    58271,
                    36864,
                    63931,
                    40269,
                    45509,
                    28252,
                    61163,
                    31086
                };

                int best = 0;
                float bestDistance = float.MaxValue;
                // Every lookup here is paired with the same root point, 0.82 m above the ped
                // position.
                Vector3 root = target.Position + new Vector3(0f, 0f, 0.82f);

                for (int i = 0; i < bones.Length; i++)
                {
                    Vector3 bonePosition = GetPedBonePoint(target, bones[i], root);
                    float distance = Distance(bonePosition, worldPoint);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = bones[i];
                    }
                }

                return best;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Places a synthetic dart on the target's best taser point without any ray cast. The left
        /// dart is shifted by -spread along world X and up 0.030 m; the right dart by +spread along
        /// X and down 0.030 m. For example, a spread of 0.12 puts the left dart at X -0.12, Z +0.03
        /// from the best point. A missing or dead ped gives an unattached default.
        /// </summary>
        private ProbeAttachment CreateProbeAttachmentForTarget(Ped player, Ped target, bool leftProbe)
        {
            ProbeAttachment attachment = new ProbeAttachment();

            try
            {
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(target) || target.IsDead) return attachment;

                Vector3 bestPoint = GetBestTaserHitPoint(player, target);
                float spread = GetProbeSpread(player, target);
                Vector3 offset = bestPoint - target.Position;
                offset.X += leftProbe ? -spread : spread;
                offset.Z += leftProbe ? 0.030f : -0.030f;

                attachment.Attached = true;
                attachment.Target = target;
                attachment.Offset = offset;
                attachment.WorldPoint = target.Position + offset;
                SetProbeAttachmentBoneData(target, attachment.WorldPoint, ref attachment);
            }
            catch { }

            return attachment;
        }

        /// <summary>
        /// Fills in both missing darts on the aimed ped when the aim ray passes within a tolerance
        /// of its best taser point. The tolerance is 0.020 per metre of distance, clamped to
        /// 0.45..1.05; for example, 20 m gives 0.40, raised to 0.45. A dart that is already
        /// attached, even to another ped, is kept.
        /// </summary>
        private void BackfillMissingProbesFromAimedPed(Ped player, Ped aimedPed, Vector3 start, Vector3 direction, ref DualProbeShotResult result)
        {
            try
            {
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(aimedPed) || aimedPed.IsDead || IsPedInAnyVehicle(aimedPed)) return;
                float playerDistance = player.DistanceTo(aimedPed);
                if (playerDistance > ProbeMaxRange) return;

                Vector3 targetPoint = GetBestTaserHitPoint(player, aimedPed);
                float lateral = DistancePointToRay(targetPoint, start, direction);
                float allowed = ClampFloat(0.0f + playerDistance * 0.020f, 0.45f, 1.05f);
                if (lateral > allowed) return;

                if (!result.Left.Attached) result.Left = CreateBackfilledProbeAttachment(player, aimedPed, true);
                if (!result.Right.Attached) result.Right = CreateBackfilledProbeAttachment(player, aimedPed, false);
            }
            catch { }
        }

        /// <summary>
        /// Works the same as CreateProbeAttachmentForTarget, except that the darts are separated
        /// vertically by ±0.018 m instead of ±0.030 m.
        /// </summary>
        private ProbeAttachment CreateBackfilledProbeAttachment(Ped player, Ped target, bool leftProbe)
        {
            ProbeAttachment attachment = new ProbeAttachment();
            try
            {
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(target) || target.IsDead) return attachment;

                Vector3 bestPoint = GetBestTaserHitPoint(player, target);
                float spread = GetProbeSpread(player, target);
                Vector3 offset = bestPoint - target.Position;
                offset.X += leftProbe ? -spread : spread;
                offset.Z += leftProbe ? 0.018f : -0.018f;

                attachment.Attached = true;
                attachment.Target = target;
                attachment.Offset = offset;
                attachment.WorldPoint = target.Position + offset;
                SetProbeAttachmentBoneData(target, attachment.WorldPoint, ref attachment);
            }
            catch { }
            return attachment;
        }

        /// <summary>
        /// Rolls whether the shot takes effect. The configured base percentage is clamped to
        /// 1..100. When the reference ped is more than 7.5 m away, the chance is capped by
        /// CalculateRangeSuccessChance, so range can only lower it. For example, a base of 85 with
        /// a range chance of 60 passes on rolls 1..60. With no reference target, or on error, the
        /// shot passes.
        /// </summary>
        private bool DualProbeShotPassesRangeEffectiveness(Ped player, DualProbeShotResult result)
        {
            try
            {
                Ped referenceTarget = GetEffectivenessReferenceTarget(player, result);
                if (!SafeEntity.Exists(referenceTarget)) return true;

                int configuredSuccess = _context.Config.PatrolTools.SmartTaserBaseSuccessPercent;
                if (configuredSuccess < 1) configuredSuccess = 1;
                if (configuredSuccess > 100) configuredSuccess = 100;

                float playerDistance = SafeEntity.Exists(player) ? player.DistanceTo(referenceTarget) : 0f;
                int shotChance = configuredSuccess;

                if (playerDistance > 7.5f)
                {
                    int rangeChance = CalculateRangeSuccessChance(player, referenceTarget);
                    if (rangeChance < shotChance) shotChance = rangeChance;
                }

                if (shotChance < 1) shotChance = 1;
                if (shotChance > 100) shotChance = 100;
                // The upper bound of Next is exclusive, so the roll runs from 1 to 100 inclusive,
                // and a chance of 100 always passes.
                int roll = _random.Next(1, 101);
                return roll <= shotChance;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the nearer of the two darts' existing targets. The left dart is taken first and
        /// the right replaces it only when strictly closer. If the player does not exist, both
        /// distances are 0, so the left target is kept.
        /// </summary>
        private Ped GetEffectivenessReferenceTarget(Ped player, DualProbeShotResult result)
        {
            try
            {
                Ped target = null;
                float targetDistance = float.MaxValue;

                if (result.Left.Attached && SafeEntity.Exists(result.Left.Target))
                {
                    target = result.Left.Target;
                    targetDistance = SafeEntity.Exists(player) ? player.DistanceTo(result.Left.Target) : 0f;
                }

                if (result.Right.Attached && SafeEntity.Exists(result.Right.Target))
                {
                    float rightDistance = SafeEntity.Exists(player) ? player.DistanceTo(result.Right.Target) : 0f;
                    if (!SafeEntity.Exists(target) || rightDistance < targetDistance)
                    {
                        target = result.Right.Target;
                    }
                }

                return target;
            }
            catch { return null; }
        }

        /// <summary>
        /// Follows one dart's ray and attaches it to the ped whose body is hit nearest the muzzle.
        /// The ray starts 0.025 m ahead of start and runs to ProbeMaxRange. A cheap lane test on
        /// each ped's root, 0.86 m up, comes before the full body model. If anything outside the
        /// per-ped distance fallback throws, an empty attachment is returned even if a hit was
        /// already recorded.
        /// </summary>
        private ProbeAttachment TraceProbePath(Ped player, Vector3 start, Vector3 direction)
        {
            ProbeAttachment attachment = new ProbeAttachment();
            float bestScore = float.MaxValue;
            float bestBodyScore = float.MaxValue;

            try
            {
                direction = Normalize(direction);
                if (Length(direction) <= 0.001f) return attachment;

                Vector3 fromWeapon = start + direction * 0.025f;
                Vector3 end = start + direction * ProbeMaxRange;
                Ped[] peds = World.GetAllPeds();

                foreach (Ped ped in peds)
                {
                    if (!SafeEntity.Exists(ped) || ReferenceEquals(ped, player) || ped.IsDead || IsPedInAnyVehicle(ped)) continue;

                    float playerDistance = 9999f;

                    try
                    {
                        playerDistance = player.DistanceTo(ped);
                    }
                    catch
                    {
                        playerDistance = Distance(start, ped.Position);
                    }

                    // Peds more than 34 m from the player are skipped. If the player distance
                    // cannot be read, the distance from the muzzle is used instead.
                    if (playerDistance > 34f) continue;

                    Vector3 root = ped.Position + new Vector3(0f, 0f, 0.86f);
                    float along;
                    float root2D = DistancePointToRayWithProjection(root, start, direction, out along);

                    if (along < 0.20f || along > ProbeMaxRange) continue;

                    // The root lane window widens by 0.03 per metre along the ray, from
                    // ProbeLaneBaseWindow up to 2.35 m.
                    float maxRoot2D = ClampFloat(ProbeLaneBaseWindow + along * 0.03f, ProbeLaneBaseWindow, 2.35f);
                    if (root2D > maxRoot2D) continue;

                    Vector3 hit;
                    float hitScore;
                    if (!TryFindProjectileBodyHit(ped, fromWeapon, end, out hit, out hitScore)) continue;

                    float hitAlong = Distance(start, hit);
                    if (hitAlong < 0.15f || hitAlong > ProbeMaxRange) continue;

                    // Hits within 0.045 m of the current nearest count as a tie, and the lower
                    // body score wins the tie. For example, an arm hit at 5.00 m scoring 0.18 is
                    // replaced by a torso hit at 5.03 m scoring 0.05, while a torso hit at 5.10 m
                    // is not. The result can depend on the order in which peds are listed.
                    if (hitAlong < bestScore - 0.045f || (Math.Abs(hitAlong - bestScore) <= 0.045f && hitScore < bestBodyScore))
                    {
                        bestScore = hitAlong;
                        bestBodyScore = hitScore;
                        attachment.Attached = true;
                        attachment.Target = ped;
                        attachment.WorldPoint = hit;
                        attachment.Offset = hit - ped.Position;
                        SetProbeAttachmentBoneData(ped, hit, ref attachment);
                    }
                }
            }
            catch
            {
                return new ProbeAttachment();
            }

            return attachment;
        }

        private static float GetVirtualProbeHitRadius(float distance)
        {
            return 0.0f;
        }

        /// <summary>
        /// Finds where a dart segment meets a ped, using capsules between bone points plus spheres
        /// at the spine, pelvis and head. Every radius is enlarged by the distance-based dart
        /// radius, which the head sphere receives at 70%. It returns the shape with the lowest
        /// distance-plus-penalty score. The torso has no penalty and the head sphere the highest
        /// (0.280), so a torso contact is preferred over a head contact at a similar distance.
        /// </summary>
        private bool TryFindProjectileBodyHit(Ped ped, Vector3 segmentStart, Vector3 segmentEnd, out Vector3 hitPoint, out float score)
        {
            hitPoint = Vector3.Zero;
            score = float.MaxValue;

            try
            {
                if (!SafeEntity.Exists(ped)) return false;

                Vector3 root = ped.Position + new Vector3(0f, 0f, 0.82f);
                Vector3 spine2 = GetPedBonePoint(ped, 24818, root + new Vector3(0f, 0f, 0.10f));
                Vector3 pelvis = GetPedBonePoint(ped, 11816, root - new Vector3(0f, 0f, 0.22f));
                Vector3 head = GetPedBonePoint(ped, 31086, root + new Vector3(0f, 0f, 0.54f));
                Vector3 leftUpperArm = GetPedBonePoint(ped, 40269, spine2);
                Vector3 rightUpperArm = GetPedBonePoint(ped, 45509, spine2);
                Vector3 leftHand = GetPedBonePoint(ped, 28252, leftUpperArm);
                Vector3 rightHand = GetPedBonePoint(ped, 61163, rightUpperArm);
                Vector3 leftThigh = GetPedBonePoint(ped, 51826, pelvis);
                Vector3 rightThigh = GetPedBonePoint(ped, 58271, pelvis);
                Vector3 leftFoot = GetPedBonePoint(ped, 36864, leftThigh);
                Vector3 rightFoot = GetPedBonePoint(ped, 63931, rightThigh);
                float pedDistance = Distance(segmentStart, ped.Position);
                float dartRadius = GetProbeDartHitboxRadius(pedDistance);

                Vector3 bestPoint = Vector3.Zero;
                float bestScore = float.MaxValue;

                CheckProbeCapsule(segmentStart, segmentEnd, pelvis, spine2, ProbeTorsoCapsuleRadius + dartRadius, 0.000f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, spine2, head, ProbeHeadCapsuleRadius + dartRadius, 0.100f, ref bestPoint, ref bestScore);
                CheckProbeSphere(segmentStart, segmentEnd, spine2, 0.305f + dartRadius, 0.030f, ref bestPoint, ref bestScore);
                CheckProbeSphere(segmentStart, segmentEnd, pelvis, 0.275f + dartRadius, 0.070f, ref bestPoint, ref bestScore);

                CheckProbeCapsule(segmentStart, segmentEnd, spine2, leftUpperArm, 0.115f + dartRadius, 0.160f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, spine2, rightUpperArm, 0.115f + dartRadius, 0.160f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, leftUpperArm, leftHand, ProbeHandFootCapsuleRadius + dartRadius, 0.200f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, rightUpperArm, rightHand, ProbeHandFootCapsuleRadius + dartRadius, 0.200f, ref bestPoint, ref bestScore);

                CheckProbeCapsule(segmentStart, segmentEnd, pelvis, leftThigh, 0.150f + dartRadius, 0.130f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, pelvis, rightThigh, 0.150f + dartRadius, 0.130f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, leftThigh, leftFoot, 0.125f + dartRadius, 0.170f, ref bestPoint, ref bestScore);
                CheckProbeCapsule(segmentStart, segmentEnd, rightThigh, rightFoot, 0.125f + dartRadius, 0.170f, ref bestPoint, ref bestScore);
                CheckProbeSphere(segmentStart, segmentEnd, head, 0.140f + dartRadius * 0.7f, 0.280f, ref bestPoint, ref bestScore);

                if (bestScore < float.MaxValue)
                {
                    hitPoint = bestPoint;
                    score = bestScore;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// The dart's own hit radius grows linearly with distance and is held between
        /// ProbeDartHitboxCloseRadius and ProbeDartHitboxMaxRadius. A negative distance counts as
        /// zero.
        /// </summary>
        private static float GetProbeDartHitboxRadius(float distance)
        {
            try
            {
                return ClampFloat(ProbeDartHitboxCloseRadius + Math.Max(0.0f, distance) * ProbeDartHitboxDistanceScale, ProbeDartHitboxCloseRadius, ProbeDartHitboxMaxRadius);
            }
            catch { return ProbeDartHitboxCloseRadius; }
        }

        /// <summary>
        /// Tests one body capsule against the dart segment using the distance between the two
        /// segments. It only updates the shared best when the distance is within the radius and
        /// distance plus penalty beats the current best. Because of that, a shape outside its
        /// radius never wins, however small its penalty.
        /// </summary>
        private static void CheckProbeCapsule(Vector3 probeA, Vector3 probeB, Vector3 bodyA, Vector3 bodyB, float radius, float penalty, ref Vector3 bestPoint, ref float bestScore)
        {
            try
            {
                Vector3 hit;
                float d = DistanceSegmentToSegment(probeA, probeB, bodyA, bodyB, out hit);
                if (d > radius) return;
                float score = d + penalty;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestPoint = hit;
                }
            }
            catch { }
        }

        /// <summary>
        /// Works like CheckProbeCapsule, but for a sphere, measuring from its centre to the dart
        /// segment.
        /// </summary>
        private static void CheckProbeSphere(Vector3 probeA, Vector3 probeB, Vector3 center, float radius, float penalty, ref Vector3 bestPoint, ref float bestScore)
        {
            try
            {
                Vector3 hit;
                float d = DistancePointToSegment(center, probeA, probeB, out hit);
                if (d > radius) return;
                float score = d + penalty;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestPoint = hit;
                }
            }
            catch { }
        }
    }
}
