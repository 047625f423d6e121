/*
 * Base for Rhino display conduits that switch themselves on when constructed and off on Dispose.
 * Before objects draw it turns depth writing and testing off, and after objects draw it turns them
 * back on, so what subclasses draw in PreDrawObjects is not depth-tested.
 */
using Rhino.Display;
using System;

namespace AlvoZo.Display
{
    internal abstract class BaseDrawConduit : DisplayConduit, IDisposable
    {
        public BaseDrawConduit()
        {
            this.Enabled = true;
        }

        protected void EnableDepthSettings(Rhino.Display.DrawEventArgs e, bool enable)
        {
            e.Display.EnableDepthWriting(enable);
            e.Display.EnableDepthTesting(enable);
        }

        protected override void PreDrawObjects(Rhino.Display.DrawEventArgs e)
        {
            this.EnableDepthSettings(e, false);
            base.PreDrawObjects(e);
        }

        protected override void PostDrawObjects(Rhino.Display.DrawEventArgs e)
        {
            this.EnableDepthSettings(e, true);
            base.PostDrawObjects(e);
        }

        public void Dispose()
        {
            // Switched off before Dispose(bool) runs, so the conduit stops drawing before subclass
            // cleanup.
            this.Enabled = false;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }
}
