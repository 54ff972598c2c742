/*
 * Entry point: args[0] picks the command and args[1] carries its input. That input is a file path
 * for "init" or a semicolon-separated field list for "query". Any exception reaching Main is
 * logged and sets the process exit code to 1. The assembly attribute above configures log4net from
 * the application's XML configuration.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using log4net;

[assembly: log4net.Config.XmlConfigurator]

namespace evtx
{
    class Program
    {
        /// <summary>
        /// One logger shared by every class here, registered under the EvtxQuery type name.
        /// </summary>
        public static readonly ILog logger = LogManager.GetLogger(typeof(EvtxQuery));
        static void Main(string[] args)
        {
            try
            {
                // Fewer than two arguments throws, and the catch below turns that into a logged
                // error with exit code 1.
                if (args.Length >= 2)
                {
                    string call = args[0];

                    switch (call)
                    {
                        case "init":
                            EvtxInit evtxInit = new EvtxInit();
                            evtxInit.execute(args[1]);
                            break;
                        case "query":
                            {
                                // The fields are file;fromId;fromSecondsAgo, then optional
                                // direction, range (default 100) and isSkipFirst.
                                string[] inputs = args[1].Split(';');
                                if (inputs.Length >= 3)
                                {
                                    String filePath = inputs[0];
                                    String from = inputs[1];
                                    String fromTimeDiffStr = inputs[2];
                                    string direction = "desc";
                                    int range = 100;
                                    bool isSkipFirst = false;
                                    if (inputs.Length > 3)
                                    {
                                        // Direction is lowercased, so "DESC" also reads newest
                                        // first.
                                        direction = inputs[3].ToLower();
                                    }
                                    if (inputs.Length > 4)
                                    {
                                        // A non-numeric range makes int.Parse throw, ending the
                                        // run with exit code 1.
                                        range = int.Parse(inputs[4]);
                                    }
                                    // isSkipFirst is read only when exactly six fields are given;
                                    // a value that bool.TryParse rejects counts as false.
                                    if (inputs.Length == 6)
                                    {
                                        if (!bool.TryParse(inputs[5], out isSkipFirst)) isSkipFirst = false;
                                    }
                                    EvtxQuery evtxQuery = new EvtxQuery();
                                    evtxQuery.execute(filePath, from, fromTimeDiffStr, range, isSkipFirst, direction);
                                }
                                else
                                {
                                    logger.Error("EVTX Parser query method missing from and to id's to query");
                                    Environment.ExitCode = 1;
                                }
                            }

                            break;
                        // "test" does nothing and exits with code 0.
                        case "test":
                            break;
                        default:
                            // An unknown command is logged, but the exit code stays 0.
                            logger.Error("evtx Parser does not support method: " + call);
                            break;
                    }
                }
                else
                {
                    throw new System.ArgumentException("EVTX Parser arguments missing");

                }
            }
            catch (Exception exc)
            {
                logger.Error("Error at Main:\n" + exc);
                Environment.ExitCode = 1;
            }
        }
    }
}
