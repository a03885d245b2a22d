/*
 * For an install, the Next click checks and creates the folder, sets installFolder and selects the
 * progress page. That selection calls StartWork, and the worker runs Install. For an uninstall,
 * ShowUninstall selects the progress page before the form is shown, and OnShown starts the worker
 * instead. Progress is reported up to 90 during the loop and 100 at the end. RunWorkerCompleted
 * then shows either the completion page or the error page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using brisaRex.Common.DialogPages;
using brisaRex.Updater;
using brisaRex.Utilities;

namespace brisaRex.Installer
{
	/// <summary>
	/// Wizard that installs the program into a chosen folder, or (ShowUninstall) removes what the
	/// uninstall list recorded. The work runs on a background worker started when the progress
	/// page is shown; the dialog result reports how it ended.
	/// </summary>
	public class DlgInstall : BrisaRexForm
	{
		/// <summary>
		/// This flag is set only by ShowUninstall. It chooses the work in DoWork, decides which
		/// cancel message is shown and stops a start from being requested.
		/// </summary>
		private bool bUninstall;
		/// <summary>
		/// The flag is never reset, so StartWork starts the worker at most once for each dialog.
		/// </summary>
		private bool bStarted;
		/// <summary>
		/// The Next click fills this list with the folders it created, innermost first, and Install
		/// later adds them to the uninstall list.
		/// </summary>
		private readonly List<string> createdFolders = new List<string>();
		/// <summary>
		/// This is assigned only after the folder has been created and found writable, and Install
		/// reads it on the worker thread.
		/// </summary>
		private string installFolder;

		private IContainer components;
		private PausableBackgroundWorker backgroundInstaller;
		private FolderBrowserDialog folderBrowser;
		private StackPanel spInstallPages;
		private TabPage tabPageBegin;
		private Label lblInstalling;
		private Label lblInstallNotice;
		private TextBox tbFolder;
		private Button btnBrowse;
		private Label lblInstallerVersion;
		private PictureButton btnBeginNext;
		private PictureButton pbtnBeginExit;
		private TabPage tabPageProgress;
		private TabPage tabPageComplete;
		private TabPage tabPageError;
		private CheckBox cbStartApp;
		private PageError PageError;
		private PageComplete PageComplete;
		private PageProgress PageProgress;

		public DlgInstall()
		{
			InitializeComponent();

			Text = "Установка " + Properties.Resources.ApplicationName;
			lblInstallerVersion.Text = "Версия программы установки: " + ProgramInfo.Version();
			// DefaultFolder is evaluated once here, and the user may then edit the box.
			tbFolder.Text = DefaultFolder();
		}

		/// <summary>
		/// Opens the dialog modally on the progress page, which removes what the uninstall list of
		/// the registered installation recorded.
		/// </summary>
		public void ShowUninstall()
		{
			// The list is pointed at the registered installation's file before Uninstall reads
			// UninstallList.Instance.
			UninstallList.Filename = string.Format("{0}\\{1}", RegistryEditor.BrisaRexInstallLocation(), Properties.Resources.Builtin_UninstallFilename);

			bUninstall = true;
			Text = "Удаление " + Properties.Resources.ApplicationName;
			PageProgress.ProgressMessage = "Процесс удаления";
			// Uninstall never checks CancellationPending, so abort is turned off.
			PageProgress.IsAbortAllowed = false;
			PageComplete.MessageFirst = "Удаление завершено";
			PageComplete.MessageSecond = "Для завершения работы нажмите «Готово».";
			PageError.Error = "В процессе удаления возникла ошибка";
			// pbtnCompleteDone_Click also ignores the box when bUninstall is set.
			cbStartApp.Visible = false;
			spInstallPages.SelectedTab = tabPageProgress;

			ShowDialog();
			Close();
		}

		/// <summary>
		/// The console's folder when it is installed, else Torbetra\Talneren under the user's
		/// local application data.
		/// </summary>
		private static string DefaultFolder()
		{
			// Any registry failure is logged, and the method falls back to the fixed folder under
			// local application data.
			try
			{
				if (RegistryEditor.IsTorbetraAdminConsoleInstalled())
				{
					var path = RegistryEditor.GetTorbetraAdminConsoleInstallPath();
					if (!string.IsNullOrEmpty(path))
						return TrimFolder(path);
				}
			}
			catch (Exception ex)
			{
				AppUpdater.LogError("Unable to read the console install path: " + ex.Message);
			}
			return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torbetra"), "Talneren");
		}

		private static string TrimFolder(string folder)
		{
			var trimmed = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			// Trailing separators are removed unless that would leave nothing or a bare drive. For
			// example, "C:\Apps\" becomes "C:\Apps", but "C:\" stays "C:\" because "C:" ends with
			// the volume separator.
			return trimmed.Length == 0 || trimmed.EndsWith(Path.VolumeSeparatorChar.ToString()) ? folder : trimmed;
		}

		private void ShowError(string message, bool isBackAllowed)
		{
			PageError.ErrorMessage = message;
			PageError.IsBackAllowed = isBackAllowed;
			// Back is allowed only for folder problems, which can be fixed on the first page.
			spInstallPages.SelectedTab = tabPageError;
		}

		private void StartWork()
		{
			if (bStarted)
				return;
			// The flag is set before RunWorkerAsync, so a second Selected or Shown event cannot
			// start the worker twice.
			bStarted = true;
			backgroundInstaller.RunWorkerAsync();
		}

		private void spInstallPages_Selected(object sender, TabControlEventArgs e)
		{
			// Selecting the progress page is what starts the work; before the dialog is shown,
			// OnShown starts it instead.
			if (e.TabPage == tabPageProgress && Visible)
			{
				StartWork();
			}
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// ShowUninstall selects the progress page before the handle exists, when no Selected
			// event may come.
			if (spInstallPages.SelectedTab == tabPageProgress)
				StartWork();
		}

		private void btnBrowse_Click(object sender, EventArgs e)
		{
			// The browser starts at the typed folder only if that folder exists; cancelling the
			// browser leaves the text as it was.
			if (Directory.Exists(tbFolder.Text))
				folderBrowser.SelectedPath = tbFolder.Text;
			if (folderBrowser.ShowDialog(this) == DialogResult.OK)
				tbFolder.Text = folderBrowser.SelectedPath;
		}

		private void btnBeginNext_Click(object sender, EventArgs e)
		{
			string folder;
			try
			{
				// A blank or whitespace entry is rejected through the catch below, which shows the
				// error page with back allowed.
				if (tbFolder.Text.Trim().Length == 0)
					throw new Exception("Не указана папка установки.");
				// GetFullPath resolves a relative entry against the current directory and throws
				// on invalid paths, which lands in the same catch.
				folder = TrimFolder(Path.GetFullPath(tbFolder.Text.Trim()));
				// The folders made here, innermost first, are recorded for uninstall.
				var missing = new List<string>();
				// This walks up until it reaches an existing folder or the root. For C:\A\B\C with
				// only C:\A present, missing becomes C:\A\B\C and then C:\A\B.
				for (var dir = folder; !string.IsNullOrEmpty(dir) && !Directory.Exists(dir); dir = Path.GetDirectoryName(dir))
					missing.Add(dir);
				if (missing.Count > 0)
				{
					// CreateDirectory makes every level at once, and the list is recorded only if
					// it succeeds.
					Directory.CreateDirectory(folder);
					createdFolders.AddRange(missing);
				}
			}
			catch (Exception ex)
			{
				AppUpdater.LogError("Install folder error: " + ex.Message);
				ShowError("Не удалось создать папку установки:\n" + ex.Message, true);
				return;
			}

			// This check runs after the folder exists, so a newly created folder is tested too.
			// Going back keeps those folders in createdFolders.
			if (!AppInstaller.IsPathWritable(folder))
			{
				AppUpdater.LogError("Install folder is not writable: " + folder);
				ShowError("Нет доступа на запись в папку:\n" + folder + "\nВыберите другую папку.", true);
				return;
			}

			installFolder = folder;
			AppUpdater.LogInfo("Installing to " + installFolder);
			// Selecting the page raises Selected, which starts the worker.
			spInstallPages.SelectedTab = tabPageProgress;
		}

		private void pbtnBeginExit_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void pbtnProgressAbort_Click(object sender, EventArgs e)
		{
			// CancelAsync only raises a request, which Install checks before each file, and
			// disabling the button keeps it to one request.
			backgroundInstaller.CancelAsync();
			PageProgress.IsAbortAllowed = false;
		}

		private void pbtnCompleteDone_Click(object sender, EventArgs e)
		{
			// A start is requested only after an install with the box ticked.
			AppInstaller.IsAppStartRequested = !bUninstall && cbStartApp.Checked;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void pbtnExitError_Click(object sender, EventArgs e)
		{
			// Abort tells the caller that the work failed or was cancelled.
			DialogResult = DialogResult.Abort;
			Close();
		}

		private void PageError_BackButton_Click(object sender, EventArgs e)
		{
			// The back button is hidden again before returning to the folder page.
			PageError.IsBackAllowed = false;
			spInstallPages.SelectedTab = tabPageBegin;
		}

		private void backgroundInstaller_DoWork(object sender, DoWorkEventArgs e)
		{
			// This runs on the worker thread, and any exception thrown reaches RunWorkerCompleted
			// as e.Error.
			if (bUninstall)
				Uninstall();
			else
				Install(e);
		}

		/// <summary>
		/// Copies the exe, its config and the dlls beside it into the folder, registers the folder
		/// and records the written files in the uninstall list.
		/// </summary>
		private void Install(DoWorkEventArgs e)
		{
			// The files come from the folder of the running process.
			var sourceDir = Path.GetDirectoryName(ProgramInfo.ProcessFileName());
			var files = new List<string>();
			files.Add(ProgramInfo.ExecutableName());
			if (File.Exists(Path.Combine(sourceDir, ProgramInfo.ExecutableName() + ".config")))
				files.Add(ProgramInfo.ExecutableName() + ".config");
			// The exe comes first, then its config if present, then the dlls sorted
			// case-insensitively, so the copy order is the same each time.
			files.AddRange(Directory.GetFiles(sourceDir, "*.dll").Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));

			var written = new List<string>();
			for (int i = 0; i < files.Count; i++)
			{
				// On cancel, files already copied stay in place, but no folder is registered and
				// nothing is added to the uninstall list.
				if (backgroundInstaller.CancellationPending)
				{
					e.Cancel = true;
					AppUpdater.LogInfo("Installation Canceled...");
					return;
				}

				var source = Path.Combine(sourceDir, files[i]);
				var target = Path.Combine(installFolder, files[i]);
				// Installing onto the running copy's own folder leaves its files as they are.
				if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
				{
					AppUpdater.LogInfo("Copying " + source + " -> " + target);
					File.Copy(source, target, true);
				}
				// The target is recorded even when the copy was skipped because source and target
				// are the same file.
				written.Add(target);
				// With four files, progress runs 22, 45, 67 and 90 through integer division, and
				// the last tenth is left for registration.
				backgroundInstaller.ReportProgress(90 * (i + 1) / files.Count);
			}

			// This ensures exactly one trailing separator: "C:\Apps" becomes "C:\Apps\", and "C:\"
			// stays "C:\".
			RegistryEditor.RegisterBrisaRex(installFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
			// The list filename is rebuilt from the location just registered, so the items go into
			// the new folder's list.
			UninstallList.Filename = string.Format("{0}\\{1}", RegistryEditor.BrisaRexInstallLocation(), Properties.Resources.Builtin_UninstallFilename);
			// Folders the installer made go too on uninstall, once they are empty.
			foreach (var dir in createdFolders)
				UninstallList.Instance.AddItem(dir);
			foreach (var path in written)
				UninstallList.Instance.AddItem(path);

			backgroundInstaller.ReportProgress(100);
			// The flag is set only after every copy and list entry has succeeded.
			AppInstaller.IsInstalledSuccessful = true;
			AppUpdater.LogInfo("Installation completed: " + installFolder);
		}

		/// <summary>
		/// Removes the recorded paths, deepest first; folders only when empty. The list file goes
		/// last, and then the recorded folders it kept from being empty.
		/// </summary>
		private void Uninstall()
		{
			// The filename is taken before the loop because the file itself is deleted last.
			var listFile = UninstallList.Filename;
			// Blank entries are dropped, and the rest are sorted by segment count, so C:\A\B\f.dll
			// (4) comes before C:\A\B (3) and C:\A (2). Equal depths keep their list order.
			var items = UninstallList.Instance.Items
				.Where(p => !string.IsNullOrEmpty(p) && p.Trim().Length > 0)
				.OrderByDescending(p => p.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length)
				.ToList();

			for (int i = 0; i < items.Count; i++)
			{
				RemovePath(items[i]);
				// With an empty list the loop never runs, so no division by zero happens.
				backgroundInstaller.ReportProgress(90 * (i + 1) / items.Count);
			}

			if (File.Exists(listFile))
			{
				AppUpdater.LogInfo("Deleting " + listFile);
				// An exception here is not caught inside Uninstall, so it fails the whole run
				// through e.Error.
				File.Delete(listFile);
			}
			// The second pass catches the folder that held the list file, which may only now be
			// empty.
			foreach (var item in items.Where(Directory.Exists))
				RemovePath(item);

			backgroundInstaller.ReportProgress(100);
			AppUpdater.LogInfo("Uninstall completed");
		}

		/// <summary>
		/// Folders are deleted only when empty and never recursively, and each error is logged and
		/// swallowed so the remaining paths are still tried.
		/// </summary>
		private static void RemovePath(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					AppUpdater.LogInfo("Deleting " + path);
					File.Delete(path);
				}
				else if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
				{
					AppUpdater.LogInfo("Deleting folder " + path);
					Directory.Delete(path, false);
				}
			}
			catch (Exception ex)
			{
				AppUpdater.LogError("Unable to delete " + path + ": " + ex.Message);
			}
		}

		private void backgroundInstaller_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// The value is clamped to the bar's range; a report of 120 would show as 100.
			PageProgress.ProgressBar.Value = Math.Max(PageProgress.ProgressBar.Minimum, Math.Min(PageProgress.ProgressBar.Maximum, e.ProgressPercentage));
		}

		private void backgroundInstaller_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// An error takes precedence over a cancel, and neither error page offers the back
			// button.
			if (e.Error != null)
			{
				AppUpdater.LogError((bUninstall ? "Error during uninstall: " : "Error during installation: ") + e.Error);
				ShowError(e.Error.Message, false);
			}
			else if (e.Cancelled)
			{
				ShowError(bUninstall ? "Удаление прервано пользователем" : "Установка прервана пользователем", false);
			}
			else
			{
				spInstallPages.SelectedTab = tabPageComplete;
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The window is not closed while files are being copied or removed.
			if (backgroundInstaller.IsBusy)
				e.Cancel = true;
			base.OnFormClosing(e);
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
		/// The pages are added in the order begin, progress, complete and error. SelectedIndex 0
		/// means an install opens on the folder page, and the start box is ticked by default.
		/// </summary>
		private void InitializeComponent()
		{
			backgroundInstaller = new PausableBackgroundWorker();
			folderBrowser = new FolderBrowserDialog();
			spInstallPages = new StackPanel();
			tabPageBegin = new TabPage();
			lblInstalling = new Label();
			lblInstallNotice = new Label();
			tbFolder = new TextBox();
			btnBrowse = new Button();
			lblInstallerVersion = new Label();
			btnBeginNext = new PictureButton();
			pbtnBeginExit = new PictureButton();
			tabPageProgress = new TabPage();
			PageProgress = new PageProgress();
			tabPageComplete = new TabPage();
			cbStartApp = new CheckBox();
			PageComplete = new PageComplete();
			tabPageError = new TabPage();
			PageError = new PageError();
			spInstallPages.SuspendLayout();
			tabPageBegin.SuspendLayout();
			tabPageProgress.SuspendLayout();
			tabPageComplete.SuspendLayout();
			tabPageError.SuspendLayout();
			SuspendLayout();

			// backgroundInstaller
			backgroundInstaller.WorkerReportsProgress = true;
			backgroundInstaller.WorkerSupportsCancellation = true;
			backgroundInstaller.DoWork += backgroundInstaller_DoWork;
			backgroundInstaller.ProgressChanged += backgroundInstaller_ProgressChanged;
			backgroundInstaller.RunWorkerCompleted += backgroundInstaller_RunWorkerCompleted;

			// folderBrowser
			folderBrowser.Description = "Выберите папку установки";

			// spInstallPages
			spInstallPages.Controls.Add(tabPageBegin);
			spInstallPages.Controls.Add(tabPageProgress);
			spInstallPages.Controls.Add(tabPageComplete);
			spInstallPages.Controls.Add(tabPageError);
			spInstallPages.Dock = DockStyle.Fill;
			spInstallPages.Location = new Point(0, 0);
			spInstallPages.Name = "spInstallPages";
			spInstallPages.SelectedIndex = 0;
			spInstallPages.Size = new Size(650, 350);
			spInstallPages.TabIndex = 0;
			spInstallPages.TabStop = false;
			spInstallPages.Selected += spInstallPages_Selected;

			// tabPageBegin
			tabPageBegin.BackgroundImage = Properties.Resources.bg;
			tabPageBegin.BackgroundImageLayout = ImageLayout.Stretch;
			tabPageBegin.Controls.Add(lblInstalling);
			tabPageBegin.Controls.Add(lblInstallNotice);
			tabPageBegin.Controls.Add(tbFolder);
			tabPageBegin.Controls.Add(btnBrowse);
			tabPageBegin.Controls.Add(lblInstallerVersion);
			tabPageBegin.Controls.Add(btnBeginNext);
			tabPageBegin.Controls.Add(pbtnBeginExit);
			tabPageBegin.Location = new Point(4, 22);
			tabPageBegin.Name = "tabPageBegin";
			tabPageBegin.Padding = new Padding(3);
			tabPageBegin.Size = new Size(642, 324);
			tabPageBegin.TabIndex = 0;
			tabPageBegin.UseVisualStyleBackColor = true;

			// lblInstalling
			lblInstalling.AutoSize = true;
			lblInstalling.BackColor = Color.Transparent;
			lblInstalling.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
			lblInstalling.ForeColor = Color.FromArgb(0, 82, 137);
			lblInstalling.Location = new Point(34, 80);
			lblInstalling.Name = "lblInstalling";
			lblInstalling.Size = new Size(254, 19);
			lblInstalling.TabIndex = 17;
			lblInstalling.Text = "Установка программы обновления";

			// lblInstallNotice
			lblInstallNotice.BackColor = Color.Transparent;
			lblInstallNotice.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 204);
			lblInstallNotice.ForeColor = Color.FromArgb(86, 86, 86);
			lblInstallNotice.Location = new Point(34, 106);
			lblInstallNotice.Name = "lblInstallNotice";
			lblInstallNotice.Size = new Size(576, 50);
			lblInstallNotice.TabIndex = 18;
			lblInstallNotice.Text = "Программа будет установлена в указанную ниже папку.\nДля продолжения нажмите «Далее».";

			// tbFolder
			tbFolder.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 204);
			tbFolder.Location = new Point(37, 162);
			tbFolder.Name = "tbFolder";
			tbFolder.Size = new Size(470, 23);
			tbFolder.TabIndex = 0;

			// btnBrowse
			btnBrowse.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 204);
			btnBrowse.Location = new Point(515, 160);
			btnBrowse.Name = "btnBrowse";
			btnBrowse.Size = new Size(85, 27);
			btnBrowse.TabIndex = 1;
			btnBrowse.Text = "Обзор...";
			btnBrowse.UseVisualStyleBackColor = true;
			btnBrowse.Click += btnBrowse_Click;

			// lblInstallerVersion
			lblInstallerVersion.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			lblInstallerVersion.BackColor = Color.Transparent;
			lblInstallerVersion.ForeColor = Color.FromArgb(86, 86, 86);
			lblInstallerVersion.Location = new Point(5, 217);
			lblInstallerVersion.Name = "lblInstallerVersion";
			lblInstallerVersion.Size = new Size(595, 19);
			lblInstallerVersion.TabIndex = 19;
			lblInstallerVersion.Text = "Версия программы установки: 0.0.0.0";
			lblInstallerVersion.TextAlign = ContentAlignment.BottomRight;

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
			PageProgress.ProgressMessage = "Процесс установки";
			PageProgress.Size = new Size(642, 324);
			PageProgress.TabIndex = 0;
			PageProgress.ProgressAbort_Click += pbtnProgressAbort_Click;

			// tabPageComplete
			tabPageComplete.Controls.Add(cbStartApp);
			tabPageComplete.Controls.Add(PageComplete);
			tabPageComplete.Location = new Point(4, 22);
			tabPageComplete.Name = "tabPageComplete";
			tabPageComplete.Size = new Size(642, 324);
			tabPageComplete.TabIndex = 4;

			// cbStartApp
			cbStartApp.BackColor = Color.FromArgb(244, 246, 248);
			cbStartApp.Checked = true;
			cbStartApp.CheckState = CheckState.Checked;
			cbStartApp.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 204);
			cbStartApp.ForeColor = Color.FromArgb(86, 86, 86);
			cbStartApp.Location = new Point(160, 225);
			cbStartApp.Name = "cbStartApp";
			cbStartApp.Size = new Size(300, 24);
			cbStartApp.TabIndex = 1;
			cbStartApp.Text = "Запустить программу сейчас";
			cbStartApp.UseVisualStyleBackColor = false;

			// PageComplete
			PageComplete.Dock = DockStyle.Fill;
			PageComplete.Location = new Point(0, 0);
			PageComplete.MessageFirst = "Установка успешно завершена";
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
			PageError.Error = "В процессе установки возникла ошибка";
			PageError.IsBackAllowed = false;
			PageError.Location = new Point(0, 0);
			PageError.Name = "PageError";
			PageError.Size = new Size(642, 324);
			PageError.TabIndex = 0;
			PageError.ExitButton_Click += pbtnExitError_Click;
			PageError.BackButton_Click += PageError_BackButton_Click;

			// DlgInstall
			AutoScaleMode = AutoScaleMode.None;
			ClientSize = new Size(650, 350);
			Controls.Add(spInstallPages);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			Name = "DlgInstall";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Установка Talneren 1.6";
			spInstallPages.ResumeLayout(false);
			tabPageBegin.ResumeLayout(false);
			tabPageBegin.PerformLayout();
			tabPageProgress.ResumeLayout(false);
			tabPageComplete.ResumeLayout(false);
			tabPageError.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}
