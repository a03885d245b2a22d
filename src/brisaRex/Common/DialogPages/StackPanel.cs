using System.Drawing;
using System.Windows.Forms;

namespace brisaRex.Common.DialogPages
{
    /// <summary>
    /// Wizard page container: a TabControl whose tab headers are hidden at run time, so only code
    /// moves between pages (by SelectedTab).
    /// </summary>
    public class StackPanel : TabControl
    {
        protected override void OnHandleCreated(System.EventArgs e)
        {
            if (!DesignMode)
            {
                Appearance = TabAppearance.FlatButtons;
                ItemSize = new Size(0, 1);
                SizeMode = TabSizeMode.Fixed;
            }
            base.OnHandleCreated(e);
        }
    }
}
