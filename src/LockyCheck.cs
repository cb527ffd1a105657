/*
 * Keeps a folder of decoy files in a known state and reacts when they change. The constructor
 * copies the response switches from application settings. RecreateMonitorPath creates the folder
 * or restores it from a zip embedded as a resource. CheckForLocky handles one queued file event:
 * it logs the event and the file's owner, asks DirHash whether the folder contents changed, and if
 * they did it runs the enabled responses in a fixed order: email, stop LanmanServer, signal the
 * disconnect service, restore the decoys, shut down, log off. While files are being restored, the
 * FileSystemWatcher passed in by the caller is paused so the restore's own writes raise no events.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Diagnostics;

namespace LockyMonitor
{
    class LockyCheck
    {
        #region variables

        /// <summary>
        /// Decoy folder that DirHash checks and the embedded zip restores; exposed read-only
        /// through MonitorTargetPath.
        /// </summary>
        private string monitorTargetPath;
        private bool doSendMail;
        private bool doDisconnectNetwork;
        private bool doShutdownPc;
        private bool doLogOffUser;
        private bool doStopLanmanServerService;
        private int shutdownPcWaitSeconds;
        private int stopLanmanServerTimeoutSeconds;
        /// <summary>
        /// Owned by the caller; this class only switches its EnableRaisingEvents on and off during
        /// a restore.
        /// </summary>
        private FileSystemWatcher fileSystemWatcher;
        /// <summary>
        /// One instance per LockyCheck, used by both RecreateMonitorPath and CheckForLocky to
        /// decide whether the decoy files changed.
        /// </summary>
        DirHash dirhash = new DirHash();
        SendEmail email = new SendEmail();
        /// <summary>
        /// Length of one wait for the email; CheckForLocky waits at most seven times, so about 7
        /// seconds in total.
        /// </summary>
        private int sleepToSendEmailMilliSeconds = 1000;
        #endregion


        //constructor
        public LockyCheck(FileSystemWatcher fileSystemWatcher, string monitorTargetPath)
        {
            //setup the settings variables
            doDisconnectNetwork = Properties.Settings.Default.DoDisconnectNetwork;
            doShutdownPc = Properties.Settings.Default.DoShutdownPc;
            doLogOffUser = Properties.Settings.Default.DoLogOffUser;
            doStopLanmanServerService = Properties.Settings.Default.DoStopLanmanServerService;
            shutdownPcWaitSeconds = Properties.Settings.Default.ShutdownPcWaitSeconds;
            stopLanmanServerTimeoutSeconds = Properties.Settings.Default.StopLanmanServerTimeoutSec;
            this.monitorTargetPath = monitorTargetPath;
            doSendMail = Properties.Settings.Default.DoSendMail;
            this.fileSystemWatcher = fileSystemWatcher;
        }


        /// <summary>
        /// Deletes everything inside the folder, depth first, but keeps the folder itself. A file
        /// passed to the recursive call casts to null and returns at once. A subdirectory is
        /// emptied first because DirectoryInfo.Delete() without the recursive flag fails on a
        /// directory that still has entries.
        /// </summary>
        private void CleanDirectory(DirectoryInfo di)
        {
            if (di == null)
            {
                return;
            }
            foreach (FileSystemInfo fi in di.GetFileSystemInfos())
            {
                CleanDirectory(fi as DirectoryInfo);//recurse
                fi.Delete();
            }
            // Gives the file system time to report the directory as empty before its parent
            // deletes it or the restore writes into it.
            WaitForDirectoryToBecomeEmpty(di);
        }

        private void WaitForDirectoryToBecomeEmpty(DirectoryInfo di)
        {
            // The waits are 0, 50, 100, 150 and 200 ms, so at most 500 ms in total. If the
            // directory is still not empty after that, the method returns without an error.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                if (di.GetFileSystemInfos().Length == 0)
                {
                    break;
                }
                // growing waits over 5 attempts => ~0.5secs to finish.
                System.Threading.Thread.Sleep(50 * attempt);
            }
        }

        /// <summary>
        /// Runs in this order: remember the watcher state, stop it, empty the target, write the zip
        /// to a temp folder, extract each entry, delete the temp folder. The finally block turns
        /// the watcher back on even if emptying the target or writing the zip throws, and that
        /// exception then goes on to the caller.
        /// </summary>
        private void ExtractFilesFromEmbeddedZip(string target)
        {
            // The watcher is turned back on only if it was on before, so a caller that had events
            // switched off keeps them switched off.
            bool wasListening = fileSystemWatcher.EnableRaisingEvents;

            if (wasListening)
            {
                // Turn off filesystemWatching while restoring files from embedded resource.
                // restore the files
                fileSystemWatcher.EnableRaisingEvents = false;
            }

            try
            {
                // reset/clear targetdir
                DirectoryInfo targetDir = new DirectoryInfo(target);
                // Clearing the folder first means nothing stays behind that is not in the zip.
                CleanDirectory(targetDir);

                // create tempfolder in the path temp (not in the target folder, because when ready, the filesystemwatcher is activated again)
                string tempFolder = Path.GetTempPath() + "\\" + GetRandomString();
                // The temp folder gets a random name, so each restore uses a new folder and does
                // not meet files left by an earlier one.
                Directory.CreateDirectory(tempFolder);

          
                //Write zip to temp path
                byte[] masterZipFile = Properties.Resources.source;
                // ZipFile.Open reads from a path, so the resource bytes are written to disk first.
                File.WriteAllBytes(tempFolder + "\\source.Zip", masterZipFile);

                //extract files from zip
                using (var zip = ZipFile.Open(tempFolder + "\\source.Zip", ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry file in zip.Entries)
                    {
                        Logger.Log("creating file : " + file.Name);
                        try
                        {
                            // file.Name drops any folder path stored in the archive, so every
                            // entry lands directly in the target folder. An entry that fails is
                            // logged and the loop goes on to the next one.
                            file.ExtractToFile(target + "\\" + file.Name, overwrite: true);
                        }
                        catch (Exception e)
                        {
                            Logger.Log("LockyCheck - exeption extract files from embeded zip to path : " + file.Name + " : " + e.ToString());
                        }
                    }
                }
                // Deleted recursively, which removes the zip copy as well. This step is skipped if
                // an exception leaves the try block earlier.
                Directory.Delete(tempFolder, true);
            }
            finally
            {
                if (wasListening)
                {
                    //turn back on the filesystemwatcher
                    try
                    {
                        // Turning the watcher back on can throw. The exception is logged here so
                        // it does not replace an exception already coming from the try block.
                        fileSystemWatcher.EnableRaisingEvents = true;
                        Logger.Log("LockyCheck - fileSystemWatcher re-enable: " + monitorTargetPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Log("LockyCheck - fileSystemWatcher.EnableRaisingEvents exception : " + e.ToString());
                    }
                }
            }
        }

        private string GetRandomString()
        {
            // Path.GetRandomFileName returns a name in 8.3 form; removing the dot leaves 11
            // characters that are safe to use as a folder name.
            return Path.GetRandomFileName().Replace(".", "");
        }
        #region properties

        public string MonitorTargetPath
        {
            get
            {
                return monitorTargetPath;
            }
        }


        #endregion

        #region functions
        /// <summary>
        /// If the folder exists, the decoys are restored only when DirHash reports a change. If it
        /// is missing, it is created and always filled. Only the missing-folder branch catches
        /// exceptions; in the existing-folder branch they reach the caller.
        /// </summary>
        public void RecreateMonitorPath()
        {
            if (Directory.Exists(monitorTargetPath))
            {
                if (this.dirhash.HasTargetFilesChanged(monitorTargetPath))
                {
                    ExtractFilesFromEmbeddedZip(monitorTargetPath);
                }
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(monitorTargetPath);
                    //restore the test locky files
                    ExtractFilesFromEmbeddedZip(monitorTargetPath);
                }
                catch (Exception e)
                {
                    Logger.Log("LockyCheck - create monitor directory : " + monitorTargetPath + " faild. \r\n" + e.ToString());
                }
            }
        }

        /// <summary>
        /// Everything after logging the event depends on DirHash reporting a change. An event on a
        /// file that leaves the decoys as they were only produces log lines.
        /// </summary>
        public void CheckForLocky(FileEventQueue.QueueItem fileEvent)
        {
            Logger.Log("LockyCheck - " + fileEvent.ChangeType.ToString() + " Path : " + fileEvent.FullPath + " oldPath : " + fileEvent.OldFullPath);

            // Retrieves the file's access control list and then gets the owner component of the ACL;
            // i.e. the name of the user or group that is the owner of the item.
            string owner = "";
            try
            {
                // Gives false for a deleted file, for a file renamed away, and for a directory; in
                // those cases owner stays "" in the log and in the email.
                if (File.Exists(fileEvent.FullPath))
                {
                    owner = File.GetAccessControl(fileEvent.FullPath).GetOwner(typeof(NTAccount)).ToString();
                    Logger.Log("LockyCheck - owner : " + owner);
                }
            }
            catch (Exception e)
            {
                Logger.Log("LockyCheck - exeption File.GetAccessControl : " + e.ToString());
            }

            // check the target folder files for changes
            if (this.dirhash.HasTargetFilesChanged(monitorTargetPath))
            {
                // doing the logging off after a lot of operations, because the responsivenes of the system decreases, netshares are deleted after the loggoff

                if (doSendMail)
                {
                    // The body lists only the actions whose flags are on, so the recipient can
                    // tell what the machine is about to do.
                    string emailMessage = "Probably a crypto virus has been detected!\r\n" +
                                          fileEvent.ChangeType.ToString() + "\r\npath : " + fileEvent.FullPath + "\r\noldpath : " + fileEvent.OldFullPath +
                                          "\r\nOwner : " + owner +
                                          "\r\nSee logfile lockyMonitor.loc for detail\r\n" +
                                          (doDisconnectNetwork ? "LockyDissconnectService dissabeling network adapters now!\r\n" : "") +
                                          (doStopLanmanServerService ? "stopping Server (LanmanServer) service now!\r\n" : "") +
                                          (doLogOffUser ? "logging off the user now!\r\n" : "") +
                                          (doShutdownPc ? "shutting down the computer now!" : "");

                    email.SendMail("LockyMonitor Service!",
                                 emailMessage);
                }
                // Counts one-second polls. When mail is off the loop never runs, i stays 0, and no
                // timeout is logged.
                int i = 0;
                // Wait for the email to be send, if timeout => stop waiting
                while (doSendMail && email.IsMailSend == false && i < 7)
                {
                    i++;
                    System.Threading.Thread.Sleep(sleepToSendEmailMilliSeconds);
                }
                // i equal to 7 means every poll ran, so the later steps went ahead without the
                // email being confirmed.
                if (i == 7)
                {
                    Logger.Log("LockyCheck - timeout on sending email");
                    Logger.Log("check the email settings and the network connection");
                }

                // stop service if choosen
                if (doStopLanmanServerService)
                {
                    // LanmanServer is the Windows Server service that provides file sharing.
                    // Stopping it comes before the network is cut and the files are restored.
                    DisconnectNetwork.StopService("LanmanServer", stopLanmanServerTimeoutSeconds);
                }

                // disconncet the network if choosen
                if (doDisconnectNetwork)
                {
                    // Control codes from 128 to 255 are custom codes for a service. The message
                    // box text that follows describes code 255 as disabling the physical network
                    // adapters.
                    ServiceController sc = new ServiceController("LockyDisconnectService");
                    sc.ExecuteCommand(255);
                    sc.Dispose();
                    // shown on its own thread, so restore, shutdown and logoff don't wait for a click
                    new System.Threading.Thread(() => MessageBox.Show("Probably a crypto virus was found!\r\nDisabling physical network adapters now!\r\nSee lockyMonitor.loc for details",
                        "LockyMonitor.exe", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly)).Start();
                }
                try
                {
                    // Restores the decoys before any shutdown or logoff. It is wrapped here
                    // because the existing-folder branch of RecreateMonitorPath does not catch its
                    // own exceptions.
                    RecreateMonitorPath();
                }
                catch (Exception e)
                {
                    Logger.Log("LockyCheck - exception CheckForLocky RecreateMonitorPath : " + e.ToString());
                }

                // shutdown the pc if choosen
                if (doShutdownPc)
                {
                    // shutdown.exe with -s shuts the machine down after -t seconds and shows the
                    // -c text to the user. Example: a setting of 60 gives "-s -t 60".
                    Process.Start("Shutdown", "-s -t " + shutdownPcWaitSeconds + " -c \"LockyMonitor  - probably a crypto virus was found! see lockyMonitor.loc for details, shuting down now!\"");
                }

                //logoff the user if choosen, and if netsharing service isn't stopped (then it isn't needed)
                if (doLogOffUser)
                {
                    //delete net shares and substed drives (windows thinks there are things going on, so windows denies logging off)
                    DisconnectNetwork.LogOffUser();
                }
            }
        }
        #endregion
    }
}
