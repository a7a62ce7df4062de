/*
 * Base for modules run by ModuleManager: Initialize stores the shared context, and the other
 * lifecycle hooks do nothing unless overridden.
 */
namespace PatrolSuite.Core
{
    public abstract class PatrolSuiteModuleBase
    {
        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public abstract bool IsEnabled { get; }
        public abstract void SetEnabled(bool enabled);
        protected PatrolSuiteContext Context { get; private set; }

        /// <summary>
        /// Overrides must call this base first, otherwise Context stays null for the rest of the
        /// module.
        /// </summary>
        public virtual void Initialize(PatrolSuiteContext context)
        {
            Context = context;
        }

        public virtual void Tick()
        {
        }

        public virtual void Shutdown()
        {
        }

        public virtual void OpenMenu()
        {
        }
    }
}
