// Stand-in for the RAGENativeUI library (not the real one): menus that keep their items and
// selection. MenuPool.ProcessMenus, called by the plug-in each tick, answers the menu keys of the
// visible menu and draws it as text lines: Up/Down move, Enter selects (fires OnItemSelect, or opens
// a bound sub menu), Back/Escape goes back to the parent menu or closes.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rage;
using RAGENativeUI.Elements;

namespace RAGENativeUI
{
    public delegate void ItemSelectEvent(UIMenu sender, UIMenuItem selectedItem, int index);

    public class MenuPool
    {
        private readonly List<UIMenu> _menus = new List<UIMenu>();

        public void Add(UIMenu menu)
        {
            if (!_menus.Contains(menu)) _menus.Add(menu);
        }

        /// <summary>Called by the plug-in once a tick: the open menu answers its keys, then draws.</summary>
        public void ProcessMenus()
        {
            UIMenu menu = _menus.LastOrDefault(m => m.Visible);
            if (menu != null) menu.ProcessKeys();
            menu = _menus.LastOrDefault(m => m.Visible);
            if (menu != null) menu.Draw();
        }
    }

    public class UIMenu
    {
        private readonly Dictionary<UIMenuItem, UIMenu> _children = new Dictionary<UIMenuItem, UIMenu>();
        private bool _visible;

        public UIMenu(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
            MenuItems = new List<UIMenuItem>();
            ResetCursorOnOpen = true;
        }

        public event ItemSelectEvent OnItemSelect;

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public List<UIMenuItem> MenuItems { get; private set; }
        public int CurrentSelection { get; set; }
        public UIMenu ParentMenu { get; private set; }
        public Color BannerColor { get; set; }
        public Color BackgroundColor { get; set; }
        public bool ResetCursorOnOpen { get; set; }
        public bool MouseEdgeEnabled { get; set; }
        public bool MouseControlsEnabled { get; set; }
        public bool AllowCameraMovement { get; set; }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (value && !_visible && ResetCursorOnOpen) CurrentSelection = 0;
                _visible = value;
            }
        }

        public void AddItem(UIMenuItem item) { MenuItems.Add(item); }

        public void Clear()
        {
            MenuItems.Clear();
            _children.Clear();
            CurrentSelection = 0;
        }

        public void RefreshIndex() { CurrentSelection = 0; }

        /// <summary>Selecting the item opens the child menu in place of this one.</summary>
        public void BindMenuToItem(UIMenu child, UIMenuItem item)
        {
            _children[item] = child;
            child.ParentMenu = this;
        }

        internal void ProcessKeys()
        {
            if (MenuItems.Count > 0 && Game.IsKeyDown(Keys.Down)) CurrentSelection = (CurrentSelection + 1) % MenuItems.Count;
            if (MenuItems.Count > 0 && Game.IsKeyDown(Keys.Up)) CurrentSelection = (CurrentSelection + MenuItems.Count - 1) % MenuItems.Count;

            if (Game.IsKeyDown(Keys.Back) || Game.IsKeyDown(Keys.Escape))
            {
                Visible = false;
                if (ParentMenu != null && Game.IsKeyDown(Keys.Back)) ParentMenu.Visible = true;
                return;
            }

            if (Game.IsKeyDown(Keys.Return) && CurrentSelection < MenuItems.Count)
            {
                UIMenuItem item = MenuItems[CurrentSelection];
                UIMenu child;
                if (_children.TryGetValue(item, out child))
                {
                    Visible = false;
                    child.Visible = true;
                }

                if (OnItemSelect != null) OnItemSelect(this, item, CurrentSelection);
            }
        }

        internal void Draw()
        {
            HostControl.RecordText("MENU " + Title + (string.IsNullOrEmpty(Subtitle) ? string.Empty : " - " + Subtitle) + " [banner " + ColorTranslator.ToHtml(BannerColor) + ", background " + ColorTranslator.ToHtml(BackgroundColor) + "]", 0f, 0f);
            for (int i = 0; i < MenuItems.Count; i++)
            {
                HostControl.RecordText((i == CurrentSelection ? "> " : "  ") + MenuItems[i].Text, 0f, 20f * (i + 1));
            }
        }
    }
}

namespace RAGENativeUI.Elements
{
    public class UIMenuItem
    {
        public UIMenuItem(string text, string description)
        {
            Text = text;
        }

        public string Text { get; set; }
    }
}

namespace RAGENativeUI.PauseMenu
{
    /// <summary>Only makes the namespace exist; the plug-in names it and uses nothing in it.</summary>
    internal static class NamespaceMarker
    {
    }
}
