/*
 * Toggles the technician's clock-on against a service order, line or operation, keeping the
 * current clock-on in the local settings record as the gClockedOn time plus SRO, line and
 * operation. With no live clock-on it simply clocks on to the requested task. Otherwise it asks
 * the user to clock off, clear or stay, may open a prefilled labor entry for the elapsed time, and
 * then either moves the clock-on to the new task or clears it. Each change is saved to the
 * settings store, copied to Shared.LocalSettings and announced through MessagingCenter so pages
 * refresh.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using Xamarin.Forms;
using ZenlaTix.Process;
using ZenlaTix.Pages;

namespace ZenlaTix.Process
{
    public class ClockOff : IClockOff
    {
        private readonly IDatabaseCrud<LOCAL_Settings> _settingsCrud;
        private readonly ILogger _logger;

        public ClockOff(IDatabaseCrud<LOCAL_Settings> settings, ILogger logger)
        {
            _settingsCrud = settings ?? throw new ArgumentNullException();
            _logger = logger ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// PROCESS IS AS FOLLOWS:
        /// 1) NOT CLOCKED ON - CLOCK ON
        /// 2) CLOCKED ON SRO LEVEL AND TASK HAS CHANGED - ASK TO CHANGE CLOCK ON OR STAY, ELSE ASK TO CLEAR CLOCK ON
        /// 3) CLOCKED ON SRO LINE LEVEL AND TASK HAS CHANGED - ASK TO CHANGE CLOCK ON OR STAY, ELSE ASK TO CLEAR CLOCK ON
        /// 4) CLOCKED ON SRO LINE OPER LEVEL AND TASK HAS CHANGED - ASK TO CHANGE CLOCK ON OR STAY, ELSE ASK TO CLEAR CLOCK ON
        /// </summary>
        /// <param name="sroNum"></param>
        /// <param name="sroLine"></param>
        /// <param name="sroOper"></param>
        /// <returns>Tuple.Item1, Clock OFF Succeeded, Tuple.Item2 Clock ON Success, Tuple.Item3 New Date</returns>
        public async Task<Tuple<bool, bool, string>> Process(string sroNum, int? sroLine = null, int? sroOper = null)
        {
            // This default (false, false, null) is what comes back when the user chooses to remain
            // clocked on or dismisses the prompt.
            Tuple<bool, bool, string> result = new Tuple<bool, bool, string>(false, false, null);
            try
            {
                bool clockItOn = false;
                int? clockedOnRecs = 0;

                //PULL CURRENT CLOCK ON LEVEL FROM SYSTEM
                var types = await _settingsCrud.GetRecordAsync(null);

                // A clock-on counts as live only if its target still exists locally; the most
                // specific level stored (operation, then line, then SRO) decides which table is
                // counted.
                if (types.gClockedOn != null)
                {
                    if (types.gClockedOnOper != null)
                    {
                        clockedOnRecs = await _settingsCrud.GetCount("SELECT Count(1) FROM [FSSROOpers] WHERE SroNum = ? AND SroLine = ? AND SroOper = ?", types.gClockedOnSRO, types.gClockedOnLine, types.gClockedOnOper);
                    }
                    else if (types.gClockedOnLine != null)
                    {
                        clockedOnRecs = await _settingsCrud.GetCount("SELECT Count(1) FROM [FSSROLines] WHERE SroNum = ? AND SroLine = ? ", types.gClockedOnSRO, types.gClockedOnLine);
                    }
                    else
                        clockedOnRecs = await _settingsCrud.GetCount("SELECT Count(1) FROM [FSSROs] WHERE SroNum = ?", types.gClockedOnSRO);

                    // A stale clock-on, e.g. one whose line has no row in FSSROLines, counts 0 and
                    // is silently replaced by the requested task without prompting.
                    if (clockedOnRecs > 0)
                    {
                        clockItOn = false;
                    }
                    else
                    {
                        clockItOn = true;
                    }
                }
                else
                {
                    clockItOn = true;
                }

                if (clockItOn)
                {
                    // The time comes from the platform IIntent service, and the returned string
                    // formats it with the current UI culture.
                    types.gClockedOn = await DependencyService.Get<IIntent>().GetTime();
                    types.gClockedOnSRO = sroNum;
                    types.gClockedOnLine = sroLine;
                    types.gClockedOnOper = sroOper;
                    result = new Tuple<bool, bool, string>(true, true, ((DateTime)types.gClockedOn).ToString(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat));
                    await _settingsCrud.SaveAsync(types);
                    // Saving first and then replacing the shared settings object keeps code that
                    // reads Shared.LocalSettings in step with the stored record.
                    Shared.LocalSettings = types;

                    MessagingCenter.Send<string>("", "UIUpdate");
                }
                else
                {
                    string line = "";
                    string oper = "";

                    if (types.gClockedOnLine != null)
                    {
                        line = string.Format(" - {0}", types.gClockedOnLine);
                        if (types.gClockedOnOper != null)
                        {
                            oper = string.Format(" - {0}", types.gClockedOnOper);
                        }
                    }
                    string select = AppResources.sSelectClockOnAction + ": " + types.gClockedOnSRO + line + oper;
                    var action = await App.NavPage.DisplayActionSheet(select, null, null, AppResources.sSSSFSClockOff, AppResources.sClearClockOn, AppResources.sRemainClockedOn);
                    // Clock off and clear both end the current clock-on; remaining clocked on
                    // leaves the settings untouched.
                    if (action == AppResources.sSSSFSClockOff || action == AppResources.sClearClockOn)
                    {
                        //Create Labor
                        if (action == AppResources.sSSSFSClockOff)
                        {
                            // The labor filter narrows to the same level as the clock-on and
                            // always asks for labor of Type 'A'.
                            Dictionary<string, string> filter = new Dictionary<string, string>();
                            if (types.gClockedOnOper != null)
                            {
                                filter.Add("SroNum", Shared.ValueQuoted(types.gClockedOnSRO));
                                filter.Add("SroLine", types.gClockedOnLine.ToString());
                                filter.Add("SroOper", types.gClockedOnOper.ToString());
                            }
                            else if (types.gClockedOnLine != null)
                            {
                                filter.Add("SroNum", Shared.ValueQuoted(types.gClockedOnSRO));
                                filter.Add("SroLine", types.gClockedOnLine.ToString());
                            }
                            else
                            {
                                filter.Add("SroNum", Shared.ValueQuoted(types.gClockedOnSRO));
                            }
                            filter.Add("Type", @"'A'");

                            var lbrView = await ServiceOrderLaborVMFactory.CreateAsync(filter, types.gClockedOnSRO, types.gClockedOnLine, types.gClockedOnOper, false, "A", true);
                            // If the labor record cannot be created, the method returns before
                            // touching the clock-on, so the user stays clocked on.
                            if (!await lbrView.NewRecord(types.gClockedOnSRO, types.gClockedOnLine, types.gClockedOnOper, true))
                            {
                                return new Tuple<bool, bool, string>(false, false, null);
                            }
                            else
                            {
                                DateTime now = await DependencyService.Get<IIntent>().GetTime();
                                // Elapsed hours are rounded to two places, e.g. clocked on at
                                // 08:00 and off at 09:20 gives 1.33 hours worked and to bill.
                                TimeSpan span = now - ((DateTime)types.gClockedOn);
                                lbrView.CurrentTran.HrsWorked = Shared.GetDecimal(Math.Round(span.TotalHours, 2));
                                lbrView.CurrentTran.HrsToBill = Shared.GetDecimal(Math.Round(span.TotalHours, 2));
                                lbrView.CurrentTran.StartDate = ((DateTime)types.gClockedOn);
                                lbrView.CurrentTran.EndDate = now;
                                // The labor page is pushed for the user to finish, and the
                                // clock-on below is changed without waiting for that entry to be
                                // saved.
                                await App.NavPage.PushAsync(new ServiceOrderLabor(lbrView));
                            }
                        }

                        //REMOVE CLOCK ON AND SAVE SETTINGS
                        //MAKE SURE IT HAS CHANGED BEFORE REFRESH OR CLEARING CLOCK ON
                        if ((sroNum != types.gClockedOnSRO) 
                            || ((types.gClockedOnLine != null != (sroLine != null))
                            || (types.gClockedOnOper != null != (sroOper != null))
                            || (types.gClockedOnLine != null && sroLine != null && sroLine != types.gClockedOnLine) 
                            || (sroNum == types.gClockedOnSRO && types.gClockedOnOper != null && sroOper != null && sroOper != types.gClockedOnOper)
                        ))
                        {
                            types.gClockedOn = await DependencyService.Get<IIntent>().GetTime();
                            types.gClockedOnSRO = sroNum;
                            types.gClockedOnLine = sroLine;
                            types.gClockedOnOper = sroOper;
                            result = new Tuple<bool, bool, string>(true, true, ((DateTime)types.gClockedOn).ToString(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat));
                        }
                        else
                        {
                            types.gClockedOn = null;
                            types.gClockedOnSRO = null;
                            types.gClockedOnLine = null;
                            types.gClockedOnOper = null;
                            result = new Tuple<bool, bool, string>(true, false, null);
                        }
                        // Saved in both branches, so the settings store always reflects the
                        // outcome of the prompt.
                        await _settingsCrud.SaveAsync(types);
                        Shared.LocalSettings = types;
                        // Item1 is true in both branches above, so pages are always told to update
                        // and refresh after a clock off or clear.
                        if (result.Item1)
                        {
                            MessagingCenter.Send<string>("", "UIUpdate");
                            MessagingCenter.Send<string>("", "DoRefresh");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including one from the prompt or the labor page, is logged and
                // reported as (false, false, null).
                _logger.WriteToLogAsync(true, e.Message);
                result = new Tuple<bool, bool, string>(false, false, null);
            }

            return result;
        }
    }
}
