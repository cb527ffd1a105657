/*
 * Detects whether a monitored folder tree differs from a known state. It compares an MD5 digest of
 * the tree with the Md5HashOfSourceMonitorFolder setting, which the constructor reads. The digest
 * covers each file's lower-cased relative path and its contents, in sorted path order, so edits,
 * renames, additions and deletions all change it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LockyMonitor
{
    class DirHash
    {
        string md5HashSourcePath = "";

        private string GetMd5ForFolder(string path)
        {
            try
            {
                // Sorting by full path makes the digest independent of the order in which files
                // are enumerated.
                var files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories)
                    .OrderBy(p => p).ToList();

                var md5 = MD5.Create();

                for (int i = 0; i < files.Count; i++)
                {
                    var file = files[i];

                    // hash path
                    var relativePath = file.Substring(path.Length + 1);
                    // The relative path skips the separator after path, e.g. path C:\m and file
                    // C:\m\a\B.txt hash "a\b.txt"; lower-casing makes name case irrelevant.
                    var pathBytes = Encoding.UTF8.GetBytes(relativePath.ToLower());
                    md5.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);

                    // hash contents
                    var contentBytes = File.ReadAllBytes(file);
                    // The last file's contents go through TransformFinalBlock, which completes the
                    // digest so md5.Hash can be read.
                    if (i == files.Count - 1)
                        md5.TransformFinalBlock(contentBytes, 0, contentBytes.Length);
                    else
                        md5.TransformBlock(contentBytes, 0, contentBytes.Length, contentBytes, 0);
                }
                // An empty tree returns "" because no final block was written; any exception also
                // returns "".
                if (files.Count < 1)
                    return "";

                return BitConverter.ToString(md5.Hash).Replace("-", "").ToLower();
            }
            catch (Exception ex)
            {
                Logger.Log("Error GetMd5ForFolder path : " + path + " " + ex.ToString());
                return "";
            }
        }

        private bool DoMatchMd5ForFolders(string sourcePath, string targetPath)
        {
            var md5Source = GetMd5ForFolder(sourcePath);
            var md5Target = GetMd5ForFolder(targetPath);

            return md5Source.Equals(md5Target);
        }

        public DirHash()
        {
            md5HashSourcePath = Properties.Settings.Default.Md5HashOfSourceMonitorFolder;
        }

        /// <summary>
        /// Returns true whenever the digest differs from the configured value, which includes the
        /// case where hashing failed and returned "".
        /// </summary>
        public bool HasTargetFilesChanged(string targetPath)
        {                       
            string md5HashTargetPath = GetMd5ForFolder(targetPath);

            bool hasChanged = !md5HashSourcePath.Equals(md5HashTargetPath);
            Logger.Log("was target files changed : " + hasChanged.ToString());
            Logger.Log("MD5 target : " + md5HashTargetPath);
            Logger.Log("MD5 source : " + md5HashSourcePath);
            return hasChanged;
        }
    }
}
