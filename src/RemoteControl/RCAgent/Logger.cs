/*
 * Implements IRCLogger by passing every call to one static log4net logger named
 * ZalriVio.RemoteControl.RCAgent. Only the message text, plus the exception in one Error overload,
 * reaches log4net; the title, LogInfo, line and method arguments are accepted but not written.
 */
using ZalriVio.RemoteControl.Contract;

namespace ZalriVio.RemoteControl.RCAgent
{
    public class Logger: IRCLogger
    {
        /// <summary>
        /// Static, so all Logger instances write through this one shared logger.
        /// </summary>
        public static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger("ZalriVio.RemoteControl.RCAgent");

        public void Error(string title, string exMessage, LogInfo logInfo, int line = -1, string method = "")
        {
            Log.Error(exMessage);
        }

        public void Error(string exMessage, LogInfo logInfo, int line = -1, string method = "")
        {
            Log.Error(exMessage);
        }

        public void Error(string exMessage, System.Exception? ex, LogInfo logInfo, int line = -1, string method = "")
        {
            Log.Error(exMessage, ex);
        }

        public void Info(string message, LogInfo logInfo, int line = -1, string method = "")
        {
            Log.Info(message);
        }

        public void Info(string title, string message, LogInfo logInfo, int line = -1, string method = "")
        {
            Log.Info(message);
        }
    }

}
