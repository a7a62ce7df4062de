/*
 * Manages spike strip props that the player deploys. A strip goes behind the player's vehicle, or
 * ahead of the player on foot, and each one carries a map blip and a fixed wall-clock expiry. The
 * throttled Tick first deletes expired or vanished strips. It then scans every world vehicle near
 * each strip, gets wheel contact points from wheel bones or fixed body offsets, and tests each
 * point, and the path it swept since the last scan, against a segment laid across the prop. Each
 * strip keeps two lists: tires it has burst, so a tire is burst at most once per strip, and recent
 * wheel positions, which the sweep test needs. ClearAll and Shutdown delete every prop and blip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Tools
{
    public sealed class RoadEquipmentController
    {
        /// <summary>
        /// Read only by DeploySpikeStrip, for the enable flag; a null context or config makes
        /// deployment report the tool as inactive.
        /// </summary>
        private readonly PatrolSuiteContext _context;
        /// <summary>
        /// Game time in milliseconds of the last collision scan. Unsigned subtraction in Tick keeps
        /// the interval correct even if game time wraps.
        /// </summary>
        private uint _lastCollisionScan;

        /// <summary>
        /// Owns every deployed strip record. A record's prop and blip are deleted whenever it
        /// leaves this list through cleanup or ClearAll.
        /// </summary>
        private readonly List<ActiveSpikeStrip> _activeSpikeStrips = new List<ActiveSpikeStrip>();

        /// <summary>
        /// Prop-local endpoints of the contact segment, 3.565 apart along the prop's local Y axis.
        /// Because the prop is turned 90 degrees from the deploying vehicle's heading, this segment
        /// lies across the vehicle's path.
        /// </summary>
        private static readonly Vector3 StingerPointAOffset = new Vector3(0.0f, 1.7825f, 0.034225f);
        private static readonly Vector3 StingerPointBOffset = new Vector3(0.0f, -1.7825f, 0.034225f);

        private const string SpikeStripModelName = "p_ld_stinger_s";
        /// <summary>
        /// The prop is placed this far back along the vehicle's forward vector, so it lands behind
        /// the player's car.
        /// </summary>
        private const float VehicleDeployBehindMeters = 5.0f;
        private const float OnFootDeployAheadMeters = 1.50f;
        /// <summary>
        /// Wall-clock window after deployment during which the player's own current vehicle is not
        /// tested.
        /// </summary>
        private const float PlayerVehicleGraceSeconds = 2.50f;
        private const uint CollisionScanIntervalMs = 50;
        /// <summary>
        /// A wheel trace not refreshed within this many game milliseconds is purged, so a stale
        /// position is never swept from.
        /// </summary>
        private const uint WheelTraceLifetimeMs = 1750;
        private const double InternalLifetimeMinutes = 10.0;
        /// <summary>
        /// A wheel point within 0.275 of the contact segment, measured in 3D, counts as touching.
        /// </summary>
        private const float StingerContactDistanceSquared = 0.075625f; // 0.275f units.
        /// <summary>
        /// Vehicles whose XY origin is more than 6 m from the strip origin are skipped before any
        /// wheel sampling.
        /// </summary>
        private const float NearbyVehicleDistanceSquared = 36.0f; // 6m broad-phase filter.

        /// <summary>
        /// A null context is accepted here; DeploySpikeStrip checks for it.
        /// </summary>
        public RoadEquipmentController(PatrolSuiteContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Counts records, not live props. A prop deleted by the game stays counted until the next
        /// Tick cleanup removes it.
        /// </summary>
        public bool HasActiveEquipment
        {
            get
            {
                return _activeSpikeStrips.Count > 0;
            }
        }

        /// <summary>
        /// For example, 3 records give "3 spike strips deployed" and 1 gives the singular text.
        /// </summary>
        public string StatusText
        {
            get
            {
                int spikeStripCount = _activeSpikeStrips.Count;

                if (spikeStripCount <= 0)
                {
                    return "No spike strips deployed";
                }

                return spikeStripCount == 1
                    ? "1 spike strip deployed"
                    : spikeStripCount + " spike strips deployed";
            }
        }

        /// <summary>
        /// Returns early with no strips, so _lastCollisionScan only advances while strips exist.
        /// Example: last scan at 1000 ms, now 1030 ms, 30 &lt; 50, skipped; at 1050 ms a scan runs.
        /// Cleanup runs before the collision pass so expired or missing strips are never tested.
        /// </summary>
        public void Tick()
        {
            if (_activeSpikeStrips.Count <= 0)
            {
                return;
            }

            uint nowGameTime = Game.GameTime;

            if (nowGameTime - _lastCollisionScan < CollisionScanIntervalMs)
            {
                return;
            }

            _lastCollisionScan = nowGameTime;

            CleanupExpiredSpikeStrips();
            CheckSpikeStripCollisions(nowGameTime);
        }

        /// <summary>
        /// Removes everything without a notification.
        /// </summary>
        public void Shutdown()
        {
            ClearAll(false);
        }

        /// <summary>
        /// Removes all strips if any exist, otherwise deploys one. Through this toggle at most one
        /// strip is out at a time, while direct DeploySpikeStrip calls can add more.
        /// </summary>
        public void ToggleSpikeStrip()
        {
            if (_activeSpikeStrips.Count > 0)
            {
                ClearAll(true);
                return;
            }

            DeploySpikeStrip();
        }

        /// <summary>
        /// Refuses with a notification when spike strips are disabled, returns silently when the
        /// player ped does not exist, and otherwise creates, grounds, freezes and registers one
        /// prop. Any exception is logged and reported rather than thrown.
        /// </summary>
        public void DeploySpikeStrip()
        {
            if (_context == null ||
                _context.Config == null ||
                !_context.Config.PatrolTools.EnableSpikeStrips)
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: Spike Strip is inactive.");
                return;
            }

            Ped playerPed = Game.LocalPlayer.Character;

            if (!SafeEntity.Exists(playerPed))
            {
                return;
            }

            try
            {
                Vector3 deployPosition;
                float vehicleHeading;

                GetDeploymentTransform(
                    playerPed,
                    out deployPosition,
                    out vehicleHeading);

                // Rotate by 90 degrees so the white stripes run across the vehicle path.
                float spikeStripHeading = NormalizeHeading(vehicleHeading + 90.0f);

                Model model = new Model(SpikeStripModelName);
                // Blocks until the model is loaded, so the object constructor below gets a usable
                // model.
                model.LoadAndWait();

                Rage.Object spikeStripObject = new Rage.Object(
                    model,
                    deployPosition);

                // Persistent, so the prop stays until this controller deletes it.
                spikeStripObject.IsPersistent = true;
                spikeStripObject.Heading = spikeStripHeading;

                // Vanilla pursuit strips are ground-placed after creation.
                NativeFunction.Natives.PLACE_OBJECT_ON_GROUND_PROPERLY(
                    spikeStripObject);

                // Frozen only after ground placement, so the settled position is kept instead of
                // being pushed by vehicles that hit it.
                spikeStripObject.IsPositionFrozen = true;
                // Releases the model request now that the object exists.
                model.Dismiss();

                // Checked after creation; on failure no record is added, so nothing is tracked for
                // a missing prop.
                if (!SafeEntity.Exists(spikeStripObject))
                {
                    Game.DisplayNotification("~b~Patrol Suite~s~: Spike Strip deployment failed.");
                    return;
                }

                ActiveSpikeStrip record = new ActiveSpikeStrip();
                record.Object = spikeStripObject;
                // The blip uses the grounded position. CreateSpikeStripBlip can return null, which
                // DeleteSpikeStrip tolerates.
                record.Blip = CreateSpikeStripBlip(spikeStripObject.Position);
                // Wall-clock time, used by the player grace check and expiry. Scan throttling and
                // wheel traces use game time instead.
                record.DeployedAt = DateTime.Now;
                record.ExpiresAt = DateTime.Now.AddMinutes(GetLifetimeMinutes());

                _activeSpikeStrips.Add(record);

                Game.DisplayNotification("~b~Patrol Suite~s~: Spike Strip ~g~deployed~s~.");
            }
            catch (Exception ex)
            {
                Logger.Warn("Spike Strip deployment failed: " + ex.Message);
                Game.DisplayNotification("~b~Patrol Suite~s~: Spike Strip deployment failed.");
            }
        }

        public void ClearAll()
        {
            ClearAll(true);
        }

        /// <summary>
        /// The count is taken before clearing, so the message reflects whether anything was
        /// actually removed.
        /// </summary>
        public void ClearAll(bool notify)
        {
            int count = _activeSpikeStrips.Count;

            // Deletes props and blips first; the list is emptied afterwards in one step.
            for (int i = _activeSpikeStrips.Count - 1; i >= 0; i--)
            {
                DeleteSpikeStrip(_activeSpikeStrips[i]);
            }

            _activeSpikeStrips.Clear();

            if (notify)
            {
                Game.DisplayNotification(
                    count > 0
                        ? "~b~Patrol Suite~s~: Spike Strips ~r~removed~s~."
                        : "~b~Patrol Suite~s~: No Spike Strips deployed.");
            }
        }

        /// <summary>
        /// In a vehicle, the spot is 5 m behind the vehicle origin. Example: a vehicle at (100,
        /// 200) facing +Y gives (100, 195) with the vehicle's heading. On foot, or if any vehicle
        /// query throws, the spot is 1.5 m ahead of the ped with the ped's heading.
        /// </summary>
        private void GetDeploymentTransform(
            Ped player,
            out Vector3 position,
            out float heading)
        {
            try
            {
                if (player.IsInAnyVehicle(false) &&
                    SafeEntity.Exists(player.CurrentVehicle))
                {
                    Rage.Vehicle vehicle = player.CurrentVehicle;

                    position =
                        vehicle.Position -
                        (vehicle.ForwardVector * VehicleDeployBehindMeters);

                    heading = vehicle.Heading;
                    return;
                }
            }
            catch
            {
            }

            position =
                player.Position +
                (player.ForwardVector * OnFootDeployAheadMeters);

            heading = player.Heading;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next record. A record is dropped when it
        /// is null, its prop no longer exists, or the wall clock has reached ExpiresAt.
        /// </summary>
        private void CleanupExpiredSpikeStrips()
        {
            DateTime now = DateTime.Now;

            for (int i = _activeSpikeStrips.Count - 1; i >= 0; i--)
            {
                ActiveSpikeStrip record = _activeSpikeStrips[i];

                if (record == null ||
                    !SafeEntity.Exists(record.Object) ||
                    now >= record.ExpiresAt)
                {
                    DeleteSpikeStrip(record);
                    _activeSpikeStrips.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// For every live strip, purges stale records, then tests every wheel of every live,
        /// non-dead nearby vehicle. A tire already burst by this strip only gets its trace
        /// refreshed. Otherwise the current point is tested, and if that misses, the path from the
        /// previous trace is swept.
        /// </summary>
        private void CheckSpikeStripCollisions(uint nowGameTime)
        {
            Rage.Vehicle[] vehicles;

            try
            {
                // If the vehicle list cannot be fetched, this scan is skipped silently and the
                // next one retries.
                vehicles = World.GetAllVehicles();
            }
            catch
            {
                return;
            }

            if (vehicles == null || vehicles.Length == 0)
            {
                return;
            }

            // Looked up once per scan and reused for every strip.
            Rage.Vehicle playerVehicle = GetPlayerVehicle();

            // A stinger exists to affect suspects. Do not let it
            // immediately flatten the player's own vehicle
            // during the brief deployment window.
            //
            // The grace guard only applies to the player's vehicle, and only for a very short time.

            for (int i = 0; i < _activeSpikeStrips.Count; i++)
            {
                ActiveSpikeStrip strip = _activeSpikeStrips[i];

                if (strip == null || !SafeEntity.Exists(strip.Object))
                {
                    continue;
                }

                // Runs before testing, so dead vehicles and stale traces never feed the sweep
                // below.
                PurgeDeadTireRecords(strip, nowGameTime);

                Vector3 stripPosition = strip.Object.Position;

                for (int v = 0; v < vehicles.Length; v++)
                {
                    Rage.Vehicle vehicle = vehicles[v];

                    if (!SafeEntity.Exists(vehicle) || vehicle.IsDead)
                    {
                        continue;
                    }

                    // During the grace window the player's wheel positions are still recorded,
                    // whatever the distance. The first scan after the window therefore sweeps from
                    // a real previous position.
                    if (RecentlyDeployedForPlayerVehicle(strip, vehicle, playerVehicle))
                    {
                        RememberVehicleWheelPositions(strip, vehicle, nowGameTime);
                        continue;
                    }

                    // Squared XY distance avoids a square root: 6 m squared is 36.
                    if (DistanceSquared2D(vehicle.Position, stripPosition) > NearbyVehicleDistanceSquared)
                    {
                        continue;
                    }

                    List<WheelContactPoint> wheelPoints = GetWheelContactPoints(vehicle);

                    if (wheelPoints == null || wheelPoints.Count <= 0)
                    {
                        continue;
                    }

                    for (int w = 0; w < wheelPoints.Count; w++)
                    {
                        WheelContactPoint wheelPoint = wheelPoints[w];

                        if (wheelPoint == null)
                        {
                            continue;
                        }

                        // Keeps the trace current even for a tire this strip already burst, so its
                        // later movement never sweeps from an old position.
                        if (TireAlreadyRecorded(strip, vehicle, wheelPoint.TireIndex))
                        {
                            UpdateWheelTrace(
                                strip,
                                vehicle,
                                wheelPoint.TireIndex,
                                wheelPoint.Position,
                                nowGameTime);

                            continue;
                        }

                        // Read before UpdateWheelTrace below overwrites LastPosition with the
                        // current point.
                        WheelTraceRecord previous = FindWheelTrace(
                            strip,
                            vehicle,
                            wheelPoint.TireIndex);

                        bool touchesStrip = WheelTouchesStrip(strip, wheelPoint.Position);

                        if (!touchesStrip && previous != null)
                        {
                            // A wheel may cross the stinger line between two scans.
                            // Always update the trace after using it, otherwise
                            // the wheel can stop "sweeping" once it leaves the line.
                            touchesStrip = WheelPathTouchesStrip(
                                strip,
                                previous.LastPosition,
                                wheelPoint.Position);
                        }

                        // Runs whether or not the wheel touched, so every tested wheel gets a
                        // fresh start point for the next scan's sweep.
                        UpdateWheelTrace(
                            strip,
                            vehicle,
                            wheelPoint.TireIndex,
                            wheelPoint.Position,
                            nowGameTime);

                        if (!touchesStrip)
                        {
                            continue;
                        }

                        // Recorded only when a burst was actually applied. A tire already flat
                        // from another cause is not recorded and keeps being tested, but
                        // BurstSingleTire returns false for it.
                        if (BurstSingleTire(vehicle, wheelPoint.TireIndex))
                        {
                            RecordBurstTire(
                                strip,
                                vehicle,
                                wheelPoint.TireIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when the vehicle is the player's current vehicle and the strip is less than
        /// 2.5 s old by wall clock. Example: deployed 2.0 s ago, 2.0 &lt; 2.5, skipped; 3.0 s ago,
        /// tested normally. Both vehicles are compared as Rage.Entity.
        /// </summary>
        private bool RecentlyDeployedForPlayerVehicle(
            ActiveSpikeStrip strip,
            Rage.Vehicle vehicle,
            Rage.Vehicle playerVehicle)
        {
            if (strip == null ||
                !SafeEntity.Exists(vehicle) ||
                !SafeEntity.Exists(playerVehicle) ||
                (Rage.Entity)vehicle != (Rage.Entity)playerVehicle)
            {
                return false;
            }

            double ageSeconds =
                (DateTime.Now - strip.DeployedAt).TotalSeconds;

            return ageSeconds < PlayerVehicleGraceSeconds;
        }

        /// <summary>
        /// Refreshes the traces of every wheel of the vehicle without any contact test. Used only
        /// for the grace-period player vehicle.
        /// </summary>
        private void RememberVehicleWheelPositions(
            ActiveSpikeStrip strip,
            Rage.Vehicle vehicle,
            uint nowGameTime)
        {
            List<WheelContactPoint> wheelPoints = GetWheelContactPoints(vehicle);

            if (wheelPoints == null)
            {
                return;
            }

            for (int i = 0; i < wheelPoints.Count; i++)
            {
                WheelContactPoint wheelPoint = wheelPoints[i];

                if (wheelPoint == null)
                {
                    continue;
                }

                UpdateWheelTrace(
                    strip,
                    vehicle,
                    wheelPoint.TireIndex,
                    wheelPoint.Position,
                    nowGameTime);
            }
        }

        /// <summary>
        /// Returns null only when the vehicle does not exist. Tire indices are 0/1 front, 2/3
        /// middle and 4/5 rear, left before right. All middle bones share indices 2 and 3, so on
        /// multi-axle vehicles they share one trace and one burst record per strip. If no bone
        /// yields a point, four fixed body offsets are used instead.
        /// </summary>
        private List<WheelContactPoint> GetWheelContactPoints(Rage.Vehicle vehicle)
        {
            List<WheelContactPoint> wheelPoints = null;

            if (!SafeEntity.Exists(vehicle))
            {
                return null;
            }

            wheelPoints = new List<WheelContactPoint>();

            // Prefer the vehicle's actual wheel bones, sampled at ground contact so
            // the burst line tracks the tire even over curbs/ramps.
            //
            // Vehicles can have multiple wheel bones per side on middle axles.
            // Keep wheel_lm2/wheel_lm3 and their right-side counterparts too when present.
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_lf", 0);
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_rf", 1);
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_lm1", 2);
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_rm1", 3);
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_lm2", 2);
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_rm2", 3);
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_lm3", 2);
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_rm3", 3);
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_lr", 4);
            AddWheelBoneIfPresent(wheelPoints, vehicle, "wheel_rr", 5);

            if (wheelPoints.Count > 0)
            {
                return wheelPoints;
            }

            // Fallback for odd vehicles. This is less accurate through turns, but keeps
            // the script alive if a model does not expose normal wheel bones.
            AddFallbackWheelPoints(wheelPoints, vehicle);

            return wheelPoints;
        }

        /// <summary>
        /// Adds nothing when the bone is absent, resolves to the zero vector, or any query throws.
        /// A failing bone is simply left out rather than ending the whole sampling.
        /// </summary>
        private void AddWheelBoneIfPresent(
            List<WheelContactPoint> wheelPoints,
            Rage.Vehicle vehicle,
            string boneName,
            int tireIndex)
        {
            try
            {
                if (!vehicle.HasBone(boneName))
                {
                    return;
                }

                Vector3 bonePosition = vehicle.GetBonePosition(boneName);

                if (IsNearZero(bonePosition))
                {
                    return;
                }

                // Use the wheel's last contact point when the vehicle is on all wheels,
                // otherwise drop the bone position toward the ground.
                try
                {
                    // With all wheels on the ground, the wheel's last contact point is used,
                    // looked up by this tire index. Airborne, or if that lookup fails, the bone is
                    // lowered by 0.25 instead.
                    if (vehicle.IsOnAllWheels)
                    {
                        bonePosition = vehicle.Wheels[tireIndex].LastContactPoint;
                    }
                    else
                    {
                        bonePosition.Z -= 0.25f;
                    }
                }
                catch
                {
                    bonePosition.Z -= 0.25f;
                }

                wheelPoints.Add(new WheelContactPoint
                {
                    BoneName = boneName,
                    TireIndex = tireIndex,
                    Position = bonePosition,
                    FromBone = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Offsets are in vehicle-local space: 0.95 to each side, 1.45 forward or back, 0.25 down.
        /// If an exception occurs partway through, the points already added stay in the list.
        /// </summary>
        private void AddFallbackWheelPoints(
            List<WheelContactPoint> wheels,
            Rage.Vehicle vehicle)
        {
            try
            {
                wheels.Add(new WheelContactPoint
                {
                    BoneName = "fallback_lf",
                    TireIndex = 0,
                    Position = vehicle.GetOffsetPosition(new Vector3(-0.95f, 1.45f, -0.25f)),
                    FromBone = false
                });

                wheels.Add(new WheelContactPoint
                {
                    BoneName = "fallback_rf",
                    TireIndex = 1,
                    Position = vehicle.GetOffsetPosition(new Vector3(0.95f, 1.45f, -0.25f)),
                    FromBone = false
                });

                wheels.Add(new WheelContactPoint
                {
                    BoneName = "fallback_lr",
                    TireIndex = 4,
                    Position = vehicle.GetOffsetPosition(new Vector3(-0.95f, -1.45f, -0.25f)),
                    FromBone = false
                });

                wheels.Add(new WheelContactPoint
                {
                    BoneName = "fallback_rr",
                    TireIndex = 5,
                    Position = vehicle.GetOffsetPosition(new Vector3(0.95f, -1.45f, -0.25f)),
                    FromBone = false
                });
            }
            catch
            {
            }
        }

        private bool WheelTouchesStrip(
            ActiveSpikeStrip strip,
            Vector3 wheelPosition)
        {
            if (strip == null || !SafeEntity.Exists(strip.Object))
            {
                return false;
            }

            // The collision line is applied directly to wheel contact points.
            return WheelPointTouchesStingerLine(strip, wheelPosition);
        }

        /// <summary>
        /// If the wheel moved 0.01 or less in XY, only the current point is tested. Otherwise
        /// ceil(distance / 0.18) steps are used, clamped to 2..16, and both endpoints are included.
        /// Example: 1.0 m gives ceil(5.56) = 6 steps, so 7 points at t = 0, 1/6 … 1. Beyond 16 ×
        /// 0.18 = 2.88 m the spacing grows past 0.18.
        /// </summary>
        private bool WheelPathTouchesStrip(
            ActiveSpikeStrip strip,
            Vector3 previousPosition,
            Vector3 currentPosition)
        {
            if (strip == null || !SafeEntity.Exists(strip.Object))
            {
                return false;
            }

            float movedDistance = Distance2D(previousPosition, currentPosition);

            if (movedDistance <= 0.01f)
            {
                return WheelPointTouchesStingerLine(
                    strip,
                    currentPosition);
            }

            // Sample the path in small increments.
            // At high speed this avoids tunneling through the stinger line.
            int samples = (int)Math.Ceiling(movedDistance / 0.18f);

            if (samples < 2)
            {
                samples = 2;
            }

            if (samples > 16)
            {
                samples = 16;
            }

            for (int s = 0; s <= samples; s++)
            {
                float t = (float)s / (float)samples;

                Vector3 sample = Lerp(
                    previousPosition,
                    currentPosition,
                    t);

                if (WheelPointTouchesStingerLine(strip, sample))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Assumes the strip and its prop exist; both callers check first. Example: a wheel 0.2
        /// beside the line and 0.1 above it gives 0.04 + 0.01 = 0.05 &lt; 0.075625, a hit. The
        /// vertical gap counts too.
        /// </summary>
        private bool WheelPointTouchesStingerLine(
            ActiveSpikeStrip strip,
            Vector3 wheelPosition)
        {
            // World-space endpoints from the deployed p_ld_stinger_s entity.
            Vector3 pointA = strip.Object.GetOffsetPosition(StingerPointAOffset);
            Vector3 pointB = strip.Object.GetOffsetPosition(StingerPointBOffset);

            // True line/segment distance against the stinger line.
            Vector3 closestPoint = ClosestPointOnLineSegment(
                pointA,
                pointB,
                wheelPosition);

            return Vector3.DistanceSquared(wheelPosition, closestPoint) <
                StingerContactDistanceSquared;
        }

        /// <summary>
        /// Walks backwards and removes records whose vehicle no longer exists as it goes. Returns
        /// the first vehicle and tire match found from the end, or null.
        /// </summary>
        private WheelTraceRecord FindWheelTrace(
            ActiveSpikeStrip strip,
            Rage.Vehicle vehicle,
            int tireIndex)
        {
            if (strip == null || !SafeEntity.Exists(vehicle))
            {
                return null;
            }

            for (int i = strip.WheelTraces.Count - 1; i >= 0; i--)
            {
                WheelTraceRecord record = strip.WheelTraces[i];

                if (record == null || !SafeEntity.Exists(record.Vehicle))
                {
                    strip.WheelTraces.RemoveAt(i);
                    continue;
                }

                if ((Rage.Entity)record.Vehicle == (Rage.Entity)vehicle &&
                    record.TireIndex == tireIndex)
                {
                    return record;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the trace on first sight and overwrites it afterwards, so each vehicle and tire
        /// pair has one trace per strip.
        /// </summary>
        private void UpdateWheelTrace(
            ActiveSpikeStrip strip,
            Rage.Vehicle vehicle,
            int tireIndex,
            Vector3 position,
            uint nowGameTime)
        {
            if (strip == null || !SafeEntity.Exists(vehicle))
            {
                return;
            }

            WheelTraceRecord record = FindWheelTrace(
                strip,
                vehicle,
                tireIndex);

            if (record == null)
            {
                record = new WheelTraceRecord();
                record.Vehicle = vehicle;
                record.TireIndex = tireIndex;
                strip.WheelTraces.Add(record);
            }

            record.LastPosition = position;
            record.LastSeenGameTime = nowGameTime;
        }

        /// <summary>
        /// Burst records are dropped only when their vehicle is gone. Traces are also dropped when
        /// unseen for too long. Example: last seen at 1000 ms, now 2800 ms, 1800 &gt; 1750,
        /// removed.
        /// </summary>
        private void PurgeDeadTireRecords(
            ActiveSpikeStrip strip,
            uint nowGameTime)
        {
            if (strip == null)
            {
                return;
            }

            for (int i = strip.BurstTires.Count - 1; i >= 0; i--)
            {
                BurstTireRecord record = strip.BurstTires[i];

                if (record == null || !SafeEntity.Exists(record.Vehicle))
                {
                    strip.BurstTires.RemoveAt(i);
                }
            }

            for (int i = strip.WheelTraces.Count - 1; i >= 0; i--)
            {
                WheelTraceRecord record = strip.WheelTraces[i];

                if (record == null ||
                    !SafeEntity.Exists(record.Vehicle) ||
                    nowGameTime - record.LastSeenGameTime > WheelTraceLifetimeMs)
                {
                    strip.WheelTraces.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns true for a null strip or a missing vehicle, so the caller skips testing in those
        /// cases. It also prunes burst records whose vehicle no longer exists.
        /// </summary>
        private bool TireAlreadyRecorded(
            ActiveSpikeStrip strip,
            Rage.Vehicle vehicle,
            int tireIndex)
        {
            if (strip == null || !SafeEntity.Exists(vehicle))
            {
                return true;
            }

            for (int i = strip.BurstTires.Count - 1; i >= 0; i--)
            {
                BurstTireRecord record = strip.BurstTires[i];

                if (record == null || !SafeEntity.Exists(record.Vehicle))
                {
                    strip.BurstTires.RemoveAt(i);
                    continue;
                }

                if ((Rage.Entity)record.Vehicle == (Rage.Entity)vehicle &&
                    record.TireIndex == tireIndex)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The duplicate check keeps at most one record per vehicle and tire for each strip.
        /// </summary>
        private void RecordBurstTire(
            ActiveSpikeStrip strip,
            Rage.Vehicle vehicle,
            int tireIndex)
        {
            if (strip == null || !SafeEntity.Exists(vehicle))
            {
                return;
            }

            if (TireAlreadyRecorded(strip, vehicle, tireIndex))
            {
                return;
            }

            BurstTireRecord record = new BurstTireRecord();
            record.Vehicle = vehicle;
            record.TireIndex = tireIndex;

            strip.BurstTires.Add(record);
        }

        /// <summary>
        /// If the burst-state query throws, the tire is treated as intact and a burst is attempted.
        /// Returns true only when the burst native ran without throwing, passing true and 1000.0 as
        /// its remaining arguments.
        /// </summary>
        private bool BurstSingleTire(Rage.Vehicle vehicle, int tireIndex)
        {
            if (!SafeEntity.Exists(vehicle))
            {
                return false;
            }

            try
            {
                bool alreadyBurst = false;

                try
                {
                    alreadyBurst = (bool)NativeFunction.Natives.IS_VEHICLE_TYRE_BURST<bool>(
                        vehicle,
                        tireIndex,
                        false);
                }
                catch
                {
                }

                if (alreadyBurst)
                {
                    return false;
                }

                NativeFunction.Natives.SET_VEHICLE_TYRE_BURST(
                    vehicle,
                    tireIndex,
                    true,
                    1000.0f);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn(
                    "Spike Strip tire burst failed for tire " +
                    tireIndex +
                    ": " +
                    ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Blip and prop are deleted in separate try blocks, so a failure on one still attempts the
        /// other. A null record is ignored.
        /// </summary>
        private void DeleteSpikeStrip(ActiveSpikeStrip strip)
        {
            try
            {
                if (strip != null &&
                    strip.Blip != null &&
                    EntityExtensions.Exists(strip.Blip))
                {
                    strip.Blip.Delete();
                }
            }
            catch
            {
            }

            try
            {
                if (strip != null &&
                    SafeEntity.Exists(strip.Object))
                {
                    strip.Object.Delete();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null if blip creation throws; callers store that null as is.
        /// </summary>
        private static Blip CreateSpikeStripBlip(Vector3 position)
        {
            try
            {
                Blip blip = new Blip(position);

                blip.Color = Color.Red;
                blip.Scale = 0.72f;
                blip.Name = "Patrol Suite Spike Strip";

                return blip;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null on foot, when no player ped exists, or when any query throws. A null value
        /// disables the grace check for this scan.
        /// </summary>
        private Rage.Vehicle GetPlayerVehicle()
        {
            try
            {
                Ped player = Game.LocalPlayer.Character;

                if (SafeEntity.Exists(player) &&
                    player.IsInAnyVehicle(false) &&
                    SafeEntity.Exists(player.CurrentVehicle))
                {
                    return player.CurrentVehicle;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Always 10 minutes; no configuration is read.
        /// </summary>
        private double GetLifetimeMinutes()
        {
            // Spike strip lifetime is internal and fixed.
            return InternalLifetimeMinutes;
        }

        /// <summary>
        /// Horizontal distance only; Z is ignored.
        /// </summary>
        private static float Distance2D(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;

            return (float)Math.Sqrt((dx * dx) + (dy * dy));
        }

        private static float DistanceSquared2D(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;

            return (dx * dx) + (dy * dy);
        }

        /// <summary>
        /// Projects the point onto the line through A and B and clamps the parameter to 0..1.
        /// Example: A = (0,0,0), B = (0,4,0), P = (1,5,0) gives t = 20 / 16 = 1.25, clamped to 1,
        /// so the result is (0,4,0). A segment shorter than 0.01 returns A.
        /// </summary>
        private static Vector3 ClosestPointOnLineSegment(
            Vector3 pointA,
            Vector3 pointB,
            Vector3 point)
        {
            Vector3 segment = pointB - pointA;

            float segmentLengthSquared = Vector3.DistanceSquared(
                pointA,
                pointB);

            if (segmentLengthSquared <= 0.0001f)
            {
                return pointA;
            }

            float t =
                (((point.X - pointA.X) * segment.X) +
                ((point.Y - pointA.Y) * segment.Y) +
                ((point.Z - pointA.Z) * segment.Z)) /
                segmentLengthSquared;

            if (t < 0.0f)
            {
                t = 0.0f;
            }
            else if (t > 1.0f)
            {
                t = 1.0f;
            }

            return new Vector3(
                pointA.X + (segment.X * t),
                pointA.Y + (segment.Y * t),
                pointA.Z + (segment.Z * t));
        }

        private static float Dot2D(Vector3 a, Vector3 b)
        {
            return (a.X * b.X) + (a.Y * b.Y);
        }

        /// <summary>
        /// Drops Z. Returns the zero vector when the XY length is 0.0001 or less, which avoids
        /// dividing by zero.
        /// </summary>
        private static Vector3 Normalize2D(Vector3 vector)
        {
            float length = (float)Math.Sqrt(
                (vector.X * vector.X) +
                (vector.Y * vector.Y));

            if (length <= 0.0001f)
            {
                return Vector3.Zero;
            }

            return new Vector3(
                vector.X / length,
                vector.Y / length,
                0.0f);
        }

        /// <summary>
        /// Rotates the normalized XY vector 90 degrees counterclockwise: (x, y) becomes (-y, x).
        /// Example: (1, 0) gives (0, 1). A zero input gives zero.
        /// </summary>
        private static Vector3 Perpendicular2D(Vector3 vector)
        {
            Vector3 normalized = Normalize2D(vector);

            if (IsNearZero2D(normalized))
            {
                return Vector3.Zero;
            }

            return new Vector3(
                -normalized.Y,
                normalized.X,
                0.0f);
        }

        /// <summary>
        /// Heading 0 gives (0, 1) and heading 90 gives (-1, 0).
        /// </summary>
        private static Vector3 HeadingToForwardVector2D(float heading)
        {
            double radians = heading * Math.PI / 180.0;

            return Normalize2D(new Vector3(
                -(float)Math.Sin(radians),
                (float)Math.Cos(radians),
                0.0f));
        }

        /// <summary>
        /// t = 0 gives a and t = 1 gives b. WheelPathTouchesStrip only passes values from 0 to 1.
        /// </summary>
        private static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return new Vector3(
                a.X + ((b.X - a.X) * t),
                a.Y + ((b.Y - a.Y) * t),
                a.Z + ((b.Z - a.Z) * t));
        }

        private static bool IsNearZero2D(Vector3 vector)
        {
            return Math.Abs(vector.X) < 0.0001f &&
                   Math.Abs(vector.Y) < 0.0001f;
        }

        /// <summary>
        /// Treats a vector as zero when every component is within 0.0001. AddWheelBoneIfPresent
        /// uses it to reject unresolved bone positions.
        /// </summary>
        private static bool IsNearZero(Vector3 vector)
        {
            return Math.Abs(vector.X) < 0.0001f &&
                   Math.Abs(vector.Y) < 0.0001f &&
                   Math.Abs(vector.Z) < 0.0001f;
        }

        /// <summary>
        /// Wraps a heading into [0, 360). Example: 350 + 90 = 440 becomes 80, and -30 becomes 330.
        /// </summary>
        private static float NormalizeHeading(float heading)
        {
            while (heading < 0.0f)
            {
                heading += 360.0f;
            }

            while (heading >= 360.0f)
            {
                heading -= 360.0f;
            }

            return heading;
        }

        /// <summary>
        /// One deployed strip. Blip may be null. Both lists are pruned during scans and live only
        /// as long as the record.
        /// </summary>
        private sealed class ActiveSpikeStrip
        {
            public Rage.Object Object;
            public Blip Blip;
            public DateTime DeployedAt;
            public DateTime ExpiresAt;

            public readonly List<BurstTireRecord> BurstTires =
                new List<BurstTireRecord>();

            public readonly List<WheelTraceRecord> WheelTraces =
                new List<WheelTraceRecord>();
        }

        private sealed class BurstTireRecord
        {
            public Rage.Vehicle Vehicle;
            public int TireIndex;
        }

        /// <summary>
        /// LastSeenGameTime is in game milliseconds, compared against WheelTraceLifetimeMs.
        /// </summary>
        private sealed class WheelTraceRecord
        {
            public Rage.Vehicle Vehicle;
            public int TireIndex;
            public Vector3 LastPosition;
            public uint LastSeenGameTime;
        }

        /// <summary>
        /// BoneName holds the bone name, or a fallback_ label for body offsets. FromBone is false
        /// for fallback points.
        /// </summary>
        private sealed class WheelContactPoint
        {
            public string BoneName;
            public int TireIndex;
            public Vector3 Position;
            public bool FromBone;
        }
    }
}
