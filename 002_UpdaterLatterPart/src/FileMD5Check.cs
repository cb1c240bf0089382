/*
 * Computes MD5 digests of the files under a root directory and writes them to hash_file.conf in
 * that root as a JSON array. The caller registers paths to skip, calls Check() to walk the tree
 * into the shared FileDisgest list, and then calls Save(). The list is never cleared, so a second
 * Check records each file again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace UpdaterLatterPart
{
    /// <summary>
    /// One manifest entry: a path relative to the checked root and that file's digest.
    /// </summary>
    public class Md5Disgest
    {
        public string filename_with_path { get; set; }
        public string digest { get; set; }
    }
    class FileMD5Check
    {
        JObject _check_json;
        MD5 _md5;
        /// <summary>
        /// Holds full paths, compared exactly and case-sensitively against the paths that
        /// enumeration returns.
        /// </summary>
        public HashSet<string> FilterFiles { get; set; }
        private List<Md5Disgest> FileDisgest { get; set; } = new List<Md5Disgest>();

        public string CheckDirectoty { get; set; }

        public FileMD5Check(string file_path)
        {
            FilterFiles = new HashSet<string>();
            CheckDirectoty = file_path;
            _check_json = new JObject();
            _md5 = MD5.Create();
        }

        /// <summary>
        /// Files at this level go into FileDisgest as appender plus file name, and subdirectories
        /// recurse with appender extended by their names. Root files a.txt and lib\b.dll therefore
        /// become "./a.txt" and "./lib/b.dll". The returned JObject holds only one nested key per
        /// walked subdirectory and no file data.
        /// </summary>
        public JObject Check(string directory_path ,string appender = "./")
        {
            JObject _return_json = new JObject();
            
            foreach (var file in Directory.GetFiles(directory_path))
            {
                string _file = Path.GetFileName(file);
                if (! this.FilterFiles.Contains(file) )
                {
                    Md5Disgest _disgest = new Md5Disgest();
                    _disgest.filename_with_path = appender + _file;
                    _disgest.digest = GetMD5(file);
                    FileDisgest.Add(_disgest);
                }
            }
            foreach (var dir in Directory.GetDirectories(directory_path))
            {
                if (! this.FilterFiles.Contains(dir) )
                {
                    string _pre_key = Path.GetFileName(dir);
                    _return_json[_pre_key] = this.Check(dir , string.Format("{0}{1}/", appender, _pre_key));
                }
            }

            return _return_json;
        }

        /// <summary>
        /// This method and AddFilterDirectory both resolve names against CheckDirectoty into the
        /// same set. A match skips a single file or a whole subtree.
        /// </summary>
        public void AddFilterFile( params string[] files)
        {
            foreach (var file in files)
            {
                string _full_path = Path.Combine(this.CheckDirectoty, file);
                this.FilterFiles.Add( _full_path );
            }
        }

        public void Check()
        {
            _check_json = Check( this.CheckDirectoty);
        }

        public void AddFilterDirectory(params string[] dirs)
        {
            foreach (var dir in dirs)
            {
                string _full_path = Path.Combine(this.CheckDirectoty, dir);
                this.FilterFiles.Add(_full_path);
            }
        }

        private string GetMD5(string file)
        {
            // Reuses the one MD5 instance. The 16-byte hash becomes 32 lowercase hex characters
            // once BitConverter's dashes are removed.
            using (FileStream _fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                return BitConverter.ToString(_md5.ComputeHash(_fs)).Replace("-", "").ToLower();
            }
        }

        public static string GetJson<T>(T jc)
        {
            // Produces indented output that omits null and default-valued properties, so an entry
            // with a null digest loses that field.
            return JsonConvert.SerializeObject(jc, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }

        public bool Save()
        {
            // Overwrites any earlier hash_file.conf; an earlier manifest is in FileDisgest
            // unless the caller filtered "hash_file.conf" before Check.
            using (var _sw = File.CreateText(Path.Combine(CheckDirectoty, "hash_file.conf")))
            {
                // Writes an array of {filename_with_path, digest} objects. The method either
                // returns true or throws.
                _sw.Write(GetJson(FileDisgest));
                _sw.Flush();
                return true;
            }

        }
    }
}
