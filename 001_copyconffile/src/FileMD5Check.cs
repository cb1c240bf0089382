/*
 * Walks a directory tree, hashes each file that is not excluded with MD5, and writes a flat list
 * of relative paths and digests as indented JSON to hash_file.conf in the root. Exclusions are
 * full paths built from the root, so they must be added before Check runs, and they only match
 * entries at exactly that combined path. A filtered directory is skipped along with everything
 * under it. Check fills FileDisgest and Save serializes it; the list is never cleared, so repeated
 * Check calls add their entries again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;

namespace copyconffile
{
    /// <summary>
    /// 文件MD5检查
    /// </summary>
    class FileMD5Check
    {
        /// <summary>
        /// Json检查结果
        /// </summary>
        JObject _check_json;
        /// <summary>
        /// MD5检查
        /// </summary>
        MD5 _md5;

        /// <summary>
        /// 不进行检查的文件和目录
        /// </summary>
        public HashSet<string> FilterFiles { get; set; }

        /// <summary>
        /// 检查的目录
        /// </summary>
        public string CheckDirectoty { get; set; }

        /// <summary>
        /// 文件MD5列表
        /// </summary>
        private List<Md5Disgest> FileDisgest { get; set; } = new List<Md5Disgest>();

        public FileMD5Check(string file_path)
        {
            FilterFiles = new HashSet<string>();
            CheckDirectoty = file_path;
            _check_json = new JObject();
            _md5 = MD5.Create();
        }

        /// <summary>
        /// 进行文件MD5检查
        /// </summary>
        /// <param name="directory_path">需要检查的所在文件夹</param>
        public JObject Check(string directory_path, string appender = "./")
        {
            var json = new JObject();
            foreach (string fname in Directory.GetFiles(directory_path))
            {
                var rfname = Path.GetFileName(fname);
                // The full path from GetFiles is compared, not rfname, so a name such as
                // local.conf excluded at the root is still hashed if it appears in a subdirectory.
                if (FilterFiles.Contains(fname))
                    continue;

                var digest = new Md5Disgest();

                // appender carries the relative prefix: a root file becomes "./name", and a file
                // in sub/inner becomes "./sub/inner/name".
                digest.filename_with_path = appender + rfname;
                digest.digest = GetMD5(fname);
                FileDisgest.Add(digest);
            }

            foreach (string innerPath in Directory.GetDirectories(directory_path))
            {
                if (FilterFiles.Contains(innerPath))
                    continue;

                var dirname = Path.GetFileName(innerPath);
                // Recurses with the prefix extended by this directory's name; the returned object
                // only nests directory names, because file digests go to FileDisgest.
                json[dirname] = Check(innerPath, string.Format("{0}{1}/", appender, dirname));
            }

            return json;
        }

        public void AddFilterFile(params string[] files)
        {

            foreach (var file in files)
            {
                var full_path = Path.Combine(CheckDirectoty, file);
                FilterFiles.Add(full_path);
            }
        }

        public void Check()
        {
            _check_json = Check(CheckDirectoty);
        }

        public void AddFilterDirectory(params string[] dirs)
        {
            foreach (string dir in dirs)
            {
                var full_path = Path.Combine(CheckDirectoty, dir);
                FilterFiles.Add(full_path);
            }
        }

        /// <summary>
        /// 获取文件的MD5
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private string GetMD5(string file)
        {
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                // ComputeHash yields 16 bytes and BitConverter writes them as uppercase hex pairs
                // joined by dashes, like "AB-01-..."; removing the dashes leaves a 32-character
                // string.
                return BitConverter.ToString(_md5.ComputeHash(fs)).Replace("-", "");
            }
        }

        /// <summary>
        /// 获取Json内容
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="jc"></param>
        /// <returns></returns>
        public static string GetJson<T>(T jc)
        {
            // Null properties and default values are left out, so an entry whose digest is null is
            // written without that key.
            return JsonConvert.SerializeObject(jc, Formatting.Indented, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }

        /// <summary>
        /// 保存文件
        /// </summary>
        public bool Save()
        {
            // File.CreateText creates or overwrites hash_file.conf in the root; the method either
            // returns true or throws.
            using (var stream = File.CreateText(Path.Combine(CheckDirectoty, "hash_file.conf")))
            {
                stream.Write(GetJson(FileDisgest));
                stream.Flush();
                return true;
            }
        }

    }
}
