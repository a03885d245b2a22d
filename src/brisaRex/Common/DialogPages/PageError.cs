/*
 * Error and ErrorMessage read and write the two labels directly, so whatever was set last is what
 * shows. IsBackAllowed switches the back button on or off as a whole.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using brisaRex.Properties;

namespace brisaRex.Common.DialogPages
{
    /// <summary>
    /// Error wizard page with a heading, a message, an exit button and an optional back button,
    /// whose clicks are re-raised as ExitButton_Click and BackButton_Click.
    /// </summary>
    public class PageError : UserControl
    {
        private Label lblError;
        private Label lblErrorMessage;
        private PictureButton pbtnBack;
        private PictureButton pbtnExit;
        private Panel ImagePanel;
        /// <summary>
        /// This holds the value last set. Control.Visible reads false while the page's parent is
        /// hidden, so the button itself cannot answer the getter.
        /// </summary>
        private bool isBackAllowed;

        public PageError()
        {
            InitializeComponent();
        }

        [Description("Заголовок ошибки")]
        [DefaultValue("Возникла ошибка")]
        public string Error
        {
            get { return lblError.Text; }
            set { lblError.Text = value; }
        }

        [Description("Описание ошибки")]
        [DefaultValue("Не удалось выполнить операцию. Подробности записаны в журнал.")]
        public string ErrorMessage
        {
            get { return lblErrorMessage.Text; }
            set { lblErrorMessage.Text = value; }
        }

        [Description("Показывать кнопку «Назад»")]
        [DefaultValue(false)]
        public bool IsBackAllowed
        {
            get { return isBackAllowed; }
            // One chained assignment sets the field, Enabled and Visible together, so the three
            // never disagree.
            set { pbtnBack.Visible = pbtnBack.Enabled = isBackAllowed = value; }
        }

        public event EventHandler ExitButton_Click;
        public event EventHandler BackButton_Click;
        /// <summary>
        /// With no subscriber, a click does nothing.
        /// </summary>
        protected virtual void OnExitButton_Click(EventArgs e) { if (ExitButton_Click != null) { this.ExitButton_Click(this, e); } }
        protected virtual void OnBackButton_Click(EventArgs e) { if (BackButton_Click != null) { this.BackButton_Click(this, e); } }
        /// <summary>
        /// The clicks are re-raised with this page as sender, not the inner button.
        /// </summary>
        private void pbtnExit_Click(object sender, EventArgs e) { OnExitButton_Click(e); }
        private void pbtnBack_Click(object sender, EventArgs e) { OnBackButton_Click(e); }

        /// <summary>
        /// The back button starts hidden and disabled, which matches the IsBackAllowed default of
        /// false.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblError = new Label();
            this.lblErrorMessage = new Label();
            this.pbtnBack = new PictureButton();
            this.pbtnExit = new PictureButton();
            this.ImagePanel = new Panel();
            this.ImagePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblError
            // 
            this.lblError.AutoSize = true;
            this.lblError.BackColor = Color.Transparent;
            this.lblError.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblError.ForeColor = Color.FromArgb(0, 82, 137);
            this.lblError.Location = new Point(34, 112);
            this.lblError.Name = "lblError";
            this.lblError.Size = new Size(130, 19);
            this.lblError.TabIndex = 0;
            this.lblError.Text = "Возникла ошибка";
            // 
            // lblErrorMessage
            // 
            this.lblErrorMessage.BackColor = Color.Transparent;
            this.lblErrorMessage.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblErrorMessage.ForeColor = Color.FromArgb(86, 86, 86);
            this.lblErrorMessage.Location = new Point(34, 140);
            this.lblErrorMessage.Name = "lblErrorMessage";
            this.lblErrorMessage.Size = new Size(576, 100);
            this.lblErrorMessage.TabIndex = 1;
            this.lblErrorMessage.Text = "Не удалось выполнить операцию. Подробности записаны в журнал.";
            // 
            // pbtnBack
            // 
            this.pbtnBack.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.pbtnBack.BackColor = Color.Transparent;
            this.pbtnBack.BackgroundImageLayout = ImageLayout.Stretch;
            this.pbtnBack.DialogResult = DialogResult.None;
            this.pbtnBack.Enabled = false;
            this.pbtnBack.ImageDisabled = Resources.button_next_disabled;
            this.pbtnBack.ImageDown = Resources.button_next_down;
            this.pbtnBack.ImageOver = Resources.button_next_over;
            this.pbtnBack.ImageUp = Resources.button_next_up;
            this.pbtnBack.Location = new Point(376, 288);
            this.pbtnBack.Margin = new Padding(4);
            this.pbtnBack.Name = "pbtnBack";
            this.pbtnBack.Size = new Size(173, 48);
            this.pbtnBack.TabIndex = 2;
            this.pbtnBack.Visible = false;
            this.pbtnBack.Click += new EventHandler(this.pbtnBack_Click);
            // 
            // pbtnExit
            // 
            this.pbtnExit.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.pbtnExit.BackColor = Color.Transparent;
            this.pbtnExit.BackgroundImageLayout = ImageLayout.Stretch;
            this.pbtnExit.DialogResult = DialogResult.None;
            this.pbtnExit.ImageDisabled = null;
            this.pbtnExit.ImageDown = Resources.button_cancel_down;
            this.pbtnExit.ImageOver = Resources.button_cancel_over;
            this.pbtnExit.ImageUp = Resources.button_cancel_up;
            this.pbtnExit.Location = new Point(564, 288);
            this.pbtnExit.Margin = new Padding(4);
            this.pbtnExit.Name = "pbtnExit";
            this.pbtnExit.Size = new Size(44, 49);
            this.pbtnExit.TabIndex = 3;
            this.pbtnExit.Click += new EventHandler(this.pbtnExit_Click);
            // 
            // ImagePanel
            // 
            this.ImagePanel.BackgroundImage = Resources.bg;
            this.ImagePanel.BackgroundImageLayout = ImageLayout.Stretch;
            this.ImagePanel.Controls.Add(this.lblError);
            this.ImagePanel.Controls.Add(this.lblErrorMessage);
            this.ImagePanel.Controls.Add(this.pbtnBack);
            this.ImagePanel.Controls.Add(this.pbtnExit);
            this.ImagePanel.Dock = DockStyle.Fill;
            this.ImagePanel.Location = new Point(0, 0);
            this.ImagePanel.Name = "ImagePanel";
            this.ImagePanel.Size = new Size(650, 350);
            this.ImagePanel.TabIndex = 0;
            // 
            // PageError
            // 
            this.Controls.Add(this.ImagePanel);
            this.Name = "PageError";
            this.Size = new Size(650, 350);
            this.ImagePanel.ResumeLayout(false);
            this.ImagePanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
