/*
 * Creates the window service and the fuel service, ticks both, and forwards menu actions to them.
 * Each action does nothing when its service is missing. FuelStatusText reads Unavailable before
 * Initialize.
 */
using PatrolSuite.Core;
using PatrolSuite.VehicleControl;

namespace PatrolSuite.Modules
{
    /// <summary>
    /// Window and fuel controls. At the end only the fuel service gets Shutdown; switching the
    /// module off stops both services.
    /// </summary>
    public sealed class VehicleControlModule : PatrolSuiteModuleBase
    {
        /// <summary>
        /// Also reports and opens placement for the fuel display, not only the vehicle status
        /// display.
        /// </summary>
        private VehicleControlService _service;
        private FuelSystemService _fuelSystem;

        public override string Id
        {
            get { return "VehicleControl"; }
        }

        public override string DisplayName
        {
            get { return "Vehicle Control"; }
        }

        public override bool IsEnabled
        {
            get { return Context.Config.VehicleControl.Enabled; }
        }

        public string FuelStatusText
        {
            get { return _fuelSystem != null ? _fuelSystem.StatusText : "Unavailable"; }
        }

        public bool IsVehicleStatusDisplayPlacementActive
        {
            get { return _service != null && _service.IsVehicleStatusDisplayPlacementActive; }
        }

        /// <summary>
        /// Fuel display placement is reported by the window service, not by the fuel service.
        /// </summary>
        public bool IsFuelDisplayPlacementActive
        {
            get { return _service != null && _service.IsFuelDisplayPlacementActive; }
        }

        public override void Initialize(PatrolSuiteContext context)
        {
            base.Initialize(context);
            _service = new VehicleControlService(context);
            _fuelSystem = new FuelSystemService(context);
        }

        public override void Tick()
        {
            // The window service ticks first, then fuel; each is skipped only if it was never
            // created.
            if (_service != null)
            {
                _service.Tick();
            }

            if (_fuelSystem != null)
            {
                _fuelSystem.Tick();
            }
        }

        public override void Shutdown()
        {
            if (_fuelSystem != null)
            {
                _fuelSystem.Shutdown();
            }
        }

        public override void SetEnabled(bool enabled)
        {
            // Sets both the module list flag and the section flag, while IsEnabled reads only the
            // section flag.
            Context.Config.Modules.EnableVehicleControl = enabled;
            Context.Config.VehicleControl.Enabled = enabled;
            // A module that is off is no longer ticked, so both services are stopped here.
            if (!enabled)
            {
                if (_service != null) _service.Shutdown();
                // Shutdown stops only the fuel service, which is why the window service is stopped
                // explicitly just before it.
                Shutdown();
            }
        }

        /// <summary>
        /// Window actions forward with no check here on whether the module is enabled.
        /// </summary>
        public void ToggleDriverWindow() { if (_service != null) _service.ToggleDriverWindow(); }
        public void TogglePassengerWindow() { if (_service != null) _service.TogglePassengerWindow(); }
        public void ToggleRearLeftWindow() { if (_service != null) _service.ToggleRearLeftWindow(); }
        public void ToggleRearRightWindow() { if (_service != null) _service.ToggleRearRightWindow(); }
        public void RollAllWindowsDown() { if (_service != null) _service.RollAllWindowsDown(); }
        public void RollAllWindowsUp() { if (_service != null) _service.RollAllWindowsUp(); }
        /// <summary>
        /// Fuel actions forward to the fuel service, where pump marking, deletion and routing are
        /// carried out.
        /// </summary>
        public void ToggleFuelSystem() { if (_fuelSystem != null) _fuelSystem.ToggleFuelSystem(); }
        public void ToggleFuelPumpBlips() { if (_fuelSystem != null) _fuelSystem.TogglePumpBlips(); }
        public void MarkFuelPumpHere() { if (_fuelSystem != null) _fuelSystem.MarkPumpHere(); }
        public void DeleteNearestFuelPump() { if (_fuelSystem != null) _fuelSystem.DeleteNearestPump(); }
        public void RouteToNearestFuelPump() { if (_fuelSystem != null) _fuelSystem.RouteToNearestPump(); }
        public void OpenVehicleStatusDisplayPlacementEditor() { if (_service != null) _service.OpenVehicleStatusDisplayPlacementEditor(); }
        public void OpenFuelDisplayPlacementEditor() { if (_service != null) _service.OpenFuelDisplayPlacementEditor(); }
    }
}
