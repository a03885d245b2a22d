/*
 * Runs the updater's startup sequence. Main parses the command line and creates the logger. With
 * administrator rights, it then either finishes a self update begun by an earlier instance or
 * registers the link handler in the registry. Next it asks availability endpoints whether to
 * proceed, registers a web request prefix and an unhandled exception handler, and handles help,
 * wait, kill and uninstall switches before installing, or updating and launching the main
 * executable. Elevation works by restarting the same executable with the runas verb and exiting,
 * so several paths end the process instead of returning.
 */
using brisaRex.Common;
using brisaRex.Installer;
using brisaRex.Properties;
using brisaRex.Updater;
using brisaRex.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using updaterTalnerenNTLM;

namespace brisaRex
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{


			// Parsing comes first because every later branch reads CLIParser's flags.
			CLIParser.ParseCLI(args);
			AppUpdater.CreateLogger(!CLIParser.EndUpdateSession);

			CLIParser.LogArgs();

			// явно перешли по ссылке
			if (HasAdministratorRights())
			{
				var destAppPath = UpdaterConfiguration.AppPath;
				if(CLIParser.EndUpdateSession)
				{
					AppUpdater.LogDebug("====== New session ======");
					// выше регистрацию можно не делать, т.к. был запуск не от имени прав администратора
					UpdateRegistry(destAppPath);

					// запуск обновления и самообновления (рекурсивно перезапускает всё приложение)
					AppUpdater.InitiateSelfUpdate(args);

					AppUpdater.LogInfo("Selfupdate completed");

					return;
				}
				else
				{
					// если обновления конечной точки для протокола в системе не зарегистрирован,
					// то обновить реестр, а потом вызвать рекурсией себя даже без доп. аргументов
					// потому что если прошли по ссылке, и запуск идёт не от имени админа, то запустить заново надо именно так
					if (!RegistryEditor.KeysExist())
					{
						UpdateRegistry(destAppPath);

						// The marker file in the current directory limits this registration step
						// to runs that find it missing; nothing in this file deletes it.
						if (!File.Exists("admin_marker"))
						{
							File.Create("admin_marker").Dispose();

							// TryRelaunchIfNotAdmin exits the process once elevation starts. When
							// it fails, a Yes answer leaves the loop and continues without admin
							// rights, and a No answer retries elevation.
							while (!TryRelaunchIfNotAdmin(args))
							{
								if (
									MessageBox.Show(
										"Некоторые компоненты обновления не будут установлены, так как для" +
											" их установки необходимы права администратора.\nПродолжить ?",
										"Внимание", MessageBoxButtons.YesNo) != DialogResult.No)
								{
									break;
								}
							}
						}
					}
				}
			}
			else
			{
				AppUpdater.LogInfo("Application doesn't have administrator rights. Registry cann't be updated.");
			}

			// подключаем загрузчики блок файлов
			List<AvailableDummyBlock> availDummyBlockList = new List<AvailableDummyBlock>();
			bool isDone = false;
			bool testingMode = false;

			availDummyBlockList.Add(new AvailableDummyBlock("https://status.updates.example/available/GetAvailableStatus"));
			availDummyBlockList.Add(new AvailableDummyBlock("http://portal.updates.example:60692/available/GetAvailableStatus"));

			// Endpoints are queried in order until one settles the question. IsAvailable 1 allows
			// the run and skips the rest. 0 shows the endpoint's text and ends Main unless the
			// dialog reports testing 1, which also skips the rest. Any other value moves on to the
			// next endpoint. Because AvailableDummyBlock starts at 1 and swallows its own errors,
			// an unreachable first endpoint counts as available and the second is not asked.
			foreach (var availDummyBlock in availDummyBlockList)
			{
				try
				{
					if(isDone == true) { continue; }
					if(testingMode == true) { continue; }

					availDummyBlock.GetBlockInfo();

					if (availDummyBlock.IsAvailable == 0)
					{
						AvailableForm form = new AvailableForm(availDummyBlock.AvailableText);
						form.ShowDialog();

						if (form.testing != 1)
						{
							return;
						}
						else if (form.testing == 1)
						{
							testingMode = true;
						}
					}
					else if(availDummyBlock.IsAvailable == 1)
					{
						isDone = true;
					}
				}
				catch { }
			}

			// Устанавливаем обработчик вебзапросов с NTLM авторизацией
			WebRequest.RegisterPrefix("talneren-http", new TalnerenWebRequestCreator());

			// Для вывода статистики на сервер
			AppDomain.CurrentDomain.UnhandledException += TalnerenUnhandledExceptionHandler;

			// SetCompatibleTextRenderingDefault throws InvalidOperationException once a window has
			// been created, which the availability dialog or a message box above may already have
			// done; the empty catch lets startup continue.
			try
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
			}
			catch
			{ }

			AppUpdater.LogInfo("Started " + Assembly.GetExecutingAssembly().GetName().Name + " v" + ProgramInfo.Version() + ", " +
							   "Path = " + ProgramInfo.ProcessFileName() + " " + String.Join(" ", args));
			if (CLIParser.Help)
			{
				CLIParser.ShowHelp();
			}
			else
			{
				try
				{
					// Each wait or kill step rethrows on failure, and the catch below logs it and
					// leaves Main. An unparsable PID is only logged, so the run continues.
					if (!String.IsNullOrEmpty(CLIParser.WaitPidForExit))
						WaitUntilProcessIdEnds();
					// запускается с ключем /waittalneren до запуска updater.exe с коммандной строкой /uninstall
					// ждем пока завершится процесс talneren
					if (CLIParser.WaitTalnerenForExit)
						WaitForTalnerenProcessShutdown();
					// запускается с ключем /killtalneren в 2 случаях:
					// 1) Синхронное обновление - до старта синхронизации
					// 2) когда синхронизация перешла в режим ошибки с обратным отсчетом
					//    секнуды тикают а мы в обработчике ошибок синка синхронно вызываем форму обновлений
					//    в результате отсчет до автозакрытия останавливается - идея в том что непонятно - можно ли продолжать синхронизацию
					if (CLIParser.KillTalneren)
						KillTalnerenProcess();
					if (CLIParser.UninstallMode)
					{
						AppInstaller.Uninstall();
						
						return;
					}
				}
				catch (Exception ex)
				{
					AppUpdater.LogError(ex.Message);
					return;
				}

				// An unregistered updater runs the installer. Otherwise an update is attempted and
				// the main executable started, unless PerformUpdate has already exited the
				// process.
				if (!RegistryEditor.IsUpdaterInstalled())
				{
					PerformInstallation();
				}
				else
				{
					PerformUpdate(args);
					LaunchTalneren(args);
				}
			}
		}

		/// <summary>
		/// обновление рееста для прописывания ссылке talneren-admin обработчика, перечитывания настроек
		/// грубо говоря - построение "графа" с путями до обновляемого и запускаемого ещё раз в админских правах
		/// </summary>
		/// <param name="dest">закешированный путь</param>
		static private void UpdateRegistry(string dest)
		{
			AppUpdater.LogInfo("Updating registry...");
			AppUpdater.LogInfo("Redirector path: "+ dest);

			RegistryEditor.RegisterLinkHandler(dest);
		}

		static private void LaunchTalneren(string[] args)
		{
            // The main executable is expected next to the updater, under the name in
            // Resources.ExeName.
            var talnerenApp = Path.Combine(Application.StartupPath, Resources.ExeName);
            

            AppUpdater.LogInfo("Staring TorbetraAdminConsole: " + talnerenApp);
            if (File.Exists(talnerenApp))
			{
				// When elevated, the executable goes through ProcessHelper.RunAsDesktopUser with
				// no arguments. Otherwise it is started directly with the updater's arguments,
				// each wrapped in double quotes, so /a and b c become "/a" "b c".
				if(HasAdministratorRights())
				{ 
					ProcessHelper.RunAsDesktopUser(talnerenApp, string.Empty);
				}
				else
				{
					Process.Start(new ProcessStartInfo()
					{
						WorkingDirectory = Environment.CurrentDirectory,
						FileName = talnerenApp,
						Arguments = String.Join(" ", args.Select(arg => "\"" + arg + "\""))
                    });
				}
			}
			else
			{
				AppUpdater.LogInfo(Resources.ExeName + " was not found");
				MessageBox.Show(Resources.InfoMsg_ExitOnError, Resources.InfoMsg_ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
		}

		/// <param name="args">Argument used to launch program</param>
		/// <returns>Is success?</returns>
		static private bool TryRelaunchIfNotAdmin(string[] args)
		{
			AppUpdater.LogInfo("Trying restart as admin");

			// Already elevated: returns true at once without relaunching.
			if (!HasAdministratorRights())
			{
				var processStartInfo = new System.Diagnostics.ProcessStartInfo();
				// The runas verb only takes effect through the shell, hence UseShellExecute;
				// Windows then shows the elevation prompt.
				processStartInfo.UseShellExecute = true;
				processStartInfo.WorkingDirectory = Environment.CurrentDirectory;
				processStartInfo.FileName = Assembly.GetEntryAssembly().CodeBase;
				processStartInfo.Arguments = String.Join(" ", args.Select(arg => "\"" + arg + "\""));
				processStartInfo.Verb = "runas";
				
				try
				{
					System.Diagnostics.Process.Start(processStartInfo);
					// A successful start ends this process, so true is returned only in the
					// already-elevated case.
					Environment.Exit(0);
				}
				catch (Exception exc)
				{
					// Start throws when elevation is refused or fails, and false lets the caller
					// ask the user what to do.
					AppUpdater.LogError("This program must be run as an administrator!" + exc.ToString());

					return false;
				}
			}

			return true;
		}

		static private bool HasAdministratorRights()
		{
			// Tests the current token for the built-in Administrators role; under UAC a
			// non-elevated process of an administrator reports false.
			WindowsIdentity identity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(identity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		static private void PerformUpdate(string[] args)
		{
			bool needExit = false;

			// Runs first, so an updater started outside the registered install folder throws here
			// and updates nothing.
			CheckRunningFromUnknownPlace();

			// A running main application blocks updating, and needExit then ends the process
			// before Main can launch it again.
			if (AppInstaller.IsTalneren16Running())
			{
				MessageBox.Show("Запущен " + Resources.ApplicationName + ". Автоматическое обновление невозможно.\n" +
							"Завершите приложение и повторите попытку.", "Обновление " + Resources.ApplicationName, MessageBoxButtons.OK);
				AppUpdater.LogError("Talneren process is already running");
				needExit = true;
			}
			else
			{
				if (!AppUpdater.Update(args))
				{
					AppUpdater.LogInfo("An update has been canceled");
				}

				// After a flagged self update, missing registry keys call for an elevated restart
				// with /endsession appended to the arguments.
				if (AppUpdater.selfupdate_trigger)
				{
					if (!RegistryEditor.KeysExist())
					{
						var filteredArgs = args.Concat(new string[] { "/endsession" }).ToArray();

						while (!TryRelaunchIfNotAdmin(filteredArgs))
						{
							if (MessageBox.Show(
										"Некоторые компоненты обновления не будут установлены, так как для" +
											" их установки необходимы права администратора.\nПродолжить ?",
										"Внимание", MessageBoxButtons.YesNo) != DialogResult.No)
							{
								break;
							}
						}
					}


					// Reached when no elevation was needed or the user chose to go on without it.
					// needExit then ends the process, so LaunchTalneren in Main never follows a
					// self update.
					AppUpdater.InitiateSelfUpdate(args);

					AppUpdater.LogInfo("Selfupdate completed");

					needExit = true;
				}
            }

			if (needExit)
			{
				Environment.Exit(0);
			}
		}

		// если мы запускаемся не из той директории что в реестре то спрашиваем у пользователя что делать далее
		// если соглашется то запускаем другу копию, если нет - выходим нафиг !! ибо странно
		static private void CheckRunningFromUnknownPlace()
		{
			string dir;
			// Appending a separator before GetDirectoryName strips any trailing backslash:
			// C:\Apps\Rex becomes C:\Apps\Rex\ and then C:\Apps\Rex, the form
			// Application.StartupPath uses. For a drive root such as C:\, GetDirectoryName returns
			// null, so the root with one backslash is used.
			dir = Path.GetDirectoryName(RegistryEditor.BrisaRexInstallLocation() + "\\");
			if (dir == null)
				dir = RegistryEditor.BrisaRexInstallLocation().TrimEnd('\\') + "\\";

			if (String.Compare(dir, Application.StartupPath, StringComparison.CurrentCultureIgnoreCase) != 0)
			{
				var result = MessageBox.Show("BrisaRex уже установлен на этом компьютере.\nХотите запустить BrisaRex из:\n" + dir,
											 Resources.InfoMsg_ProgramName,
											 MessageBoxButtons.YesNo,
											 MessageBoxIcon.Question);

				if (result == DialogResult.Yes)
				{
					Process.Start(Path.Combine(dir, ProgramInfo.ExecutableName()));
				}

				// Thrown whether or not the other copy was started; Main does not catch it, so it
				// reaches the UnhandledException handler and this run updates nothing.
				throw new Exception("The updater was opened from an unknown location");
			}
		}

		// перечитываем из инсталяционного пакета конфигурационный файл для старта самого где надо
		// для повторного запуска после установки !
		static private void PerformInstallation()
		{
			// Needs the .NET 3.5 key or either version 4 key; without them the install dialog is
			// never shown.
			if(!DotNetChecker.IsDotNetRequiredVersionInstalled())
			{
				MessageBox.Show(@"Для продолжения требуется .NET Framework 3.5");
                return;
            }

			DialogResult result = DialogResult.None;
			
			using (DlgInstall dlg = new DlgInstall())
			{
				result = dlg.ShowDialog();
			}

			// Success and the restart request come from AppInstaller's flags set while the dialog
			// ran; the dialog result only picks which log line is written otherwise.
			if (AppInstaller.IsInstalledSuccessful)
			{
				if (AppInstaller.IsAppStartRequested)
				{
					RestartAfterInstallation();
				}
				else
				{
					AppUpdater.LogInfo("BrisaRex exiting...");
				}
			}
			else
			{
				if (result != DialogResult.OK)
					AppUpdater.LogInfo("Installation FAILED. BrisaRex exiting...");
				else
					AppUpdater.LogInfo("Installation Canceled. BrisaRex exiting...");
			}
		}

		static private void RestartAfterInstallation()
		{
			// Starts the installed copy from UpdaterConfiguration.AppPath, with that folder as
			// working directory, not from where this copy runs.
			var brisaRexApp = Path.Combine(UpdaterConfiguration.AppPath, ProgramInfo.ExecutableName());

			AppUpdater.LogInfo("Staring TorbetraAdminConsole: " + brisaRexApp);

			if (File.Exists(brisaRexApp))
			{
				System.Diagnostics.ProcessStartInfo processInfo = new ProcessStartInfo();
				processInfo.FileName = brisaRexApp;
				processInfo.UseShellExecute = true;
				processInfo.WorkingDirectory = UpdaterConfiguration.AppPath;

				Process.Start(processInfo);
			}
			else
			{
				AppUpdater.LogInfo("File was not found");
				MessageBox.Show(Resources.InfoMsg_ExitOnError, Resources.InfoMsg_ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
		}

		static private void KillTalnerenProcess()
		{
			AppUpdater.LogInfo("Stopping talneren");
			try
			{
				// Process names carry no extension, so .exe is removed from Resources.ExeName
				// before matching.
				ProcessKiller.KillAllProcessesByName(Resources.ExeName.Replace(".exe", ""));
			}
			catch (Exception e)
			{
				AppUpdater.LogError(string.Format("Unable to kill {0} process: {1}", Resources.ExeName.Replace(".exe", ""), e.Message));
				AppUpdater.LogInfo("BrisaRex exiting");
				// Rethrown so Main's catch logs it and returns before uninstall or update.
				throw e;
			}
		}

		static private void WaitForTalnerenProcessShutdown()
		{
			AppUpdater.LogInfo(string.Format("Waiting for {0} to terminate", Resources.ApplicationName));
			try
			{
				ProcessKiller.WaitAllProcForExit(Resources.ExeName.Replace(".exe", ""));
			}
			catch (Exception e)
			{
				AppUpdater.LogError(string.Format("Unable to wait for {0} process: {1}", Resources.ExeName.Replace(".exe", ""), e.Message));
				AppUpdater.LogInfo("BrisaRex exiting");
				throw e;
			}
		}


		static private void WaitUntilProcessIdEnds()
		{
			try
			{
				int pid;
				if (Int32.TryParse(CLIParser.WaitPidForExit, out pid))
					ProcessKiller.WaitProcForExit(pid);
				else
				{
					AppUpdater.LogError(String.Format("Unable to wait for PID = {0}. Unable to parse PID.", CLIParser.WaitPidForExit));
					AppUpdater.LogInfo("BrisaRex exiting");
				}
			}
			catch (Exception e)
			{
				AppUpdater.LogError(string.Format("Unable to wait for PID = {0}. Error: {1}", CLIParser.WaitPidForExit, e.Message));
				AppUpdater.LogInfo("BrisaRex exiting");
				throw e;
			}
		}

		static private void TalnerenUnhandledExceptionHandler(Object sender, UnhandledExceptionEventArgs e)
		{
			// Only displays the exception object; the runtime still terminates the process after
			// an unhandled exception.
			MessageBox.Show("UnhandledException " + e.ExceptionObject);
		}
	}
}
