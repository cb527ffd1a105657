/*
 * Maps configured drive letters onto folders, either as local shares attached with net use or as
 * subst drives, and also writes help text and manages a machine-wide Run registry entry. The
 * constructor copies the NetShares and SubstDrives settings into static collections. The Create
 * and Delete methods walk those collections, split each entry on semicolons and pass the parts to
 * MakeLocalShare, NetUse, NetUseDelete, SubstDriveLetter or SubstDeleteDriveLetter. Creating a
 * share and changing the Run key need an elevated process; without one they only log instructions.
 * External commands start without a shell, and only their first stderr line or their stdout is
 * logged.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace LockyMonitor
{
    internal class CommonFunctions
    {
        /// <summary>
        /// Static, so all instances and methods share one list; each entry is one
        /// "Drive;SubstFolderPath" string from the SubstDrives setting.
        /// </summary>
        private static StringCollection substDrives = new StringCollection();
        /// <summary>
        /// Static list of "Drive;ShareName;ShareFolderPath" strings from the NetShares setting,
        /// shared the same way.
        /// </summary>
        private static StringCollection netShares = new StringCollection();

        /// <summary>
        /// Fills the static lists that the Create and Delete methods iterate; until an instance has
        /// been constructed, those methods loop over empty lists and do nothing.
        /// </summary>
        public CommonFunctions()
        {
            foreach (string element in Properties.Settings.Default.SubstDrives)
                substDrives.Add(element);

            foreach (string element in Properties.Settings.Default.NetShares)
                netShares.Add(element);
        }

        /// <summary>
        /// Writes usage text through Logger, including the config entry formats that
        /// CreateNetShares and CreateSubstDrives parse.
        /// </summary>
        public void ShowHelp()
        {
            Logger.Log("CTRL+C,CTRL+BREAK the application to exit");
            Logger.Log("argument -q will hide the application");
            Logger.Log("argument -i will add the application to windows auto run");
            Logger.Log("argument -u will remove the application from windows auto run");
            Logger.Log(" ");
            Logger.Log("To create net shares run the programm one time as Administrator");
            Logger.Log("or delete the NetShares Parameter in the config file if you don't use it");
            Logger.Log(" ");
            Logger.Log("format for NetShares parameter in config : ");
            Logger.Log("<string>Drive;ShareName;ShareFolderPath</string>");
            Logger.Log("for example :");
            Logger.Log("<string>Z:;$Alocky Monitor;C:\\$Alocky Monitor</string>");
            Logger.Log(" ");
            Logger.Log("format for SubstDrives parameter in config : ");
            Logger.Log("<string>Drive;SubstFolderPath</ string >");
            Logger.Log("for example :");
            Logger.Log("<string>A:;C:\\$Alocky Monitor</string>");
            Logger.Log(" ");
            Logger.Log("for multiple shares use one line below the others");
            Logger.Log("dont use delimit quotas even not if path names contains blanks !");
            Logger.Log(" ");
        }

        /// <summary>
        /// Adds or removes a value in HKLM\...\Run whose name is the executable's file name and
        /// whose data is its full path plus -q. HKLM is machine-wide and needs administrator
        /// rights; without them the method only logs an error and changes nothing.
        /// </summary>
        public void SetToWindowsAutoStart(bool doAddToWindowsAutoStart)
        {
            // check application is being run using elevated permissions.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                Logger.Log("LockyMonitor - " + (doAddToWindowsAutoStart ? "add" : "remove") + " program from windows auto run");
                Logger.Log("regkey : HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                // Opened writable, and the key is assumed to exist; rk is closed once the value
                // has been set or removed.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                string appDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                Logger.Log("appDirectory : " + appDir);
                // The value name comes from the file name in CodeBase, e.g. a CodeBase ending in
                // LockyMonitor.exe gives the name LockyMonitor.exe and the data
                // appDir\LockyMonitor.exe -q.
                string appName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                Logger.Log("appName : " + appName);

                // An existing value is left untouched, so repeated adds never overwrite the stored
                // path; DeleteValue with false does not throw when the value is absent.
                if (doAddToWindowsAutoStart)
                {
                    // check auto run already set
                    if (rk.GetValue(appName) == null)
                        rk.SetValue(appName, appDir + "\\" + appName + " -q");
                }
                else
                    // remove auto run
                    rk.DeleteValue(appName, false);
                rk.Close();
            }
            else
            {
                Logger.Log("LockyMonitor - error on add or remove programm form windows auto run");
                Logger.Log("LockyMonitor - run the programm as administrator if using argument -i or -u ");
                Logger.Log(" ");
            }
        }

        /// <summary>
        /// Makes sure shareDrive can be mapped to \\machine\shareName. If that UNC path already
        /// resolves, it only maps the drive. Otherwise, when elevated, it creates filePath if
        /// needed and calls Win32_Share.Create with a DACL holding one allow ACE for the Everyone
        /// SID. The new share is not mapped in that same call; the drive is attached by a later
        /// call, once the UNC path exists.
        /// </summary>
        public void MakeLocalShare(string shareDrive, string shareName, string filePath)
        {
            try
            {
                // The world SID is converted to binary form because Win32_Trustee takes the SID as
                // a byte array.
                var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                byte[] sidArray = new byte[everyone.BinaryLength];
                everyone.GetBinaryForm(sidArray, 0);

                ManagementObject everyoneTrustee = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
                everyoneTrustee["Name"] = "Everyone";
                everyoneTrustee["SID"] = sidArray;

                // The ACE is inherited by files and subfolders; the access mask is passed through
                // as a plain number.
                ManagementObject everyoneAce = new ManagementClass(new ManagementPath("Win32_Ace"), null);
                everyoneAce["AccessMask"] = 2032127;
                everyoneAce["AceFlags"] = AceFlags.ObjectInherit | AceFlags.ContainerInherit;
                everyoneAce["AceType"] = AceType.AccessAllowed;
                everyoneAce["Trustee"] = everyoneTrustee;

                ManagementObject everyoneSecurityDescriptor = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
                everyoneSecurityDescriptor["ControlFlags"] = 4; //SE_DACL_PRESENT 
                everyoneSecurityDescriptor["DACL"] = new object[] { everyoneAce };

                string machineName = Environment.MachineName;
                var managementClass = new ManagementClass("win32_share");
                var managementBaseObject = managementClass.GetMethodParameters("Create");
                managementBaseObject["Description"] = "";
                managementBaseObject["Name"] = shareName;
                managementBaseObject["Path"] = filePath;
                managementBaseObject["Type"] = 0x0; //disk drive
                // Null MaximumAllowed and Password leave the connection limit and the password
                // unset.
                managementBaseObject["MaximumAllowed"] = null;
                managementBaseObject["Password"] = null;
                managementBaseObject["Access"] = everyoneSecurityDescriptor;

                // Probing the UNC path decides whether share creation can be skipped, and this
                // check works without elevation.
                if (System.IO.Directory.Exists("\\\\" + machineName + "\\" + shareName))
                {
                    NetUse(shareDrive, "\\\\" + machineName + "\\" + shareName);
                }
                else                
                {
                    // check application is being run using elevated permissions.
                    if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        try
                        {
                            // A failure to create the directory is only logged, so Create is still
                            // attempted afterwards.
                            if (!System.IO.Directory.Exists(filePath))
                            {
                                Logger.Log("LockyMonitor - MakeLocalShare create new directory : " + filePath);
                                System.IO.Directory.CreateDirectory(filePath);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Log("LockyMonitor - exception MakeLocalShare create new directory : " +
                                filePath + "\r\n" + e.ToString());
                        }

                        Logger.Log("LockyMonitor - MakeLocalShare create share : " + shareName + " on path : " + filePath);
                        var outParams = managementClass.InvokeMethod("Create", managementBaseObject, null);
                        // Win32_Share.Create reports failure through returnValue rather than by
                        // throwing. The plain Exception thrown here is not a SystemException, so
                        // the catch below does not take it; it reaches the caller, where
                        // CreateNetShares logs it.
                        if ((uint)(outParams.Properties["returnValue"].Value) != 0)
                            throw new Exception("LockyMonitor - MakeLocalShare create share returned error : " + outParams["returnValue"]);
                    }
                    else
                    {
                        Logger.Log("LockyMonitor  - MakeLocalShare error");
                        Logger.Log("run the programm one time as Administrator to create the share : " + shareName + " on path : " + filePath);
                    }
                }
            }
            catch (System.SystemException ex)
            {
                Logger.Log("LockyMonitor  - exception MakeLocalShare : " + shareName + "\r\n" + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs "net use &lt;drive&gt; "&lt;path&gt;"" without a shell, removing any quotes from
        /// the path so it stays one quoted token; e.g. Z: and \\HOST\share give the arguments use
        /// Z: "\\HOST\share". It does not wait for exit: it blocks only until the first stderr line
        /// or end of stream, logs that, and closes the handle.
        /// </summary>
        public void NetUse(string netDrive, string netPath)
        {
            Process cmdProcess = new Process();
            ProcessStartInfo cmdProcessinfo = new ProcessStartInfo("net ", "use " + netDrive + " \"" + netPath.Replace("\"", "") + "\"");
            Logger.Log("LockMonitor net " + cmdProcessinfo.Arguments);
            cmdProcessinfo.UseShellExecute = false;
            cmdProcessinfo.RedirectStandardError = true;
            cmdProcess.StartInfo = cmdProcessinfo;
            cmdProcess.Start();
            Logger.Log(cmdProcess.StandardError.ReadLine());
            cmdProcess.Close();
        }

        /// <summary>
        /// Same pattern as NetUse, but /DELETE /Y removes the mapping without prompting for
        /// confirmation.
        /// </summary>
        public void NetUseDelete(string netDrive)
        {
            Process cmdProcess = new Process();
            ProcessStartInfo cmdProcessinfo = new ProcessStartInfo("net ", "use " + netDrive + " /DELETE /Y");
            Logger.Log("LockMonitor net " + cmdProcessinfo.Arguments);
            cmdProcessinfo.UseShellExecute = false;
            cmdProcessinfo.RedirectStandardError = true;
            cmdProcess.StartInfo = cmdProcessinfo;
            cmdProcess.Start();
            Logger.Log(cmdProcess.StandardError.ReadLine());
            cmdProcess.Close();
        }

        /// <summary>
        /// Maps substDrive to substPath with subst, quoting the path after removing any embedded
        /// quotes. Success is judged by empty stdout: any text subst prints is thrown and logged as
        /// an exception message. The method waits up to five seconds for exit before reading the
        /// output.
        /// </summary>
        public void SubstDriveLetter(string substDrive, string substPath)
        {
            Process cmdProcess = new Process();
            cmdProcess.StartInfo.UseShellExecute = false;
            cmdProcess.StartInfo.CreateNoWindow = true;
            cmdProcess.StartInfo.RedirectStandardOutput = true;
            cmdProcess.StartInfo.FileName = "subst";
            cmdProcess.StartInfo.Arguments = substDrive + " \"" + substPath.Replace("\"", "") + "\"";
            try
            {
                Logger.Log(cmdProcess.StartInfo.FileName + " " + cmdProcess.StartInfo.Arguments);
                cmdProcess.Start();
                cmdProcess.WaitForExit(5000);

                string stdoutFromProcess = cmdProcess.StandardOutput.ReadToEnd();
                // Trimming first means output of only whitespace or a newline still counts as
                // success.
                if (!String.IsNullOrEmpty(stdoutFromProcess.Trim()))
                {
                    throw new Exception(stdoutFromProcess.Trim());
                }
            }
            catch (Exception ex)
            {
                Logger.Log("LockyMonitor - exception SubstDriveLetter : " + ex.Message);
            }
            finally
            {
                cmdProcess.Dispose();
            }
        }

        /// <summary>
        /// Removes a subst mapping with /D and logs the first stderr line; CreateSubstDrives calls
        /// it before remapping, and DeleteSubstDrives calls it on its own.
        /// </summary>
        public void SubstDeleteDriveLetter(string substDrive)
        {
            Process cmdProcess = new Process();
            ProcessStartInfo cmdProcessinfo = new ProcessStartInfo("subst", " " + substDrive + " /D");
            Logger.Log("LockMonitor subst " + cmdProcessinfo.Arguments);
            cmdProcessinfo.UseShellExecute = false;
            cmdProcessinfo.RedirectStandardError = true;
            cmdProcess.StartInfo = cmdProcessinfo;
            cmdProcess.Start();
            Logger.Log(cmdProcess.StandardError.ReadLine());
            cmdProcess.Close();
        }

        /// <summary>
        /// Each entry must split into exactly three non-empty parts, e.g. "Z:;share;C:\dir" gives
        /// Z:, share and C:\dir. RemoveEmptyEntries drops empty parts, so "Z:;;C:\dir" has only two
        /// parts and is reported as a format error. Errors are caught per entry, so one bad entry
        /// does not stop the rest.
        /// </summary>
        public void CreateNetShares()
        {
            for (int f = 0; f < netShares.Count; f++)
            {
                try
                {
                    string[] source = netShares[f].Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    if (source.Count() == 3)
                        MakeLocalShare(source[0], source[1], source[2]);
                    else
                    {
                        Logger.Log("wrong format of parameter NetShares in config file");
                        Logger.Log("format example for parameter NetShares : ");
                        Logger.Log("Z:;shareName;C:\\shareFolder");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LockyMonitor - exception CreateNetShares : " + ex.Message);
                }
            }

        }


        /// <summary>
        /// Deletes any existing mapping of the letter before mapping it again, so a stale mapping
        /// is replaced; each entry needs exactly two parts.
        /// </summary>
        public void CreateSubstDrives()
        {
            for (int f = 0; f < substDrives.Count; f++)
            {
                try
                {
                    string[] source = substDrives[f].Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    if (source.Count() == 2)
                    {
                        SubstDeleteDriveLetter(source[0]);
                        SubstDriveLetter(source[0], source[1]);
                    }
                    else
                    {
                        Logger.Log("wrong format of parameter SubstDrives in config file");
                        Logger.Log("format example for parameter SubstDrives : ");
                        Logger.Log("A:;C:\\$ALockyMonitor");
                    }

                }
                catch (Exception ex)
                {
                    Logger.Log("LockyMonitor - exception CreateSubstDrives : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses only the drive letter, to drop the net use mapping; the share itself is left in
        /// place. The entry still needs three parts to be acted on.
        /// </summary>
        public void DeleteNetShares()
        {
            for (int f = 0; f < netShares.Count; f++)
            {
                try
                {
                    string[] source = netShares[f].Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                    if (source.Count() == 3)
                        NetUseDelete(source[0]);
                    else
                    {
                        Logger.Log("wrong format of parameter NetShares in config file");
                        Logger.Log("format example for parameter NetShares : ");
                        Logger.Log("Z:;shareName;C:\\shareFolder");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LockyMonitor - exception DeleteNetShares : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Counterpart of CreateSubstDrives that only removes each configured mapping and does not
        /// map anything again.
        /// </summary>
        public void DeleteSubstDrives()
        {
            for (int f = 0; f < substDrives.Count; f++)
            {
                try
                {
                    string[] source = substDrives[f].Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                    if (source.Count() == 2)
                        SubstDeleteDriveLetter(source[0]);
                    else
                    {
                        Logger.Log("wrong format of parameter SubstDrives in config file");
                        Logger.Log("format example for parameter SubstDrives : ");
                        Logger.Log("A:;C:\\$ALockyMonitor");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LockyMonitor - exception DeleteSubstDrives : " + ex.Message);
                }
            }
        }
    }
}
