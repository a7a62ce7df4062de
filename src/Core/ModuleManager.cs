/*
 * Holds the registered modules in insertion order and drives their lifecycle: InitializeAll hands
 * each one the shared context, TickAll runs them once per call and ShutdownAll stops them. The
 * order of Add calls is the tick order, which matters because the module with Id "CompuPro" can
 * end a tick early.
 */
using System.Collections.Generic;
using System.Linq;

namespace PatrolSuite.Core
{
    public sealed class ModuleManager
    {
        private readonly PatrolSuiteContext _context;
        private readonly List<PatrolSuiteModuleBase> _modules = new List<PatrolSuiteModuleBase>();

        public ModuleManager(PatrolSuiteContext context)
        {
            _context = context;
        }

        public IEnumerable<PatrolSuiteModuleBase> Modules
        {
            get { return _modules; }
        }

        public void Add(PatrolSuiteModuleBase module)
        {
            _modules.Add(module);
        }

        public PatrolSuiteModuleBase GetById(string id)
        {
            // First match in insertion order; null when no module has the id, and later modules
            // with a duplicate id are never returned.
            return _modules.FirstOrDefault(m => m.Id == id);
        }

        public void InitializeAll()
        {
            foreach (PatrolSuiteModuleBase module in _modules)
            {
                module.Initialize(_context);
            }
        }

        public void TickAll()
        {
            bool cadAlreadyProcessed = false;

            foreach (PatrolSuiteModuleBase module in _modules)
            {
                bool isCad = module.Id == "CompuPro";
                // The CompuPro module is ticked even when disabled while the context reports
                // patrol hotkeys blocked.
                bool shouldTick = module.IsEnabled || (isCad && _context != null && _context.ShouldBlockPatrolHotkeys);

                if (shouldTick)
                    module.Tick();

                if (isCad)
                    cadAlreadyProcessed = true;

                // While hotkeys are blocked the loop stops right after CompuPro; with order A,
                // CompuPro, B, both A and CompuPro tick and B does not.
                if (cadAlreadyProcessed && _context != null && _context.ShouldBlockPatrolHotkeys)
                    break;
            }
        }

        public void ShutdownAll()
        {
            foreach (PatrolSuiteModuleBase module in _modules)
            {
                module.Shutdown();
            }
        }
    }
}
