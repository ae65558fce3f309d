// Stands in for the CAD program's API (Autodesk.AutoCAD.Internal): only the members that AcInterfere calls,
// doing their work plainly on the active document's view. It is not the CAD program.
namespace Autodesk.AutoCAD.Internal
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.Colors;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using System;
    using System.Collections.Generic;

    public static class Utils
    {
        /// <summary>The status bar's progress meter: its text, range and position; no text when restored.</summary>
        internal static string ProgressText { get; private set; }

        internal static int ProgressMaximum { get; private set; }

        internal static int ProgressPosition { get; private set; }

        /// <summary>Whether the current viewport is maximized.</summary>
        internal static bool ViewportMaximized { get; private set; }

        private static Document Active
        {
            get { return Application.DocumentManager.MdiActiveDocument; }
        }

        private static Viewport CurrentViewport
        {
            get
            {
                using (ReadOnlyTransaction trans = new ReadOnlyTransaction(Active.Database))
                {
                    return (Viewport)trans.GetObject(Active.Editor.CurrentViewportObjectId);
                }
            }
        }

        public static void SetApplicationStatusBarProgressMeter(string label, int minPos, int maxPos)
        {
            ProgressText = label;
            ProgressMaximum = maxPos;
            ProgressPosition = minPos;
        }

        public static void SetApplicationStatusBarProgressMeter(int pos)
        {
            ProgressPosition = pos;
        }

        public static void RestoreApplicationStatusBar()
        {
            ProgressText = null;
        }

        public static void VpMaxCommand()
        {
            ViewportMaximized = true;
        }

        public static void VpMinCommand()
        {
            ViewportMaximized = false;
        }

        public static ObjectId GetCurrentViewportVisualStyleId()
        {
            return CurrentViewport.VisualStyleId;
        }

        public static void SetCurrentViewportVisualStyle(ObjectId visualStyleId)
        {
            CurrentViewport.VisualStyleId = visualStyleId;
        }

        /// <summary>Frames the implied selection in the current view.</summary>
        public static bool ZoomObjects(bool perspective)
        {
            Editor ed = Active.Editor;
            ed.ViewFrames = ed.ImpliedSelection;
            return ed.ImpliedSelection.Length > 0;
        }
    }

    /// <summary>Which objects are drawn in which colour: each object belongs to one set at a time.</summary>
    public class VisualStyleSet : IDisposable
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();

        internal Color Color { get; private set; }

        public void Intialize(ObjectIdCollection ids, VisualStyleSet fallBack, Color color)
        {
            this.Color = color;
            this.Replace(ids, fallBack);
        }

        /// <summary>Moves the objects into this set, out of the other one.</summary>
        public void Replace(ObjectIdCollection ids, VisualStyleSet from)
        {
            foreach (ObjectId id in ids)
            {
                if (from != null)
                {
                    from.ids.Remove(id);
                }
                if (!this.ids.Contains(id))
                {
                    this.ids.Add(id);
                }
            }
        }

        public void RemoveAll()
        {
            this.ids.Clear();
        }

        public void Dispose()
        {
            this.RemoveAll();
        }
    }
}
