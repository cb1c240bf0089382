/*
 * Holds one relative path and its uppercase-hex MD5, written as one entry of hash_file.conf.
 */
namespace copyconffile
{
    public class Md5Disgest
    {
        public string filename_with_path { get; set; }
        public string digest { get; set; }
    }
}
