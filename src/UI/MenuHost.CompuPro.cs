using PatrolSuite.Modules;
using RAGENativeUI;

namespace PatrolSuite.UI
{
    public sealed partial class MenuHost
    {
        /// <summary>
        /// The placement editor takes the arrows, Enter and Backspace, so the menu closes when it
        /// starts.
        /// </summary>
        private void AddCompuProOptions(UIMenu menu, CompuProModule module)
        {
            AddItem(menu, () => "Display Placement Editor" + Editing(module.IsCadPlacementActive), ClosingMenus(module.OpenCadPlacementEditor));
        }
    }
}
