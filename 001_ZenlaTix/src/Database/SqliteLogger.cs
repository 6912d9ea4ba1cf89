/*
 * Logs to the LOCAL_Log table and shows exception messages as alerts. WriteToLogAsync alerts on
 * every exception first, turning HTML error pages into plain lines of text. It then filters by the
 * detail level fixed at construction and saves an entry stamped with device time and the name of
 * the method at stack frame 1. The parameterless constructor reads gLogDetailLevel once, so later
 * setting changes do not reach an existing instance. Every failure inside logging is swallowed.
 */
using ZenlaTix.Interfaces;
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using ZenlaTix.Factory;
using Xamarin.Forms;

namespace ZenlaTix.Database
{
    public class SqliteLogger : ILogger
    {
        #region Properties

        private readonly IDatabaseCrud<LOCAL_Log> DatabaseCrud;
        private readonly int LogDetail;

        #endregion
        #region Constructors

        public SqliteLogger(): this(LocalCrudFactory<LOCAL_Log>.Create(), LocalSettingsFactory.Create().gLogDetailLevel) {}

        public SqliteLogger(IDatabaseCrud<LOCAL_Log> crud, int detail)
        {
            DatabaseCrud = crud ?? throw new ArgumentNullException(nameof(crud));
            LogDetail = detail;
        }

        #endregion
        #region Public Methods

        public void DoAlert(string title, string message)
        {
            try
            {
                // The alert is queued on the UI thread with an empty title and the OK text, and
                // does nothing when App.NavPage is null.
                Device.BeginInvokeOnMainThread(async () => {
                    await App.NavPage?.DisplayAlert("", message, AppResources.sOK);
                });
            }
            catch (Exception e)
            {
                //catching all exceptions because all this logs a message
                WriteToLogAsync(false, e.Message);
            }
        }

        public async void WriteToLogAsync(bool bException, string message)
        {
            try
            {
                if (bException)
                {
                    // Matches HTML error pages case-insensitively and keeps only the part from the
                    // body tag on.
                    if(message != null && message.ToLower().StartsWith("<!doctype") && message.Contains("<body"))
                    {
                        try
                        {
                            message = message.Substring(message.IndexOf("<body"));
                            var sb = new StringBuilder();
                            // Captures text between a closing > and the next <, one line per
                            // non-blank piece. For example, <body><h1>Not Found</h1> yields Not
                            // Found. If nothing is captured, the trimmed HTML is kept.
                            foreach (Match m in Regex.Matches(message, @">([^><]+)\<"))
                            {
                                if (!(string.IsNullOrWhiteSpace(m.Groups[1]?.Value)))
                                {
                                    sb.AppendLine(m.Groups[1].Value);
                                }
                            }
                            if(sb.Length > 0)
                            {
                                message = sb.ToString();
                            }
                        }
                        catch (Exception e1) { };
                    }
                    // The alert comes before the level checks, so exceptions are shown even when
                    // logging is set to None.
                    DoAlert(AppResources.sExceptions, message);
                }

                // None saves nothing, and ExceptionsOnly skips informational messages. Any other
                // level value saves both kinds.
                if (LogDetail == (int)LogDetailType.None)
                    return;

                if (LogDetail == (int)LogDetailType.ExceptionsOnly && !bException)
                    return;

                message = bException ? "    Exception: \"" + message + "\"" : "Informational: \"" + message + "\"";

                var mylog = LocalLogFactory.Create(await DependencyService.Get<IIntent>().GetTime(), new StackTrace().GetFrame(1)?.GetMethod()?.Name, message);

                await DatabaseCrud.SaveAsync(mylog);
            }
            catch
            {
                //ignored as no where to log it out
            }
        }

        #endregion
    }
}
