/*
 * Plain holder for a file's name, byte contents, path and extension.
 */
namespace ZenlaTix.DataAccess
{
    public class FileInputResult
    {
        public string FileName;
        public byte[] Contents;
        public string Path;
        public string Extension;
    }
}
