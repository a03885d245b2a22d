/*
 * Edits the proxy fields of the shared UpdaterConfiguration.settings object. OnLoad copies the
 * fields into the controls. The Next click copies them back, applies them to the global proxy
 * through NetworkTester and then tests them by asking the update server for the first module's
 * version. Save runs only after that request returns, so a failed check never writes the settings
 * to storage, but the in-memory object keeps the edited values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using brisaRex.Properties;
using brisaRex.Updater;
using brisaRex.Utilities;

namespace brisaRex.Common.DialogPages
{
    /// <summary>
    /// Proxy settings page. The Next button applies the settings, then reads the first module's
    /// version from the update server: success saves the settings and raises
    /// ConnectionCheckCompleted, any failure raises ComponentException with the exception.
    /// </summary>
    public class PageConnection : UserControl
    {
        private Label lblConnection;
        private CheckBox chkUseProxy;
        private Label lblProxyUrl;
        private TextBox txtProxyUrl;
        private Label lblProxyPort;
        private TextBox txtProxyPort;
        private CheckBox chkUseProxyAuth;
        private Label lblProxyUser;
        private TextBox txtProxyUser;
        private Label lblProxyPassword;
        private TextBox txtProxyPassword;
        private PictureButton pbtnConnectionNext;
        private Panel ImagePanel;

        public PageConnection()
        {
            InitializeComponent();
        }

        public event EventHandler ConnectionCheckCompleted;
        public event ErrorEventHandler ComponentException;
        /// <summary>
        /// Both raisers check for subscribers first, so raising an event that has no listener does
        /// nothing.
        /// </summary>
        protected virtual void OnConnectionCheckCompleted(EventArgs e) { if (ConnectionCheckCompleted != null) { this.ConnectionCheckCompleted(this, e); } }
        protected virtual void OnComponentException(ErrorEventArgs e) { if (ComponentException != null) { this.ComponentException(this, e); } }

        protected override void OnLoad(EventArgs e)
        {
            // In the designer the shared settings are not read, so the designer can open the page
            // without them.
            if (!DesignMode)
            {
                var settings = UpdaterConfiguration.settings;
                // Setting Checked runs chkProxy_CheckedChanged only when the value changes; if the
                // saved value is false, the fields stay disabled as the designer left them.
                chkUseProxy.Checked = settings.UseProxy;
                txtProxyUrl.Text = settings.ProxyUrl;
                txtProxyPort.Text = settings.ProxyPort;
                chkUseProxyAuth.Checked = settings.UseProxyAuth;
                txtProxyUser.Text = settings.ProxyUser;
                txtProxyPassword.Text = settings.ProxyPassword;
            }
            base.OnLoad(e);
        }

        private void chkProxy_CheckedChanged(object sender, EventArgs e)
        {
            // The URL, port and auth box follow the proxy box. User and password need both boxes,
            // so with the proxy off and auth ticked they stay disabled.
            txtProxyUrl.Enabled = txtProxyPort.Enabled = chkUseProxyAuth.Enabled = chkUseProxy.Checked;
            txtProxyUser.Enabled = txtProxyPassword.Enabled = chkUseProxy.Checked && chkUseProxyAuth.Checked;
        }

        private void pbtnConnectionNext_Click(object sender, EventArgs e)
        {
            // The finally block below restores the cursor on success and on failure.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                var settings = UpdaterConfiguration.settings;
                settings.UseProxy = chkUseProxy.Checked;
                // The URL and port are trimmed, while the user name and password are kept exactly
                // as typed.
                settings.ProxyUrl = txtProxyUrl.Text.Trim();
                settings.ProxyPort = txtProxyPort.Text.Trim();
                settings.UseProxyAuth = chkUseProxyAuth.Checked;
                settings.ProxyUser = txtProxyUser.Text;
                settings.ProxyPassword = txtProxyPassword.Text;
                // This must come after the assignments above so that the probe below goes through
                // the proxy just entered.
                NetworkTester.ResetGlobalProxyToSavedSettings();

                // An empty module list throws on index 0 and is reported like any other failure.
                using (var updater = new ModuleUpdater(AppUpdater.GetModulesNames()[0], settings.ServerUpdaterUrl, false))
                {
                    // Reading ServerVersion is the network check itself; the value is discarded
                    // and any exception goes to the catch.
                    var version = updater.ServerVersion;
                }
                settings.Save();
            }
            catch (Exception exception)
            {
                OnComponentException(new ErrorEventArgs(exception));
                // The return skips the completion event, but finally still resets the cursor.
                return;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
            // The success event is raised only after finally has run, so the normal cursor is back
            // when listeners take over.
            OnConnectionCheckCompleted(EventArgs.Empty);
        }

        /// <summary>
        /// Every control sits on one stretched background panel, and all proxy inputs start
        /// disabled until a CheckedChanged event enables them.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblConnection = new Label();
            this.chkUseProxy = new CheckBox();
            this.lblProxyUrl = new Label();
            this.txtProxyUrl = new TextBox();
            this.lblProxyPort = new Label();
            this.txtProxyPort = new TextBox();
            this.chkUseProxyAuth = new CheckBox();
            this.lblProxyUser = new Label();
            this.txtProxyUser = new TextBox();
            this.lblProxyPassword = new Label();
            this.txtProxyPassword = new TextBox();
            this.pbtnConnectionNext = new PictureButton();
            this.ImagePanel = new Panel();
            this.ImagePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblConnection
            // 
            this.lblConnection.AutoSize = true;
            this.lblConnection.BackColor = Color.Transparent;
            this.lblConnection.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblConnection.ForeColor = Color.FromArgb(0, 82, 137);
            this.lblConnection.Location = new Point(34, 40);
            this.lblConnection.Name = "lblConnection";
            this.lblConnection.Size = new Size(187, 19);
            this.lblConnection.TabIndex = 0;
            this.lblConnection.Text = "Настройки подключения";
            // 
            // chkUseProxy
            // 
            this.chkUseProxy.AutoSize = true;
            this.chkUseProxy.BackColor = Color.Transparent;
            this.chkUseProxy.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.chkUseProxy.ForeColor = Color.FromArgb(86, 86, 86);
            this.chkUseProxy.Location = new Point(37, 80);
            this.chkUseProxy.Name = "chkUseProxy";
            this.chkUseProxy.Size = new Size(208, 20);
            this.chkUseProxy.TabIndex = 1;
            this.chkUseProxy.Text = "Использовать прокси-сервер";
            this.chkUseProxy.UseVisualStyleBackColor = false;
            this.chkUseProxy.CheckedChanged += new EventHandler(this.chkProxy_CheckedChanged);
            // 
            // lblProxyUrl
            // 
            this.lblProxyUrl.AutoSize = true;
            this.lblProxyUrl.BackColor = Color.Transparent;
            this.lblProxyUrl.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblProxyUrl.ForeColor = Color.FromArgb(86, 86, 86);
            this.lblProxyUrl.Location = new Point(54, 112);
            this.lblProxyUrl.Name = "lblProxyUrl";
            this.lblProxyUrl.Size = new Size(44, 16);
            this.lblProxyUrl.TabIndex = 2;
            this.lblProxyUrl.Text = "Адрес";
            // 
            // txtProxyUrl
            // 
            this.txtProxyUrl.Enabled = false;
            this.txtProxyUrl.Location = new Point(160, 109);
            this.txtProxyUrl.Name = "txtProxyUrl";
            this.txtProxyUrl.Size = new Size(260, 20);
            this.txtProxyUrl.TabIndex = 3;
            // 
            // lblProxyPort
            // 
            this.lblProxyPort.AutoSize = true;
            this.lblProxyPort.BackColor = Color.Transparent;
            this.lblProxyPort.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblProxyPort.ForeColor = Color.FromArgb(86, 86, 86);
            this.lblProxyPort.Location = new Point(436, 112);
            this.lblProxyPort.Name = "lblProxyPort";
            this.lblProxyPort.Size = new Size(36, 16);
            this.lblProxyPort.TabIndex = 4;
            this.lblProxyPort.Text = "Порт";
            // 
            // txtProxyPort
            // 
            this.txtProxyPort.Enabled = false;
            this.txtProxyPort.Location = new Point(480, 109);
            this.txtProxyPort.Name = "txtProxyPort";
            this.txtProxyPort.Size = new Size(60, 20);
            this.txtProxyPort.TabIndex = 5;
            // 
            // chkUseProxyAuth
            // 
            this.chkUseProxyAuth.AutoSize = true;
            this.chkUseProxyAuth.BackColor = Color.Transparent;
            this.chkUseProxyAuth.Enabled = false;
            this.chkUseProxyAuth.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.chkUseProxyAuth.ForeColor = Color.FromArgb(86, 86, 86);
            this.chkUseProxyAuth.Location = new Point(37, 150);
            this.chkUseProxyAuth.Name = "chkUseProxyAuth";
            this.chkUseProxyAuth.Size = new Size(237, 20);
            this.chkUseProxyAuth.TabIndex = 6;
            this.chkUseProxyAuth.Text = "Авторизация на прокси-сервере";
            this.chkUseProxyAuth.UseVisualStyleBackColor = false;
            this.chkUseProxyAuth.CheckedChanged += new EventHandler(this.chkProxy_CheckedChanged);
            // 
            // lblProxyUser
            // 
            this.lblProxyUser.AutoSize = true;
            this.lblProxyUser.BackColor = Color.Transparent;
            this.lblProxyUser.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblProxyUser.ForeColor = Color.FromArgb(86, 86, 86);
            this.lblProxyUser.Location = new Point(54, 182);
            this.lblProxyUser.Name = "lblProxyUser";
            this.lblProxyUser.Size = new Size(94, 16);
            this.lblProxyUser.TabIndex = 7;
            this.lblProxyUser.Text = "Пользователь";
            // 
            // txtProxyUser
            // 
            this.txtProxyUser.Enabled = false;
            this.txtProxyUser.Location = new Point(160, 179);
            this.txtProxyUser.Name = "txtProxyUser";
            this.txtProxyUser.Size = new Size(260, 20);
            this.txtProxyUser.TabIndex = 8;
            // 
            // lblProxyPassword
            // 
            this.lblProxyPassword.AutoSize = true;
            this.lblProxyPassword.BackColor = Color.Transparent;
            this.lblProxyPassword.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblProxyPassword.ForeColor = Color.FromArgb(86, 86, 86);
            this.lblProxyPassword.Location = new Point(54, 212);
            this.lblProxyPassword.Name = "lblProxyPassword";
            this.lblProxyPassword.Size = new Size(55, 16);
            this.lblProxyPassword.TabIndex = 9;
            this.lblProxyPassword.Text = "Пароль";
            // 
            // txtProxyPassword
            // 
            this.txtProxyPassword.Enabled = false;
            this.txtProxyPassword.Location = new Point(160, 209);
            this.txtProxyPassword.Name = "txtProxyPassword";
            this.txtProxyPassword.PasswordChar = '*';
            this.txtProxyPassword.Size = new Size(260, 20);
            this.txtProxyPassword.TabIndex = 10;
            // 
            // pbtnConnectionNext
            // 
            this.pbtnConnectionNext.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.pbtnConnectionNext.BackColor = Color.Transparent;
            this.pbtnConnectionNext.BackgroundImageLayout = ImageLayout.Stretch;
            this.pbtnConnectionNext.DialogResult = DialogResult.None;
            this.pbtnConnectionNext.ImageDisabled = Resources.button_next_disabled;
            this.pbtnConnectionNext.ImageDown = Resources.button_next_down;
            this.pbtnConnectionNext.ImageOver = Resources.button_next_over;
            this.pbtnConnectionNext.ImageUp = Resources.button_next_up;
            this.pbtnConnectionNext.Location = new Point(435, 288);
            this.pbtnConnectionNext.Margin = new Padding(4);
            this.pbtnConnectionNext.Name = "pbtnConnectionNext";
            this.pbtnConnectionNext.Size = new Size(173, 48);
            this.pbtnConnectionNext.TabIndex = 11;
            this.pbtnConnectionNext.Click += new EventHandler(this.pbtnConnectionNext_Click);
            // 
            // ImagePanel
            // 
            this.ImagePanel.BackgroundImage = Resources.bg;
            this.ImagePanel.BackgroundImageLayout = ImageLayout.Stretch;
            this.ImagePanel.Controls.Add(this.lblConnection);
            this.ImagePanel.Controls.Add(this.chkUseProxy);
            this.ImagePanel.Controls.Add(this.lblProxyUrl);
            this.ImagePanel.Controls.Add(this.txtProxyUrl);
            this.ImagePanel.Controls.Add(this.lblProxyPort);
            this.ImagePanel.Controls.Add(this.txtProxyPort);
            this.ImagePanel.Controls.Add(this.chkUseProxyAuth);
            this.ImagePanel.Controls.Add(this.lblProxyUser);
            this.ImagePanel.Controls.Add(this.txtProxyUser);
            this.ImagePanel.Controls.Add(this.lblProxyPassword);
            this.ImagePanel.Controls.Add(this.txtProxyPassword);
            this.ImagePanel.Controls.Add(this.pbtnConnectionNext);
            this.ImagePanel.Dock = DockStyle.Fill;
            this.ImagePanel.Location = new Point(0, 0);
            this.ImagePanel.Name = "ImagePanel";
            this.ImagePanel.Size = new Size(650, 350);
            this.ImagePanel.TabIndex = 0;
            // 
            // PageConnection
            // 
            this.Controls.Add(this.ImagePanel);
            this.Name = "PageConnection";
            this.Size = new Size(650, 350);
            this.ImagePanel.ResumeLayout(false);
            this.ImagePanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
