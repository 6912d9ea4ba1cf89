/*
 * Reads file text by file name, or reads a file chosen by lists of file types and MIME types;
 * results come back as text or a FileInputResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IFileInput
    {
        string ReadFileText(string fileName);
        Task<ZenlaTix.DataAccess.FileInputResult> ReadFileAsync(List<string>fileTypes, List<string>mimeTypes);
        Task<string> ReadFileTextAsync(List<string> fileTypes, List<string> mimeTypes);
    }
}
