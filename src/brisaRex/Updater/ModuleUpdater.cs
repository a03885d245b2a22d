/*
 * Checks whether a named module has a different version available and, if so, brings the installed
 * files up to that version. The source is either an update server reached over HTTP or a local
 * storage folder. HasNewerVersion sets targetVersion. HasObsoleteFiles or CreateDownloadList then
 * parses the version's XML catalogue into obsoleteFiles, packages, packagesSize and storeBaseUri.
 * Install uses that state to download and validate the zip packages into a per-module temp folder,
 * extract the listed entries into the application folder and write the new version file. Downloads
 * share one web client, and a one-slot semaphore released by the completion handler lets the
 * caller wait on asynchronous downloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using brisaRex.Utilities;

namespace brisaRex.Updater
{
    /// <summary>
    /// Owns a temp folder, a web client and a semaphore, which Dispose(true) releases.
    /// </summary>
    public class ModuleUpdater : IDisposable
    {
        /// <summary>
        /// Receives byte counts. During a download each call carries the bytes received since the
        /// previous progress event. After a package is extracted, the call carries that package's
        /// file size.
        /// </summary>
        public delegate void ProgressReport(ulong size);

        string moduleName;                  // Module name
        /// <summary>
        /// Entries are upper-cased and use forward slashes, so ExtractFiles can binary-search zip
        /// entry names normalized the same way.
        /// </summary>
        List<string> obsoleteFiles;         // List of obsolete files
        /// <summary>
        /// Holds distinct storage names only, so each package is downloaded once and counted once
        /// in packagesSize.
        /// </summary>
        List<string> packages;              // List of packages
        UInt64 packagesSize;                // Size of downloadable packages
        /// <summary>
        /// Created by the constructor and deleted with its contents by Dispose. Each downloaded
        /// file sits under it at its relative URI.
        /// </summary>
        string tmpdir;                      // Temporary download directory
        /// <summary>
        /// Set from the module element's URL attribute during catalogue parsing. While it is empty,
        /// Install does nothing and DownloadPackages throws.
        /// </summary>
        string storeBaseUri = null;         // Base URI for package storage
        string updateServerUri;             // Update server URI
        /// <summary>
        /// Set by HasNewerVersion or the TargetVersion setter. It forms part of the catalogue and
        /// package paths, so it must be set before any of them are built.
        /// </summary>
        Version targetVersion = null;       // Target version
        private bool disposed = false;      // Cleared?
        private string localStoragePath = null;      // Local storage for updates
        /// <summary>
        /// Set when ExtractFiles writes the updater's own executable as a side copy;
        /// UpdateLocalVersionFile then writes a different version file.
        /// </summary>
        private bool isSelfUpdateRequested;

        private ExtendedWebClient downloader = null;     // Downloader
        private ProgressReport DownloadReport = null;    // Download report
        /// <summary>
        /// Progress events report cumulative bytes, so the last total is kept here and the handler
        /// passes on only the difference.
        /// </summary>
        private Int64 prevReceivedBytes = 0;
        /// <summary>
        /// Initial and maximum count are both 1. DownloadPackages takes it before starting an async
        /// download, and the completion handler gives it back, so a second WaitOne blocks until the
        /// download ends.
        /// </summary>
        private Semaphore downloadLock;

        #region Constructors & Destructors
        /// <summary>
        /// Interprets srvr as a folder path when isLocalStorage is true, otherwise as the server
        /// base URI; exactly one of localStoragePath and updateServerUri is left non-null. An empty
        /// module name throws before any state is set.
        /// </summary>
        public ModuleUpdater(string mname, string srvr, bool isLocalStorage)
        {
            if (string.IsNullOrEmpty(mname))
                throw new Exception("Module name is empty");
            moduleName = mname;
            obsoleteFiles = new List<string>();
            packages = new List<string>();
            packagesSize = 0;
            if (isLocalStorage)
            {
                updateServerUri = null;
                localStoragePath = srvr;
            }
            else
            {
                updateServerUri = srvr;
                localStoragePath = null;
            }
            // For module "Core" this gives "<temp path>/Update_Core", so different modules do not
            // share downloads.
            tmpdir = Path.Combine(Path.GetTempPath(), "Update_" + moduleName);
            if (!Directory.Exists(tmpdir))
                Directory.CreateDirectory(tmpdir);

            // Each download reuses this one client and its event handlers, so only one transfer
            // may run at a time, which downloadLock enforces.
            downloader = new ExtendedWebClient();

            // Add no-cache headers.
            // This is because HTTP-Proxy can result in using an outdated version of version.txt file
            downloader.Headers.Add("pragma", "no-cache");
            downloader.Headers.Add("cache-control", "no-cache");
            // Requests go through the system default proxy, the case the no-cache headers above
            // are meant for.
            downloader.Proxy = WebRequest.DefaultWebProxy;
            downloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler(downloader_DownloadProgressChanged);
            downloader.DownloadFileCompleted += new AsyncCompletedEventHandler(downloader_DownloadFileCompleted);

            downloadLock = new Semaphore(1, 1);
        }

        /// <summary>
        /// Passes false, so only the disposed flag is set. The temp folder, web client and
        /// semaphore are left alone.
        /// </summary>
        ~ModuleUpdater()   // destructor
        {
            Dispose(false);
        }

        /// <summary>
        /// Suppressing finalization after cleanup stops the finalizer from running Dispose(false)
        /// later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Delete temporary directory
                    if (Directory.Exists(tmpdir))
                        Directory.Delete(tmpdir, true);
                    downloader.Dispose();
                    downloadLock.Close();
                }
                // Set in both paths, so any later Dispose call does nothing.
                disposed = true;
            }
        }
        #endregion

        #region Properties

        public string ModuleName
        {
            get
            {
                return moduleName;
            }
        }

        /// <summary>
        /// Sum of the storagesize attributes of the distinct packages. It stays 0 until a catalogue
        /// has been parsed.
        /// </summary>
        public UInt64 DownloadSize
        {
            get
            {
                return packagesSize;
            }
        }
        #endregion

        #region Public interfaces
        public bool HasNewerVersion()
        {
            Version serverVersion;
            serverVersion = string.IsNullOrEmpty(localStoragePath) ? ServerVersion : LocalUpdateVersion;
            if (serverVersion != LocalVersion)
            {
                targetVersion = serverVersion;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Downloads "&lt;module&gt;/&lt;CurrentVersionPath&gt;/&lt;module&gt;.version.txt" from
        /// the update server into tmpdir and parses its text as a Version. DownloadFile either
        /// returns true or throws. A false result can therefore only come from the testing-mode
        /// filter, and outside testing mode the exception reaches the caller.
        /// </summary>
        public Version ServerVersion
        {
            get
            {
                string verFile;
                // Download current version for specified module
                verFile = string.Format("{0}/{1}/{0}.version.txt", moduleName,AppUpdater.CurrentVersionPath);
                bool downloaded;
                try
                {
                    downloaded = DownloadFile(updateServerUri, verFile);
                }
                catch (Exception) when (CLIParser.TestingModeEnabled)
                {
                    // DownloadFile throws on failure; testing mode then falls back to the default path.
                    downloaded = false;
                }
                // In testing mode a failed download of the current-path file is followed by a
                // second attempt under DefaultVersionPath. If that attempt throws, the exception
                // propagates.
                if (!downloaded)
                    if (CLIParser.TestingModeEnabled)
                    {
                        verFile = string.Format("{0}/{1}/{0}.version.txt", moduleName, AppUpdater.DefaultVersionPath);
                        DownloadFile(updateServerUri, verFile);
                    }
                // The download was saved under tmpdir at its relative path, so the same relative
                // path locates it.
                verFile = Path.Combine(tmpdir, verFile);
                return new Version(File.ReadAllText(verFile));
            }
        }

        /// <summary>
        /// Reads the version file from the local storage folder under DefaultVersionPath, not
        /// CurrentVersionPath. A missing file or unparsable text throws.
        /// </summary>
        public Version LocalUpdateVersion
        {
            get
            {
                string verFile;
                // Get current version for specified module from checked out Update from local storage
                verFile = string.Format("{0}/{1}/{0}.version.txt", moduleName, AppUpdater.DefaultVersionPath);
                verFile = Path.Combine(localStoragePath, verFile);
                return new Version(File.ReadAllText(verFile));
            }
        }

        public Version LocalVersion
        {
            get
            {
                string verFile;
                // Get local version for specified module
                verFile = Path.Combine(UpdaterConfiguration.AppPath, moduleName + ".version.txt");
                return new Version(File.Exists(verFile) ? File.ReadAllText(verFile) : "0.0.0.0");
            }
        }

        public Version TargetVersion
        {
            get
            {
                if(targetVersion == null)
                    return new Version("0.0.0.0");
                return targetVersion;
            }
            set
            {
                targetVersion = value;
            }
        }

        private string GetXMLFileName()
        {
            string xmlFile = null;
            // Get catalogue from remote server or local storage
            if (string.IsNullOrEmpty(localStoragePath))
            {
                // Get obsolete file catalogue from remote storage
                xmlFile = string.Format("{0}/{1}/{0}.xml", moduleName, targetVersion);
                DownloadFile(updateServerUri, xmlFile);
                AppUpdater.LogFileInfo("Successful download: " + xmlFile);
                xmlFile = Path.Combine(tmpdir, xmlFile);

            }
            else
            {
                // Use obsolete file catalogue from local storage
                xmlFile = string.Format("{0}/{1}/{0}.xml", moduleName, targetVersion);
                xmlFile = Path.Combine(localStoragePath, xmlFile);
            }
            return xmlFile;
        }

        /// <summary>
        /// Reads the catalogue, checks that the module element's name (case-insensitive) and
        /// version match this updater and TargetVersion, and records the store URL. It then
        /// compares each listed file's MD5 with the installed copy, queueing missing or differing
        /// files and their packages. Lists are not cleared between calls, so the returned count is
        /// the total accumulated in obsoleteFiles.
        /// </summary>
        public int HasObsoleteFiles()
        {
            string xmlFile = GetXMLFileName();
        // Read, parse and filter module info xml
            try
            {
                using (XmlReader reader = XmlReader.Create(xmlFile))
                {
                    while (reader.Read())
                    {
                        // xml-file entry for file point
                        if (reader.IsStartElement() && reader.Name == "module")
                        {
                            // Get file entry type
                            string mname = reader.GetAttribute("name");
                            // A missing or malformed version attribute makes the Version
                            // constructor throw, which the outer catch reports.
                            Version mver = new Version(reader.GetAttribute("version"));
                            string muri = reader.GetAttribute("URL");

                            if (moduleName.ToUpper() != mname.ToUpper())
                            {
                                string exMessage = string.Format("{0}got \"{1}\"expected \"{2}\"", Properties.Resources.ExMsg_NameMismatch, mname, moduleName);
                                AppUpdater.LogError(exMessage);
                                throw new Exception(exMessage);
                            }
                            if (mver != TargetVersion)
                            {
                                string exMessage = string.Format("{0}: got \"{1}\", expected \"{2}\"", Properties.Resources.ExMsg_VersionMismatch, mver, TargetVersion);
                                AppUpdater.LogError(exMessage);
                                throw new Exception(exMessage);
                            }
                            storeBaseUri = muri;
                            // The inner loop below reads every remaining node, not just the
                            // module's children. Every later file element is therefore taken, and
                            // the outer loop ends once it returns.
                            reader.MoveToContent();
                            // iterate each file entry on xml module's file
                            while (reader.Read())
                            {
                                // Only self-closing file elements are taken; a file element with
                                // content or a separate end tag is skipped.
                                if (reader.IsEmptyElement && reader.Name == "file")
                                {
                                    // Get file properties
                                    string fname = reader.GetAttribute("name");
                                    string fmd5 = reader.GetAttribute("md5");
                                    string sname = reader.GetAttribute("storage");
                                    string ssize = reader.GetAttribute("storagesize");

                                    // If file is obsolete add to filelist
                                    bool hasHash = false;
                                    // Catalogue names are relative to the application folder; a
                                    // file that is not there keeps hasHash false and is queued.
                                    string fullFileName = Path.Combine(UpdaterConfiguration.AppPath, fname);
                                    if (File.Exists(fullFileName))
                                        try
                                        {
                                            hasHash = FileHasher.VerifyMd5Hash(fullFileName, fmd5);
                                        }
                                        catch (FileNotFoundException)
                                        {
                                            MessageBox.Show(fname, "Файл не существует", MessageBoxButtons.OK);
                                        }
                                        catch (DirectoryNotFoundException)
                                        {
                                            MessageBox.Show(fname, "Путь к файлу не существует", MessageBoxButtons.OK);
                                        }
                                    // A file is queued only when its hash did not match and both
                                    // its name and storage attributes exist. For three queued
                                    // files all in "a.zip" with storagesize 1000, packages gains
                                    // "a.zip" once and packagesSize grows by 1000 once.
                                    if (!hasHash && fname != null && sname != null)
                                    {
                                        obsoleteFiles.Add(fname.ToUpper().Replace('\\', '/'));
                                        if (!packages.Contains(sname))
                                        {
                                            packages.Add(sname);
                                            // Convert.ToUInt64 returns 0 for a null string, so a
                                            // missing storagesize adds nothing; non-numeric text
                                            // throws.
                                            packagesSize += Convert.ToUInt64(ssize);
                                        }
                                    }
                                    if(hasHash)
                                                AppUpdater.LogFileInfo("MD5 Verification passed for " + fname);
                                    else
                                                 AppUpdater.LogFileInfo(string.Format("MD5 Verification FAILED for {0}, MD5= {1}", fname, fmd5.ToUpper()));
                                }
                            }
                        }
                    }//while (reader.Read())
                }//using (XmlReader reader = XmlReader.Create(xmlFile))
            } //try
            catch (Exception e)
            {
                // Shows the error with its message to the user, then rethrows so the caller still
                // sees the failure.
                MessageBox.Show("Обратитесь к разработчику. Код UPD001\n" + e.Message, "Ошибка", MessageBoxButtons.OK);
                throw;
            }
            
            return obsoleteFiles.Count;
        }
        /// <summary>
        /// Path.Combine returns the second argument when it is rooted, so a rooted path is used as
        /// given rather than under tmpdir. FileInfo.Length throws if the file does not exist.
        /// </summary>
        private long FileSize(string relativeUri)
        {
            FileInfo fInfo = new FileInfo(Path.Combine(tmpdir, relativeUri));
            return fInfo.Length;
        }

        /// <summary>
        /// Resolves an archive entry name against the application folder, or the current directory
        /// when none is configured, and checks that the result stays inside it. The trailing
        /// separator keeps "C:\App" from matching "C:\AppOld\x". An entry such as "../x.dll"
        /// resolves outside and returns false. The comparison ignores case.
        /// </summary>
        private static bool IsWithinAppPath(string entryName)
        {
            string appPath = UpdaterConfiguration.AppPath;
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(appPath) ? "." : appPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(basePath, entryName));
            return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns cumulative totals into increments: events at 4096 and then 10240 bytes report 4096
        /// and then 6144. DownloadReport is assigned by DownloadPackages, the path that starts
        /// asynchronous downloads.
        /// </summary>
        void downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadReport((UInt64)(e.BytesReceived - prevReceivedBytes));
            prevReceivedBytes = e.BytesReceived;
        }
        /// <summary>
        /// Runs on every outcome (cancelled, failed or succeeded), so the semaphore is always
        /// released and the waiting DownloadPackages call resumes. A failed transfer is only logged
        /// here; the archive test afterwards detects it.
        /// </summary>
        private void downloader_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
                AppUpdater.LogFileInfo("Download canceled");
            else if (e.Error != null)
            {
                AppUpdater.LogError("Download failed:: " + e.Error.Message);
            }
            else
                AppUpdater.LogFileInfo("Download successful ");
            downloadLock.Release();
            prevReceivedBytes = 0;
        }

        /// <summary>
        /// Synchronous download into tmpdir at the same relative path. Any existing copy is deleted
        /// first, so a stale file is never read back. It returns true on success; on failure it
        /// logs and rethrows, so it never returns false.
        /// </summary>
        private bool DownloadFile(string baseUri, string relativeUri)
        {
            string downloadFilename = Path.Combine(tmpdir, relativeUri);
            string downloadPath = Path.GetDirectoryName(downloadFilename);
            if (!Directory.Exists(downloadPath))
                Directory.CreateDirectory(downloadPath);
            if (File.Exists(downloadFilename))
                File.Delete(downloadFilename);

            if (!baseUri.EndsWith("/"))
                baseUri += "/";
            Uri downloadUri;
            // When base plus relative part is not an absolute URI, for example a relative folder
            // such as "updates/", the address is built under Application.StartupPath instead. Uri
            // treats that Windows path as a file location.
            if (!Uri.TryCreate(baseUri + relativeUri, UriKind.Absolute, out downloadUri))
                downloadUri = 
                    new Uri(string.Format("{0}\\{1}{2}", 
                        Application.StartupPath, baseUri, relativeUri));
            AppUpdater.LogFileInfo("Attempting download: " + downloadUri);

            try
            {
                downloader.DownloadFile(downloadUri, downloadFilename);
            }
            catch (Exception e)
            {
                AppUpdater.LogError(string.Format("Failed while downloading file {0}:{1}", downloadUri, e.Message));
                throw e;
            }
              return true;
        }


        /// <summary>
        /// Same path handling as DownloadFile, but it only starts the transfer and returns at once.
        /// Errors during the transfer arrive through downloader_DownloadFileCompleted rather than
        /// as exceptions here. The caller must already hold downloadLock, because the completion
        /// handler releases it.
        /// </summary>
        private bool DownloadFileAsync(string baseUri, string relativeUri)
        {
            string downloadFilename = Path.Combine(tmpdir, relativeUri);
            string downloadPath = Path.GetDirectoryName(downloadFilename);
            if (!Directory.Exists(downloadPath))
                Directory.CreateDirectory(downloadPath);
            if (File.Exists(downloadFilename))
                File.Delete(downloadFilename);

            if (!baseUri.EndsWith("/"))
                baseUri += "/";
            Uri downloadUri;
            if (!Uri.TryCreate(baseUri + relativeUri, UriKind.Absolute, out downloadUri))
                downloadUri =
                    new Uri(string.Format("{0}\\{1}{2}",
                        Application.StartupPath, baseUri, relativeUri));
            AppUpdater.LogFileInfo("Attempting download: " + downloadUri);

            try
            {
                // Resets the running total so the first progress event of this file is not
                // measured against the previous file's count.
                prevReceivedBytes = 0;
                downloader.DownloadFileAsync(downloadUri, downloadFilename);
            }
            catch (Exception e)
            {
                AppUpdater.LogError(string.Format("Failed while downloading file {0}:{1}", downloadUri, e.Message));
                throw e;
            }
            return true;
        }
        /// <summary>
        /// Parses the catalogue like HasObsoleteFiles but queues every listed file that has a name
        /// and storage attribute, without comparing hashes. The whole module is selected, along
        /// with each of its packages once. It throws on a name or version mismatch after showing
        /// the error.
        /// </summary>
        public void CreateDownloadList()
        {
            string xmlFile = GetXMLFileName();
            // Read, parse and filter module info xml
            try
            {
                using (XmlReader reader = XmlReader.Create(xmlFile))
                {
                    while (reader.Read())
                    {
                        // xml-file entry for file point
                        if (reader.IsStartElement() && reader.Name == "module")
                        {
                            // Get file entry type
                            string mname = reader.GetAttribute("name");
                            Version mver = new Version(reader.GetAttribute("version"));
                            string muri = reader.GetAttribute("URL");

                            if (moduleName.ToUpper() != mname.ToUpper())
                            {
                                string exMessage = string.Format("{0}got \"{1}\"expected \"{2}\"", Properties.Resources.ExMsg_NameMismatch, mname, moduleName);
                                AppUpdater.LogError(exMessage);
                                throw new Exception(exMessage);
                            }
                            if (mver != TargetVersion)
                            {
                                string exMessage = string.Format("{0}: got \"{1}\", expected \"{2}\"", Properties.Resources.ExMsg_VersionMismatch, mver, TargetVersion);
                                AppUpdater.LogError(exMessage);
                                throw new Exception(exMessage);
                            }
                            storeBaseUri = muri;
                            reader.MoveToContent();

                            // iterate each file entry on xml module's file
                            while (reader.Read())
                            {
                                // As in HasObsoleteFiles, only self-closing file elements are
                                // taken.
                                if (reader.IsEmptyElement && reader.Name == "file")
                                {
                                    // Get file properties
                                    string fname = reader.GetAttribute("name");
                                    string sname = reader.GetAttribute("storage");
                                    string ssize = reader.GetAttribute("storagesize");

                                    if (fname != null && sname != null)
                                    {
                                        obsoleteFiles.Add(fname.ToUpper().Replace('\\', '/'));
                                        if (!packages.Contains(sname))
                                        {
                                            packages.Add(sname);
                                            packagesSize += Convert.ToUInt64(ssize);
                                        }
                                    }
                                }
                            }
                        }
                    } //while (reader.Read())
                } //using (XmlReader reader = XmlReader.Create(xmlFile))
            } //try
            catch (Exception e)
            {
                MessageBox.Show("Обратитесь к разработчику. Код UPD001\n" + e.Message, "Ошибка", MessageBoxButtons.OK);
                throw;
            }
        }

        /// <summary>
        /// Downloads every queued package into tmpdir, then moves each into
        /// tmpdir/&lt;module&gt;/&lt;version&gt;/. That is the layout Install reads from a local
        /// storage folder, so tmpdir can later serve as local storage.
        /// </summary>
        public void DownloadEntireModule(ProgressReport Report, PausableBackgroundWorker worker)
        {
            DownloadPackages(Report, worker);
            foreach (string pkgname in packages)
            {
                File.Move(string.Format("{0}/{1}", tmpdir, pkgname),
                          string.Format("{0}/{1}/{2}/{3}",
                             tmpdir, moduleName, targetVersion, pkgname));
            }
        }
        /// <summary>
        /// Downloads each package with up to three attempts and validates it as a zip archive
        /// before moving on. It waits on the worker before each package and returns early if
        /// cancellation is pending. DownloadReport is set first, so progress events reach the
        /// caller's callback.
        /// </summary>
        private void DownloadPackages(ProgressReport Report, PausableBackgroundWorker worker)
        {
            DownloadReport = Report;
            if (string.IsNullOrEmpty(storeBaseUri))
            {
                AppUpdater.LogError(Properties.Resources.ExMsg_UpdateServerIsEmpty);
                throw new Exception(Properties.Resources.ExMsg_UpdateServerIsEmpty);
            }
            foreach (string pkgname in packages)
            {
                worker.WaitOne();
                if (worker.CancellationPending)
                    return;
                // retryCount runs 2, 1, 0, giving three attempts per package.
                for (int retryCount = 2; retryCount >= 0; retryCount--)
                {
                    // Takes the only slot; the completion handler of the download started next
                    // gives it back.
                    downloadLock.WaitOne();
                    DownloadFileAsync(storeBaseUri, pkgname);
                    // Wait until the asynchronous download has completed
                    downloadLock.WaitOne();
                    // Returns the slot so the count is back to 1 for the next attempt or package.
                    downloadLock.Release();

                    try
                    {
                        // TestArchive(false) checks the archive structure without CRC-testing
                        // entry data. An unreadable file can already throw from the ZipFile
                        // constructor, and both cases land in the catch.
                        using (ZipFile zip = new ZipFile(Path.Combine(tmpdir, pkgname)))
                            if (zip.TestArchive(false))
                                break;
                            else
                                throw new ZipException("Archive test failed");
                    }
                    catch (Exception e)
                    {
                        // A failure on the third attempt throws, wrapping the original exception.
                        // On earlier attempts the loop continues to the log line and retries.
                        if (retryCount == 0)
                            throw new Exception(string.Format("Невозможно загрузить файл {0}", pkgname), e);
                    }
                    // Reached only after a failed test, so the first failure logs "Retry count:
                    // 2".
                    AppUpdater.LogFileInfo("File validity test failed. Retry count: " + retryCount);
                }
            }
        }

        /// <summary>
        /// Opens each package from pkgspath and extracts the entries whose normalized names are
        /// queued in obsoleteFiles into the application folder. Entries resolving outside that
        /// folder are skipped. Missing folders are created, and created folders and written files
        /// are recorded in UninstallList. A write failure asks the user to abort, retry or ignore.
        /// After each package, Report gets that archive's size.
        /// </summary>
        private void ExtractFiles(string pkgspath, ProgressReport Report, PausableBackgroundWorker worker)
        {
            //The variable 'some_problem' is used to signal that there were problems writing the file, and the procedure for resetting the file status can be run again (after
            //deleting the file).
            bool some_problem = false;
            // BinarySearch below needs the list sorted with the same comparer it searches with.
            obsoleteFiles.Sort();
            foreach (string pkgname in packages)
            {
                FileSize(Path.Combine(pkgspath, pkgname));
                using (ZipInputStream inputStream = new ZipInputStream(File.OpenRead(string.Format("{0}\\{1}", pkgspath, pkgname))))
                {
                    ZipEntry updEntry;
                    // Имя приложения, полученное из ProgramInfo
                    string updaterExeName = ProgramInfo.ExecutableName();
                    while ((updEntry = inputStream.GetNextEntry()) != null)
                    {
                        if (!IsWithinAppPath(updEntry.Name))
                        {
                            AppUpdater.LogError(string.Format("Skipping entry {0} from {1}: target is outside the application folder", updEntry.Name, pkgname));
                            continue;
                        }
                        string updFile_Folder = Path.GetDirectoryName(updEntry.Name);
                        string updFile_Name = Path.GetFileName(updEntry.Name);
                        string updFile_FullName = "";
                        // For entry "bin\x.dll" this yields "bin\x.dll" and then "bin/x.dll",
                        // which matches the queued "BIN/X.DLL" once upper-cased. A directory entry
                        // such as "bin/" has an empty file name.
                        if (!string.IsNullOrEmpty(updFile_Folder))
                            updFile_FullName = string.Format("{0}\\{1}", updFile_Folder, updFile_Name);
                        else 
                        {
                            updFile_FullName = updFile_Name;
                        }
                        updFile_FullName = updFile_FullName.Replace('\\', '/');
                        if (updFile_Folder.Length > 0)
                        {
                            // No separator is inserted, so the folder lands inside the application
                            // folder only when AppPath ends with one.
                            string folder = UpdaterConfiguration.AppPath + updFile_Folder;
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(UpdaterConfiguration.AppPath + updFile_Folder);
                                
                                folder = updFile_Folder;
                                // Walks from the deepest level upward: for "a/b/c" it records
                                // AppPath+"a/b/c", then "a/b", then "a".
                                do
                                {
                                    UninstallList.Instance.AddItem(UpdaterConfiguration.AppPath + folder);
                                    folder = Path.GetDirectoryName(folder);
                                }
                                while (!string.IsNullOrEmpty(folder));

                            }
                        }

                        // Extracts only queued files; directory entries, whose file name is empty,
                        // are never written.
                        if (obsoleteFiles.BinarySearch(updFile_FullName.ToUpper()) >= 0 && updFile_Name != string.Empty)
                        {
                            string fullUpdFileName = Path.Combine(UpdaterConfiguration.AppPath, updEntry.Name);
                            // The running executable is handled only when it already exists. For
                            // any module other than "Updater16" (case-insensitive) the entry is
                            // skipped. Otherwise the self-update flags are set and the file is
                            // written beside it as "<full name>_new.exe", for example
                            // "Updater.exe_new.exe".
                            if(String.Compare(updFile_Name, updaterExeName, true) == 0 && File.Exists(fullUpdFileName)) {
                                if (String.Compare(moduleName, "Updater16", true) != 0)
                                    continue;
                                isSelfUpdateRequested = AppUpdater.selfupdate_trigger = true;
                                fullUpdFileName += "_new.exe";
                                // The new executable gets a config file copied from "<exe
                                // name>.config" in the application folder. That file is written
                                // first from the lines below if it does not exist, and both files
                                // are recorded in UninstallList.
                                if(!File.Exists(fullUpdFileName + ".config"))
                                {
                                    // Create the application configuration file
                                    string manifest_new_name = Path.Combine(UpdaterConfiguration.AppPath, updaterExeName + ".config");
                                    if (!File.Exists(manifest_new_name))
                                    {
                                        // Lists the v4.0 and v2.0.50727 runtimes with the legacy
                                        // activation and legacy security policy settings.
                                        string[] strs = new string[] {
                                            "<?xml version=\"1.0\"?>",
                                                "<configuration>",
                                                "  <startup useLegacyV2RuntimeActivationPolicy=\"true\">",
                                                "    <supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.0\"/>",
                                                "    <supportedRuntime version=\"v2.0.50727\"/>",
                                                "  </startup>",
                                                "  <runtime>",
                                                "    <NetFx40_LegacySecurityPolicy enabled=\"true\"/>",
                                                "  </runtime>",
                                                "</configuration>"
                                        };
                                        File.WriteAllLines(manifest_new_name, strs);
                                        UninstallList.Instance.AddItem(manifest_new_name);
                                    }
                                    // copy temp file
                                    File.Copy(manifest_new_name, fullUpdFileName + ".config");
                                    UninstallList.Instance.AddItem(fullUpdFileName + ".config");
                                }
                            }
                            AppUpdater.LogFileInfo(string.Format("Extracting from: {0}\\{1} to {2}", pkgspath, pkgname, fullUpdFileName));
                            // The entry is read once, so that a retry writes it whole again.
                            MemoryStream entryData = null;
                            do try
                                {
                                    // Cleared at the start of each attempt, so only a Retry answer
                                    // repeats the loop.
                                    some_problem = false;
                                    if (entryData == null)
                                    {
                                        MemoryStream buffer = new MemoryStream();
                                        inputStream.CopyTo(buffer);
                                        entryData = buffer;
                                    }
                                    // Rewinds the buffer so each attempt writes from the first
                                    // byte.
                                    entryData.Position = 0;
                                    // Deleting first makes File.Create start from an empty file.
                                    if (File.Exists(fullUpdFileName))
                                        File.Delete(fullUpdFileName);
                                    using (FileStream streamWriter = File.Create(fullUpdFileName))
                                    {
                                        int size = 0;

                                        byte[] data = new byte[2048];
                                        while ((size = entryData.Read(data, 0, data.Length)) > 0)
                                        {
                                            streamWriter.Write(data, 0, size);
                                        }//while ((size = inputStream.Read(data, 0, data.Length)) > 0)

                                    }// (FileStream streamWriter = File.Create(fullUpdFileName))
                                    // Gives the written file the entry's timestamp from the
                                    // archive.
                                    File.SetLastWriteTime(fullUpdFileName, updEntry.DateTime);
                                    UninstallList.Instance.AddItem(fullUpdFileName);
                                }
                                catch (Exception e)
                                {
                                    // Removes a partly written file; a failure to delete is
                                    // swallowed so the user dialog still appears.
                                    try
                                    {
                                        if (File.Exists(fullUpdFileName))
                                            File.Delete(fullUpdFileName);
                                    }
                                    catch { }
                                    AppUpdater.LogError(string.Format("Unexpected exception while extracting file {0} from {1}. Message: {2}", fullUpdFileName, pkgname, e.Message));
                                    //Let's notify user about exception!
                                    DialogResult res = MessageBox.Show("Ошибка распаковки архива: " + pkgname + "\n" + e.Message, Properties.Resources.InfoMsg_ProgramName, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                                    // Abort rethrows the original exception and stops extraction.
                                    // Retry writes the buffered data again. Ignore moves on with
                                    // the file deleted. Any other dialog result throws a new
                                    // exception.
                                    switch (res)
                                    {
                                        case DialogResult.Abort:
                                            throw;
                                        case DialogResult.Retry:
                                            some_problem = true;
                                            break;
                                        case DialogResult.Ignore:
                                            some_problem = false;
                                            break;
                                        default:
                                            AppUpdater.LogError("Unpacking ERROR");
                                            throw new Exception("Unpacking ERROR");
                                    } //switch (res)
                                } // Catch exceptions
                            while (some_problem) ;
                        } // if(...)
                    }// while ((updEntry = inputStream.GetNextEntry()) != null)))
                    inputStream.Close();
                }// using (ZipInputStream inputStream = new ZipInputStream(File.OpenRead(pkgspath + "\\" + pkgname))))
                // Reports the archive's size once all its entries have been handled.
                Report((UInt64)FileSize(Path.Combine(pkgspath, pkgname)));
            }
        }

        /// <summary>
        /// Writes targetVersion to "&lt;module&gt;.version.txt" in the application folder, the file
        /// LocalVersion reads, and targetVersion must already be set. After a self-update the
        /// content goes instead to "&lt;exe name&gt;_new.version.txt" as two lines: the version and
        /// the real version file name. The real file's path is still recorded in UninstallList.
        /// </summary>
        public void UpdateLocalVersionFile()
        {
            string target_name = moduleName + ".version.txt";
            string target_version = targetVersion.ToString();
            if (isSelfUpdateRequested)
            {
                UninstallList.Instance.AddItem(Path.Combine(UpdaterConfiguration.AppPath, target_name));
                target_version = target_version + Environment.NewLine + target_name;
                target_name = ProgramInfo.ExecutableName() + "_new.version.txt";
            }
            // Newlines are shown escaped so the two-line self-update content stays on one log
            // line.
            AppUpdater.LogFileInfo(string.Format("Updating version file {0} to {1}", 
                target_name, target_version.Replace(Environment.NewLine, "\\r\\n").Replace("\n","\\n")));
            target_name = Path.Combine(UpdaterConfiguration.AppPath, target_name);
            File.WriteAllText(target_name, target_version);
            UninstallList.Instance.AddItem(target_name);
        }

        /// <summary>
        /// Does nothing unless a catalogue supplied a store URL. In server mode it downloads the
        /// queued packages and extracts them from tmpdir. In local mode it extracts straight from
        /// &lt;localStoragePath&gt;\&lt;module&gt;\&lt;version&gt; without downloading. In both
        /// modes it waits on the worker first, and skips extraction and the version file when
        /// cancellation is pending.
        /// </summary>
        public void Install(ProgressReport Report, PausableBackgroundWorker worker)
        {
            if (string.IsNullOrEmpty(storeBaseUri)) return;
            if (string.IsNullOrEmpty(localStoragePath))
            {
                AppUpdater.LogInfo(string.Format("Download size {0} bytes", packagesSize));
                DownloadPackages(Report, worker);
                // DownloadPackages may have returned early on cancellation; this check skips
                // extraction and the version update in that case.
                worker.WaitOne();
                if (!worker.CancellationPending)
                {
                    ExtractFiles(tmpdir, Report, worker);
                    UpdateLocalVersionFile();
                }
            }
            else
            {
                worker.WaitOne();
                if (!worker.CancellationPending)
                {
                    ExtractFiles(string.Format("{0}\\{1}\\{2}", localStoragePath, moduleName, targetVersion), Report, worker);
                    UpdateLocalVersionFile();
                }
            }
        }
        #endregion
    }
}
