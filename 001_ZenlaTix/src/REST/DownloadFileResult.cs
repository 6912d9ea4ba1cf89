/*
 * Carries a downloaded file's bytes, a success flag preset by the constructor, and an error text.
 */
namespace ZenlaTix.REST
{
    public class DownloadFileResult
    {
        public byte[] file;
        public bool result;
        public string error;
        public DownloadFileResult(bool defResult)
        {
            result = defResult;
        }
    }
}
