/*
 * Groups the program's settings into typed section objects, each created with its defaults in the
 * constructor, so no section property is null after construction. The property setters are
 * private, so callers change settings through each section's public fields instead of replacing
 * whole sections. Keys is the Windows Forms key enumeration, used here for the main menu hotkey
 * and its modifier.
 */
using System.Windows.Forms;

namespace PatrolSuite.Config
{
    public sealed class PatrolSuiteConfig
    {
        public GeneralSection General { get; private set; }
        public ModuleSection Modules { get; private set; }
        public IntegrationSection Integrations { get; private set; }
        public PatrolLinkCadSection PatrolLinkCad { get; private set; }
        public PatrolToolsSection PatrolTools { get; private set; }
        public VehicleControlSection VehicleControl { get; private set; }
        public PatrolHudSection PatrolHud { get; private set; }
        public AftermathSection Aftermath { get; private set; }
        public MenuSection Menu { get; private set; }
        public SavingSection Saving { get; private set; }

        /// <summary>
        /// Every section starts from its field initialisers; loading code can then overwrite only
        /// the values it finds.
        /// </summary>
        public PatrolSuiteConfig()
        {
            General = new GeneralSection();
            Modules = new ModuleSection();
            Integrations = new IntegrationSection();
            PatrolLinkCad = new PatrolLinkCadSection();
            PatrolTools = new PatrolToolsSection();
            VehicleControl = new VehicleControlSection();
            PatrolHud = new PatrolHudSection();
            Aftermath = new AftermathSection();
            Menu = new MenuSection();
            Saving = new SavingSection();
        }
    }

    public sealed class GeneralSection
    {
        public bool Enabled = true;
        public bool FirstRunSetupComplete = false;
        public bool DebugMode = false;
        public string LogLevel = "Normal";
        /// <summary>
        /// By default the menu opens with O pressed together with the left Control key.
        /// </summary>
        public Keys OpenMainMenuKey = Keys.O;
        public Keys OpenMainMenuModifierKey = Keys.LControlKey;
    }

    public sealed class ModuleSection
    {
        public bool EnablePatrolLinkCad = true;
        public bool EnablePatrolTools = true;
        public bool EnableVehicleControl = true;
        public bool EnablePatrolHud = true;
        /// <summary>
        /// Four modules start enabled and the aftermath module starts disabled.
        /// </summary>
        public bool EnableAftermathControl = false;
    }

}
