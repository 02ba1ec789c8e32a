/*
 * Drives LogUtility's static logging and reads the results back from the log file that the
 * configured appender writes under the base directory. Each test logs unique message text, and
 * Entry returns the latest block holding that message, so output from other tests in the same file
 * doesn't confuse the checks. The nested helper types supply an exception with extra data, a
 * culture that runs code when a date is formatted, and a preloaded POST request for building an
 * HttpContext.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using IXROTIX.CommonComponent;
using log4net;
using Xunit;

namespace IXROTIX.CommonComponent.Tests
{
    /// <summary>
    /// One class only: the configure test resets log4net, and xunit runs classes in parallel.
    /// Each test finds its own entries in the file the shipped RollingFileAppender writes.
    /// </summary>
    public class LogUtilityTests
    {
        private static readonly string NL = Environment.NewLine;

        /// <summary>
        /// xunit builds a new instance for every test, so log4net is configured again even after
        /// the configure test has reset it.
        /// </summary>
        public LogUtilityTests()
        {
            new LogUtility();
        }

        [Fact]
        public void ConstructorConfiguresLog4netFromTheApplicationConfig()
        {
            // Both settings are cleared first, so the asserts below show that the constructor
            // itself restores them.
            LogManager.ResetConfiguration();
            log4net.Util.LogLog.InternalDebugging = false;

            new LogUtility();

            Assert.True(LogManager.GetRepository().Configured);
            Assert.True(log4net.Util.LogLog.InternalDebugging);
            LogUtility.LogMessage("Config", "configured", LogUtility.LogLevel.INFO);
            Assert.NotNull(Entry("configured"));
        }

        [Fact]
        public void LogMessageWritesEachOfTheFiveLevelsAndNothingOutsideThem()
        {
            // Enum.GetValues returns the values sorted, so FATAL, the value the assert after the
            // loop expects last, has the highest value.
            foreach (LogUtility.LogLevel level in Enum.GetValues(typeof(LogUtility.LogLevel)))
            {
                LogUtility.LogMessage("Levels", "level " + level, level);

                string entry = Entry("level " + level);
                // PadRight(6) matches the padded level column: " INFO" becomes " INFO " and "
                // WARN" becomes " WARN ", while " ERROR" and " DEBUG" stay as they are. Method=
                // must name this test, which is the caller, rather than a LogUtility member.
                Assert.Contains((" " + level).PadRight(6) + " Source=Levels SourceId= Method=" + nameof(LogMessageWritesEachOfTheFiveLevelsAndNothingOutsideThem) + NL, entry);
                Assert.Contains(NL + "Log Source: Levels" + NL, entry);
            }
            // The ThreadContext property holds only the message of the latest call on this thread.
            Assert.Equal("level FATAL", ThreadContext.Properties["LogMessage"]);

            // 6 is not a defined level, and the test expects no entry and no exception.
            LogUtility.LogMessage("Levels", "level 6", (LogUtility.LogLevel)6);
            Assert.Null(Entry("level 6"));
        }

        [Fact]
        public void SourceIdIsLoggedByItsOverloadAndBlankedByTheOther()
        {
            LogUtility.LogMessage(7, "Ids", "with id", LogUtility.LogLevel.WARN);
            LogUtility.LogMessage("Ids", "without id", LogUtility.LogLevel.WARN);

            string withId = Entry("with id"), withoutId = Entry("without id");
            Assert.Contains("Source=Ids SourceId=7 Method=", withId);
            Assert.Contains(NL + "Log Source Id : 7" + NL, withId);
            Assert.Contains("Source=Ids SourceId= Method=", withoutId);
            Assert.DoesNotContain("Log Source Id", withoutId);
        }

        [Fact]
        public void LogExceptionWritesStackTraceEveryInnerExceptionAndTheCaller()
        {
            var inner = new DetailedException();
            inner.AdditionalInformation["OrderId"] = "1234";
            // The exception is thrown and caught so that its StackTrace is filled in; inner is
            // never thrown.
            Exception caught = Record.Exception(new Action(() => { throw new InvalidOperationException("outer", inner); }));

            LogUtility.LogException("Errors", "chain", LogUtility.LogLevel.ERROR, caught, null);

            string entry = Entry("chain");
            Assert.Contains(" ERROR Source=Errors SourceId= Method=" + nameof(LogExceptionWritesStackTraceEveryInnerExceptionAndTheCaller) + NL, entry);
            Assert.Contains("StackTrace : " + NL + "------------" + NL + caught.StackTrace, entry);
            // Each exception in the chain is numbered from 1 and followed by a 52-dash rule.
            Assert.Contains("Exception #1" + NL + new string('-', 52) + NL + "Exception Type: System.InvalidOperationException" + NL + "Message: outer", entry);
            Assert.Contains("Exception #2" + NL + new string('-', 52) + NL + "Exception Type: " + typeof(DetailedException).FullName, entry);
            Assert.Contains("Additional Exception Information:" + NL + "  OrderId: 1234", entry);
            // The chain holds only outer and inner, so the numbering stops at 2.
            Assert.DoesNotContain("Exception #3", entry);
        }

        [Fact]
        public void LogExceptionWritesTheRequestBodyOnceAfterThePageHasReadIt()
        {
            var context = new HttpContext(new PostRequest("name=value&x=1"));
            // The body is read to its end first, as a page would, yet the entry below must still
            // contain it.
            Assert.Equal("name=value&x=1", new StreamReader(context.Request.InputStream).ReadToEnd());

            LogUtility.LogException(3, "Web", "request", LogUtility.LogLevel.FATAL, new Exception("failed"), context);
            // A later plain message shows that the stack trace and request body appear only in the
            // exception's own entry.
            LogUtility.LogMessage("Web", "after request", LogUtility.LogLevel.INFO);

            string entry = Entry("request");
            Assert.Contains(" FATAL Source=Web SourceId=3 Method=" + nameof(LogExceptionWritesTheRequestBodyOnceAfterThePageHasReadIt) + NL, entry);
            Assert.Contains(NL + "Log Source Id : 3" + NL, entry);
            Assert.Contains("HTTPContext : " + NL + "-------------" + NL + "name=value&x=1" + NL, entry);
            string after = Entry("after request");
            Assert.DoesNotContain("StackTrace", after);
            Assert.DoesNotContain("HTTPContext", after);
            Assert.DoesNotContain("name=value", after);
        }

        [Fact]
        public void LogExceptionKeepsItsDataWhenAnotherThreadLogsMeanwhile()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // LogMessage formats CreatedTime after LogException has raised its flags: another thread logs right then.
            Thread.CurrentThread.CurrentCulture = new DateFormatHook(() =>
            {
                // The other thread logs while this thread is midway through LogException. Join
                // blocks, so its entry is written before this thread continues.
                var other = new Thread(() => LogUtility.LogMessage("Threads", "other thread", LogUtility.LogLevel.INFO));
                other.Start();
                other.Join();
            });
            try
            {
                LogUtility.LogException("Threads", "this thread", LogUtility.LogLevel.ERROR, new Exception("failed"), null);
            }
            finally
            {
                // The current culture is restored even if logging throws, so later code on this
                // thread formats normally.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // Each thread's entry must carry only its own data: the stack trace appears here and
            // not in the other thread's entry.
            Assert.Contains("StackTrace : " + NL, Entry("this thread"));
            Assert.DoesNotContain("StackTrace", Entry("other thread"));
        }

        [Fact]
        public void LogExceptionWithoutAnExceptionWritesNothingAndThrowsNothing()
        {
            // An exception thrown here would fail the test, so this also checks that a null
            // exception is tolerated.
            LogUtility.LogException("Null", "no exception", LogUtility.LogLevel.ERROR, null, null);

            Assert.Null(Entry("no exception"));
        }

        /// <summary>
        /// The latest entry whose message line is the given one, from its pattern line to the next.
        /// </summary>
        private static string Entry(string message)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "CommonComponent.log");
            string log;
            // FileShare.ReadWrite lets the file be read while the appender still holds it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                log = reader.ReadToEnd();
            }
            // (?m) anchors at each line start, and the lookahead splits before each line that has
            // a level and then Source=, so each part begins with its pattern line. LastOrDefault
            // returns null when no entry matches, which the tests use to assert that nothing was
            // logged.
            return Regex.Split(log, "(?m)^(?=.* (?:DEBUG|INFO|WARN|ERROR|FATAL) +Source=)")
                .LastOrDefault(e => e.Contains(NL + "Log Message: " + message + NL));
        }

        public class DetailedException : Exception
        {
            /// <summary>
            /// The test expects each pair to be printed as "  OrderId: 1234" under the
            /// additional-information heading.
            /// </summary>
            public Dictionary<string, string> AdditionalInformation { get; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Runs an action the first time date formatting asks this culture for its format.
        /// </summary>
        private class DateFormatHook : CultureInfo
        {
            private Action hook;

            public DateFormatHook(Action hook) : base("")
            {
                this.hook = hook;
            }

            public override object GetFormat(Type formatType)
            {
                // Interlocked.Exchange takes the hook and clears it in one step, so it runs only
                // once, even if formatting asks again during the hook.
                Action run = formatType == typeof(DateTimeFormatInfo) ? Interlocked.Exchange(ref hook, null) : null;
                run?.Invoke();
                // The invariant format is still returned, so the date is formatted normally after
                // the hook has run.
                return base.GetFormat(formatType);
            }
        }

        /// <summary>
        /// A POST request whose whole body is preloaded, as a host hands it to System.Web.
        /// </summary>
        private class PostRequest : SimpleWorkerRequest
        {
            private readonly byte[] body;

            /// <summary>
            /// The request uses virtual path "/", the base directory as its physical path,
            /// page.aspx, an empty query and a discarding output writer.
            /// </summary>
            public PostRequest(string body) : base("/", AppDomain.CurrentDomain.BaseDirectory, "page.aspx", "", TextWriter.Null)
            {
                this.body = Encoding.ASCII.GetBytes(body);
            }

            public override string GetHttpVerbName() => "POST";
            public override byte[] GetPreloadedEntityBody() => body;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            /// <summary>
            /// Content-Length is the byte count of the body, for example 14 for
            /// "name=value&amp;x=1", so the whole preloaded body is read.
            /// </summary>
            public override string GetKnownRequestHeader(int index) =>
                index == HeaderContentLength ? body.Length.ToString() : base.GetKnownRequestHeader(index);
        }
    }
}
