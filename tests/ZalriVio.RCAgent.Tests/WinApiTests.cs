using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using ZalriVio.RCAgent.WinAPI;

namespace ZalriVio.RCAgent.Tests
{
    // On Linux these run through the stand-in in stubs/, which runs any non-null token as the current user.
    public class CreateProcAsUserWithOutputTests
    {
        private static readonly IntPtr UserToken = new IntPtr(1);

        [Fact]
        public void ReturnsTheTrimmedOutputOfACommandWithQuotedArguments()
        {
            // Trimming strips printf's leading spaces and trailing newline but keeps the double
            // space, which shows the quotes kept "two  words" as one argument.
            string output = InSessionCalls.CreateProcAsUserWithOutput("printf \"  %s|%s\\n\" \"two  words\" three", UserToken, out int error);

            Assert.Equal("two  words|three", output);
            Assert.Equal(0, error);
        }

        [Fact]
        public void ReturnsAllOfAnOutputLargerThanThePipeBuffer()
        {
            // 100000 bytes is more than a pipe buffer holds, so the full length shows the output
            // was read while the child ran, with nothing lost.
            string output = InSessionCalls.CreateProcAsUserWithOutput("head -c 100000 /dev/zero", UserToken, out int error);

            Assert.Equal(100000, output.Length);
        }

        /// <summary>
        /// A missing program and a zero token both fail before any output, each with its own error
        /// code.
        /// </summary>
        [Theory]
        [InlineData("no-such-program-here --flag", 1, 2)]
        [InlineData("echo never", 0, 6)]
        public void ReturnsNullWithTheWin32ErrorWhenTheCommandCannotStart(string commandLine, int token, int expectedError)
        {
            string output = InSessionCalls.CreateProcAsUserWithOutput(commandLine, new IntPtr(token), out int error);

            Assert.Null(output);
            Assert.Equal(expectedError, error);
        }

        [Fact]
        public void KillsTheCommandAfterTheTimeoutAndReturnsItsPartialOutput()
        {
            var watch = Stopwatch.StartNew();
            // exec makes sleep the started process itself, so killing it at the 500 ms timeout
            // ends the command; the 10 s bound shows the call did not wait out the 30 s sleep.
            string output = InSessionCalls.CreateProcAsUserWithOutput("sh -c \"echo partial; exec sleep 30\"", UserToken, out int error, 500);

            Assert.Equal("partial", output);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"took {watch.Elapsed}");
        }
    }

    public class CreateProcAsUserTests
    {
        [Fact]
        public void StartsTheProgramAndReturnsItsProcessId()
        {
            string mark = Path.GetTempFileName();
            try
            {
                // In sh, $$ is the shell's own pid, which should match the pid that is returned.
                int pid = InSessionCalls.CreateProcAsUser($"sh -c \"echo $$ > '{mark}'\"", new IntPtr(1));

                // CreateProcAsUser does not wait for the child, so this polls up to 50 × 100 ms =
                // 5 s for the file to be written.
                for (int i = 0; i < 50 && new FileInfo(mark).Length == 0; i++)
                    Thread.Sleep(100);
                Assert.NotEqual(0, pid);
                Assert.Equal(pid.ToString(), File.ReadAllText(mark).Trim());
            }
            finally
            {
                File.Delete(mark);
            }
        }

        [Fact]
        public void ReturnsZeroForANullToken()
        {
            Assert.Equal(0, InSessionCalls.CreateProcAsUser("echo never", IntPtr.Zero));
        }
    }

    public class GetParentProcessIdTests
    {
        /// <summary>
        /// libc's getppid supplies the expected parent id on Linux.
        /// </summary>
        [DllImport("libc")]
        private static extern int getppid();

        [Fact]
        public void ReturnsTheParentOfTheCurrentProcessForThePseudoHandle()
        {
            Assert.Equal(getppid(), ProcessInfoFromNtQuery.GetParentProcessId(new IntPtr(-1)));
        }

        [Fact]
        public void ReturnsZeroForAnInvalidHandle()
        {
            // IntPtr.Zero is not a process handle, so the call reports 0.
            Assert.Equal(0, ProcessInfoFromNtQuery.GetParentProcessId(IntPtr.Zero));
        }
    }
}
