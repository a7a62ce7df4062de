/*
 * Ped helpers for the smart taser: picking a target ped by free aim or by nearest distance,
 * ragdolling a stunned ped, playing a drive-stun animation on the local player, and drawing
 * per-frame aiming and probe visuals. Game natives are wrapped in try/catch, so a failing call
 * returns null or false, or does nothing, instead of throwing into the caller. LoadAnimDict yields
 * the current fiber, so it must run inside a GameFiber, which PlayDriveStunAnimation starts.
 * DrawBarbWires reads barb state fields held on the class and draws only the probes that
 * IsProbeLive accepts.
 */
using System;
using Rage;
using Rage.Native;
using PatrolSuite.Core;
using PatrolSuite.Utilities;

namespace PatrolSuite.Tools
{
    public sealed partial class SmartTaserService
    {
        private void PlayDriveStunAnimation(Ped player)
        {
            if (!SafeEntity.Exists(player))
                return;

            // The animation runs on its own fiber so the dictionary wait (up to 900 ms) and the
            // 620 ms sleep do not block the caller; the local player is re-checked inside because
            // its state can change before the fiber runs.
            GameFiber.StartNew(delegate
            {
                try
                {
                    Ped localPed = Game.LocalPlayer.Character;
                    if (!(SafeEntity.Exists(localPed) && !localPed.IsDead) || !IsTaserEquipped(localPed))
                        return;

                    if (!LoadAnimDict(DriveStunAnimDict, 900))
                        return;

                    NativeFunction.Natives.TASK_PLAY_ANIM(
                        localPed,
                        DriveStunAnimDict,
                        DriveStunAnimName,
                        8.0f,
                        -8.0f,
                        720,
                        48,
                        0.0f,
                        false,
                        false,
                        false);

                    // The animation is stopped at 620 ms, before its 720 ms play time ends; a
                    // failing stop is ignored rather than logged.
                    GameFiber.Sleep(620);
                    try { NativeFunction.Natives.STOP_ANIM_TASK(localPed, DriveStunAnimDict, DriveStunAnimName, -4.0f); } catch { }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Smart Taser drive stun animation failed: " + ex.Message);
                }
            });
        }

        private static bool LoadAnimDict(string dictionary, uint timeoutMs)
        {
            try
            {
                NativeFunction.Natives.REQUEST_ANIM_DICT(dictionary);
                uint startedAt = Game.GameTime;
                // The dictionary is polled once per frame and the loop gives up once the elapsed
                // time exceeds timeoutMs: with startedAt 1000 and a timeout of 900, it returns
                // false once GameTime passes 1900. The subtraction is unsigned, so it stays
                // correct if GameTime wraps.
                while (!(bool)NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>(dictionary))
                {
                    GameFiber.Yield();
                    if (Game.GameTime - startedAt > timeoutMs)
                        return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private Ped GetCurrentAimedPed()
        {
            try
            {
                Entity target = Game.LocalPlayer.GetFreeAimingTarget();
                Ped ped = target as Ped;
                if (SafeEntity.Exists(ped))
                    return ped;
            }
            catch
            {
            }
            return null;
        }

        private Ped FindClosestPed(Ped player, float range)
        {
            try
            {
                Ped[] peds = World.GetAllPeds();
                Ped closestPed = null;
                // The best distance starts at range, so only peds within range can win; because
                // the test is <=, a tie goes to the ped that comes later in the array. The player
                // and dead peds are skipped, and null is returned when no ped qualifies.
                float closestDist = range;
                foreach (Ped p in peds)
                {
                    if (!SafeEntity.Exists(p) || (object)p == (object)player || p.IsDead) continue;
                    float d = player.DistanceTo(p);
                    if (d <= closestDist)
                    {
                        closestPed = p;
                        closestDist = d;
                    }
                }
                return closestPed;
            }
            catch
            {
                return null;
            }
        }

        private static void ApplyTaserRagdoll(Ped target, int durationMs)
        {
            if (!SafeEntity.Exists(target) || target.IsDead)
                return;

            try
            {
                // Each preparatory native has its own guard, so one failing call does not skip the
                // ragdoll; durationMs is passed as both ragdoll timing arguments.
                try { NativeFunction.Natives.SET_PED_CAN_RAGDOLL(target, true); } catch { }

                try { NativeFunction.Natives.CLEAR_PED_SECONDARY_TASK(target); } catch { }
                try { NativeFunction.Natives.CLEAR_PED_TASKS(target); } catch { }
                NativeFunction.Natives.SET_PED_TO_RAGDOLL(target, durationMs, durationMs, 0, true, true, false);
            }
            catch
            {
                try
                {
                    // Fallback path when the ragdoll call throws: tasks are cleared immediately
                    // and the ragdoll is tried once more.
                    target.Tasks.ClearImmediately();
                    NativeFunction.Natives.SET_PED_TO_RAGDOLL(target, durationMs, durationMs, 0, true, true, false);
                }
                catch { }
            }
        }

        private void DrawSmartTaserAimingHelpers(Ped player)
        {
            try
            {
                Vector3 muzzle = GetTaserMuzzleApprox(player);
                Vector3 rawDir = Normalize(GetGameplayCameraDirection());
                // A zero-length camera direction would give no usable aim, so drawing is skipped
                // for that frame.
                if (Length(rawDir) <= 0.001f)
                    return;

                if (_flashlightEnabled)
                    DrawTaserFlashlight(muzzle, rawDir);

                // Called every frame, whether or not the drawn flashlight is enabled.
                TrySetNativeFlashlight(false);
            }
            catch
            {
            }
        }

        private static bool IsNearlyZero(Vector3 value)
        {
            return Math.Abs(value.X) < 0.001f && Math.Abs(value.Y) < 0.001f && Math.Abs(value.Z) < 0.001f;
        }

        private static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        private void DeleteBarbRopes()
        {
        }

        private void DrawBarbWires(Ped player)
        {
            if (!HasActiveBarbs || !SafeEntity.Exists(player))
                return;

            try
            {
                Vector3 wireStart = GetTaserProbeWireStart(player, true);
                Vector3 wireStartRight = GetTaserProbeWireStart(player, false);
                // Pulsing lasts until _reactivationVisualUntil, or for 900 ms after the last
                // pulse: with a pulse at 5000, it is on at 5800 and off at 5950.
                bool pulse = Game.GameTime < _reactivationVisualUntil || Game.GameTime - _lastVisualPulseTime < 900u;

                // Wires are drawn only when the config enables probe wires, but the probe points
                // below are drawn either way.
                if (_context != null && _context.Config != null && _context.Config.PatrolTools.SmartTaserProbeWires)
                {
                    if (IsProbeLive(_leftBarbAttached, _leftBarbTarget))
                        DrawProbeWire(wireStart, GetLeftBarbWorldPoint(), pulse);

                    if (IsProbeLive(_rightBarbAttached, _rightBarbTarget))
                        DrawProbeWire(wireStartRight, GetRightBarbWorldPoint(), pulse);
                }

                if (IsProbeLive(_leftBarbAttached, _leftBarbTarget))
                    DrawProbePoint(GetLeftBarbWorldPoint(), pulse);

                if (IsProbeLive(_rightBarbAttached, _rightBarbTarget))
                    DrawProbePoint(GetRightBarbWorldPoint(), pulse);
            }
            catch
            {
            }
        }
    }
}
