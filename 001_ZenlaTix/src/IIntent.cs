/*
 * Declares device actions the shared code asks each platform for. These cover maps, phone calls,
 * the camera for a table row, email, and saving and opening files. They also cover device time and
 * identity, notifications, starting a sync, writing a PDF report, and measuring text width for
 * splitting strings. SqliteLogger uses GetTime to stamp each log entry.
 */
using System;
using System.Threading.Tasks;

namespace ZenlaTix
{
    public interface IIntent
    {
        Task<bool> DoMapping(string name, string addr, string city = null, string state = null, string zip = null, double latitude = 0, double longitude = 0);
        bool DoCall(string number);
        Task<bool> DoCamera(string TableName, string RowPointer, bool useCamera = true);
        void DoEmail(string[] email, string subject = null, string body = null, string[] attachments = null);
        void MainPartnerChanged();
        Task<string> SaveFile(string contents, string name, bool append);
        void OpenFile(string filename, byte[] file, string mediaType);
        Task<DateTime> GetTime();
        string GetDeviceID();
        string GetDeviceName();
        void DoNotify(string title, string description);
        Task<bool> DoSync(bool skipCheck = false, bool UploadOnly = false);
        void WritePdf(System.Collections.Generic.List<ReportObjects> rpt, bool autoAttach, bool preview, string fileName, string TableName, string RowPointer);
        string SplitStringByWidth(ref string input, float maxwidth, int textSize, bool bold);
        float GetStringWidth(string input, int textSize, bool bold);
    }
}
