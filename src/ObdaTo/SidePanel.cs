/*
 * Auto-scrolling, double-buffered panel whose scrollbars take the theme's "DarkMode_Explorer"
 * styling.
 */
using System;
using System.Windows.Forms;

namespace ObdaTo
{
    // Scrolling panel whose scrollbars use the themed Explorer style.
    internal sealed class SidePanel : Panel
    {
        public SidePanel()
        {
            AutoScroll = true;
            DoubleBuffered = true;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Applied after the base creates the handle, since styling needs it.
            ModernUi.Theme.Current.ApplyScrollbars(Handle, "DarkMode_Explorer");
        }
    }
}
