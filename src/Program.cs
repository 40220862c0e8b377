/*
 * Builds a GranularBuilder from the command-line arguments and executes it, setting exit code 0 on
 * success; any exception is printed to standard error, logged to the Windows event log under
 * "Audio Build", and sets exit code -1.
 */
using System;
using audAssetBuilderCommon;
using System.Diagnostics;
using audGranularBuilder;

namespace audGranularBuilder
{
    class Program
    {
        static void Main(string[] args)
        {            
            try
            {
                // The main function for our binary, we simply build the C# thing and run!
                GranularBuilder builder = new GranularBuilder(args);
                builder.Execute();
                Environment.ExitCode = 0;
            }
            catch(Exception e)
            {
                Console.Error.WriteLine(e.ToString());

                // Joins the arguments with a trailing space after each, so the log entry shows
                // which invocation failed.
                string fullCommandLine = "";
                foreach(string argument in args)
                {
                    fullCommandLine += argument + " ";
                }

                EventLog.WriteEntry("Audio Build","GranularBuilder: " + fullCommandLine + " - " + e.ToString());                        

                // Return non-zero error code.
                Environment.ExitCode = -1;
            }
        }
    }
}
