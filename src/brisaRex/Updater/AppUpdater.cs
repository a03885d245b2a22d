/*
 * Runs the updater app and prepares module updates. Update first handles a pending self update: a
 * copy started under a "_new.exe" name copies itself over the original executable, restarts the
 * original without the self update argument and exits. Otherwise it removes any leftover temporary
 * copy and shows the update dialog against either the local path or the server URL.
 * InitiateSelfUpdate starts that copy with " /selfupdate" appended to the current arguments.
 * ProcessPreinstallAction downloads an XML list and deletes the files and directories whose module
 * version matches the listed conditions. Logging goes through one static logger that does nothing
 * until CreateLogger is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

using ICSharpCode.SharpZipLib.Zip;



namespace brisaRex.Updater
{
	/// <summary>
	/// Application updater class with core update methods
	/// </summary>
	public static class AppUpdater
	{
		/// <summary>
		/// Boolean variable for storing self updater app initiation trigger
		/// </summary>
		public static bool selfupdate_trigger = false;




		/// <summary>
		/// Run updater app
		/// </summary>
		/// <param name="args">String array of arguments</param>
		/// <returns>True if the update dialog ended with OK; a completed self update restarts the original executable and exits</returns>
		public static bool Update(string[] args)
		{
			// Points the uninstall list at the install location read from the registry before
			// either branch runs.
			Utilities.UninstallList.Filename = string.Format("{0}\\{1}", Utilities.RegistryEditor.BrisaRexInstallLocation(), Properties.Resources.Builtin_UninstallFilename);

			if(Utilities.CLIParser.SelfUpdateEnabled)
			{
				try
				{
					// On success OverwriteExecutable ends the process itself. A false result or a
					// caught exception falls through to the regular update below.
					if(OverwriteExecutable(args))
					{
						return true;
					}
				}
				catch(Exception exc)
				{
					LogError("Self update failed: " + exc.Message);
				}
			}

			// Clears a leftover temporary copy, and any process still running it, from an earlier
			// self update.
			DeleteTempExecutable();

			LogInfo("Updating Modules");

			Utilities.NetworkTester.ResetGlobalProxyToSavedSettings();

			string server = Utilities.CLIParser.localupdate_mode ? UpdaterConfiguration.settings.LocalUpdatePath : UpdaterConfiguration.settings.ServerUpdaterUrl;
			using(DlgUpdate updaterProgressForm = new DlgUpdate(server))
			{
				// Only OK counts as success. Any other dialog result, such as Cancel, returns
				// false.
				if(updaterProgressForm.ShowDialog() == DialogResult.OK)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}


		/// <summary>
		/// Gets path with current C&amp;M repository files stored on server
		/// </summary>
		public static string CurrentVersionPath
		{
			get
			{
				// dev_mode is checked before testing mode, so "_development" is returned when both
				// are set.
				if(Utilities.CLIParser.dev_mode)
				{
					return "_development";
				}
				else if(Utilities.CLIParser.TestingModeEnabled)
				{
					return "_testing";
				}
				return "_current";
			}
		}

		/// <summary>
		/// Gets default path with current C&amp;M repository files stored on server (To be used only with self-update)
		/// </summary>
		public static string DefaultVersionPath
		{
			get
			{
				return "_current";
			}
		}

		/// <summary>
		/// Starts self updater app update procedure if new updater binary is found
		/// </summary>
		/// <param name="args">String array of arguments</param>
		/// <returns>Exit code (0 - self update started, 1 - failed)</returns>
		public static int InitiateSelfUpdate(string[] args)
		{
			LogInfo("Self update triggered");
			string tempUpdater = Path.Combine(UpdaterConfiguration.AppPath, Utilities.ProgramInfo.ExecutableName() + "_new.exe");

			if(File.Exists(tempUpdater))
			{
				LogInfo("Initiating self update");
				// Each argument is wrapped in double quotes and joined with spaces, and "
				// /selfupdate" is appended after them.
				System.Diagnostics.Process.Start(tempUpdater, string.Join(" ", args.Select(arg => "\"" + arg + "\"")) + " /selfupdate");
				LogInfo("Self update Initiated. Now Exiting...");
				return 0;
			}
			else
			{
				LogError("Unable to update updater app");
				MessageBox.Show("Unable to update updater app", Properties.Resources.InfoMsg_ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
		}


		/// <summary>
		/// Overwrite updater app executable if needed, then start it with the other arguments and exit
		/// </summary>
		/// <param name="args">String array of arguments</param>
		/// <returns>False if this is not a self update call</returns>
		private static bool OverwriteExecutable(string[] args)
		{
			LogInfo("Running in self update mode");
			string originalName = Utilities.ProgramInfo.ProcessFileName();

			// The suffix check is case-insensitive because the name is upper-cased first. A self
			// update flag without the "_new.exe" name returns false.
			if(Utilities.CLIParser.SelfUpdateEnabled && originalName.ToUpper().EndsWith("_NEW.EXE"))
			{
				string currentExecutable = Path.GetFileNameWithoutExtension(originalName).ToUpper();
				Utilities.ProcessKiller.KillAllProcessesByName(currentExecutable.Remove(currentExecutable.LastIndexOf(".EXE_NEW")));
				string originalExecutable = originalName.Remove(originalName.ToUpper().LastIndexOf("_NEW.EXE"));

				// The matching processes are killed before this copy so that a running original
				// does not block the overwrite.
				File.Copy(originalName, originalExecutable, true);

				string updaterVersionFile = Path.Combine(UpdaterConfiguration.AppPath, Utilities.ProgramInfo.ExecutableName() + "_new.version.txt");
				if(File.Exists(updaterVersionFile))
				{
					// The first line is the text to write and the second is a file name relative
					// to AppPath. The source file is then deleted so the version is written only
					// once.
					string[] versions = File.ReadAllLines(updaterVersionFile);
					File.WriteAllText(Path.Combine(UpdaterConfiguration.AppPath, versions[1]), versions[0]);
					File.Delete(updaterVersionFile);
				}

				string argsString = "";
				foreach(string arg in args)
				{
					// Arguments ending in "SELFUPDATE", in any case, are dropped so the restarted
					// original runs a regular update. The rest are quoted, and each is followed by
					// a space.
					if(!arg.ToUpper().EndsWith("SELFUPDATE")) { argsString += "\"" + arg + "\" "; }
				}
				System.Diagnostics.Process.Start(originalExecutable, argsString);
				LogInfo("Self update completed. Exiting...");
				// Terminates the process here, so control never returns to Update on this path.
				Environment.Exit(0);
				return true;
			}
			else
			{
				LogInfo("Wrong call to self update.");
				return false;
			}
		}

		/// <summary>
		/// Deletes self update temporary executable from temporary directory
		/// </summary>
		private static void DeleteTempExecutable()
		{
			LogInfo("Running in regular mode.");

			// Matches the process name of a temporary copy, as traced in OverwriteExecutable, e.g.
			// "upd.EXE_NEW".
			Utilities.ProcessKiller.KillAllProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".EXE_NEW");
			string tempFile = Utilities.ProgramInfo.ProcessFileName() + "_new.exe";

			if(File.Exists(tempFile))
			{
				File.Delete(tempFile);
			}
		}

		/// <summary>
		/// Any one matching attribute is enough, and an element without these attributes never
		/// needs action. Example: for target 2.1 with before="2.0" and after="1.5", the after test
		/// alone makes the result true.
		/// </summary>
		private static bool IsActionRequired(XElement file, Version targetVersion)
		{
			int actionRequired = 0;

			XAttribute att;

			att = file.Attribute("thisversion");
			actionRequired |= (att != null && targetVersion == new Version(att.Value)) ? 1 : 0;

			att = file.Attribute("before");
			actionRequired |= (att != null && targetVersion < new Version(att.Value)) ? 1 : 0;

			att = file.Attribute("after");
			actionRequired |= (att != null && targetVersion > new Version(att.Value)) ? 1 : 0;

			return actionRequired != 0;
		}

		/// <summary>
		/// versions maps module names to the target versions checked against each XML element.
		/// </summary>
		public static void ProcessPreinstallAction(Dictionary<string, Version> versions)
		{
			Uri uri = new Uri(Properties.Resources.Builtin_PreinstallXmlUrl);
			using(System.Net.WebClient client = new System.Net.WebClient())
			{
				// The no-cache headers ask HTTP caches for a fresh copy of the list instead of a
				// stored one.
				client.Proxy = System.Net.WebRequest.DefaultWebProxy;
				client.Headers.Add("pragma", "no-cache");
				client.Headers.Add("cache-control", "no-cache");

				XDocument doc = new XDocument();

				try
				{
					using(Stream stream = client.OpenRead(uri))
					using(XmlReader reader = XmlReader.Create(stream))
					{
						doc = XDocument.Load(reader);
					}
				}
				catch(System.Net.WebException exc)
				{
					LogError("Preinstall. Connection error: " + exc.Message);
					// Any load failure is logged and returns before anything is deleted.
					return;
				}
				catch(XmlException exc)
				{
					LogError("Preinstall. Error in XML file: " + exc.Message);
					return;
				}
				catch(Exception exc)
				{
					LogError("Preinstall. Unexpected error: " + exc);
					return;
				}

				Version tgtVer;

				// The queries are evaluated lazily inside the loops below. Elements are skipped
				// when they have no module attribute or when their module is missing from
				// versions.
				var removeFiles = from file in doc.Root.Elements("removefile")
								  where file.Attribute("module") != null && versions.TryGetValue(file.Attribute("module").Value, out tgtVer) && IsActionRequired(file, tgtVer)
								  select file;

				var removeDirs = from file in doc.Root.Elements("removedir")
								 where file.Attribute("module") != null && versions.TryGetValue(file.Attribute("module").Value, out tgtVer) && IsActionRequired(file, tgtVer)
								 select file;

				// Each element has its own try, so one failed deletion is logged and the rest
				// still run. Files are processed before directories.
				foreach(var file in removeFiles)
				{
					try
					{
						var name = file.Attribute("name");
						if(name != null)
						{
							string fileName = name.Value;

							LogFileInfo(string.Format("Preinstall. Removing file {0}", fileName));
							if(File.Exists(fileName))
							{
								File.Delete(fileName);
							}
						}
					}
					catch(Exception exc)
					{
						LogError(string.Format("Preinstall. Error: {0}", exc.Message));
					}
				}
				foreach(var file in removeDirs)
				{
					try
					{
						var name = file.Attribute("name");
						if(name != null)
						{

							var recursiveAttr = file.Attribute("recursive");
							// recursive is true only when the attribute equals "true", ignoring
							// case.
							bool recursive = recursiveAttr != null ? string.Compare(recursiveAttr.Value, "true", true) == 0 : false;

							string dirName = name.Value;
							LogFileInfo(string.Format("Preinstall. Removing directory {0}, recursive = {1}", dirName, recursive));
							if(Directory.Exists(dirName))
							{
								// A non-recursive delete is tried only when the directory holds no
								// files. Subdirectories still make Directory.Delete throw, and
								// that error is logged below.
								if(recursive || Directory.GetFiles(dirName).Length == 0)
								{
									Directory.Delete(dirName, recursive);
								}
							}
						}
					}
					catch(Exception exc)
					{
						LogError(string.Format("Preinstall. Error: {0}", exc.Message));
					}
				}
			}
		}

		/// <summary>
		/// Moves each module folder from %TEMP%\Update_&lt;module&gt;\&lt;module&gt; into a fresh
		/// random temp directory and zips that directory recursively into destpackage. The temp
		/// directory is then deleted, so the module folders are gone afterwards.
		/// </summary>
		public static void BuildLocalUpdateZipFile(string destpackage)
		{
			string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(tempDir);
			foreach(string moduleName in GetModulesNames())
			{
				Directory.Move(Path.Combine(Path.Combine(Path.GetTempPath(), string.Format("Update_{0}", moduleName)), moduleName), Path.Combine(tempDir, moduleName));
			}
			FastZip zipper = new FastZip();
			zipper.CreateZip(destpackage, tempDir, true, null);
			Directory.Delete(tempDir, true);
		}

		public static void LogError(object msg)
		{
			logger?.Log(Utilities.LogType.ERROR, msg);
		}

		public static void LogWarning(object msg)
		{
			logger?.Log(Utilities.LogType.WARNING, msg);
		}

		public static void LogInfo(object msg)
		{
			logger?.Log(Utilities.LogType.INFO, msg);
		}

		public static void LogFileInfo(object msg)
		{
			logger?.Log(Utilities.LogType.FILEINFO, msg);
		}

		public static void LogDebug(object msg)
		{
			logger?.Log(Utilities.LogType.DEBUG, msg);
		}

		public static void CreateLogger(bool clear)
		{
			// The log file is named after the assembly with ".log" appended, and clear is passed
			// through to the file logger.
			logger = new Utilities.FileLogger(
				System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".log",
				clear);
		}

		public static List<string> GetModulesNames()
		{
			// Fixed module list used by BuildLocalUpdateZipFile.
			return new List<string> { "talneren16", "updater16" };
		}

		/// <summary>
		/// Stays null until CreateLogger runs, so the Log methods do nothing before then.
		/// </summary>
		static Utilities.Logger logger;
	}
}
