/*
 * Shows a finishing page with an icon, two message labels and a picture button, all on one panel
 * that fills the control. The label texts are exposed as MessageFirst and MessageSecond, and a
 * button click is passed to the host as CompleteDone_Click.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using brisaRex.Properties;

namespace brisaRex.Common.DialogPages
{
    public class PageComplete : UserControl
    {
        private IContainer components;
        private PictureBox pictureBox6;
        private Label lblMessageSecond;
        private Label lblMessageFirst;
        private PictureButton pbtnCompleteDone;
        private Panel ImagePanel;

        public PageComplete()
        {
            InitializeComponent();
        }

        [Description("Основное сообщение")]
        [DefaultValue("Процесс успешно завершен")]
        public string MessageFirst
        {
            // Nothing is stored here: reads and writes go straight to the label, so the property
            // works only after InitializeComponent has created it.
            get { return lblMessageFirst.Text; }
            set { lblMessageFirst.Text = value; }
        }
        [Description("Дополнительное сообщение")]
        [DefaultValue("Для завершения работы нажмите «Готово».")]
        public string MessageSecond
        {
            get { return lblMessageSecond.Text; }
            set { lblMessageSecond.Text = value; }
        }

        public event EventHandler CompleteDone_Click;
        /// <summary>
        /// Raises CompleteDone_Click with this page as sender, not the inner button. With no
        /// subscribers the click is simply ignored.
        /// </summary>
        protected virtual void OnCompleteDone_Click(EventArgs e) { if (CompleteDone_Click != null) { this.CompleteDone_Click(this, e); } }
        private void pbtnCompleteDone_Click(object sender, EventArgs e) { OnCompleteDone_Click(e); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pbtnCompleteDone = new PictureButton();
            this.pictureBox6 = new PictureBox();
            this.lblMessageSecond = new Label();
            this.lblMessageFirst = new Label();
            this.ImagePanel = new Panel();
            ((ISupportInitialize)(this.pictureBox6)).BeginInit();
            this.ImagePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbtnCompleteDone
            // 
            this.pbtnCompleteDone.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.pbtnCompleteDone.BackColor = Color.Transparent;
            this.pbtnCompleteDone.BackgroundImageLayout = ImageLayout.Stretch;
            this.pbtnCompleteDone.DialogResult = DialogResult.None;
            this.pbtnCompleteDone.ImageDisabled = null;
            this.pbtnCompleteDone.ImageDown = Resources.button_finish_down;
            this.pbtnCompleteDone.ImageOver = Resources.button_finish_over;
            this.pbtnCompleteDone.ImageUp = Resources.button_finish_up;
            this.pbtnCompleteDone.Location = new Point(500, 288);
            this.pbtnCompleteDone.Margin = new Padding(4);
            this.pbtnCompleteDone.Name = "pbtnCompleteDone";
            this.pbtnCompleteDone.Size = new Size(103, 48);
            this.pbtnCompleteDone.TabIndex = 0;
            this.pbtnCompleteDone.Click += new EventHandler(this.pbtnCompleteDone_Click);
            // 
            // pictureBox6
            // 
            this.pictureBox6.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.pictureBox6.BackColor = Color.Transparent;
            this.pictureBox6.Image = Resources.ico_ok;
            this.pictureBox6.Location = new Point(97, 143);
            this.pictureBox6.Name = "pictureBox6";
            this.pictureBox6.Size = new Size(48, 48);
            this.pictureBox6.TabIndex = 5;
            this.pictureBox6.TabStop = false;
            // 
            // lblMessageSecond
            // 
            this.lblMessageSecond.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.lblMessageSecond.AutoSize = true;
            this.lblMessageSecond.BackColor = Color.Transparent;
            this.lblMessageSecond.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblMessageSecond.ForeColor = Color.FromArgb(86, 86, 86);
            this.lblMessageSecond.Location = new Point(160, 170);
            this.lblMessageSecond.Name = "lblMessageSecond";
            this.lblMessageSecond.Size = new Size(273, 16);
            this.lblMessageSecond.TabIndex = 4;
            this.lblMessageSecond.Text = "Для завершения работы нажмите «Готово».";
            // 
            // lblMessageFirst
            // 
            this.lblMessageFirst.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.lblMessageFirst.AutoSize = true;
            this.lblMessageFirst.BackColor = Color.Transparent;
            this.lblMessageFirst.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblMessageFirst.ForeColor = Color.FromArgb(0, 82, 137);
            this.lblMessageFirst.Location = new Point(160, 144);
            this.lblMessageFirst.Name = "lblMessageFirst";
            this.lblMessageFirst.Size = new Size(210, 19);
            this.lblMessageFirst.TabIndex = 3;
            this.lblMessageFirst.Text = "Процесс успешно завершен";
            // 
            // ImagePanel
            // 
            this.ImagePanel.BackColor = Color.LightSkyBlue;
            this.ImagePanel.BackgroundImage = Resources.bg;
            this.ImagePanel.BackgroundImageLayout = ImageLayout.Stretch;
            this.ImagePanel.Controls.Add(this.lblMessageFirst);
            this.ImagePanel.Controls.Add(this.lblMessageSecond);
            this.ImagePanel.Controls.Add(this.pbtnCompleteDone);
            this.ImagePanel.Controls.Add(this.pictureBox6);
            this.ImagePanel.Dock = DockStyle.Fill;
            this.ImagePanel.Location = new Point(0, 0);
            this.ImagePanel.Name = "ImagePanel";
            this.ImagePanel.Size = new Size(650, 350);
            this.ImagePanel.TabIndex = 6;
            // 
            // PageComplete
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.ImagePanel);
            this.Name = "PageComplete";
            this.Size = new Size(650, 350);
            ((ISupportInitialize)(this.pictureBox6)).EndInit();
            this.ImagePanel.ResumeLayout(false);
            this.ImagePanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
