/*
 * Defines the agent's logging contract as error and info overloads, each taking a LogInfo plus an
 * optional source line and method name.
 */
using System;

namespace ZalriVio.RemoteControl.Contract
{
    public interface IRCLogger
    {
        void Error(string title, string exMessage, LogInfo logInfo, int line = -1, string method = "");

        void Error(string exMessage, LogInfo logInfo, int line = -1, string method = "");

        /// <summary>
        /// The exception may be null.
        /// </summary>
        void Error(string exMessage, Exception? ex, LogInfo logInfo, int line = -1, string method = "");

        void Info(string message, LogInfo logInfo, int line = -1, string method = "");

        void Info(string title, string message, LogInfo logInfo, int line = -1, string method = "");
    }
}
