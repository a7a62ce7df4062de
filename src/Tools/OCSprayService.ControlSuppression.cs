/*
 * Keeps the OC spray weapon's ammo in step with the canister's remaining units, and disables game
 * controls for the current frame. SyncOCWeaponAmmo reads the canister count and the weapon's ammo,
 * and writes a new ammo value only when the two disagree. The two suppression methods disable
 * control actions in input groups 0, 1 and 2. A disabled control stays off for one frame only, so
 * these methods must run again on every frame the block should last. Native calls here sit in try
 * blocks that swallow failures.
 */
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Tools
{
    public sealed partial class OCSprayService
    {
        private void SyncOCWeaponAmmo(Ped player)
        {
            if (!SafeEntity.Exists(player) || _weaponHash == 0u)
            {
                return;
            }

            try
            {
                // Returns early when the player does not hold the weapon, so ammo is never set on
                // a weapon the ped lacks.
                if (!NativeFunction.Natives.HAS_PED_GOT_WEAPON<bool>(player, _weaponHash, false))
                {
                    return;
                }

                // With units left the weapon is given OcWeaponLoadedAmmo as its ammo count;
                // an empty canister gets 0, so the game refuses to fire.
                int loadedAmmo = _canisterUnits > 0 ? OcWeaponLoadedAmmo : 0;
                int ammo = NativeFunction.Natives.GET_AMMO_IN_PED_WEAPON<int>(player, _weaponHash);
                // A write happens only on a mismatch. With 3 units and 0 ammo the weapon reloads
                // to OcWeaponLoadedAmmo. With 0 units and 5 ammo it drops to 0. With 3 units and 7
                // ammo nothing is written.
                if ((_canisterUnits <= 0 && ammo != 0) || (_canisterUnits > 0 && ammo <= 0))
                {
                    NativeFunction.Natives.SET_PED_AMMO(player, _weaponHash, loadedAmmo);
                }
            }
            catch
            {
            }
        }

        private static void SuppressOCWeaponFireControlsThisFrame(Ped player)
        {
            try
            {
                NativeFunction.Natives.DISABLE_PLAYER_FIRING(Game.LocalPlayer, true);
            }
            catch
            {
            }

            DisableFireControlGroup(0);
            DisableFireControlGroup(1);
            DisableFireControlGroup(2);
        }

        private static void BlockUnsafeOCSprayControlsThisFrame(Ped player)
        {
            DisableUnsafeOCControlGroup(0);
            DisableUnsafeOCControlGroup(1);
            DisableUnsafeOCControlGroup(2);
        }

        private static void DisableUnsafeOCControlGroup(int group)
        {
            try
            {
                // Each action has its own try block, so a failure on one leaves the rest still
                // disabled this frame.
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputAttack2, true);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputVehicleAttack, true);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputVehicleAttack2, true);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputVehiclePassengerAttack, true);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputMeleeAttackLight, true);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputMeleeAttackHeavy, true);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputMeleeAttackAlternate, true);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, InputReload, true);
            }
            catch
            {
            }
        }
    }
}
