/*
 * Finishes an update: it ends the given process, deletes the file it was pointed at, and hashes
 * that file's folder into hash_file.conf. It then copies the whole folder, manifest included, over
 * the folder's parent directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Timers;

namespace UpdaterLatterPart
{
    class Program
    {
        

        static void Main(string[] args)
        {
            // Expects the process id first and a Base64, UTF-8 encoded file path second. The
            // message says the parameters were wrong and the update failed.
            if (args.Length < 2)
            {
                System.Windows.Forms.MessageBox.Show("传递参数错误，更新失败");
                return;
            }
            int _pid = int.Parse(args[0]);
            try
            {
                using (Process _process = Process.GetProcessById(_pid) )
                {
                    // Failure is ignored so the update still goes on when the process has already
                    // exited. Kill returns before the process has ended, so wait until its files
                    // are released.
                    _process.Kill();
                    _process.WaitForExit();
                }
            }
            catch (Exception )
            {}
            // The decoded file's folder is the update source, and its parent is the target.
            string _file = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
            File.Delete(_file);
            string _src_folder = Path.GetDirectoryName(_file);
            Console.WriteLine(_file);
            Console.WriteLine(_src_folder);
            FileMD5Check _checker = new FileMD5Check(_src_folder);
            // Keeps an earlier manifest out of the new one, since the name is resolved against the
            // same root that Check enumerates.
            _checker.AddFilterFile("hash_file.conf");
            _checker.Check();
            _checker.Save();
            CopyDirectory(_src_folder, Path.GetDirectoryName(_src_folder));

            System.Windows.Forms.MessageBox.Show("更新完成");
        }

        /// <summary>
        /// Copies the tree recursively, merging into existing folders and replacing files with the
        /// same name.
        /// </summary>
        public static void CopyDirectory(string sourcePath, string destinationPath)
        {
            DirectoryInfo info = new DirectoryInfo(sourcePath);
            Directory.CreateDirectory(destinationPath);
            foreach (FileSystemInfo fsi in info.GetFileSystemInfos())
            {
                string destName = Path.Combine(destinationPath, fsi.Name);
                if (fsi is System.IO.FileInfo)          
                {
                    // File.Copy without overwrite throws when the target exists, so the old file
                    // is removed first.
                    if (File.Exists(destName))
                    {
                        File.Delete(destName);
                    }
                    
                    File.Copy(fsi.FullName, destName);
                }
                else
                {
                    Directory.CreateDirectory(destName);
                    CopyDirectory(fsi.FullName, destName);
                }
            }
        }
    }
}
