/*
 * Event data saying a panel was shown or hidden in a given region. Values are fixed at
 * construction, and Side defaults to Left.
 */
using System;

namespace IxmeDex.Core {
    public class PanelVisibleEventArgs : EventArgs {

        public PanelVisibleEventArgs(object tabPanel, bool visible, RegionSide side = RegionSide.Left) {
            TabPanel = tabPanel;
            Visible = visible;
            Side = side;
        }
        public object TabPanel { get; }
        public bool Visible { get; }
        public RegionSide Side { get; }
    }
}
