/*
 * Builds the Patrol HUD menu: a radar sub menu whose items call the module's radar toggles and
 * lock commands, and a placement sub menu that opens the module's editors. MenuHost reads each
 * label lambda again on every tick while a menu is open and after each selection, so the texts
 * follow config and module state.
 */
using PatrolSuite.Modules;
using RAGENativeUI;

namespace PatrolSuite.UI
{
    public sealed partial class MenuHost
    {
        /// <summary>
        /// The radar controls, their labels showing its status and readouts, and the placement
        /// editors. An editor closes the menu, so its keys (arrows, Enter) do not also move the
        /// menu.
        /// </summary>
        private void AddPatrolHudOptions(UIMenu menu, PatrolHudModule module)
        {
            // This item sits in the module menu and shows the radar status and readout, so they
            // can be seen without opening the sub menu; a label that throws reads "Unavailable".
            UIMenu radar = AddSubMenu(menu, () => "Radar: " + module.RadarStatusText + " | " + module.RadarReadoutText, "Radar", "Traffic Radar");
            AddItem(radar, () => "Power: " + OnOff(_context.Config.PatrolHud.RadarPowerOn) + " | Status: " + module.RadarStatusText, module.ToggleRadarPower);
            AddItem(radar, () => "Transmit: " + OnOff(_context.Config.PatrolHud.RadarTransmitOn), module.ToggleRadarTransmit);
            AddItem(radar, () => "Antenna: " + (_context.Config.PatrolHud.RadarFrontAntenna ? "Front" : "Rear"), module.ToggleRadarAntenna);
            AddItem(radar, () => "Patrol mode: " + _context.Config.PatrolHud.RadarPatrolMode, module.CycleRadarPatrolMode);
            AddItem(radar, () => "Same direction: " + OnOff(_context.Config.PatrolHud.RadarSameDirectionMode), module.ToggleRadarSameDirectionMode);
            // The unit follows RadarUseMetric when the label is read: a limit of 70 with metric
            // off reads "(over 70 MPH)".
            AddItem(radar, () => "Auto lock: " + OnOff(_context.Config.PatrolHud.RadarAutoLockEnabled) + " (over " + _context.Config.PatrolHud.RadarAutoLockSpeedLimit + (_context.Config.PatrolHud.RadarUseMetric ? " KPH)" : " MPH)"), module.ToggleRadarAutoLock);
            AddItem(radar, () => "Tracking blip: " + OnOff(_context.Config.PatrolHud.RadarTrackingBlip), module.ToggleRadarTrackingBlip);
            AddItem(radar, () => "Lock strongest target | Target: " + module.RadarTargetReadoutText, module.LockRadarStrongestTarget);
            // "(none)" is added only while RadarHasFastTarget is false.
            AddItem(radar, () => "Lock fastest target | Fast: " + module.RadarFastReadoutText + (module.RadarHasFastTarget ? string.Empty : " (none)"), module.LockRadarFastestTarget);
            // The lock kind shows only while a target is locked: " (fast)" for a fast lock, "
            // (strongest)" otherwise.
            AddItem(radar, () => "Clear lock | Lock: " + module.RadarLockReadoutText + (module.RadarHasLockedTarget ? (module.RadarIsFastLock ? " (fast)" : " (strongest)") : string.Empty), module.ClearRadarLock);

            UIMenu placement = AddSubMenu(menu, () => "Display Placement", "Display Placement", "Drag, wheel resizes, Enter saves");
            // ClosingMenus hides every menu and opens the editor on the next tick; " [Editing]"
            // marks the item while that editor is active.
            AddItem(placement, () => "Place plate reader" + Editing(module.IsAlprPlacementActive), ClosingMenus(module.OpenAlprPlacementEditor));
            AddItem(placement, () => "Place radar display" + Editing(module.IsRadarPlacementActive), ClosingMenus(module.OpenRadarPlacementEditor));
            AddItem(placement, () => "Place patrol HUD" + Editing(module.IsHudPlacementActive), ClosingMenus(module.OpenHudPlacementEditor));
            AddItem(placement, () => "Place speed limit sign", ClosingMenus(module.OpenSpeedLimitSignPlacementEditor));
            AddItem(placement, () => "Place road watch" + Editing(module.IsRoadWatchPlacementActive), ClosingMenus(module.OpenRoadWatchPlacementEditor));
        }
    }
}
