/*
 * The owner drives progress by setting Value on the exposed bar itself. The abort button's Enabled
 * and the message label's Text are wrapped as properties.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using brisaRex.Properties;

namespace brisaRex.Common.DialogPages
{
    /// <summary>
    /// Wizard page with a message, a progress bar and an abort button whose click is re-raised as
    /// ProgressAbort_Click.
    /// </summary>
    public class PageProgress : UserControl
    {
        private Label lblProgressMessage;
        private ProgressBar progressBar;
        private PictureButton pbtnProgressAbort;
        private Panel ImagePanel;

        public PageProgress()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The property is hidden from the designer grid, and callers get the live control, not a
        /// copy of its state.
        /// </summary>
        [Browsable(false)]
        public ProgressBar ProgressBar
        {
            get { return progressBar; }
        }

        [Description("Разрешено ли прерывание")]
        [DefaultValue(true)]
        public bool IsAbortAllowed
        {
            // No field backs this property; it reads and writes the button's Enabled state
            // directly.
            get { return pbtnProgressAbort.Enabled; }
            set { pbtnProgressAbort.Enabled = value; }
        }

        [Description("Сообщение о выполняемом процессе")]
        [DefaultValue("Выполнение")]
        public string ProgressMessage
        {
            get { return lblProgressMessage.Text; }
            set { lblProgressMessage.Text = value; }
        }

        public event EventHandler ProgressAbort_Click;
        protected virtual void OnProgressAbort_Click(EventArgs e) { if (ProgressAbort_Click != null) { this.ProgressAbort_Click(this, e); } }
        /// <summary>
        /// The click is re-raised with the page as sender.
        /// </summary>
        private void pbtnProgressAbort_Click(object sender, EventArgs e) { OnProgressAbort_Click(e); }

        /// <summary>
        /// The bar's Minimum and Maximum are left at the ProgressBar defaults of 0 and 100.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblProgressMessage = new Label();
            this.progressBar = new ProgressBar();
            this.pbtnProgressAbort = new PictureButton();
            this.ImagePanel = new Panel();
            this.ImagePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblProgressMessage
            // 
            this.lblProgressMessage.AutoSize = true;
            this.lblProgressMessage.BackColor = Color.Transparent;
            this.lblProgressMessage.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblProgressMessage.ForeColor = Color.FromArgb(0, 82, 137);
            this.lblProgressMessage.Location = new Point(34, 112);
            this.lblProgressMessage.Name = "lblProgressMessage";
            this.lblProgressMessage.Size = new Size(95, 19);
            this.lblProgressMessage.TabIndex = 0;
            this.lblProgressMessage.Text = "Выполнение";
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.progressBar.Location = new Point(38, 145);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(570, 23);
            this.progressBar.TabIndex = 1;
            // 
            // pbtnProgressAbort
            // 
            this.pbtnProgressAbort.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.pbtnProgressAbort.BackColor = Color.Transparent;
            this.pbtnProgressAbort.BackgroundImageLayout = ImageLayout.Stretch;
            this.pbtnProgressAbort.DialogResult = DialogResult.None;
            this.pbtnProgressAbort.ImageDisabled = null;
            this.pbtnProgressAbort.ImageDown = Resources.button_cancel_down;
            this.pbtnProgressAbort.ImageOver = Resources.button_cancel_over;
            this.pbtnProgressAbort.ImageUp = Resources.button_cancel_up;
            this.pbtnProgressAbort.Location = new Point(564, 288);
            this.pbtnProgressAbort.Margin = new Padding(4);
            this.pbtnProgressAbort.Name = "pbtnProgressAbort";
            this.pbtnProgressAbort.Size = new Size(44, 49);
            this.pbtnProgressAbort.TabIndex = 2;
            this.pbtnProgressAbort.Click += new EventHandler(this.pbtnProgressAbort_Click);
            // 
            // ImagePanel
            // 
            this.ImagePanel.BackgroundImage = Resources.bg;
            this.ImagePanel.BackgroundImageLayout = ImageLayout.Stretch;
            this.ImagePanel.Controls.Add(this.lblProgressMessage);
            this.ImagePanel.Controls.Add(this.progressBar);
            this.ImagePanel.Controls.Add(this.pbtnProgressAbort);
            this.ImagePanel.Dock = DockStyle.Fill;
            this.ImagePanel.Location = new Point(0, 0);
            this.ImagePanel.Name = "ImagePanel";
            this.ImagePanel.Size = new Size(650, 350);
            this.ImagePanel.TabIndex = 0;
            // 
            // PageProgress
            // 
            this.Controls.Add(this.ImagePanel);
            this.Name = "PageProgress";
            this.Size = new Size(650, 350);
            this.ImagePanel.ResumeLayout(false);
            this.ImagePanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
