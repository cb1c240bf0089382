/*
 * Gives the built-in Users group inheritable full control of the working directory when that rule
 * is absent, then hashes the directory's files into hash_file.conf. The logs, db and update_store
 * directories and several local data and key files are excluded. hash_file.conf itself is also
 * excluded, so a rerun does not hash its previous output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.Security.Cryptography;

namespace copyconffile
{
    class Program
    {
        public void AssignUsersFullControlToFolder(string path)
        {
            try
            {
                    var directoryInfo = Directory.GetAccessControl(path);
                    //为当前文件夹设置“users”权限
                    if (UsersHaveFullControl(directoryInfo)) return; // nothing to do here
                    var rule = new FileSystemAccessRule(GetUsersAccount().ToString(),
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow
                    );
                    directoryInfo.AddAccessRule(rule);
                    // Without rights to change the folder's access list this throws
                    // UnauthorizedAccessException, and where the platform has no Windows access
                    // lists (Mono) GetAccessControl throws PlatformNotSupportedException; both
                    // are swallowed so hashing still runs.
                    Directory.SetAccessControl(path, directoryInfo);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (PlatformNotSupportedException)
            {
            }
        }

        /// <summary>
        /// 用户是否对于文件夹拥有完全控制
        /// </summary>
        private bool UsersHaveFullControl(FileSystemSecurity sec)
        {
            var usersAccount = GetUsersAccount();

            // Explicit and inherited rules are read as NTAccount names and must match exactly:
            // full control, allow, both inheritance flags and the Users account. A rule with only
            // ObjectInherit does not count.
            return sec.GetAccessRules(true, true, typeof(NTAccount))
                 .OfType<FileSystemAccessRule>().Any
                 (
                     r => r.FileSystemRights == FileSystemRights.FullControl &&
                         r.AccessControlType == AccessControlType.Allow &&
                         r.InheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) &&
                         r.IdentityReference == usersAccount
                 );
        }

        /// <summary>
        /// 用来获得用户的账户
        /// </summary>
        private NTAccount GetUsersAccount()
        {
            // Translating the well-known Users SID yields the account name as this system spells
            // it, so it compares equal to the NTAccount names of the rules read above.
            var sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            return (NTAccount)sid.Translate(typeof(NTAccount));
        }

        static void Main(string[] args)
        {
            var p = new Program();
            // Permissions are adjusted before hashing; access and platform failures of this step
            // are swallowed inside the method.
            p.AssignUsersFullControlToFolder(System.Environment.CurrentDirectory);
            var fm = new FileMD5Check(System.Environment.CurrentDirectory);
            // Filters resolve against the directory given to the constructor and must be added
            // before Check runs.
            fm.AddFilterDirectory("logs", "db", "update_store");
            fm.AddFilterFile("local.conf", "sdk_order_data.db", "cloud_pay_security_key.encrpyt", "cloud_pay_security_login.encrpyt", "hash_file.conf");
            // Check fills the digest list that Save writes, so it has to run first.
            fm.Check();
            fm.Save();
        }
    }
}
