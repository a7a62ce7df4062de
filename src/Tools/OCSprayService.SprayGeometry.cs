/*
 * Provides the helpers that the spray logic relies on: animation and pain-speech playback on peds,
 * a count of affected peds that are still alive, and the vector math that places a spray's origin,
 * its direction and the target points in the world. Native calls are wrapped in try/catch, so a
 * failure returns a fallback value or does nothing instead of throwing. LoadAnimDict records each
 * loaded dictionary in _loadedAnimDicts, so a dictionary that has loaded is not requested again.
 * LoadAnimDict calls GameFiber.Yield, so PlayAnimation must run inside a game fiber.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PatrolSuite.Tools;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;
using LSPD = LSPD_First_Response.Mod.API.Functions;

namespace PatrolSuite.Tools
{
    public sealed partial class OCSprayService
    {
        /// <summary>
        /// Skips peds that are missing or dead, and returns silently if the dictionary does not
        /// load within 900 ms. The caller's durationMs and flags are passed to TASK_PLAY_ANIM
        /// unchanged.
        /// </summary>
        private void PlayAnimation(Ped ped, string dictionary, string animation, int durationMs, int flags)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead)
                return;

            try
            {
                if (!LoadAnimDict(dictionary, 900))
                    return;

                NativeFunction.Natives.TASK_PLAY_ANIM(
                    ped,
                    dictionary,
                    animation,
                    2.0f,
                    -2.0f,
                    durationMs,
                    flags,
                    0.0f,
                    false,
                    false,
                    false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requests the dictionary and then polls once per frame until it reports loaded. For
        /// example, with started = 10000 and timeoutMs = 900, it gives up on the first check after
        /// GameTime passes 10900. Timeouts are not cached, so a later call requests the dictionary
        /// again.
        /// </summary>
        private bool LoadAnimDict(string dictionary, uint timeoutMs)
        {
            if (string.IsNullOrEmpty(dictionary))
                return false;

            if (_loadedAnimDicts.Contains(dictionary))
                return true;

            try
            {
                NativeFunction.Natives.REQUEST_ANIM_DICT(dictionary);

                uint started = Game.GameTime;

                while (!NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>(dictionary))
                {
                    GameFiber.Yield();

                    if (Game.GameTime - started > timeoutMs)
                        return false;
                }

                // Only a confirmed load is cached, which lets later calls return true at once.
                _loadedAnimDicts.Add(dictionary);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the secondary task and then the main tasks. Each call has its own try block, so a
        /// failure in the first call does not skip the second.
        /// </summary>
        private static void ClearPedTasks(Ped ped)
        {
            if (!SafeEntity.Exists(ped))
                return;

            try
            {
                NativeFunction.Natives.CLEAR_PED_SECONDARY_TASK(ped);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.CLEAR_PED_TASKS(ped);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A type of 0 plays a cough line, and any other value plays the ON_FIRE pain set. The
        /// voice bank is picked by the ped's gender, and the variation number is drawn at random
        /// from a fixed list.
        /// </summary>
        private void PlayPainSpeech(Ped ped, int type)
        {
            if (!SafeEntity.Exists(ped) || ped.IsDead)
                return;

            try
            {
                bool male = ped.IsMale;

                if (type == 0)
                {
                    if (male)
                        ped.PlayAmbientSpeech("WAVELOAD_PAIN_MALE", "COUGH", RandomFrom(new int[] { 3, 5, 6, 7, 8, 13, 14, 17 }), SpeechModifier.Shouted);
                    else
                        ped.PlayAmbientSpeech("WAVELOAD_PAIN_FEMALE", "COUGH", RandomFrom(new int[] { 1, 12, 15, 16, 17, 18, 19, 24, 26, 28, 29 }), SpeechModifier.Shouted);
                }
                else
                {
                    if (male)
                        ped.PlayAmbientSpeech("WAVELOAD_PAIN_MALE", "ON_FIRE", RandomFrom(new int[] { 1, 2, 3, 5, 7, 8, 9, 10, 11 }), SpeechModifier.Shouted);
                    else
                        ped.PlayAmbientSpeech("WAVELOAD_PAIN_FEMALE", "ON_FIRE", RandomFrom(new int[] { 1, 2, 3, 5, 6, 7, 8, 17 }), SpeechModifier.Shouted);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 0 for a null or empty array. Random.Next excludes its upper bound, so the index
        /// always falls between 0 and Length - 1.
        /// </summary>
        private int RandomFrom(int[] values)
        {
            if (values == null || values.Length == 0)
                return 0;

            return values[_random.Next(0, values.Length)];
        }

        /// <summary>
        /// Counts entries in _affectedStates whose target still exists and is not dead. If an
        /// exception occurs partway through the loop, the count reached so far is returned.
        /// </summary>
        private int CountLiveAffectedPeds()
        {
            int count = 0;

            try
            {
                for (int i = 0; i < _affectedStates.Count; i++)
                {
                    Ped ped = _affectedStates[i].Target;

                    if (SafeEntity.Exists(ped) && !ped.IsDead)
                        count++;
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// The local player sprays along the camera's aim, and any other ped sprays along its
        /// facing. Normalize can return a zero vector, and the +Y fallback is used only when an
        /// exception is thrown.
        /// </summary>
        private static Vector3 SprayDirection(Ped ped)
        {
            try
            {
                if (SafeEntity.Exists(Game.LocalPlayer.Character) && ReferenceEquals(ped, Game.LocalPlayer.Character))
                    return Normalize(GetGameplayCameraDirection());
            }
            catch
            {
            }

            try
            {
                return Normalize(ped.Direction);
            }
            catch
            {
                return new Vector3(0.0f, 1.0f, 0.0f);
            }
        }

        /// <summary>
        /// Reads the camera rotation in degrees and converts it to a unit vector, using X as pitch
        /// and Z as yaw. cos(pitch) shrinks the horizontal part so the result keeps a length of 1.
        /// For example, pitch 0 and yaw 90 give roughly (-1, 0, 0).
        /// </summary>
        private static Vector3 GetGameplayCameraDirection()
        {
            try
            {
                Vector3 rotation = NativeFunction.Natives.GET_GAMEPLAY_CAM_ROT<Vector3>(2);
                float pitch = DegreesToRadians(rotation.X);
                float yaw = DegreesToRadians(rotation.Z);
                float horizontal = (float)Math.Cos(pitch);

                return new Vector3(
                    -1.0f * (float)Math.Sin(yaw) * horizontal,
                    (float)Math.Cos(yaw) * horizontal,
                    (float)Math.Sin(pitch));
            }
            catch
            {
                return new Vector3(0.0f, 1.0f, 0.0f);
            }
        }

        private static float DegreesToRadians(float degrees)
        {
            return degrees * (float)(Math.PI / 180.0);
        }

        /// <summary>
        /// Returns a point offset from a bone on the ped. If the native call throws, it falls back
        /// to 0.82 above the ped's position. A missing ped yields the zero vector.
        /// </summary>
        private static Vector3 SprayOrigin(Ped ped)
        {
            if (!SafeEntity.Exists(ped))
                return new Vector3(0.0f, 0.0f, 0.0f);

            try
            {
                return NativeFunction.Natives.GET_PED_BONE_COORDS<Vector3>(ped, 57005, 0.075f, 0.055f, -0.020f);
            }
            catch
            {
                Vector3 p = ped.Position;
                return new Vector3(p.X, p.Y, p.Z + 0.82f);
            }
        }

        /// <summary>
        /// Uses the bone lookup first and falls back to 0.86 above the ped's position.
        /// </summary>
        private static Vector3 HeadPosition(Ped ped)
        {
            if (!SafeEntity.Exists(ped))
                return new Vector3(0.0f, 0.0f, 0.0f);

            try
            {
                return NativeFunction.Natives.GET_PED_BONE_COORDS<Vector3>(ped, 31086, 0.0f, 0.0f, 0.0f);
            }
            catch
            {
                Vector3 p = ped.Position;
                return new Vector3(p.X, p.Y, p.Z + 0.86f);
            }
        }

        /// <summary>
        /// Moves the head point 0.065 units along the ped's facing, so the point sits in front of
        /// the face rather than at the head's center.
        /// </summary>
        private static Vector3 FacePosition(Ped ped)
        {
            Vector3 head = HeadPosition(ped);

            try
            {
                Vector3 forward = Normalize(ped.Direction);
                return head + forward * 0.065f;
            }
            catch
            {
                return head;
            }
        }

        /// <summary>
        /// Returns a fixed point 0.78 above the ped's position.
        /// </summary>
        private static Vector3 BodyPosition(Ped ped)
        {
            Vector3 p = ped.Position;
            return new Vector3(p.X, p.Y, p.Z + 0.78f);
        }

        /// <summary>
        /// Returns true when the native call throws, so a failed check does not block a hit.
        /// </summary>
        private static bool HasLineOfSight(Ped sprayer, Ped target)
        {
            try
            {
                return NativeFunction.Natives.HAS_ENTITY_CLEAR_LOS_TO_ENTITY<bool>(sprayer, target, 17);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Normalizes both vectors, so the result is the cosine of the angle between them: 1
        /// straight ahead, 0 perpendicular and -1 behind. If either input is near zero length,
        /// Normalize returns a zero vector and the result is 0.
        /// </summary>
        private static float DirectionDot(Vector3 forward, Vector3 delta)
        {
            try
            {
                Vector3 f = Normalize(forward);
                Vector3 d = Normalize(delta);

                return f.X * d.X + f.Y * d.Y + f.Z * d.Z;
            }
            catch
            {
                return 0.0f;
            }
        }

        /// <summary>
        /// Unlike DirectionDot, this does not normalize, so the result scales with both lengths.
        /// </summary>
        private static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        /// <summary>
        /// A length at or below 0.001 returns the zero vector instead of dividing by a value near
        /// zero.
        /// </summary>
        private static Vector3 Normalize(Vector3 value)
        {
            float length = (float)Math.Sqrt((value.X * value.X) + (value.Y * value.Y) + (value.Z * value.Z));

            if (length <= 0.001f)
                return new Vector3(0.0f, 0.0f, 0.0f);

            return new Vector3(value.X / length, value.Y / length, value.Z / length);
        }

        private static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            float dz = a.Z - b.Z;

            return (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }
    }
}
