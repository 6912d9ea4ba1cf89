/*
 * Platform hook that opens a document at a file path with a MIME type.
 */
namespace ZenlaTix
{
    public interface IDocumentViewer
    {
        void ShowDocumentFile(string filePath, string mimeType);
    }
}
