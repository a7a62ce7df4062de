/*
 * Keeps this module registered but inert: IsEnabled is always false and Tick does nothing. Both
 * Initialize and SetEnabled force its two config switches off, so a true value in loaded config is
 * overwritten. OpenMenu and SetEnabled only log a message.
 */
using PatrolSuite.Core;

namespace PatrolSuite.Modules
{
    public sealed class AftermathModule : PatrolSuiteModuleBase
    {
        public override string Id
        {
            get { return "AftermathControl"; }
        }

        public override string DisplayName
        {
            get { return "Aftermath Control"; }
        }

        public override bool IsEnabled
        {
            get { return false; }
        }

        public override void Initialize(PatrolSuiteContext context)
        {
            base.Initialize(context);
            // Runs after base.Initialize so Context is set; DisableConfig returns early when
            // context or config is null.
            DisableConfig();
        }

        public override void Tick()
        {
            // Intentionally parked.
        }

        public override void Shutdown()
        {
        }

        /// <summary>
        /// The enabled argument is ignored; every call turns the module off.
        /// </summary>
        public override void SetEnabled(bool enabled)
        {
            DisableConfig();
            Logger.Info("Aftermath Control is parked for now.");
        }

        public override void OpenMenu()
        {
            Logger.Info("Aftermath Control is parked for now.");
        }

        private void DisableConfig()
        {
            if (Context == null || Context.Config == null)
                return;

            Context.Config.Modules.EnableAftermathControl = false;
            Context.Config.Aftermath.Enabled = false;
        }
    }
}
