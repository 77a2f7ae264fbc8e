/*
 * Checks that each IRCLogger overload on Logger writes one log4net event with the expected level
 * and rendered message, and that every event uses the ZalriVio.RemoteControl.RCAgent logger name.
 * It also checks that only the exception overload attaches its exception.
 */
using System;
using System.Linq;
using log4net.Appender;
using log4net.Config;
using Xunit;
using ZalriVio.RemoteControl.Contract;
using ZalriVio.RemoteControl.RCAgent;

namespace ZalriVio.RCAgent.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void EachCallWritesItsLevelAndMessageToLog4net()
        {
            var appender = new MemoryAppender();
            // A MemoryAppender keeps events in memory so they can be read back after the calls.
            BasicConfigurator.Configure(Logger.Log.Logger.Repository, appender);
            IRCLogger logger = new Logger();
            var info = new LogInfo();
            var ex = new InvalidOperationException("boom");

            logger.Error("title", "error with title", info);
            logger.Error("plain error", info);
            logger.Error("error with exception", ex, info);
            logger.Info("plain info", info);
            logger.Info("title", "info with title", info);

            var events = appender.GetEvents();
            // The expected strings leave out the titles, so the titled overloads must render only
            // their message text.
            Assert.Equal(
                new[] { "ERROR error with title", "ERROR plain error", "ERROR error with exception", "INFO plain info", "INFO info with title" },
                events.Select(e => e.Level + " " + e.RenderedMessage));
            Assert.All(events, e => Assert.Equal("ZalriVio.RemoteControl.RCAgent", e.LoggerName));
            // The third event comes from the exception overload, so it must carry the same
            // exception instance.
            Assert.Same(ex, events[2].ExceptionObject);
            Assert.Null(events[1].ExceptionObject);
        }
    }
}
