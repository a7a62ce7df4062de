using System;
using System.Windows.Forms;
using PatrolSuite.Core;
using PatrolSuite.UI;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Tools
{
    /// <summary>
    /// The baton, its shove and the handheld flashlight. While melee weapons are on, the player
    /// carries the baton when EnableBaton is set, gets a shove prompt near a ped with the baton in
    /// hand when BatonShovePrompt is set, and switches the flashlight with FlashlightToggleKey.
    /// Only weapons this service gave are taken away again.
    /// </summary>
    public sealed class MeleeWeaponsService
    {
        private const string BatonWeaponName = "WEAPON_NIGHTSTICK";
        private const string FlashlightWeaponName = "WEAPON_FLASHLIGHT";
        private const int InputContext = 51;
        private const int RightHandBone = 57005;
        private const float ShoveRange = 1.8f;
        private const int ShoveCooldownMs = 1200;
        private const int ShoveRagdollMs = 1500;
        private const float FlashlightRange = 22f;

        private readonly PatrolSuiteContext _context;
        private bool _gaveBaton;
        private bool _gaveFlashlight;
        private bool _flashlightOn;
        private bool _flashlightKeyWasDown;
        private uint _lastShoveTime;
        private uint _lastPolicyNoticeTime;

        public MeleeWeaponsService(PatrolSuiteContext context)
        {
            _context = context;
        }

        public void Tick()
        {
            try
            {
                if (_context == null || _context.Config == null || !_context.Config.PatrolTools.EnableMeleeWeapons)
                {
                    return;
                }

                Ped player = Game.LocalPlayer.Character;
                if (!SafeEntity.Exists(player) || player.IsDead)
                {
                    return;
                }

                _gaveBaton = KeepWeapon(player, BatonWeaponName, _context.Config.PatrolTools.EnableBaton, _gaveBaton);
                bool flashlightAllowed = IsFlashlightAllowed();
                _gaveFlashlight = KeepWeapon(player, FlashlightWeaponName, flashlightAllowed, _gaveFlashlight);
                if (!flashlightAllowed && _flashlightOn)
                {
                    SetFlashlight(player, false);
                }

                // Edge-triggered, and only without Ctrl/Shift/Alt, so the menu combo on the same
                // letter does not also switch the light.
                bool keyDown = InputManager.IsKeyComboDown(_context.Config.PatrolTools.FlashlightToggleKey, Keys.None);
                if (keyDown && !_flashlightKeyWasDown)
                {
                    ToggleFlashlight();
                }

                _flashlightKeyWasDown = keyDown;

                if (_flashlightOn)
                {
                    // Putting the flashlight away or getting into a vehicle turns the light off.
                    if (!IsHolding(player, FlashlightWeaponName) || SafeEntity.Exists(player.CurrentVehicle))
                    {
                        SetFlashlight(player, false);
                    }
                    else
                    {
                        DrawFlashlightBeam(player);
                    }
                }

                if (_context.Config.PatrolTools.EnableBaton && _context.Config.PatrolTools.BatonShovePrompt)
                {
                    HandleShove(player);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Melee weapons tick failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Switching on takes the flashlight in hand; switching off leaves it there with the light
        /// out.
        /// </summary>
        public void ToggleFlashlight()
        {
            Ped player = Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player) || player.IsDead || SafeEntity.Exists(player.CurrentVehicle))
            {
                return;
            }

            if (!_flashlightOn && !IsFlashlightAllowed())
            {
                // An external flashlight controller is named once in a while; a flashlight that is
                // only switched off in the menu stays quiet.
                if (_context.Compatibility != null && _context.Compatibility.SuppressPatrolSuiteFlashlight && Game.GameTime - _lastPolicyNoticeTime > 2000U)
                {
                    _lastPolicyNoticeTime = Game.GameTime;
                    Game.DisplayNotification("~b~Patrol Suite~s~: " + _context.Compatibility.FlashlightPolicyDescription);
                }

                Logger.Info("Flashlight request ignored because the flashlight is not allowed.");
                return;
            }

            if (!_flashlightOn)
            {
                _gaveFlashlight = KeepWeapon(player, FlashlightWeaponName, true, _gaveFlashlight);
                player.Inventory.GiveNewWeapon(new WeaponAsset(FlashlightWeaponName), 1, true);
            }

            SetFlashlight(player, !_flashlightOn);
        }

        /// <summary>
        /// Turns the light off and takes back the baton and flashlight this service gave.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                Ped player = Game.LocalPlayer.Character;
                if (SafeEntity.Exists(player))
                {
                    SetFlashlight(player, false);
                    _gaveBaton = KeepWeapon(player, BatonWeaponName, false, _gaveBaton);
                    _gaveFlashlight = KeepWeapon(player, FlashlightWeaponName, false, _gaveFlashlight);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Melee weapons shutdown failed: " + ex.Message);
            }

            _flashlightOn = false;
            _gaveBaton = false;
            _gaveFlashlight = false;
            _flashlightKeyWasDown = false;
        }

        private bool IsFlashlightAllowed()
        {
            if (_context.Compatibility == null)
            {
                return _context.Config.PatrolTools.EnableFlashlight;
            }

            return _context.Compatibility.IsPatrolSuiteFlashlightAllowed(_context.Config);
        }

        /// <summary>
        /// Gives the weapon when wanted and missing, and removes it when unwanted and given here.
        /// Returns whether this service now owns the weapon the player carries.
        /// </summary>
        private static bool KeepWeapon(Ped player, string weaponName, bool wanted, bool given)
        {
            WeaponAsset asset = new WeaponAsset(weaponName);
            bool carried = player.Inventory.Weapons.Contains(asset);
            if (wanted && !carried)
            {
                player.Inventory.GiveNewWeapon(asset, 1, false);
                return true;
            }

            if (!wanted && carried && given)
            {
                NativeFunction.Natives.REMOVE_WEAPON_FROM_PED(player, asset.Hash);
                return false;
            }

            return given && carried;
        }

        private static bool IsHolding(Ped player, string weaponName)
        {
            WeaponDescriptor weapon = player.Inventory.EquippedWeapon;
            return weapon != null && weapon.Asset.Hash == Game.GetHashKey(weaponName);
        }

        private void SetFlashlight(Ped player, bool on)
        {
            _flashlightOn = on;
            try
            {
                NativeFunction.Natives.SET_FLASH_LIGHT_ENABLED(player, on);
            }
            catch
            {
            }
        }

        private static void DrawFlashlightBeam(Ped player)
        {
            try
            {
                Vector3 rotation = NativeFunction.Natives.GET_GAMEPLAY_CAM_ROT<Vector3>(2);
                double pitch = rotation.X * Math.PI / 180.0;
                double yaw = rotation.Z * Math.PI / 180.0;
                Vector3 direction = new Vector3((float)(-Math.Sin(yaw) * Math.Cos(pitch)), (float)(Math.Cos(yaw) * Math.Cos(pitch)), (float)Math.Sin(pitch));
                Vector3 hand = NativeFunction.Natives.GET_PED_BONE_COORDS<Vector3>(player, RightHandBone, 0f, 0f, 0f);
                NativeFunction.Natives.DRAW_SPOT_LIGHT(hand.X, hand.Y, hand.Z, direction.X, direction.Y, direction.Z, 255, 246, 225, FlashlightRange, 8f, 2f, 18f, 12f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// With the baton in hand on foot, the nearest standing ped within reach in front of the
        /// player gets a prompt; the context control then shoves it to the ground.
        /// </summary>
        private void HandleShove(Ped player)
        {
            if (SafeEntity.Exists(player.CurrentVehicle) || !IsHolding(player, BatonWeaponName))
            {
                return;
            }

            Ped target = FindShoveTarget(player);
            if (!SafeEntity.Exists(target))
            {
                return;
            }

            PromptBubbleRenderer.DrawWorldBubble(target.Position + new Vector3(0f, 0f, 1.1f), "Baton", "Press E to shove", ShoveRange + 0.5f, PromptBubbleType.Neutral);

            bool pressed = false;
            try
            {
                pressed = NativeFunction.Natives.IS_CONTROL_JUST_PRESSED<bool>(0, InputContext);
            }
            catch
            {
                pressed = false;
            }

            if (!pressed || Game.GameTime - _lastShoveTime < ShoveCooldownMs)
            {
                return;
            }

            _lastShoveTime = Game.GameTime;
            try
            {
                NativeFunction.Natives.TASK_PLAY_ANIM(player, "reaction@shove", "shove_var_a", 8.0f, -8.0f, 900, 48, 0f, false, false, false);
                NativeFunction.Natives.CLEAR_PED_TASKS(target);
                NativeFunction.Natives.SET_PED_TO_RAGDOLL(target, ShoveRagdollMs, ShoveRagdollMs, 0, true, true, false);
            }
            catch (Exception ex)
            {
                Logger.Warn("Baton shove failed: " + ex.Message);
            }
        }

        private static Ped FindShoveTarget(Ped player)
        {
            Ped best = null;
            float bestDistance = ShoveRange;
            foreach (Ped ped in World.GetAllPeds())
            {
                if (!SafeEntity.Exists(ped) || ped == player || ped.IsDead || SafeEntity.Exists(ped.CurrentVehicle))
                {
                    continue;
                }

                float distance = player.DistanceTo(ped);
                // Only peds ahead of the player, within a 120 degree arc, count.
                if (distance > bestDistance || player.GetPositionOffset(ped.Position).Y < distance * 0.5f)
                {
                    continue;
                }

                best = ped;
                bestDistance = distance;
            }

            return best;
        }
    }
}
