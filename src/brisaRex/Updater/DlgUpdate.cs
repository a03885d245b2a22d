/*
 * Runs a modal update wizard whose pages sit in one StackPanel: a start page, a
 * connection-settings page, a progress page, a completion page and an error page. Selecting the
 * progress page starts a background worker, which checks each module, runs the pre-install action
 * and installs the modules that have files to replace. Byte counts reported during installation
 * are turned into progress-bar percentages. When the worker finishes, it picks the completion or
 * error page from the outcome. A close attempt while the worker runs becomes a cancellation, and
 * the form closes once the worker reports completion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using brisaRex.Common.DialogPages;
using brisaRex.Utilities;

namespace brisaRex.Updater
{
	public class DlgUpdate : BrisaRexForm
	{
		private readonly string Server;
		/// <summary>
		/// Set only in RunWorkerCompleted; until then OnFormClosing treats a close as premature.
		/// </summary>
		private bool bCompleted;
		/// <summary>
		/// Records that a close was deferred so RunWorkerCompleted can finish it.
		/// </summary>
		private bool bClosePending;
		/// <summary>
		/// bytesRead and downloadSize are written on the worker thread by DoWork and
		/// ProgressReporter.
		/// </summary>
		private ulong bytesRead;
		private ulong downloadSize;

		private IContainer components;
		private PausableBackgroundWorker backgroundUpdater;
		private StackPanel spUpdatePages;
		private TabPage tabPageBegin;
		private Label lblInstallerVersion;
		private Label lblUpdating;
		private PictureButton btnBeginNext;
		private PictureButton pbtnBeginExit;
		private TabPage tabPageProgress;
		private TabPage tabPageComplete;
		private TabPage tabPageError;
		private Label lblUpdateNotice;
		private TabPage tabPageConnection;
		private PageError PageError;
		private PageComplete PageComplete;
		private PageProgress PageProgress;
		private PageConnection PageConnectionControl;

		/// <summary>
		/// srvr is stored as is, so a null default reaches every ModuleUpdater unchanged.
		/// </summary>
		public DlgUpdate(string srvr = null)
		{
			InitializeComponent();

			Server = srvr;

			// Replaces the fixed caption set in InitializeComponent, which runs first.
			Text = "Обновление " + Properties.Resources.ApplicationName;
			lblInstallerVersion.Text = "Версия программы обновления: " + ProgramInfo.Version();
		}

		private void spUpdatePages_Selected(object sender, TabControlEventArgs e)
		{
			if (e.TabPage == tabPageProgress)
			{
				// Work starts on page selection, not on the button, so any route that selects the
				// progress tab starts the update.
				backgroundUpdater.RunWorkerAsync(AppUpdater.GetModulesNames());
			}
		}

		private void pbtnBeginExit_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void btnBeginNext_Click(object sender, EventArgs e)
		{
			spUpdatePages.SelectedTab = tabPageProgress;
		}

		private void pbtnProgressAbort_Click(object sender, EventArgs e)
		{
			backgroundUpdater.CancelAsync();
			// Only requests cancellation; DoWork notices it before the next module.
			PageProgress.IsAbortAllowed = false;
		}

		private void pbtnCompleteDone_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
			Close();
		}

		private void pbtnExitError_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Abort;
			Close();
		}

		private void backgroundUpdater_DoWork(object sender, DoWorkEventArgs e)
		{
			var modulesNames = (List<string>)e.Argument;

			try
			{
				// Starts as success; any per-module or install failure flips it to false, while
				// the loop still goes on with the other modules.
				e.Result = true;

				// проверяем наличие обновлений, получаем количество данных
				var updateModules = new Dictionary<string, Version>();
				bytesRead = 0;
				downloadSize = 0;

				var newerVersions = new List<ModuleUpdater>();
				foreach (var name in modulesNames)
				{
					ModuleUpdater modUpdater = null;
					try
					{
						AppUpdater.LogInfo(string.Format("Initializing update for {0}", name));
						modUpdater = new ModuleUpdater(name, Server, CLIParser.localupdate_mode);
						if (CLIParser.RepairModeEnabled)
						{
							modUpdater.TargetVersion = modUpdater.ServerVersion;
						}

						// In repair mode every module counts as needing an update, with its target
						// version already forced to the server version.
						if (CLIParser.RepairModeEnabled || modUpdater.HasNewerVersion())
						{
							AppUpdater.LogInfo(string.Format("Update required for {0} {1} -> {2}", name, modUpdater.LocalVersion, modUpdater.TargetVersion));
							// A repeated ModuleName makes Add throw; the inner catch records that
							// as a failure for this module only.
							updateModules.Add(modUpdater.ModuleName, modUpdater.TargetVersion);

							int obsoletefiles;
							// Only modules with files to replace are queued and add to
							// downloadSize; the rest just get their local version file rewritten
							// and are disposed at once.
							if ((obsoletefiles = modUpdater.HasObsoleteFiles()) > 0)
							{
								AppUpdater.LogInfo(string.Format("{0} obsolete files found for {1}", obsoletefiles, name));
								newerVersions.Add(modUpdater);
								downloadSize += modUpdater.DownloadSize;
							}
							else
							{
								if (!backgroundUpdater.CancellationPending)
								{
									AppUpdater.LogInfo(string.Format("{0} obsolete files found. Updating {1}.version.txt file only", obsoletefiles, name));
									modUpdater.UpdateLocalVersionFile();
								}
								modUpdater.Dispose();
							}
						}
						else
						{
							modUpdater.Dispose();
						}

					}
					catch (Exception exception)
					{
						e.Result = false;
						AppUpdater.LogError(string.Format("Exception raised while initializing update for {0} : {1}", name, exception.Message));
						modUpdater?.Dispose();
					}
				}

				AppUpdater.LogInfo(string.Format("Total update size for all modules: {0} bytes", downloadSize));

				// запускаем препроцесс. скрипт
				AppUpdater.LogInfo("Removing obsolete files...");
				// Receives every module needing an update, including those that only had their
				// version file rewritten.
				AppUpdater.ProcessPreinstallAction(updateModules);

				// обновляем модули
				AppUpdater.LogInfo("Updating modules...");
				if (newerVersions.Count > 0)
				{
					foreach (var module in newerVersions)
					{
						// Called before each module so the loop can be held between modules before
						// cancellation is checked.
						backgroundUpdater.WaitOne();
						if (backgroundUpdater.CancellationPending)
						{
							e.Cancel = true;
							AppUpdater.LogInfo("Installation Canceled...");
							break;
						}

						try
						{
							AppUpdater.LogInfo(String.Format("Installing new files found for {0}", module.ModuleName));
							module.Install(ProgressReporter, backgroundUpdater);
						}
						catch (Exception exception)
						{
							e.Result = false;
							AppUpdater.LogError(string.Format("Exception raised while updating files for {0} : {1}", module.ModuleName, exception.Message));
							// One failed install stops all remaining modules.
							break;
						}
					}
				}
				else
				{
					if (backgroundUpdater.CancellationPending)
					{
						e.Cancel = true;
						AppUpdater.LogInfo("Installation Canceled...");
					}

					downloadSize = 0;
				}

				AppUpdater.LogInfo("Cleaning up...");
				// Runs after a cancel or install failure too, so each queued updater is disposed
				// exactly once.
				foreach (var module in newerVersions)
				{
					module.Dispose();
				}

			}
			catch (Exception exception)
			{
				e.Result = false;
				AppUpdater.LogError("Exception raised while updating: " + exception);

				// DoWork runs off the UI thread, so the page switch is marshalled with
				// BeginInvoke.
				BeginInvoke((Action)(() => spUpdatePages.SelectedTab = tabPageError));
			}

		}

		private void backgroundUpdater_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Out-of-range values are clamped to the bar's bounds and logged instead of being
			// assigned.
			if (e.ProgressPercentage < PageProgress.ProgressBar.Minimum)
			{
				PageProgress.ProgressBar.Value = PageProgress.ProgressBar.Minimum;
				AppUpdater.LogError("Progress Percentage is out of range: " + e.ProgressPercentage);
				return;
			}
			if (e.ProgressPercentage > PageProgress.ProgressBar.Maximum)
			{
				PageProgress.ProgressBar.Value = PageProgress.ProgressBar.Maximum;
				AppUpdater.LogError("Progress Percentage is out of range: " + e.ProgressPercentage);
				return;
			}

			PageProgress.ProgressBar.Value = e.ProgressPercentage;
		}

		private void backgroundUpdater_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
		    if (e.Error != null)
		    {
                AppUpdater.LogError("Error during update: " + e.Error);

                spUpdatePages.SelectedTab = tabPageError;
		    }
		    else
		    {
                // Cancelled is tested before Result because reading Result on a cancelled run
                // throws.
                if (e.Cancelled)
                {
                    AppUpdater.LogInfo("Update Canceled");
                    PageError.ErrorMessage = "Обновление прервано пользователем";
                    spUpdatePages.SelectedTab = tabPageError;
                }
                else
                {
                    if (!(bool)e.Result)
                    {
                        AppUpdater.LogInfo("Update Completed. Result: false");
                        spUpdatePages.SelectedTab = tabPageError;
                    }
                    else
                    {
                        AppUpdater.LogInfo("Update Completed. Result: true");
                        spUpdatePages.SelectedTab = tabPageComplete;
                    }
                }
            }

		    // Set on every outcome, so the deferred Close below passes through OnFormClosing.
		    bCompleted = true;
			if (bClosePending)
			{
				Close();
			}
		}

		private void ProgressReporter(ulong bytes)
		{
			bytesRead += bytes;

			// The bar reaches 100 only when the reported bytes total twice downloadSize; for
			// example, downloadSize 1000 with 500 bytes read gives 100*500/2000 = 25.
			backgroundUpdater.ReportProgress((int)(100 * bytesRead / (downloadSize * 2)));
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!bCompleted)
			{
				// The assignment cancels the close only while the worker is busy; the worker is
				// asked to stop, and RunWorkerCompleted closes the form later.
				if (e.Cancel = backgroundUpdater.IsBusy)
				{
					bClosePending = true;
					backgroundUpdater.CancelAsync();
				}

				// Runs whether or not the close was deferred, which blocks input while
				// cancellation is pending.
				Enabled = false;
			}
		}

		private void PageConnectionControl_ComponentException(object sender, ErrorEventArgs e)
		{
			PageError.ErrorMessage = e.GetException().Message;
			// Back is offered only when the error came up on the connection page, and the back
			// button returns there.
			PageError.IsBackAllowed = (spUpdatePages.SelectedTab == tabPageConnection);
			spUpdatePages.SelectedTab = tabPageError;
		}

		private void PageConnectionControl_ConnectionCheckCompleted(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
			Close();
		}

		private void PageError_BackButton_Click(object sender, EventArgs e)
		{
			spUpdatePages.SelectedTab = tabPageConnection;
		}


		/// <summary>
		/// Opens modally with the error page already selected, bypassing the start page and the
		/// worker.
		/// </summary>
		public void ShowConnectionError(IWin32Window owner)
		{
			PageError.Error = "В процессе обновления возникла ошибка";
			PageError.ErrorMessage = "Не удается установить соединение с сервером. Проверьте настройки подключения к сети Интернет.";
			PageError.IsBackAllowed = true;
			spUpdatePages.SelectedTab = tabPageError;

			ShowDialog(owner);
			Close();
		}

		/// <summary>
		/// Opens modally on the connection page; a successful connection check sets OK and closes.
		/// </summary>
		public void EditConnectionSettings(IWin32Window owner)
		{
			spUpdatePages.SelectedTab = tabPageConnection;

			ShowDialog(owner);
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the page stack and wires its events; the caption and version label get
		/// placeholder texts that the constructor overwrites.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(DlgUpdate));
			backgroundUpdater = new PausableBackgroundWorker();
			spUpdatePages = new StackPanel();
			tabPageBegin = new TabPage();
			lblUpdateNotice = new Label();
			lblInstallerVersion = new Label();
			lblUpdating = new Label();
			btnBeginNext = new PictureButton();
			pbtnBeginExit = new PictureButton();
			tabPageConnection = new TabPage();
			PageConnectionControl = new PageConnection();
			tabPageProgress = new TabPage();
			PageProgress = new PageProgress();
			tabPageComplete = new TabPage();
			PageComplete = new PageComplete();
			tabPageError = new TabPage();
			PageError = new PageError();
			spUpdatePages.SuspendLayout();
			tabPageBegin.SuspendLayout();
			tabPageConnection.SuspendLayout();
			tabPageProgress.SuspendLayout();
			tabPageComplete.SuspendLayout();
			tabPageError.SuspendLayout();
			SuspendLayout();

			// backgroundUpdater
			backgroundUpdater.WorkerReportsProgress = true;
			backgroundUpdater.WorkerSupportsCancellation = true;
			backgroundUpdater.DoWork += backgroundUpdater_DoWork;
			backgroundUpdater.ProgressChanged += backgroundUpdater_ProgressChanged;
			backgroundUpdater.RunWorkerCompleted += backgroundUpdater_RunWorkerCompleted;

			// spUpdatePages
			spUpdatePages.Controls.Add(tabPageBegin);
			spUpdatePages.Controls.Add(tabPageConnection);
			spUpdatePages.Controls.Add(tabPageProgress);
			spUpdatePages.Controls.Add(tabPageComplete);
			spUpdatePages.Controls.Add(tabPageError);
			spUpdatePages.Dock = DockStyle.Fill;
			spUpdatePages.Location = new Point(0, 0);
			spUpdatePages.Name = "spUpdatePages";
			spUpdatePages.SelectedIndex = 0;
			spUpdatePages.Size = new Size(650, 350);
			spUpdatePages.TabIndex = 0;
			spUpdatePages.TabStop = false;
			spUpdatePages.Selected += spUpdatePages_Selected;

			// tabPageBegin
			tabPageBegin.BackgroundImage = Properties.Resources.bg;
			tabPageBegin.BackgroundImageLayout = ImageLayout.Stretch;
			tabPageBegin.Controls.Add(lblUpdateNotice);
			tabPageBegin.Controls.Add(lblInstallerVersion);
			tabPageBegin.Controls.Add(lblUpdating);
			tabPageBegin.Controls.Add(btnBeginNext);
			tabPageBegin.Controls.Add(pbtnBeginExit);
			tabPageBegin.Location = new Point(4, 22);
			tabPageBegin.Name = "tabPageBegin";
			tabPageBegin.Padding = new Padding(3);
			tabPageBegin.Size = new Size(642, 324);
			tabPageBegin.TabIndex = 0;
			tabPageBegin.UseVisualStyleBackColor = true;

			// lblUpdateNotice
			lblUpdateNotice.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 204);
			lblUpdateNotice.ForeColor = Color.FromArgb(86, 86, 86);
			lblUpdateNotice.Location = new Point(34, 135);
			lblUpdateNotice.Name = "lblUpdateNotice";
			lblUpdateNotice.Size = new Size(576, 73);
			lblUpdateNotice.TabIndex = 20;
			lblUpdateNotice.Text = resources.GetString("lblUpdateNotice.Text");

			// lblInstallerVersion
			lblInstallerVersion.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			lblInstallerVersion.ForeColor = Color.FromArgb(86, 86, 86);
			lblInstallerVersion.Location = new Point(5, 217);
			lblInstallerVersion.Name = "lblInstallerVersion";
			lblInstallerVersion.Size = new Size(595, 19);
			lblInstallerVersion.TabIndex = 19;
			lblInstallerVersion.Text = "Версия программы обновления: 0.0.0.0";
			lblInstallerVersion.TextAlign = ContentAlignment.BottomRight;

			// lblUpdating
			lblUpdating.AutoSize = true;
			lblUpdating.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
			lblUpdating.ForeColor = Color.FromArgb(0, 82, 137);
			lblUpdating.Location = new Point(34, 112);
			lblUpdating.Name = "lblUpdating";
			lblUpdating.Size = new Size(236, 19);
			lblUpdating.TabIndex = 17;
			lblUpdating.Text = "Доступно обновление системы";

			// btnBeginNext
			btnBeginNext.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnBeginNext.BackColor = Color.Transparent;
			btnBeginNext.BackgroundImageLayout = ImageLayout.Stretch;
			btnBeginNext.DialogResult = DialogResult.None;
			btnBeginNext.ImageDisabled = Properties.Resources.button_next_disabled;
			btnBeginNext.ImageDown = Properties.Resources.button_next_down;
			btnBeginNext.ImageOver = Properties.Resources.button_next_over;
			btnBeginNext.ImageUp = Properties.Resources.button_next_up;
			btnBeginNext.Location = new Point(368, 263);
			btnBeginNext.Margin = new Padding(4);
			btnBeginNext.Name = "btnBeginNext";
			btnBeginNext.Size = new Size(173, 48);
			btnBeginNext.TabIndex = 2;
			btnBeginNext.Click += btnBeginNext_Click;

			// pbtnBeginExit
			pbtnBeginExit.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			pbtnBeginExit.BackColor = Color.Transparent;
			pbtnBeginExit.BackgroundImageLayout = ImageLayout.Stretch;
			pbtnBeginExit.DialogResult = DialogResult.Cancel;
			pbtnBeginExit.ImageDisabled = null;
			pbtnBeginExit.ImageDown = Properties.Resources.button_cancel_down;
			pbtnBeginExit.ImageOver = Properties.Resources.button_cancel_over;
			pbtnBeginExit.ImageUp = Properties.Resources.button_cancel_up;
			pbtnBeginExit.Location = new Point(556, 263);
			pbtnBeginExit.Margin = new Padding(4);
			pbtnBeginExit.Name = "pbtnBeginExit";
			pbtnBeginExit.Size = new Size(44, 49);
			pbtnBeginExit.TabIndex = 3;
			pbtnBeginExit.Click += pbtnBeginExit_Click;

			// tabPageConnection
			tabPageConnection.Controls.Add(PageConnectionControl);
			tabPageConnection.Location = new Point(4, 22);
			tabPageConnection.Name = "tabPageConnection";
			tabPageConnection.Size = new Size(642, 324);
			tabPageConnection.TabIndex = 7;
			tabPageConnection.UseVisualStyleBackColor = true;

			// PageConnectionControl
			PageConnectionControl.Dock = DockStyle.Fill;
			PageConnectionControl.Location = new Point(0, 0);
			PageConnectionControl.Name = "PageConnectionControl";
			PageConnectionControl.Size = new Size(642, 324);
			PageConnectionControl.TabIndex = 0;
			PageConnectionControl.ConnectionCheckCompleted += PageConnectionControl_ConnectionCheckCompleted;
			PageConnectionControl.ComponentException += PageConnectionControl_ComponentException;

			// tabPageProgress
			tabPageProgress.Controls.Add(PageProgress);
			tabPageProgress.Location = new Point(4, 22);
			tabPageProgress.Name = "tabPageProgress";
			tabPageProgress.Size = new Size(642, 324);
			tabPageProgress.TabIndex = 3;
			tabPageProgress.UseVisualStyleBackColor = true;

			// PageProgress
			PageProgress.Dock = DockStyle.Fill;
			PageProgress.Location = new Point(0, 0);
			PageProgress.Name = "PageProgress";
			PageProgress.ProgressMessage = "Процесс обновления";
			PageProgress.Size = new Size(642, 324);
			PageProgress.TabIndex = 0;
			PageProgress.ProgressAbort_Click += pbtnProgressAbort_Click;

			// tabPageComplete
			tabPageComplete.Controls.Add(PageComplete);
			tabPageComplete.Location = new Point(4, 22);
			tabPageComplete.Name = "tabPageComplete";
			tabPageComplete.Size = new Size(642, 324);
			tabPageComplete.TabIndex = 4;

			// PageComplete
			PageComplete.Dock = DockStyle.Fill;
			PageComplete.Location = new Point(0, 0);
			PageComplete.MessageFirst = "Процесс обновления успешно завершен";
			PageComplete.MessageSecond = "Для завершения работы мастера установки нажмите «Готово».";
			PageComplete.Name = "PageComplete";
			PageComplete.Size = new Size(642, 324);
			PageComplete.TabIndex = 0;
			PageComplete.CompleteDone_Click += pbtnCompleteDone_Click;

			// tabPageError
			tabPageError.Controls.Add(PageError);
			tabPageError.Location = new Point(4, 22);
			tabPageError.Margin = new Padding(1);
			tabPageError.Name = "tabPageError";
			tabPageError.Size = new Size(642, 324);
			tabPageError.TabIndex = 6;
			tabPageError.UseVisualStyleBackColor = true;

			// PageError
			PageError.Dock = DockStyle.Fill;
			PageError.Error = "В процессе обновления возникла ошибка";
			PageError.IsBackAllowed = false;
			PageError.Location = new Point(0, 0);
			PageError.Name = "PageError";
			PageError.Size = new Size(642, 324);
			PageError.TabIndex = 0;
			PageError.ExitButton_Click += pbtnExitError_Click;
			PageError.BackButton_Click += PageError_BackButton_Click;

			// DlgUpdate
			AutoScaleMode = AutoScaleMode.None;
			ClientSize = new Size(650, 350);
			Controls.Add(spUpdatePages);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			Name = "DlgUpdate";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Обновление Talneren 1.7";
			spUpdatePages.ResumeLayout(false);
			tabPageBegin.ResumeLayout(false);
			tabPageBegin.PerformLayout();
			tabPageConnection.ResumeLayout(false);
			tabPageProgress.ResumeLayout(false);
			tabPageComplete.ResumeLayout(false);
			tabPageError.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}
