using System;
using PatrolSuite.Config;
using PatrolSuite.Modules;
using RAGENativeUI;

namespace PatrolSuite.UI
{
    public sealed partial class MenuHost
    {
        /// <summary>The Patrol Tools options, one sub menu per tool, each label showing its state.</summary>
        private void AddPatrolToolsOptions(UIMenu menu, PatrolToolsModule module)
        {
            Func<PatrolToolsSection> t = () => _context.Config.PatrolTools;

            UIMenu stop = AddSubMenu(menu, () => "Traffic Stop Moves [" + module.TrafficStopReposition.StatusText + "]", "Traffic Stop Moves", "Reposition the stopped vehicle");
            AddItem(stop, () => module.TrafficStopReposition.IsChoosingLocation ? "Confirm New Location" : "Move To Selected Location", module.StartSelectedLocationMove);
            AddItem(stop, () => "Mimic Move: " + OnOff(module.TrafficStopReposition.IsMimicking), module.ToggleMimicMove);
            AddItem(stop, () => "Finalize Move", module.FinalizeTrafficStopMove);
            AddItem(stop, () => "Cancel Move", module.CancelTrafficStopMove);

            UIMenu spikes = AddSubMenu(menu, () => "Spike Strips [" + OnOff(t().EnableSpikeStrips) + "]", "Spike Strips", "Road equipment");
            AddItem(spikes, () => "Spike Strips: " + OnOff(t().EnableSpikeStrips), module.ToggleSpikeStrips);
            AddItem(spikes, () => "Deploy Spike Strip [" + t().SpikeStripDeployKey + "]", module.DeploySpikeStrip);
            AddItem(spikes, () => "Deploy Or Retract Spike Strip", module.ToggleSpikeStripDeployment);
            AddItem(spikes, () => "Remove Road Equipment (" + module.RoadEquipment.StatusText + ")", module.RemoveRoadEquipment);

            UIMenu stow = AddSubMenu(menu, () => "Long Weapon Stow [" + module.LongWeaponStow.StatusText + "]", "Long Weapon Stow", "Carry the long gun on the body");
            AddItem(stow, () => "Long Weapon Stow: " + OnOff(t().EnableLongWeaponStow), module.ToggleLongWeaponStow);
            AddItem(stow, () => "Hide In Vehicle: " + OnOff(t().HideLongWeaponInVehicle), module.ToggleLongWeaponHideInVehicle);
            AddItem(stow, () => "Stow Position: " + t().LongWeaponStowPosition, module.ToggleLongWeaponStowPosition);
            AddItem(stow, () => "Handedness: " + t().LongWeaponStowHandedness, module.ToggleLongWeaponStowHandedness);
            AddItem(stow, () => "Refresh Attachment", module.RefreshLongWeaponAttachment);

            UIMenu holsters = AddSubMenu(menu, () => "Sidearm Holsters [" + module.SidearmHolsters.StatusText + "]", "Sidearm Holsters", "Holster look for pistols");
            AddItem(holsters, () => "Sidearm Holsters: " + OnOff(t().EnableSidearmHolsters), module.ToggleSidearmHolsters);
            AddItem(holsters, () => "Refresh Holsters (" + module.SidearmHolsters.AllowedPistolCount + " pistols allowed)", module.RefreshSidearmHolsters);

            UIMenu taser = AddSubMenu(menu, () => "Smart Taser [" + module.SmartTaser.StatusText + "]", "Smart Taser", "Probes, cartridges and display");
            AddItem(taser, () => "Smart Taser: " + OnOff(t().EnableSmartTaser), module.ToggleSmartTaser);
            AddItem(taser, () => "Reset Cartridges (" + module.SmartTaser.ShotsRemaining + " left)", module.ResetSmartTaserCartridges);
            AddItem(taser, () => "Taser Flashlight: " + OnOff(module.SmartTaser.FlashlightEnabled), module.ToggleSmartTaserFlashlight);
            AddItem(taser, () => "Reactivate Barbs (" + module.SmartTaser.BarbStatusText + ") [" + t().SmartTaserReactivateBarbsKey + "]", module.ReactivateSmartTaserBarbs);
            AddItem(taser, () => "Remove Barbs [" + t().SmartTaserRemoveBarbsKey + "]", module.RemoveSmartTaserBarbs);
            AddItem(taser, () => "Arc Stun [" + t().SmartTaserArcStunKey + "]", module.SmartTaserArcStun);
            AddItem(taser, () => "Display Placement" + (module.IsSmartTaserDisplayPlacementActive ? " (editing)" : string.Empty), module.OpenSmartTaserDisplayPlacementEditor);

            UIMenu spray = AddSubMenu(menu, () => "OC Spray [" + module.OCSpray.StatusText + "]", "OC Spray", "Canister and display");
            AddItem(spray, () => "OC Spray: " + OnOff(t().EnableOCSpray), module.ToggleOCSpray);
            AddItem(spray, () => "Equip OC Spray", module.EquipOCSpray);
            AddItem(spray, () => "Display Placement" + (module.IsOCSprayDisplayPlacementActive ? " (editing)" : string.Empty), module.OpenOCSprayDisplayPlacementEditor);

            UIMenu lidar = AddSubMenu(menu, () => "LIDAR Gun [" + module.LidarGun.StatusText + "]", "LIDAR Gun", "Speed and distance");
            AddItem(lidar, () => "LIDAR Gun: " + OnOff(t().EnableLidarGun), module.ToggleLidarGun);
            AddItem(lidar, () => "Equip LIDAR Gun", module.EquipLidarGun);
            AddItem(lidar, () => "LIDAR Weapon: " + t().LidarWeaponName, module.ToggleLidarWeapon);
            AddItem(lidar, () => "Reset Reading (" + module.LidarGun.LastReadingText + ")", module.ResetLidarReading);
            AddItem(lidar, () => "Units: " + (t().LidarUseMetric ? "km/h, m" : "mph, ft"), module.ToggleLidarUnits);
            AddItem(lidar, () => "Lock-On: " + OnOff(t().LidarLockOnEnabled) + " [" + t().LidarLockKey + "]", module.ToggleLidarLockOn);
            AddItem(lidar, () => "Auto Lock: " + OnOff(t().LidarAutoLockEnabled), module.ToggleLidarAutoLock);
            AddItem(lidar, () => "Raise Auto Lock Limit: " + t().LidarAutoLockSpeedLimit + (t().LidarUseMetric ? " km/h" : " mph"), () => module.AdjustLidarAutoLockSpeedLimit(5));
            AddItem(lidar, () => "Lower Auto Lock Limit: " + t().LidarAutoLockSpeedLimit + (t().LidarUseMetric ? " km/h" : " mph"), () => module.AdjustLidarAutoLockSpeedLimit(-5));
            AddItem(lidar, () => "Over-Limit Highlight: " + OnOff(t().LidarOverLimitHighlight), module.ToggleLidarOverLimitHighlight);
            AddItem(lidar, () => "Plate Quality: " + OnOff(t().LidarPlateQuality), module.ToggleLidarPlateQuality);
            AddItem(lidar, () => "Tracking Blip: " + OnOff(t().LidarTrackingBlip), module.ToggleLidarTrackingBlip);
            AddItem(lidar, () => "Raise Volume: " + t().LidarVolume, () => module.AdjustLidarVolume(1));
            AddItem(lidar, () => "Lower Volume: " + t().LidarVolume, () => module.AdjustLidarVolume(-1));
            AddItem(lidar, () => "Raise Max Distance: " + t().LidarMaxDistanceMeters + " m", () => module.AdjustLidarMaxDistance(25));
            AddItem(lidar, () => "Lower Max Distance: " + t().LidarMaxDistanceMeters + " m", () => module.AdjustLidarMaxDistance(-25));
            AddItem(lidar, () => "Raise Display Scale: " + t().LidarDisplayScale + "%", () => module.AdjustLidarDisplayScale(5));
            AddItem(lidar, () => "Lower Display Scale: " + t().LidarDisplayScale + "%", () => module.AdjustLidarDisplayScale(-5));
            AddItem(lidar, () => "Debug: " + OnOff(t().LidarDebug), module.ToggleLidarDebug);
            AddItem(lidar, () => "Display Placement" + (module.IsLidarDisplayPlacementActive ? " (editing)" : string.Empty), module.OpenLidarDisplayPlacementEditor);

            UIMenu melee = AddSubMenu(menu, () => "Melee Weapons [" + OnOff(t().EnableMeleeWeapons) + "]", "Melee Weapons", "Baton and flashlight");
            AddItem(melee, () => "Melee Weapons: " + OnOff(t().EnableMeleeWeapons), module.ToggleMeleeWeapons);
            AddItem(melee, () => "Baton: " + OnOff(t().EnableBaton), module.ToggleBaton);
            AddItem(melee, () => "Baton Shove Prompt: " + OnOff(t().BatonShovePrompt), module.ToggleBatonShovePrompt);
            AddItem(melee, () => "Flashlight: " + OnOff(t().EnableFlashlight) + FlashlightSuffix(), module.ToggleFlashlight);
            AddItem(melee, () => "Switch Flashlight Now [" + t().FlashlightToggleKey + "]", module.ToggleFlashlightNow);
        }

        private string FlashlightSuffix()
        {
            string suffix = _context.Compatibility != null ? _context.Compatibility.FlashlightStatusSuffix : string.Empty;
            return string.IsNullOrEmpty(suffix) ? string.Empty : " (" + suffix + ")";
        }
    }
}
