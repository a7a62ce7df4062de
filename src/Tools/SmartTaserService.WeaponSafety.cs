/*
 * Input, interop and animation helpers for the Smart Taser: native control queries for the attack
 * and weapon-special inputs, reflection checks for another loaded assembly named
 * EnhancedWeaponControl and its static weaponSafety flag, a rate-limited notice for when that
 * safety blocks the taser, and a short reload animation played on its own fiber. The input and
 * reflection helpers swallow exceptions and return false, so callers read a failure as "not
 * pressed" or "not active". The notice keeps its last display time in
 * _lastExternalSafetyNoticeTime between calls.
 */
using System;
using System.Reflection;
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
        /// Queries control group 0 for the first frame of a press; with includeDisabledControl set
        /// it also accepts the disabled-control query, so a press still registers while the attack
        /// control is disabled.
        /// </summary>
        private static bool IsAttackJustPressed(bool includeDisabledControl)
        {
            try
            {
                if (NativeFunction.Natives.IS_CONTROL_JUST_PRESSED<bool>(0, InputAttack))
                {
                    return true;
                }

                return includeDisabledControl && NativeFunction.Natives.IS_DISABLED_CONTROL_JUST_PRESSED<bool>(0, InputAttack);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same pair of queries as IsAttackJustPressed, but true on every frame the button is down,
        /// not only the first.
        /// </summary>
        private static bool IsAttackPressedOrHeld(bool includeDisabledControl)
        {
            try
            {
                if (NativeFunction.Natives.IS_CONTROL_PRESSED<bool>(0, InputAttack))
                {
                    return true;
                }

                return includeDisabledControl && NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, InputAttack);
            }
            catch
            {
                return false;
            }
        }

        private void ShowExternalWeaponSafetyNotice()
        {
            // Suppresses repeats: if the cooldown is 3000 ms and the last notice showed at 10000,
            // a call at 12000 returns here and one at 13000 shows again.
            if (Rage.Game.GameTime - _lastExternalSafetyNoticeTime < ExternalSafetyNoticeCooldownMs)
            {
                return;
            }

            _lastExternalSafetyNoticeTime = Rage.Game.GameTime;
            Rage.Game.DisplayNotification("~y~Smart Taser~s~ blocked by ~b~Enhanced Weapon Control~s~ safety.");
        }

        /// <summary>
        /// Only checks presence by simple assembly name, ignoring case; it says nothing about
        /// whether the safety is on.
        /// </summary>
        private static bool IsEnhancedWeaponControlLoaded()
        {
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    var assembly = assemblies[i];
                    if (assembly == null)
                    {
                        continue;
                    }

                    var name = assembly.GetName();
                    if (name != null && string.Equals(name.Name, "EnhancedWeaponControl", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Looks the flag up by reflection on every call and returns the value from the first
        /// assembly of that name that has a bool weaponSafety field; assemblies lacking the type or
        /// field are skipped. If the field is missing or reflection throws, the result is false, so
        /// the taser is not blocked.
        /// </summary>
        private static bool IsEnhancedWeaponControlSafetyActive()
        {
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    var assembly = assemblies[i];
                    if (assembly == null)
                    {
                        continue;
                    }

                    var name = assembly.GetName();
                    if (name == null || !string.Equals(name.Name, "EnhancedWeaponControl", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var entry = assembly.GetType("EnhancedWeaponControl.EntryPoint", false);
                    if (entry == null)
                    {
                        continue;
                    }

                    var field = entry.GetField(
                        "weaponSafety",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field == null || field.FieldType != typeof(bool))
                    {
                        continue;
                    }

                    return (bool)field.GetValue(null);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Unlike the attack helpers, this always accepts the disabled-control query as well.
        /// </summary>
        private static bool IsGameFlashlightJustPressed()
        {
            try
            {
                if (NativeFunction.Natives.IS_CONTROL_JUST_PRESSED<bool>(0, InputWeaponSpecial))
                {
                    return true;
                }

                return NativeFunction.Natives.IS_DISABLED_CONTROL_JUST_PRESSED<bool>(0, InputWeaponSpecial);
            }
            catch
            {
                return false;
            }
        }

        private void PlayReloadAnimation(Rage.Ped player)
        {
            if (!SafeEntity.Exists(player))
            {
                return;
            }

            // GameFiber.StartNew returns at once, so the caller does not wait while the dictionary
            // loads.
            GameFiber.StartNew(delegate
            {
                try
                {
                    // Re-reads the local player inside the fiber instead of using the argument, so
                    // the animation is skipped if the player has died or no longer holds the taser
                    // by the time the fiber runs.
                    var finalPlayer = Rage.Game.LocalPlayer.Character;
                    if (!SafeEntity.Exists(finalPlayer) || finalPlayer.IsDead || !IsTaserEquipped(finalPlayer))
                    {
                        return;
                    }

                    if (!LoadAnimDict(ReloadAnimDict, 900))
                    {
                        return;
                    }

                    NativeFunction.Natives.TASK_PLAY_ANIM(
                        finalPlayer,
                        ReloadAnimDict,
                        ReloadAnimName,
                        0.8f,
                        -0.8f,
                        650,
                        48,
                        0f,
                        false,
                        false,
                        false);
                }
                catch (Exception ex)
                {
                    // Logged as a warning and not rethrown, so a failed animation only ends this
                    // fiber.
                    Logger.Warn("Smart Taser reload animation failed: " + ex.Message);
                }
            });
        }
    }
}
