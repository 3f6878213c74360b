/*
 * Filters mouse messages before the TreeView's own handling: a left double-click on a node's state
 * image is swallowed, and a right-button press first selects the node under the cursor.
 */
namespace DalnoVan.Explorer
{
    public class RestrictedTreeView : System.Windows.Forms.TreeView
    {
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONDOWN = 0x204;

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if ((m.Msg == WM_LBUTTONDBLCLK) || (m.Msg == WM_RBUTTONDOWN))
            {
                // Point(int) takes x from LParam's low 16 bits and y from its high 16 bits.
                System.Drawing.Point pt = new System.Drawing.Point((int)m.LParam);
                System.Windows.Forms.TreeViewHitTestInfo info = this.HitTest(pt);

                switch (m.Msg)
                {
                    case WM_LBUTTONDBLCLK:

                        if ((info != null) && (info.Location == System.Windows.Forms.TreeViewHitTestLocations.StateImage))
                        {
                            // Returning without base.WndProc drops the message, so the control
                            // never sees this double-click.
                            m.Result = System.IntPtr.Zero;
                            return;
                        }
                        break;

                    case WM_RBUTTONDOWN:

                        // On empty space Node is null, which clears the selection.
                        if (info != null) this.SelectedNode = info.Node;
                        break;
                }
            }

            base.WndProc(ref m);
        }
    }
}
