/*
 * Integration tests that start copyconffile.exe and UpdaterLatterPart.exe under mono, with a fresh
 * temporary folder as working directory, then check the files left there. The main check is
 * hash_file.conf, a JSON array of filename_with_path and digest entries. The Manifest and Md5
 * helpers rebuild that data from disk so it can be compared. The updater shows a message box, so
 * its tests need an X display with xdotool to press OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs both programs with mono as their users start them, then reads what they leave on disk.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Recursive delete also removes whatever the programs created.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void CopyconffileListsPackageFilesOutsideTopLevelFilters()
        {
            // Each file's content is its own name, so every digest differs. Only the top-level
            // local.conf, sdk_order_data.db and hash_file.conf, and the logs, db and update_store
            // folders, are expected to be left out; sub/local.conf must stay.
            foreach (var name in new[] { "a.txt", "sub/b.txt", "sub/local.conf", "local.conf", "sdk_order_data.db",
                                         "hash_file.conf", "logs/l.txt", "db/d.txt", "update_store/u.txt" })
                Write(name, name);

            using (var process = Start("copyconffile.exe", ""))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            // Md5 returns uppercase hex, so this also requires copyconffile to write uppercase
            // digests.
            var expected = new[] { "a.txt", "sub/b.txt", "sub/local.conf" }
                .ToDictionary(name => "./" + name, name => Md5(Path.Combine(_dir, name)));
            Assert.Equal(expected, Manifest(_dir));
        }

        [Fact]
        public void UpdaterEndsAppDeletesFileAndCopiesFolderOverParent()
        {
            Write("f.txt", "old");
            var newer = Write("新版本/f.txt", "new");
            var nested = Write("新版本/nested/g.txt", "nested");
            var target = Write("新版本/delete.me", "gone");
            var sub = Path.GetDirectoryName(newer);

            // The sleep process's id goes first and the Base64 target second; the updater must end
            // that process within ten seconds.
            using (var app = Process.Start("sleep", "300"))
            using (var process = Start("UpdaterLatterPart.exe", app.Id + " " + Base64(target)))
            {
                Assert.Equal(0, DismissBox(process));
                Assert.True(app.WaitForExit(10000));
            }

            Assert.False(File.Exists(target));
            // Lowercased here because the updater's manifest is expected in lowercase. delete.me
            // is absent because it was removed first.
            var expected = new Dictionary<string, string>
            {
                ["./f.txt"] = Md5(newer).ToLower(),
                ["./nested/g.txt"] = Md5(nested).ToLower(),
            };
            Assert.Equal(expected, Manifest(sub));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_dir, "f.txt")));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(_dir, "nested/g.txt")));
            // The manifest itself must also be copied up unchanged.
            Assert.Equal(File.ReadAllText(Path.Combine(sub, "hash_file.conf")), File.ReadAllText(Path.Combine(_dir, "hash_file.conf")));
        }

        [Fact]
        public void UpdaterWithOneArgumentShowsErrorAndChangesNothing()
        {
            var target = Write("sub/delete.me", "kept");

            using (var process = Start("UpdaterLatterPart.exe", Base64(target)))
                Assert.Equal(0, DismissBox(process));

            // Only the target may exist afterwards, so no manifest or copy was made.
            Assert.Equal(new[] { target }, Directory.GetFiles(_dir, "*", SearchOption.AllDirectories));
            Assert.Equal("kept", File.ReadAllText(target));
        }

        Process Start(string exe, string arguments)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            // The path is quoted in case it has spaces; the arguments are passed as they stand.
            return Process.Start(new ProcessStartInfo("mono", "\"" + path + "\" " + arguments)
            {
                WorkingDirectory = _dir,
                UseShellExecute = false
            });
        }

        /// <summary>
        /// Waits for the message box's OK button, then presses Return as a user would until the program ends.
        /// </summary>
        static int DismissBox(Process process)
        {
            // timeout limits the wait to 60 seconds; a non-zero exit means no visible window named
            // exactly OK appeared.
            Assert.Equal(0, Run("timeout", "60 xdotool search --sync --onlyvisible --name ^OK$"));
            while (!process.WaitForExit(500))
                Run("xdotool", "key Return");
            return process.ExitCode;
        }

        static int Run(string command, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        string Write(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static string Base64(string path)
        {
            // UTF-8 keeps non-ASCII paths such as 新版本 intact.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(path));
        }

        static string Md5(string path)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        static Dictionary<string, string> Manifest(string folder)
        {
            return JArray.Parse(File.ReadAllText(Path.Combine(folder, "hash_file.conf")))
                .ToDictionary(entry => (string)entry["filename_with_path"], entry => (string)entry["digest"]);
        }
    }
}
