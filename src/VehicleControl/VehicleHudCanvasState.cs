/*
 * Holds one frame of HUD settings as public fields that the renderer passes to its widget:
 * placement-cursor data plus position, scale and readings for a status panel and a fuel gauge.
 */
namespace PatrolSuite.VehicleControl
{
    public sealed class VehicleHudCanvasState
    {
        /// <summary>
        /// When this is false, Update hides the whole widget, whatever the panel flags say.
        /// </summary>
        public bool Visible;
        public bool PlacementMode;
        public string PlacementLabel;
        public bool PlacementCursorVisible;
        public int PlacementCursorX;
        public int PlacementCursorY;
        public bool StatusVisible;
        public int StatusX;
        public int StatusY;
        public int StatusScale;
        public string PrndlMode;
        public float CruisePercent;
        public float DscPercent;
        public float EnginePercent;
        public float SeatbeltPercent;
        public bool SeatbeltPulse;
        public bool FuelVisible;
        public int FuelX;
        public int FuelY;
        public int FuelScale;
        public float FuelPercent;
        public string FuelOrientation;
    }
}
