using System.Windows.Forms;

namespace brisaRex.Common.DialogPages
{
    /// <summary>
    /// Base form of the program's dialogs: fixed border, no maximize, centred on the screen.
    /// </summary>
    public class BrisaRexForm : Form
    {
        public BrisaRexForm()
        {
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
