/*
 * Keeps the Aftermath module switched off: construction, each lifecycle call and ForceDisable all
 * clear both the module toggle and the Aftermath enabled flag in the shared config, and the
 * controller always reports itself inactive and not downed.
 */
using Rage;
using PatrolSuite.Core;

namespace PatrolSuite.Aftermath
{
    public sealed class AftermathController
    {
        private readonly PatrolSuiteContext _context;
        public bool IsActive { get { return false; } }
        public bool IsDowned { get { return false; } }

        public AftermathController(PatrolSuiteContext context)
        {
            _context = context;
            DisableConfig();
        }

        public void Initialize()
        {
            DisableConfig();
        }

        public void Tick()
        {
            DisableConfig();
        }

        public void Shutdown()
        {
            DisableConfig();
        }

        public void ForceDisable()
        {
            DisableConfig();
        }

        private void DisableConfig()
        {
            // A null context or config is skipped, so calls made before config exists change
            // nothing.
            if (_context == null || _context.Config == null) return;
            _context.Config.Modules.EnableAftermathControl = false;
            _context.Config.Aftermath.Enabled = false;
        }
    }
}
