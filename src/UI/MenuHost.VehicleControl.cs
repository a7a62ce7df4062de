/*
 * Builds the Vehicle Control menu: a windows sub menu whose items run immediately, a fuel sub menu
 * whose labels show the fuel state, and two items that open display placement editors through
 * ClosingMenus. Each item's action runs through MenuHost's OnItemSelect, which can save the config
 * afterwards and then refreshes every label.
 */
using PatrolSuite.Modules;
using RAGENativeUI;

namespace PatrolSuite.UI
{
    public sealed partial class MenuHost
    {
        /// <summary>
        /// Windows and fuel sub menus and the two display placement editors. Opening an editor
        /// closes the menu, so Enter, Backspace and the arrows reach the editor alone.
        /// </summary>
        private void AddVehicleControlOptions(UIMenu menu, VehicleControlModule module)
        {
            // The window items run directly and leave the menu open, so several windows can be
            // changed in a row.
            UIMenu windows = AddSubMenu(menu, () => "Windows", "Windows", "Vehicle Control");
            AddItem(windows, () => "Toggle Driver Window", module.ToggleDriverWindow);
            AddItem(windows, () => "Toggle Passenger Window", module.TogglePassengerWindow);
            AddItem(windows, () => "Toggle Rear Left Window", module.ToggleRearLeftWindow);
            AddItem(windows, () => "Toggle Rear Right Window", module.ToggleRearRightWindow);
            AddItem(windows, () => "Roll All Windows Down", module.RollAllWindowsDown);
            AddItem(windows, () => "Roll All Windows Up", module.RollAllWindowsUp);

            // FuelStatusText is read again on each refresh, so the sub menu header and the Fuel
            // System item show the current state.
            UIMenu fuel = AddSubMenu(menu, () => "Fuel: " + module.FuelStatusText, "Fuel", "Vehicle Control");
            AddItem(fuel, () => "Fuel System: " + OnOff(_context.Config.VehicleControl.EnableFuelSystem) + " | Status: " + module.FuelStatusText, module.ToggleFuelSystem);
            AddItem(fuel, () => "Pump Blips: " + OnOff(_context.Config.VehicleControl.FuelShowPumpBlips), module.ToggleFuelPumpBlips);
            AddItem(fuel, () => "Mark Pump Here", module.MarkFuelPumpHere);
            AddItem(fuel, () => "Delete Nearest Pump", module.DeleteNearestFuelPump);
            AddItem(fuel, () => "Route to Nearest Pump", module.RouteToNearestFuelPump);

            // These items open their editors on the next tick after the menus close. " [Editing]"
            // marks the item while that editor is active.
            AddItem(menu, () => "Move Vehicle Status Display" + Editing(module.IsVehicleStatusDisplayPlacementActive), ClosingMenus(module.OpenVehicleStatusDisplayPlacementEditor));
            AddItem(menu, () => "Move Fuel Display" + Editing(module.IsFuelDisplayPlacementActive), ClosingMenus(module.OpenFuelDisplayPlacementEditor));
        }
    }
}
