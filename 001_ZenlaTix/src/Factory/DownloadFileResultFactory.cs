/*
 * Creates a DownloadFileResult, always passing true to its constructor.
 */
using ZenlaTix.REST;

namespace ZenlaTix.Factory
{
    public static class DownloadFileResultFactory
    {
        public static DownloadFileResult Create()
        {
            return new DownloadFileResult(true);
        }
    }
}
