// Stand-in for the RawCanvasUI library (not the real one): a full-screen canvas that holds widgets
// and, once loaded, draws its visible widgets every host frame through Rage's HostControl.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Linq;
using Rage;
using RawCanvasUI.Interfaces;

namespace RawCanvasUI
{
    public class Canvas : RawCanvasUI.Interfaces.ISpatial
    {
        private readonly List<IWidget> _widgets = new List<IWidget>();

        public RectangleF Bounds { get { return new RectangleF(0f, 0f, HostControl.ScreenWidth, HostControl.ScreenHeight); } }

        /// <summary>While true the canvas takes the mouse; the host shows this as a cursor line.</summary>
        public bool IsInteractive { get; set; }

        public void Add(IWidget widget)
        {
            widget.Parent = this;
            _widgets.Add(widget);
        }

        /// <summary>Reads the stylesheet (which must exist and be XML) and starts drawing.</summary>
        public void Load(string texturesFolder, string stylesheetPath)
        {
            if (!File.Exists(stylesheetPath)) throw new FileNotFoundException("Stylesheet not found.", stylesheetPath);
            XDocument.Load(stylesheetPath);
            HostControl.AddDrawer(Draw);
        }

        private void Draw(Rage.Graphics graphics)
        {
            foreach (IWidget widget in _widgets.ToArray())
            {
                if (!widget.IsVisible) continue;
                widget.UpdateBounds();
                widget.Draw(graphics);
            }

            if (IsInteractive) HostControl.RecordText("[cursor]", HostControl.MouseX, HostControl.MouseY);
        }
    }
}

namespace RawCanvasUI.Interfaces
{
    public interface ISpatial
    {
        RectangleF Bounds { get; }
    }

    public interface IWidget : ISpatial
    {
        Canvas Parent { get; set; }
        bool IsVisible { get; set; }
        void Draw(Rage.Graphics graphics);
        void UpdateBounds();
    }
}

namespace RawCanvasUI.Widgets
{
    public abstract class BaseWidget : IWidget
    {
        public Canvas Parent { get; set; }
        public bool IsVisible { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public RectangleF Bounds { get; protected set; }

        public virtual void Draw(Rage.Graphics graphics)
        {
        }

        /// <summary>Places the widget at the canvas' top left, at its own size.</summary>
        public virtual void UpdateBounds()
        {
            RectangleF parent = Parent == null ? RectangleF.Empty : Parent.Bounds;
            Bounds = new RectangleF(parent.X, parent.Y, Width, Height);
        }
    }
}
