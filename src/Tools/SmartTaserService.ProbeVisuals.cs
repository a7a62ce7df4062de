/*
 * Renders taser wire and probe effects for one frame using the game's DRAW_LINE and DRAW_MARKER
 * natives, plus small vector helpers that shape the wire. Each wire is split into ten straight
 * segments that sag most at the middle and sway sideways with game time. The two pulse starters
 * run background fibers that redraw effects once per tick until a duration ends or a ped is gone.
 * The drive-stun contact point comes from the approximate muzzle, pulled toward the target's upper
 * body. Any exception during drawing is swallowed, so a failed draw only skips that frame.
 */
#nullable disable
using System;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Utilities;

namespace PatrolSuite.Tools
{
    public sealed partial class SmartTaserService
    {
        private static void DrawProbeWire(Vector3 start, Vector3 end, bool energized)
        {
            try
            {
                // Sag and sway grow with wire length but are clamped; at 2 m drop is 0.11 and sway
                // 0.012, while at 10 m they hit the caps 0.22 and 0.035.
                float distance = DistanceBetween(start, end);
                float drop = ClampFloat(distance * 0.055f, 0.025f, 0.220f);
                float sway = ClampFloat(distance * 0.006f, 0.000f, 0.035f);
                Vector3 side = GetHorizontalSideVector(start, end);

                const int segments = 10;
                Vector3 previous = start;

                // The loop starts at i = 1 so that previous begins at start; ten lines are drawn,
                // the last ending exactly at end.
                for (int i = 1; i <= segments; i++)
                {
                    float t = (float)i / segments;
                    Vector3 point = Lerp(start, end, t);
                    // The factor 4t(1-t) is 0 at both ends and 1 at t = 0.5, so the probes stay
                    // fixed and the midpoint moves most. GameTime times 0.006 animates the phase,
                    // and t times 6.28318 spreads one full sine cycle along the wire.
                    float wave = (float)Math.Sin((double)((float)Game.GameTime * 0.006f + t * 6.28318f)) * sway * (4.0f * t * (1.0f - t));
                    point.X += side.X * wave;
                    point.Y += side.Y * wave;
                    point.Z -= drop * (4.0f * t * (1.0f - t));

                    byte alpha = energized ? (byte)255 : (byte)196;
                    byte red = energized ? (byte)255 : (byte)202;
                    byte green = energized ? (byte)244 : (byte)198;
                    byte blue = energized ? (byte)230 : (byte)178;

                    // When energized, a faint white line at alpha 72 is drawn first, and the
                    // colored line is drawn over it.
                    if (energized)
                    {
                        NativeFunction.Natives.DRAW_LINE(previous.X, previous.Y, previous.Z, point.X, point.Y, point.Z, 255, 255, 255, 72);
                    }

                    NativeFunction.Natives.DRAW_LINE(previous.X, previous.Y, previous.Z, point.X, point.Y, point.Z, red, green, blue, alpha);
                    previous = point;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// t is not clamped, so values outside 0 to 1 extrapolate beyond start or end.
        /// </summary>
        private static Vector3 Lerp(Vector3 start, Vector3 end, float t)
        {
            return new Vector3(
                start.X + ((end.X - start.X) * t),
                start.Y + ((end.Y - start.Y) * t),
                start.Z + ((end.Z - start.Z) * t));
        }

        /// <summary>
        /// Returns the unit vector perpendicular to the wire in the XY plane; a wire along +X gives
        /// (0, 1, 0). A nearly vertical wire gives zero, which turns sway off.
        /// </summary>
        private static Vector3 GetHorizontalSideVector(Vector3 start, Vector3 end)
        {
            float dx = end.X - start.X;
            float dy = end.Y - start.Y;
            float length = (float)Math.Sqrt((dx * dx) + (dy * dy));
            if (length < 0.001f)
            {
                return Vector3.Zero;
            }

            return new Vector3(-dy / length, dx / length, 0.0f);
        }

        private static float DistanceBetween(Vector3 a, Vector3 b)
        {
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float dz = b.Z - a.Z;
            return (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        /// <summary>
        /// If min is above max, min is returned.
        /// </summary>
        private static float ClampFloat(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        private static void DrawProbePoint(Vector3 point, bool energized)
        {
            try
            {
                byte alpha = energized ? (byte)255 : (byte)214;
                byte red = energized ? (byte)255 : (byte)220;
                byte green = energized ? (byte)246 : (byte)216;
                byte blue = energized ? (byte)235 : (byte)178;
                // Idle probes are drawn at 0.020, while energized probes use a fixed 0.032 plus a
                // larger 0.058 halo.
                float scale = energized ? 0.032f : 0.020f;

                // The larger halo at alpha 58 is drawn before the smaller probe marker.
                if (energized)
                {
                    NativeFunction.Natives.DRAW_MARKER(28, point.X, point.Y, point.Z, 0f, 0f, 0f, 0f, 0f, 0f, 0.058f, 0.058f, 0.058f, 255, 255, 255, 58, false, false, 2, false, null, null, false);
                }

                NativeFunction.Natives.DRAW_MARKER(28, point.X, point.Y, point.Z, 0f, 0f, 0f, 0f, 0f, 0f, scale, scale, scale, red, green, blue, alpha, false, false, 2, false, null, null, false);
            }
            catch
            {
            }
        }

        private void StartReactivationVisualPulse(int durationMs)
        {
            // The fiber runs alone, so this call returns at once, and several pulses can overlap.
            GameFiber.StartNew(delegate
            {
                try
                {
                    uint started = Game.GameTime;
                    // Elapsed time comes from unsigned subtraction, so it stays correct when
                    // GameTime wraps.
                    while ((long)(Game.GameTime - started) < durationMs)
                    {
                        // Yielding first means each pass draws on a new tick; the checks then stop
                        // the pulse once the barbs are gone or the player is missing or dead.
                        GameFiber.Yield();
                        if (!this.HasActiveBarbs)
                        {
                            break;
                        }

                        Ped player = Game.LocalPlayer.Character;
                        if (!SafeEntity.Exists(player) || player.IsDead)
                        {
                            break;
                        }

                        this.DrawBarbWires(player);
                        this.DrawReactivatePulse();
                    }
                }
                catch
                {
                }
            });
        }

        private void StartDriveStunVisualPulse(Ped player, Ped target, int durationMs)
        {
            GameFiber.StartNew(delegate
            {
                try
                {
                    uint started = Game.GameTime;
                    while ((long)(Game.GameTime - started) < durationMs)
                    {
                        GameFiber.Yield();

                        if (!SafeEntity.Exists(target) || target.IsDead)
                        {
                            break;
                        }

                        // The player is read again on every tick rather than kept from the
                        // argument.
                        Ped currentPlayer = Game.LocalPlayer.Character;
                        if (!SafeEntity.Exists(currentPlayer) || currentPlayer.IsDead)
                        {
                            break;
                        }

                        Vector3 contactPoint = GetDriveStunContactPoint(currentPlayer, target);

                        DrawDriveStunContactEffect(contactPoint);
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// The point lies on the line from the muzzle to 0.86 above the target's position, at most
        /// 0.52 from the muzzle. A target 2 m away gives a point 0.52 out, and one 0.3 away gives
        /// the target point itself.
        /// </summary>
        private static Vector3 GetDriveStunContactPoint(Ped player, Ped target)
        {
            try
            {
                Vector3 muzzle = GetTaserMuzzleApprox(player);
                Vector3 targetPoint = target.Position + new Vector3(0f, 0f, 0.86f);
                Vector3 delta = targetPoint - muzzle;
                float distance = Length(delta);

                if (distance > 0.001f)
                {
                    Vector3 direction = new Vector3(delta.X / distance, delta.Y / distance, delta.Z / distance);
                    return muzzle + (direction * Math.Min(distance, 0.52f));
                }
            }
            catch
            {
            }

            // Reached when the muzzle and target point almost coincide or an error occurs; if even
            // this fails, Vector3.Zero is returned.
            try
            {
                return target.Position + new Vector3(0f, 0f, 0.86f);
            }
            catch
            {
                return Vector3.Zero;
            }
        }
    }
}
