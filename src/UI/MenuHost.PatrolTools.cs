/*
 * Builds the Patrol Tools menu, with one sub menu for each tool, and each item calls the matching
 * module method. The header of each sub menu shows a status text or a config flag. MenuHost reads
 * each label lambda again while a menu is open, and after an item's action runs it saves the
 * config when SaveMenuChangesToIni is on. Items that open a location choice or a display editor go
 * through ClosingMenus, so the menus close first and the module method runs on the next Process
 * tick.
 */
using PatrolSuite.Modules;
using RAGENativeUI;

namespace PatrolSuite.UI
{
    public sealed partial class MenuHost
    {
        /// <summary>The Patrol Tools options, one sub menu per tool, each label showing its state.</summary>
        private void AddPatrolToolsOptions(UIMenu menu, PatrolToolsModule module)
        {
            // The header reads the reposition status on each refresh, so a move in progress shows
            // without opening the sub menu.
            UIMenu stop = AddSubMenu(menu, () => "Traffic Stop Moves [" + module.TrafficStopReposition.StatusText + "]", "Traffic Stop Moves", "Reposition the stopped vehicle");
            // The text depends on IsChoosingLocation, but both states call
            // StartSelectedLocationMove. The call is deferred through ClosingMenus, so the Enter
            // that picked the item is not read again by the location choice.
            AddItem(stop, () => module.TrafficStopReposition.IsChoosingLocation ? "Confirm New Location" : "Move To Selected Location", ClosingMenus(module.StartSelectedLocationMove));
            // Mimic, finalize and cancel run directly inside OnItemSelect, and the menu stays open
            // to show the new state.
            AddItem(stop, () => "Mimic Move: " + OnOff(module.TrafficStopReposition.IsMimicking), module.ToggleMimicMove);
            AddItem(stop, () => "Finalize Move", module.FinalizeTrafficStopMove);
            AddItem(stop, () => "Cancel Move", module.CancelTrafficStopMove);

            // This header shows the config flag for spike strips, not a module status.
            UIMenu spikes = AddSubMenu(menu, () => "Spike Strips [" + OnOff(_context.Config.PatrolTools.EnableSpikeStrips) + "]", "Spike Strips", "Road equipment");
            AddItem(spikes, () => "Spike Strips: " + OnOff(_context.Config.PatrolTools.EnableSpikeStrips), module.ToggleSpikeStrips);
            // The bracket shows the key from the config, so the label tells the player which key
            // deploys a strip without the menu.
            AddItem(spikes, () => "Deploy Spike Strip [" + _context.Config.PatrolTools.SpikeStripDeployKey + "]", module.DeploySpikeStrip);
            AddItem(spikes, () => "Deploy Or Retract Spike Strip", module.ToggleSpikeStripDeployment);
            // The equipment status is read again on each refresh, so the text follows placed or
            // removed equipment.
            AddItem(spikes, () => "Remove Road Equipment (" + module.RoadEquipment.StatusText + ")", module.RemoveRoadEquipment);

            UIMenu stow = AddSubMenu(menu, () => "Long Weapon Stow [" + module.LongWeaponStow.StatusText + "]", "Long Weapon Stow", "Carry the long gun on the body");
            AddItem(stow, () => "Long Weapon Stow: " + OnOff(_context.Config.PatrolTools.EnableLongWeaponStow), module.ToggleLongWeaponStow);
            AddItem(stow, () => "Hide In Vehicle: " + OnOff(_context.Config.PatrolTools.HideLongWeaponInVehicle), module.ToggleLongWeaponHideInVehicle);
            // Position and handedness show the config value as its own text, so a toggle that
            // changes it shows at the next refresh.
            AddItem(stow, () => "Stow Position: " + _context.Config.PatrolTools.LongWeaponStowPosition, module.ToggleLongWeaponStowPosition);
            AddItem(stow, () => "Handedness: " + _context.Config.PatrolTools.LongWeaponStowHandedness, module.ToggleLongWeaponStowHandedness);
            AddItem(stow, () => "Refresh Attachment", module.RefreshLongWeaponAttachment);

            UIMenu holsters = AddSubMenu(menu, () => "Sidearm Holsters [" + module.SidearmHolsters.StatusText + "]", "Sidearm Holsters", "Holster look for pistols");
            AddItem(holsters, () => "Sidearm Holsters: " + OnOff(_context.Config.PatrolTools.EnableSidearmHolsters), module.ToggleSidearmHolsters);
            // The allowed pistol count is read live. Refreshing the holsters does not close the
            // menu, so the count changes in place.
            AddItem(holsters, () => "Refresh Holsters (" + module.SidearmHolsters.AllowedPistolCount + " pistols allowed)", module.RefreshSidearmHolsters);

            UIMenu taser = AddSubMenu(menu, () => "Smart Taser [" + module.SmartTaser.StatusText + "]", "Smart Taser", "Probes, cartridges and display");
            AddItem(taser, () => "Smart Taser: " + OnOff(_context.Config.PatrolTools.EnableSmartTaser), module.ToggleSmartTaser);
            // ShotsRemaining is read on each refresh, so the count shows the reset as soon as
            // OnItemSelect refreshes the labels.
            AddItem(taser, () => "Reset Cartridges (" + module.SmartTaser.ShotsRemaining + " left)", module.ResetSmartTaserCartridges);
            AddItem(taser, () => "Taser Flashlight: " + OnOff(module.SmartTaser.FlashlightEnabled), module.ToggleSmartTaserFlashlight);
            // The barb status and the key for this action come from the module and the config. The
            // remove and arc stun items also show their keys.
            AddItem(taser, () => "Reactivate Barbs (" + module.SmartTaser.BarbStatusText + ") [" + _context.Config.PatrolTools.SmartTaserReactivateBarbsKey + "]", module.ReactivateSmartTaserBarbs);
            AddItem(taser, () => "Remove Barbs [" + _context.Config.PatrolTools.SmartTaserRemoveBarbsKey + "]", module.RemoveSmartTaserBarbs);
            AddItem(taser, () => "Arc Stun [" + _context.Config.PatrolTools.SmartTaserArcStunKey + "]", module.SmartTaserArcStun);
            // This item and the other display placement items in this menu open their editors
            // through ClosingMenus. " [Editing]" shows while that editor is active.
            AddItem(taser, () => "Display Placement" + Editing(module.IsSmartTaserDisplayPlacementActive), ClosingMenus(module.OpenSmartTaserDisplayPlacementEditor));

            UIMenu spray = AddSubMenu(menu, () => "OC Spray [" + module.OCSpray.StatusText + "]", "OC Spray", "Canister and display");
            AddItem(spray, () => "OC Spray: " + OnOff(_context.Config.PatrolTools.EnableOCSpray), module.ToggleOCSpray);
            AddItem(spray, () => "Equip OC Spray", module.EquipOCSpray);
            AddItem(spray, () => "Display Placement" + Editing(module.IsOCSprayDisplayPlacementActive), ClosingMenus(module.OpenOCSprayDisplayPlacementEditor));

            UIMenu lidar = AddSubMenu(menu, () => "LIDAR Gun [" + module.LidarGun.StatusText + "]", "LIDAR Gun", "Speed and distance");
            AddItem(lidar, () => "LIDAR Gun: " + OnOff(_context.Config.PatrolTools.EnableLidarGun), module.ToggleLidarGun);
            AddItem(lidar, () => "Equip LIDAR Gun", module.EquipLidarGun);
            // The weapon name is shown as stored in the config, and ToggleLidarWeapon decides
            // which name comes next.
            AddItem(lidar, () => "LIDAR Weapon: " + _context.Config.PatrolTools.LidarWeaponName, module.ToggleLidarWeapon);
            AddItem(lidar, () => "Reset Reading (" + module.LidarGun.LastReadingText + ")", module.ResetLidarReading);
            // The units label switches between two pairs: "km/h, m" when LidarUseMetric is on and
            // "mph, ft" when it is off.
            AddItem(lidar, () => "Units: " + (_context.Config.PatrolTools.LidarUseMetric ? "km/h, m" : "mph, ft"), module.ToggleLidarUnits);
            AddItem(lidar, () => "Lock-On: " + OnOff(_context.Config.PatrolTools.LidarLockOnEnabled) + " [" + _context.Config.PatrolTools.LidarLockKey + "]", module.ToggleLidarLockOn);
            AddItem(lidar, () => "Auto Lock: " + OnOff(_context.Config.PatrolTools.LidarAutoLockEnabled), module.ToggleLidarAutoLock);
            // Raise and Lower call the same method with +5 or -5. With a limit of 60 and metric
            // off, both items read "60 mph". Raise calls AdjustLidarAutoLockSpeedLimit(5), and the
            // module sets the new value, which both labels show after the refresh.
            AddItem(lidar, () => "Raise Auto Lock Limit: " + _context.Config.PatrolTools.LidarAutoLockSpeedLimit + (_context.Config.PatrolTools.LidarUseMetric ? " km/h" : " mph"), () => module.AdjustLidarAutoLockSpeedLimit(5));
            AddItem(lidar, () => "Lower Auto Lock Limit: " + _context.Config.PatrolTools.LidarAutoLockSpeedLimit + (_context.Config.PatrolTools.LidarUseMetric ? " km/h" : " mph"), () => module.AdjustLidarAutoLockSpeedLimit(-5));
            AddItem(lidar, () => "Over-Limit Highlight: " + OnOff(_context.Config.PatrolTools.LidarOverLimitHighlight), module.ToggleLidarOverLimitHighlight);
            AddItem(lidar, () => "Plate Quality: " + OnOff(_context.Config.PatrolTools.LidarPlateQuality), module.ToggleLidarPlateQuality);
            AddItem(lidar, () => "Tracking Blip: " + OnOff(_context.Config.PatrolTools.LidarTrackingBlip), module.ToggleLidarTrackingBlip);
            // Volume moves in steps of 1, max distance in steps of 25 m, and display scale in
            // steps of 5, shown with "%".
            AddItem(lidar, () => "Raise Volume: " + _context.Config.PatrolTools.LidarVolume, () => module.AdjustLidarVolume(1));
            AddItem(lidar, () => "Lower Volume: " + _context.Config.PatrolTools.LidarVolume, () => module.AdjustLidarVolume(-1));
            AddItem(lidar, () => "Raise Max Distance: " + _context.Config.PatrolTools.LidarMaxDistanceMeters + " m", () => module.AdjustLidarMaxDistance(25));
            AddItem(lidar, () => "Lower Max Distance: " + _context.Config.PatrolTools.LidarMaxDistanceMeters + " m", () => module.AdjustLidarMaxDistance(-25));
            AddItem(lidar, () => "Raise Display Scale: " + _context.Config.PatrolTools.LidarDisplayScale + "%", () => module.AdjustLidarDisplayScale(5));
            AddItem(lidar, () => "Lower Display Scale: " + _context.Config.PatrolTools.LidarDisplayScale + "%", () => module.AdjustLidarDisplayScale(-5));
            AddItem(lidar, () => "Debug: " + OnOff(_context.Config.PatrolTools.LidarDebug), module.ToggleLidarDebug);
            AddItem(lidar, () => "Display Placement" + Editing(module.IsLidarDisplayPlacementActive), ClosingMenus(module.OpenLidarDisplayPlacementEditor));

            // Like spike strips, this header shows the config flag rather than a module status.
            UIMenu melee = AddSubMenu(menu, () => "Melee Weapons [" + OnOff(_context.Config.PatrolTools.EnableMeleeWeapons) + "]", "Melee Weapons", "Baton and flashlight");
            AddItem(melee, () => "Melee Weapons: " + OnOff(_context.Config.PatrolTools.EnableMeleeWeapons), module.ToggleMeleeWeapons);
            AddItem(melee, () => "Baton: " + OnOff(_context.Config.PatrolTools.EnableBaton), module.ToggleBaton);
            AddItem(melee, () => "Baton Shove Prompt: " + OnOff(_context.Config.PatrolTools.BatonShovePrompt), module.ToggleBatonShovePrompt);
            // FlashlightSuffix adds the state reported by Compatibility, or nothing when there is
            // none.
            AddItem(melee, () => "Flashlight: " + OnOff(_context.Config.PatrolTools.EnableFlashlight) + FlashlightSuffix(), module.ToggleFlashlight);
            AddItem(melee, () => "Switch Flashlight Now [" + _context.Config.PatrolTools.FlashlightToggleKey + "]", module.ToggleFlashlightNow);
        }

        /// <summary>
        /// Returns the flashlight state from Compatibility, formatted as a bracketed suffix for the
        /// flashlight label.
        /// </summary>
        private string FlashlightSuffix()
        {
            // When Compatibility is null, the suffix falls back to an empty string and the label
            // shows only On or Off.
            string suffix = _context.Compatibility != null ? _context.Compatibility.FlashlightStatusSuffix : string.Empty;
            // A null or empty suffix adds nothing, so the label never ends in " ()". A suffix of S
            // gives "Flashlight: On (S)".
            return string.IsNullOrEmpty(suffix) ? string.Empty : " (" + suffix + ")";
        }
    }
}
