using System;
using System.Collections.Generic;
using System.Drawing;
using PatrolSuite.Core;
using PatrolSuite.Modules;
using RAGENativeUI;
using RAGENativeUI.Elements;

namespace PatrolSuite.UI
{
    /// <summary>
    /// The main menu (Ctrl+O by default), drawn with RAGENativeUI in the [Menu] colours. It lists
    /// every registered module with its state; each opens a sub menu that switches the module on
    /// or off, opens its own screen and holds its options. Changes are saved to Config.ini when
    /// [Saving] SaveMenuChangesToIni is on.
    /// </summary>
    public sealed partial class MenuHost
    {
        private readonly PatrolSuiteContext _context;
        private readonly ModuleManager _modules;
        private readonly Dictionary<UIMenuItem, Action> _actions = new Dictionary<UIMenuItem, Action>();
        private readonly Dictionary<UIMenuItem, Func<string>> _labels = new Dictionary<UIMenuItem, Func<string>>();
        private readonly List<UIMenu> _menus = new List<UIMenu>();
        private MenuPool _pool;
        private UIMenu _mainMenu;
        private Action _openOnNextTick;

        public MenuHost(PatrolSuiteContext context, ModuleManager modules)
        {
            _context = context;
            _modules = modules;
        }

        public bool IsOpen
        {
            get { return _menus.Exists(m => m.Visible); }
        }

        public void Initialize()
        {
            _pool = new MenuPool();
            _mainMenu = CreateMenu("Patrol Suite", "Main Menu");

            foreach (PatrolSuiteModuleBase module in _modules.Modules)
            {
                PatrolSuiteModuleBase current = module;
                UIMenu moduleMenu = AddSubMenu(_mainMenu, () => _context.Config.Menu.ShowModuleStatus ? current.DisplayName + " [" + OnOff(current.IsEnabled) + "]" : current.DisplayName, current.DisplayName, "Module Options");
                AddItem(moduleMenu, () => "Enabled: " + OnOff(current.IsEnabled), () => current.SetEnabled(!current.IsEnabled));
                // Only the computer and road watch have a screen of their own for OpenMenu to open.
                if (current is CompuProModule || current is PatrolHudModule)
                    AddItem(moduleMenu, () => "Open " + current.DisplayName, ClosingMenus(current.OpenMenu));
                if (current is CompuProModule) AddCompuProOptions(moduleMenu, (CompuProModule)current);
                if (current is PatrolToolsModule) AddPatrolToolsOptions(moduleMenu, (PatrolToolsModule)current);
                if (current is VehicleControlModule) AddVehicleControlOptions(moduleMenu, (VehicleControlModule)current);
                if (current is PatrolHudModule) AddPatrolHudOptions(moduleMenu, (PatrolHudModule)current);
            }

            if (_context.Config.Menu.ShowProviderStatus && _context.Providers != null)
            {
                AddItem(_mainMenu, () => "Records: " + _context.Providers.GetRecordsProviderTruthStatusText(),
                    () => Rage.Game.DisplayNotification("~b~Patrol Suite~s~ " + _context.Providers.GetRecordsProviderAvailabilityText()));
            }

            RefreshLabels();
        }

        public void ToggleMainMenu()
        {
            if (IsOpen)
            {
                CloseMenus();
                return;
            }

            RefreshLabels();
            _mainMenu.Visible = true;
        }

        /// <summary>
        /// Opens what an item chose on the last tick, keeps the item texts of an open menu in step
        /// with the states they show, then lets RAGENativeUI answer the menu keys and draw it.
        /// </summary>
        public void Process()
        {
            if (_openOnNextTick != null)
            {
                Action open = _openOnNextTick;
                _openOnNextTick = null;
                open();
            }

            if (IsOpen)
                RefreshLabels();
            _pool.ProcessMenus();
        }

        private void CloseMenus()
        {
            foreach (UIMenu menu in _menus) menu.Visible = false;
        }

        /// <summary>
        /// Closes the menus and runs the action on the next tick, so that the keys of the screen,
        /// editor or choice it opens (arrows, Enter, Backspace) reach that alone, and the Enter
        /// that selected the item is not read again by what it opens.
        /// </summary>
        private Action ClosingMenus(Action open)
        {
            return delegate
            {
                CloseMenus();
                _openOnNextTick = open;
            };
        }

        private UIMenu CreateMenu(string title, string subtitle)
        {
            UIMenu menu = new UIMenu(title, subtitle);
            menu.BannerColor = Color.FromArgb(_context.Config.Menu.PrimaryColorA, _context.Config.Menu.PrimaryColorR, _context.Config.Menu.PrimaryColorG, _context.Config.Menu.PrimaryColorB);
            menu.BackgroundColor = Color.FromArgb(_context.Config.Menu.SecondaryColorA, _context.Config.Menu.SecondaryColorR, _context.Config.Menu.SecondaryColorG, _context.Config.Menu.SecondaryColorB);
            menu.OnItemSelect += OnItemSelect;
            _pool.Add(menu);
            _menus.Add(menu);
            return menu;
        }

        /// <summary>An item of the parent menu that opens a new menu.</summary>
        private UIMenu AddSubMenu(UIMenu parent, Func<string> label, string title, string subtitle)
        {
            UIMenu menu = CreateMenu(title, subtitle);
            parent.BindMenuToItem(menu, AddItem(parent, label, null));
            return menu;
        }

        /// <summary>An item whose text is label() and that runs the action when selected.</summary>
        private UIMenuItem AddItem(UIMenu menu, Func<string> label, Action action)
        {
            UIMenuItem item = new UIMenuItem(label(), string.Empty);
            _labels[item] = label;
            if (action != null)
                _actions[item] = action;
            menu.AddItem(item);
            return item;
        }

        private void OnItemSelect(UIMenu sender, UIMenuItem selectedItem, int index)
        {
            Action action;
            if (!_actions.TryGetValue(selectedItem, out action))
                return;

            try
            {
                action();
                if (_context.Config.Saving.SaveMenuChangesToIni)
                    _context.ConfigManager.Save(_context.Config);
            }
            catch (Exception ex)
            {
                Logger.Error("Menu action failed: " + selectedItem.Text, ex);
            }

            RefreshLabels();
        }

        private void RefreshLabels()
        {
            foreach (KeyValuePair<UIMenuItem, Func<string>> label in _labels)
            {
                try
                {
                    label.Key.Text = label.Value();
                }
                catch (Exception)
                {
                    label.Key.Text = "Unavailable";
                }
            }
        }

        private static string OnOff(bool value)
        {
            return value ? "On" : "Off";
        }

        /// <summary>The mark of a placement editor's item while that editor is open.</summary>
        private static string Editing(bool active)
        {
            return active ? " [Editing]" : string.Empty;
        }
    }
}
