using System;
using PatrolSuite.Config;
using PatrolSuite.Modules;
using RAGENativeUI;

namespace PatrolSuite.UI
{
    public sealed partial class MenuHost
    {
        /// <summary>
        /// The radar controls with its status and readouts, and the placement editors. An editor
        /// closes the menu, so its keys (arrows, Enter) do not also move the menu.
        /// </summary>
        private void AddPatrolHudOptions(UIMenu menu, PatrolHudModule module)
        {
            Func<PatrolHudSection> hud = () => _context.Config.PatrolHud;
            Action ClosingMenu(Action openEditor) => delegate
            {
                openEditor();
                foreach (UIMenu open in _menus) open.Visible = false;
            };
            string Editing(bool active) => active ? " [editing]" : string.Empty;

            UIMenu radar = AddSubMenu(menu, () => "Radar: " + module.RadarStatusText + " | " + module.RadarReadoutText, "Radar", "Traffic Radar");
            AddItem(radar, () => "Status: " + module.RadarStatusText, null);
            AddItem(radar, () => "Target: " + module.RadarTargetReadoutText, null);
            AddItem(radar, () => "Fast: " + module.RadarFastReadoutText + (module.RadarHasFastTarget ? string.Empty : " (none)"), null);
            AddItem(radar, () => "Lock: " + module.RadarLockReadoutText + (module.RadarHasLockedTarget ? (module.RadarIsFastLock ? " (fast)" : " (strongest)") : string.Empty), null);
            AddItem(radar, () => "Power: " + OnOff(hud().RadarPowerOn), module.ToggleRadarPower);
            AddItem(radar, () => "Transmit: " + OnOff(hud().RadarTransmitOn), module.ToggleRadarTransmit);
            AddItem(radar, () => "Antenna: " + (hud().RadarFrontAntenna ? "Front" : "Rear"), module.ToggleRadarAntenna);
            AddItem(radar, () => "Patrol mode: " + hud().RadarPatrolMode, module.CycleRadarPatrolMode);
            AddItem(radar, () => "Same direction: " + OnOff(hud().RadarSameDirectionMode), module.ToggleRadarSameDirectionMode);
            AddItem(radar, () => "Auto lock: " + OnOff(hud().RadarAutoLockEnabled) + " (over " + hud().RadarAutoLockSpeedLimit + (hud().RadarUseMetric ? " KPH)" : " MPH)"), module.ToggleRadarAutoLock);
            AddItem(radar, () => "Tracking blip: " + OnOff(hud().RadarTrackingBlip), module.ToggleRadarTrackingBlip);
            AddItem(radar, () => "Lock strongest target", module.LockRadarStrongestTarget);
            AddItem(radar, () => "Lock fastest target", module.LockRadarFastestTarget);
            AddItem(radar, () => "Clear lock", module.ClearRadarLock);

            UIMenu placement = AddSubMenu(menu, () => "Display placement", "Display Placement", "Drag, wheel resizes, Enter saves");
            AddItem(placement, () => "Place plate reader" + Editing(module.IsAlprPlacementActive), ClosingMenu(module.OpenAlprPlacementEditor));
            AddItem(placement, () => "Place radar display" + Editing(module.IsRadarPlacementActive), ClosingMenu(module.OpenRadarPlacementEditor));
            AddItem(placement, () => "Place patrol HUD" + Editing(module.IsHudPlacementActive), ClosingMenu(module.OpenHudPlacementEditor));
            AddItem(placement, () => "Place speed limit sign", ClosingMenu(module.OpenSpeedLimitSignPlacementEditor));
            AddItem(placement, () => "Place road watch" + Editing(module.IsRoadWatchPlacementActive), ClosingMenu(module.OpenRoadWatchPlacementEditor));
        }
    }
}
