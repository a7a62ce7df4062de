/*
 * Reports native GPS map docking as permanently inactive and keeps only a status string in step
 * with whether the caller wants docking on. The first request for activation also logs a one-time
 * notice.
 */
using Rage;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Utilities;

namespace PatrolSuite.CAD
{
    public sealed class InGameGpsMapController
    {
        private bool _warnedDisabled;
        private string _statusText = "Native map standby";

        public bool IsActive
        {
            // This is false no matter what Update receives; only StatusText reflects the request.
            get { return false; }
        }

        public string StatusText
        {
            get { return _statusText; }
        }

        public void Update(bool shouldBeActive)
        {
            if (shouldBeActive && !_warnedDisabled)
            {
                _warnedDisabled = true;
                Logger.Info("CompuPro GPS native map docking is disabled for minimap safety.");
            }

            _statusText = shouldBeActive ? "Native GPS map docking is disabled for minimap safety. No minimap/radar changes are being applied." : "Native map standby";
        }

        public void Shutdown()
        {
            _statusText = "Native map standby";
        }
    }
}
