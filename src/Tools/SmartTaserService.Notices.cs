/*
 * Supports the smart taser with camera and ray geometry, the in-world prompt and key handling for
 * removing barbs, rate-limited notices, and sound playback. Native calls sit inside try/catch
 * blocks that return fixed fallback values, so a failing native gives a default vector, a large
 * distance or false instead of throwing. Each notice kind keeps its own timestamp field, compared
 * against Game.GameTime with a cooldown constant, and notification text passes a filter that logs
 * some routine messages instead of showing them. Sounds first try a custom file from the plugin's
 * audio folders and otherwise use frontend game sounds, and timed sound loops run on their own
 * GameFiber.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using PatrolSuite.Core;
using PatrolSuite.Utilities;

namespace PatrolSuite.Tools
{
    public sealed partial class SmartTaserService
    {
/// <summary>
/// If the native call throws, the world origin is returned, so callers cannot tell a failure from a
/// camera that is really at the origin.
/// </summary>
private static Vector3 GetGameplayCameraPosition()
{
    try
    {
        return NativeFunction.Natives.GET_GAMEPLAY_CAM_COORD<Vector3>();
    }
    catch
    {
        return new Vector3(0.0f, 0.0f, 0.0f);
    }
}

/// <summary>
/// Builds a horizontal vector from the camera yaw alone, ignoring pitch and roll: yaw 0 gives
/// (1,0,0) and yaw 90 gives (0,1,0). If the native call throws, (1,0,0) is returned.
/// </summary>
private static Vector3 GetGameplayCameraRightVector()
{
    try
    {
        Vector3 rotation = NativeFunction.Natives.GET_GAMEPLAY_CAM_ROT<Vector3>(2);
        float yawRad = DegreesToRadians(rotation.Z);
        return new Vector3(
            (float)Math.Cos(yawRad),
            (float)Math.Sin(yawRad),
            0.0f);
    }
    catch
    {
        return new Vector3(1.0f, 0.0f, 0.0f);
    }
}

/// <summary>
/// Uses the normalized cross product of the right vector and the camera direction. It falls back to
/// world up (0,0,1) when that product is shorter than 0.001, for example when the two vectors are
/// parallel, or when either call throws.
/// </summary>
private static Vector3 GetGameplayCameraUpVector()
{
    try
    {
        Vector3 direction = GetGameplayCameraDirection();
        Vector3 right = GetGameplayCameraRightVector();
        Vector3 raw = Cross(right, direction);
        float length = Length(raw);
        if (length > 0.001f)
        {
            return new Vector3(raw.X / length, raw.Y / length, raw.Z / length);
        }
    }
    catch
    {
    }

    return new Vector3(0.0f, 0.0f, 1.0f);
}

/// <summary>
/// Standard right-handed cross product: (1,0,0) crossed with (0,1,0) gives (0,0,1).
/// </summary>
private static Vector3 Cross(Vector3 a, Vector3 b)
{
    return new Vector3(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);
}

/// <summary>
/// A near-zero vector gives (0,1,0) instead of a division by a tiny length, so the result always
/// has unit length.
/// </summary>
private static Vector3 Normalize(Vector3 vector)
{
    float length = Length(vector);
    if (length <= 0.001f)
    {
        return new Vector3(0.0f, 1.0f, 0.0f);
    }

    return new Vector3(vector.X / length, vector.Y / length, vector.Z / length);
}

/// <summary>
/// Distance from a point to a ray, clamped at the ray origin. Projection reports how far along the
/// ray the closest point lies. Example: origin (0,0,0), direction (0,2,0), point (1,3,0) gives
/// projection 3 and distance 1. The point (0,-2,0) lies behind the origin, so projection is clamped
/// to 0 and the distance is 2.
/// </summary>
private static float DistancePointToRayWithProjection(Vector3 point, Vector3 rayOrigin, Vector3 rayDirection, out float projection)
{
    projection = 0.0f;
    try
    {
        float directionLength = Length(rayDirection);
        // A zero-length direction has no usable axis, so the distance to the origin is returned
        // and projection stays 0.
        if (directionLength <= 0.001f)
        {
            return Distance(point, rayOrigin);
        }

        Vector3 dir = new Vector3(rayDirection.X / directionLength, rayDirection.Y / directionLength, rayDirection.Z / directionLength);
        Vector3 originToPoint = point - rayOrigin;
        projection = Dot(originToPoint, dir);
        if (projection < 0.0f)
        {
            projection = 0.0f;
        }

        Vector3 closestPoint = rayOrigin + (dir * projection);
        return Distance(point, closestPoint);
    }
    catch
    {
        // 9999 is returned on failure so the point counts as far off the ray instead of throwing.
        return 9999.0f;
    }
}

/// <summary>
/// Does the same calculation as DistancePointToRayWithProjection but without the projection output,
/// including the clamp at the origin and the 9999 failure value.
/// </summary>
private static float DistancePointToRay(Vector3 point, Vector3 rayOrigin, Vector3 rayDirection)
{
    try
    {
        float directionLength = Length(rayDirection);
        if (directionLength <= 0.001f)
        {
            return Distance(point, rayOrigin);
        }

        Vector3 dir = new Vector3(rayDirection.X / directionLength, rayDirection.Y / directionLength, rayDirection.Z / directionLength);
        Vector3 originToPoint = point - rayOrigin;
        float projection = Dot(originToPoint, dir);
        if (projection < 0.0f)
        {
            projection = 0.0f;
        }

        Vector3 closestPoint = rayOrigin + (dir * projection);
        return Distance(point, closestPoint);
    }
    catch
    {
        return 9999.0f;
    }
}

private static float Dot(Vector3 a, Vector3 b)
{
    return (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);
}

private static float Length(Vector3 vector)
{
    return (float)Math.Sqrt((vector.X * vector.X) + (vector.Y * vector.Y) + (vector.Z * vector.Z));
}

private static float Distance(Vector3 a, Vector3 b)
{
    return Length(a - b);
}

private static float DegreesToRadians(float degrees)
{
    return degrees * 0.01745329251994329577f;
}

/// <summary>
/// This is true only when barbs are active, both peds exist and they are within range of each
/// other. Any exception counts as not near.
/// </summary>
private bool IsPlayerNearBarbedTarget(Ped player, float range)
{
    try
    {
        Ped target = GetNearestBarbedTarget(player);
        return HasActiveBarbs && SafeEntity.Exists(player) && SafeEntity.Exists(target) && player.DistanceTo(target) <= range;
    }
    catch
    {
        return false;
    }
}

private void ShowRemoveBarbsPromptIfNeeded(Ped player, float distance)
{
    // The prompt is shown only while barbs are active and the player is within 2.15 m.
    if (!HasActiveBarbs || distance > 2.15f)
    {
        return;
    }

    Ped target = GetNearestBarbedTarget(player);
    if (!SafeEntity.Exists(target))
    {
        return;
    }

    // The label falls back to "Back" when the context or config is null.
    string keyLabel = _context != null && _context.Config != null ? _context.Config.PatrolTools.SmartTaserRemoveBarbsKey.ToString() : "Back";
    Vector3 bubblePosition = GetSmartTaserBarbPromptPosition(target);
    PatrolSuite.UI.PromptBubbleRenderer.DrawWorldBubble(
        bubblePosition,
        "Smart Taser",
        "Press " + keyLabel + " to remove barbs",
        6.5f,
        PatrolSuite.UI.PromptBubbleType.Taser);

    if (Game.GameTime - _lastRemoveBarbsHelpTime > 1400U)
    {
        _lastRemoveBarbsHelpTime = Game.GameTime;
    }

    Keys key = _context.Config.PatrolTools.SmartTaserRemoveBarbsKey;
    // The key-down field is passed by ref so WasKeyPressed can update the stored state for the
    // next call.
    if (WasKeyPressed(key, ref _lastRemoveBarbsKeyDown))
    {
        RemoveBarbs("~y~Smart Taser~s~ barbs removed.", false);
    }
}

/// <summary>
/// Places the prompt above the target, using chest and head bone points, with fallbacks 0.62 m and
/// 0.88 m above the ped's position.
/// </summary>
private static Vector3 GetSmartTaserBarbPromptPosition(Ped target)
{
    try
    {
        if (!SafeEntity.Exists(target))
        {
            return Vector3.Zero;
        }

        Vector3 root = target.Position;
        Vector3 chestFallback = root + new Vector3(0.0f, 0.0f, 0.62f);
        Vector3 headFallback = root + new Vector3(0.0f, 0.0f, 0.88f);
        Vector3 chest = GetPedBonePoint(target, 24818, chestFallback);
        Vector3 head = GetPedBonePoint(target, 31086, headFallback);
        // Blend 62% root and 38% chest bone point horizontally. Example: root X 0, bone X 1.0
        // gives X 0.38.
        float x = (root.X * 0.62f) + (chest.X * 0.38f);
        float y = (root.Y * 0.62f) + (chest.Y * 0.38f);
        // Height is whichever is higher: 0.24 m above the higher of the chest and head points, or
        // 0.96 m above the root. Example: root Z 0, chest 0.6, head 0.9 gives max(1.14, 0.96) =
        // 1.14. The result is then capped at root + 1.92.
        float z = Math.Max(Math.Max(chest.Z, head.Z) + 0.24f, root.Z + 0.96f);
        float maxZ = root.Z + 1.92f;
        if (z > maxZ)
        {
            z = maxZ;
        }

        return new Vector3(x, y, z);
    }
    catch
    {
        // If anything above throws, the bubble goes 1.05 m above the ped, or to Vector3.Zero if
        // reading the position also fails.
        try
        {
            return target.Position + new Vector3(0.0f, 0.0f, 1.05f);
        }
        catch
        {
            return Vector3.Zero;
        }
    }
}

private void ShowDryFireNotice()
{
    // Unsigned subtraction of GameTime values keeps the elapsed time correct even when the counter
    // wraps around.
    if (Game.GameTime - _lastDryFireNoticeTime < DryFireNoticeCooldownMs)
    {
        return;
    }

    _lastDryFireNoticeTime = Game.GameTime;
    PlayDryFireSound();
    ShowSmartTaserNotification("Cartridge empty. Return to a police vehicle to reload.");
}

private void ShowBarbNotice(string message)
{
    // An empty message returns before the timestamp is updated, so it does not use up the
    // cooldown.
    if (string.IsNullOrEmpty(message))
    {
        return;
    }

    if (Game.GameTime - _lastBarbNoticeTime < BarbNoticeCooldownMs)
    {
        return;
    }

    _lastBarbNoticeTime = Game.GameTime;
    ShowSmartTaserNotification(CleanSmartTaserMessage(message));
}

private void ShowVehicleReloadNotice()
{
    if (Game.GameTime - _lastVehicleReloadNoticeTime < VehicleReloadNoticeCooldownMs)
    {
        return;
    }

    _lastVehicleReloadNoticeTime = Game.GameTime;
    PlayTaserReloadSound();
    ShowSmartTaserNotification("Reloaded.");
}

        /// <summary>
        /// The colon form is removed first so no stray colon is left behind. "~y~Smart Taser~s~:
        /// Hit." becomes "Hit.".
        /// </summary>
        private static string CleanSmartTaserMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return string.Empty;
            }

            return message
                .Replace("~y~Smart Taser~s~:", string.Empty)
                .Replace("~y~Smart Taser~s~", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Filtered messages are only logged. If DisplayNotification throws, a 900 ms subtitle is
        /// tried, and a failure there is ignored.
        /// </summary>
        private static void ShowSmartTaserNotification(string message)
        {
            if (!ShouldShowSmartTaserNotification(message))
            {
                Logger.Info("Smart Taser: " + (message ?? string.Empty));
                return;
            }

            try
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: Smart Taser - " + message);
            }
            catch
            {
                try
                {
                    Game.DisplaySubtitle("~b~Smart Taser~s~: " + message, 900);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Matching is a case-insensitive substring test. The "Reloaded." text from
        /// ShowVehicleReloadNotice matches "reloaded", so that notice is only logged while its
        /// sound still plays.
        /// </summary>
        private static bool ShouldShowSmartTaserNotification(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            string normalized = message.ToLowerInvariant();
            if (normalized.IndexOf("display", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (normalized.IndexOf("prongs attached", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (normalized.IndexOf("one prong attached", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (normalized.IndexOf("prongs split", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (normalized.IndexOf("reloaded", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (normalized.IndexOf("barbs removed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            return true;
        }

        private static void PlayDryFireSound()
        {
            if (TryPlayCustomSmartTaserSound(SoundDryFire))
            {
                return;
            }

            try
            {
                NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1, "ERROR", "HUD_FRONTEND_DEFAULT_SOUNDSET", false);
            }
            catch
            {
            }
        }

        private static void PlayTaserDeploySound()
        {
            if (TryPlayCustomSmartTaserSound(SoundDeploy))
            {
                return;
            }

            PlayTaserCycleFrontendFallback();
        }

        private static void PlayTaserReloadSound()
        {
            if (TryPlayCustomSmartTaserSound(SoundReload))
            {
                return;
            }

            try
            {
                NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1, "SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET", false);
            }
            catch
            {
            }
        }

        private static void PlayTaserBarbRemoveSound()
        {
            if (TryPlayCustomSmartTaserSound(SoundBarbRemove))
            {
                return;
            }

            try
            {
                NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1, "BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET", false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Plays the reactivate sound at once, then the cycle sound every 875 ms starting 950 ms
        /// later, until durationMs has passed since the fiber began. For 3000 ms, cycle sounds play
        /// at about 950, 1825 and 2700 ms.
        /// </summary>
        private static void StartReactivateSoundFlow(int durationMs)
        {
            PlayTaserCycleSound(SoundReactivate);
            GameFiber.StartNew(delegate()
            {
                try
                {
                    uint startTime = Game.GameTime;
                    GameFiber.Sleep(950);
                    while (Game.GameTime - startTime < durationMs)
                    {
                        PlayTaserCycleSound(SoundCycle);
                        GameFiber.Sleep(875);
                    }
                }
                catch
                {
                }
            });
        }

private static void StartTaserCycleSoundLoop(int durationMs, int intervalMs)
{
    StartTaserCustomSoundLoop(SoundCycle, durationMs, intervalMs);
}

/// <summary>
/// Elapsed time is checked before each sleep, so one more play can fall after the duration. With
/// 1000 ms and a 400 ms interval, plays happen at 0, 400, 800 and 1200 ms.
/// </summary>
private static void StartTaserCustomSoundLoop(string customFileName, int durationMs, int intervalMs)
{
    PlayTaserCycleSound(customFileName);
    GameFiber.StartNew(delegate()
    {
        try
        {
            uint startTime = Game.GameTime;
            while (Game.GameTime - startTime < durationMs)
            {
                GameFiber.Sleep(intervalMs);
                PlayTaserCycleSound(customFileName);
            }
        }
        catch
        {
        }
    });
}

private static void PlayTaserCycleSound()
{
    PlayTaserCycleSound(SoundCycle);
}

private static void PlayTaserCycleSound(string customFileName)
{
    if (TryPlayCustomSmartTaserSound(customFileName))
    {
        return;
    }

            PlayTaserCycleFrontendFallback();
        }

        /// <summary>
        /// Two frontend sounds play back to back. Each has its own try so that one failing does not
        /// stop the other.
        /// </summary>
        private static void PlayTaserCycleFrontendFallback()
        {
            try
            {
                NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1, "NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET", false);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1, "SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET", false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks in the main audio folder first and then in the spaced folder name. It returns true
        /// as soon as SoundPlayer.Play starts asynchronous playback.
        /// </summary>
        private static bool TryPlayCustomSmartTaserSound(string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    return false;
                }

                string filePath = Path.Combine(PatrolSuitePaths.PluginFolderPath, "Audio", SmartTaserAudioFolderName, fileName);
                if (!File.Exists(filePath))
                {
                    string spacedPath = Path.Combine(PatrolSuitePaths.PluginFolderPath, "Audio", SmartTaserSpacedAudioFolderName, fileName);
                    if (!File.Exists(spacedPath))
                    {
                        return false;
                    }

                    filePath = spacedPath;
                }

                System.Media.SoundPlayer player = new System.Media.SoundPlayer(filePath);
                player.Play();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Smart Taser custom sound failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Errors from the native call are swallowed, so the flashlight state may simply stay
        /// unchanged.
        /// </summary>
        private static void TrySetNativeFlashlight(bool enabled)
        {
            try
            {
                NativeFunction.Natives.SET_FLASH_LIGHT_ENABLED(enabled);
            }
            catch
            {
            }
        }
    }
}
