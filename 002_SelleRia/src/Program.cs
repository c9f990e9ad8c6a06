/*
 * Registers an event source under a custom Windows event log if that source is not registered yet,
 * then sets the log's size limit and overflow behaviour; a bad argument or any exception ends the
 * program silently.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace SelleRia
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                if (args == null)
                    return;
                // Expects exactly two arguments: the log name first, then the source name.
                if (args.Count() != 2)
                    return;

                CreateSourceInEventsLogRunAsAdmin(args[0],args[1]);                
            }
            catch
            {
            }
        }
        public static void CreateSourceInEventsLogRunAsAdmin (String CustomEventLogName,String AppName)
        {
            try
            {
                if (String.IsNullOrEmpty(CustomEventLogName) || String.IsNullOrEmpty(AppName))
                        return;

                if (!EventLog.SourceExists(AppName))
                {
                    // If the named log does not exist yet, creating the source creates that log as
                    // well.
                    EventLog.CreateEventSource(AppName, CustomEventLogName);
                }

                EventLog myLog = new EventLog(CustomEventLogName);
                if (myLog != null)
                {
                    // The limit is given in kilobytes.
                    myLog.MaximumKilobytes = 4194240;
                    // With DoNotOverwrite, a full log keeps its existing entries and new ones are
                    // not written.
                    myLog.ModifyOverflowPolicy(OverflowAction.DoNotOverwrite, 9999);
                }
            }
            catch
            {
            }
        }
    }
}
