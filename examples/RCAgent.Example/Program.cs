/*
 * Runs a command-line demo of the agent's in-session calls: it sets up console logging, runs the
 * first argument and logs its captured output, then optionally starts the second argument as its
 * own process, and finally logs the parent process id. A null output or a process id of 0 is
 * logged as a failure, but the exit code is still 0.
 */
using System;
using log4net.Config;
using ZalriVio.RCAgent.WinAPI;
using ZalriVio.RemoteControl.Contract;
using ZalriVio.RemoteControl.RCAgent;

namespace ZalriVio.RCAgent.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: RCAgent.Example \"command to capture\" [\"command to start\"]");
                return 1;
            }

            // Configure log4net before the first logger call, or the messages below have no
            // appender to go to.
            BasicConfigurator.Configure(Logger.Log.Logger.Repository);
            IRCLogger logger = new Logger();
            var logInfo = new LogInfo();
            // On Windows the agent passes the token of a user's session; the stand-in in stubs/ runs any non-null token as the current user.
            var userToken = new IntPtr(1);

            string output = InSessionCalls.CreateProcAsUserWithOutput(args[0], userToken, out int error);
            if (output != null)
                logger.Info("Output of " + args[0] + ": " + output, logInfo);
            else
                logger.Error("Could not run " + args[0] + ": error " + error, logInfo);

            if (args.Length > 1)
            {
                int processId = InSessionCalls.CreateProcAsUser(args[1], userToken);
                if (processId != 0)
                    logger.Info("Started " + args[1] + " as process " + processId, logInfo);
                else
                    logger.Error("Could not start " + args[1], logInfo);
            }

            // An IntPtr of -1 is the Windows pseudo-handle for the current process.
            logger.Info("Parent process id: " + ProcessInfoFromNtQuery.GetParentProcessId(new IntPtr(-1)), logInfo);
            return 0;
        }
    }
}
