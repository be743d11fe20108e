/*
 * Drives the service's work from a one-shot timer. OnStart reads the delay once, so a new delay
 * needs a restart. Each elapsed event runs RunCycle and then starts the timer again, so cycles
 * never overlap. RunCycle checks whether this instance is active, skips if today's reports exist,
 * makes the enabled reports and then records the date.
 */
using Models;
using System;
using System.ServiceProcess;
using System.Timers;

namespace lorbeLor
{
    /// <summary>
    /// Runs one cycle every StatsGenerator_Config.srv_MsTimeDelay milliseconds. A cycle makes the
    /// day's reports only when this instance's row is ON and they were not made today.
    /// </summary>
    class StatsGenerator : ServiceBase
    {
        private Timer timer;

        public StatsGenerator()
        {
            ServiceName = "StatsGenerator";
        }

        protected override void OnStart(string[] args)
        {
            StatsGenerator_Config configuration = new Functions().GetStatsGeneratorConfig();
            timer = new Timer(configuration.srv_MsTimeDelay);
            // With AutoReset off the timer fires once. Restarting it in finally keeps cycles
            // coming even when RunCycle throws, and the next delay counts from the end of this
            // cycle.
            timer.AutoReset = false;
            timer.Elapsed += (sender, e) =>
            {
                try
                {
                    RunCycle();
                }
                finally
                {
                    timer.Start();
                }
            };
            timer.Start();
        }

        protected override void OnStop()
        {
            timer.Stop();
        }

        internal void RunCycle()
        {
            Functions functions = new Functions();
            // False means this instance is not the active one. The check still writes the
            // heartbeat, as the service cycle tests show.
            if (!functions.checkSrvMaintenanceAndProcess())
            {
                return;
            }
            StatsGenerator_Config configuration = functions.GetStatsGeneratorConfig();
            // Both sides are dd-MM-yyyy text, so a report made at any time today skips the rest of
            // the cycle.
            if (functions.FormatDates(configuration.LastDatetreated) == DateTime.Now.ToString("dd-MM-yyyy"))
            {
                return;
            }
            if (configuration.AmbassadorReport)
            {
                AmbassadorProgram_Config ambassadorConfig = functions.GetAmbassadorProgramConfig();
                functions.ExportAmbassadortoExcel(functions.RegularAmbassadorUsers(ambassadorConfig), functions.ProfessionalAmbassadorUsers(ambassadorConfig));
            }
            if (configuration.NotificationReport)
            {
                functions.ExportResultPushedNot();
            }
            // Written last: if an export throws, the date stays old and the next cycle tries the
            // reports again.
            functions.SetDateTreated();
        }
    }
}
