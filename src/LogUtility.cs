/*
 * Writes log entries through one log4net logger, both as a composed text message and as log4net
 * ThreadContext properties that an appender layout can read as fields. LogException puts an
 * exception's stack trace, its serialized chain of exceptions and, when an HttpContext is given,
 * the raw request body into the thread's context. It then raises two per-thread flags and calls
 * the matching LogMessage overload. LogMessage names the calling method from the stack and
 * refreshes the context properties. It appends the exception and request sections only when the
 * flags are set, clears the flags and dispatches on LogLevel. Because the properties and flags
 * live per thread, the exception data is set and consumed on the same thread within one call.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository;
using log4net.Config;
using log4net.Core;

namespace IXROTIX.CommonComponent
{
    public class LogUtility
    {
        #region Properties & Variables

        /// <summary>
        /// MethodBase.GetCurrentMethod() in a static field initializer returns the static
        /// constructor, so the logger is named after LogUtility itself. Every entry from all four
        /// public methods goes through this one logger.
        /// </summary>
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// These two flags are kept per thread, like the ThreadContext data they point at; they
        /// are set by LogException and cleared by the next LogMessage call on the same thread.
        /// </summary>
        [ThreadStatic]
        private static bool boException = false;
        [ThreadStatic]
        private static bool boHTTPContext = false;

        #endregion

        #region Constructors

        /// <summary>
        /// Loads log4net settings from the application's configuration file and turns on log4net's
        /// internal diagnostic messages. The static logging methods never run this, so this
        /// configuration happens only when some code creates an instance.
        /// </summary>
        public LogUtility()
        {
            //https://logging.apache.org/log4net/release/faq.html
            XmlConfigurator.Configure();
            log4net.Util.LogLog.InternalDebugging = true;
        }

        #endregion

        #region LogMethods

        public static void LogMessage(string LogSource, string Message, LogLevel Level)
        {
            string loglog;
            
            // The text starts with a newline, so the Log Source line begins on a line of its own.
            loglog = System.Environment.NewLine + "Log Source: " + LogSource + System.Environment.NewLine; 
            loglog = loglog + "Log Message: " + Message + System.Environment.NewLine;

            StackTrace stackTrace = new StackTrace();
            // Frame 1 is the direct caller of this method; when reached through LogException it
            // names LogException, so the original caller is taken from frame 2.
            StackFrame frame = stackTrace.GetFrame(boException ? 2 : 1);
            MethodBase Calling_method = frame.GetMethod();

            //Setting values to be used by RollingFileAppender
            log4net.ThreadContext.Properties["Method"]          = Calling_method.Name;
            log4net.ThreadContext.Properties["LogMessage"]      = Message;
            log4net.ThreadContext.Properties["SourceId"] = "";
            log4net.ThreadContext.Properties["Source"] = LogSource;
            // Local time formatted with the current culture's default pattern, stored as a string
            // rather than a DateTime.
            log4net.ThreadContext.Properties["CreatedTime"] = DateTime.Now.ToString();

            // Without a pending exception, the stack trace and inner-exception properties are
            // blanked so values from an earlier call on this thread don't reach the appender.
            if (boException == false)
            {
                log4net.ThreadContext.Properties["StackTrace"] = "";
                log4net.ThreadContext.Properties["InnerException"] = "";
            }
            else
            { 
                loglog = loglog + System.Environment.NewLine + "StackTrace : " + System.Environment.NewLine + "------------" + System.Environment.NewLine;
                // These properties were filled by LogException just before it set the flag.
                // Clearing the flag afterwards keeps the next plain message on this thread from
                // repeating them.
                loglog = loglog + log4net.ThreadContext.Properties["StackTrace"] + System.Environment.NewLine;
                loglog = loglog + log4net.ThreadContext.Properties["InnerException"] + System.Environment.NewLine;

                boException = false;
            }
            // The request body follows the same pattern: it is blanked unless LogException stored
            // one for this call.
            if (boHTTPContext == false)
            {
                log4net.ThreadContext.Properties["HTTPContext"]     = "";
            }
            else
            {
                loglog = loglog + "HTTPContext : " + System.Environment.NewLine + "-------------" + System.Environment.NewLine;
                loglog = loglog + log4net.ThreadContext.Properties["HTTPContext"] + System.Environment.NewLine;

                boHTTPContext = false;
            }

            // At most one branch can match. A value outside 1 to 5, such as (LogLevel)0, matches
            // none and writes nothing, though the context properties above were still updated.
            if (Level == LogLevel.DEBUG)
            {
                _Log.Debug(loglog);
            }
            if (Level == LogLevel.INFO)
            {
                _Log.Info(loglog);
            }
            if (Level == LogLevel.WARN)
            {
                _Log.Warn(loglog);
            }
            if (Level == LogLevel.ERROR)
            {
                _Log.Error(loglog);
            }
            if (Level == LogLevel.FATAL)
            {
                _Log.Fatal(loglog);
            }
        }

        /// <summary>
        /// Example: SourceId 7, source "Orders", message "Saved" gives a newline, then "Log Source
        /// Id : 7", "Log Source: Orders" and "Log Message: Saved", each ending in a newline, before
        /// any exception or request sections.
        /// </summary>
        public static void LogMessage(int SourceId, string LogSource, string Message, LogLevel Level)
        {
            String loglog;

            loglog = Environment.NewLine + "Log Source Id : " + SourceId + Environment.NewLine;
            loglog = loglog + "Log Source: " + LogSource + System.Environment.NewLine;
            loglog = loglog + "Log Message: " + Message + System.Environment.NewLine;

            StackTrace stackTrace = new StackTrace();           // get call stack
            StackFrame frame = stackTrace.GetFrame(boException ? 2 : 1);
            MethodBase Calling_method = frame.GetMethod();

            //Setting values to be used by RollingFileAppender
            log4net.ThreadContext.Properties["Method"]          = Calling_method.Name;
            log4net.ThreadContext.Properties["LogMessage"]      = Message;
            // SourceId is set only by this overload; the other one blanks it, so no earlier
            // value stays on the thread.
            log4net.ThreadContext.Properties["SourceId"]        = SourceId;
            log4net.ThreadContext.Properties["Source"]          = LogSource;
            log4net.ThreadContext.Properties["CreatedTime"]     = DateTime.Now.ToString();
            
            if (boException == false)
            {
                log4net.ThreadContext.Properties["StackTrace"] = "";
                log4net.ThreadContext.Properties["InnerException"] = "";
            }
            else
            { 
                loglog = loglog + System.Environment.NewLine + "StackTrace : " + System.Environment.NewLine + "------------" + System.Environment.NewLine;
                loglog = loglog + log4net.ThreadContext.Properties["StackTrace"] + System.Environment.NewLine;
                loglog = loglog + log4net.ThreadContext.Properties["InnerException"] + System.Environment.NewLine;

                boException = false;
            }

            if(boHTTPContext == false)
            {
                log4net.ThreadContext.Properties["HTTPContext"]     = "";
            }
            else
            {
                loglog = loglog + "HTTPContext : " + System.Environment.NewLine + "-------------" + System.Environment.NewLine;
                loglog = loglog + log4net.ThreadContext.Properties["HTTPContext"] + System.Environment.NewLine; 

                boHTTPContext = false;
            }
            if (Level == LogLevel.DEBUG)
            {
                _Log.Debug(loglog);
            }
            if (Level == LogLevel.INFO)
            {
                _Log.Info(loglog);
            }
            if (Level == LogLevel.WARN)
            {
                _Log.Warn(loglog);
            }
            if (Level == LogLevel.ERROR)
            {
                _Log.Error(loglog);
            }
            if (Level == LogLevel.FATAL)
            {
                _Log.Fatal(loglog);
            }
        }

        /// <summary>
        /// This method logs custom errror in a rolling file
        /// </summary>
        /// <param name="SourceName"></param>
        /// <param name="Message"></param>
        /// <param name="Level"></param>
        /// <param name="ActualException"></param>
        /// <param name="HTTPContext"></param>
        public static void LogException(string SourceName, string Message, LogLevel Level, Exception ActualException, HttpContext HTTPContext)
        {
            try
            {
                // The context properties are written before the flags are raised and LogMessage is
                // called, because LogMessage reads them. A null ActualException throws here and
                // the catch swallows it, so nothing is logged.
                log4net.ThreadContext.Properties["StackTrace"] = ActualException.StackTrace;
                log4net.ThreadContext.Properties["InnerException"] = SerializeToText(ActualException).ToString();
                if (HTTPContext != null)
                {
                    // Only the request body is recorded. The flag is raised only after this read
                    // succeeds.
                    log4net.ThreadContext.Properties["HTTPContext"]     = FormatRawRequest(HTTPContext.Request.InputStream);
                    boHTTPContext = true;
                }
                boException = true;
                LogMessage(SourceName, Message, Level);
            }
            catch
            {
                // Ignore error if unable to log error.
            }
        }

        /// <summary>
        /// Same as the overload above, except that SourceId is passed on to the matching LogMessage
        /// overload. Any failure, whether in serialization, reading the request or log4net, is
        /// swallowed, so this never throws to the caller.
        /// </summary>
        public static void LogException(int SourceId, string SourceName, string Message, LogLevel Level, Exception ActualException, HttpContext HTTPContext)
        {
            try
            {
                log4net.ThreadContext.Properties["StackTrace"]      = ActualException.StackTrace;
                log4net.ThreadContext.Properties["InnerException"]  = SerializeToText(ActualException).ToString();
                if (HTTPContext != null)
                {
                    log4net.ThreadContext.Properties["HTTPContext"] = FormatRawRequest(HTTPContext.Request.InputStream);
                    boHTTPContext = true;
                }
                boException = true;
                LogMessage(SourceId, SourceName, Message, Level);
            }
            catch
            {}
        }

        #endregion

        #region Utility Methods

        private static string FormatRawRequest(Stream pInputStream)
        {
            Byte[] lBytes = new Byte[0];
            // Seeks to the start because the request body may already have been read, which
            // requires a seekable stream. The whole body is then read with one Read call into a
            // buffer sized from Length cast to int.
            pInputStream.Seek(0, SeekOrigin.Begin);
            lBytes = new Byte[pInputStream.Length];
            pInputStream.Read(lBytes, 0, (int)pInputStream.Length);
            // UTF-8 decoding reads ASCII bodies as before and keeps non-ASCII characters.
            return Encoding.UTF8.GetString(lBytes);
        }

        /// <summary>
        /// Builds a readable dump of an exception and each inner exception, giving the name and
        /// value of each public property. A null input gives a single "No Exception Information
        /// Exists" line. Any failure is rethrown wrapped in a new Exception, which LogException's
        /// catch then swallows.
        /// </summary>
        private static StringBuilder SerializeToText(System.Exception ex)
        {
            StringBuilder SerializeStr;

            try
            {
                SerializeStr = new StringBuilder();

                if (ex == null)
                {
                    SerializeStr.AppendFormat("{0}{0}No Exception Information Exists{0}", System.Environment.NewLine);
                }
                else
                {
                    System.Exception localException = ex;
                    int exceptionCount = 1;

                    while (localException != null) // step through inner exceptions
                    {
                        // Sections are numbered from 1. For example, an exception with one inner
                        // exception produces sections #1 and #2, each starting with a blank line
                        // and a dashed rule.
                        SerializeStr.AppendFormat("{0}{0}Exception Information: Exception #{1}{0}{2}", System.Environment.NewLine, exceptionCount.ToString(), "----------------------------------------------------");
                        SerializeStr.AppendFormat("{0}Exception Type: {1}", System.Environment.NewLine, localException.GetType().FullName);

                        // GetProperties does not promise a fixed order, so the order of property
                        // lines within a section may vary.
                        foreach (PropertyInfo pi in localException.GetType().GetProperties())
                        {
                            // StackTrace is skipped because LogException stores it separately, and
                            // InnerException because the while loop writes it as its own numbered
                            // section.
                            if (pi.Name != "StackTrace" & pi.Name != "InnerException") // don't serialize
                            {
                                if (pi.GetValue(localException, null) == null) // property is empty
                                {
                                    SerializeStr.AppendFormat("{0}{1}: NULL/Undefined", System.Environment.NewLine, pi.Name);
                                }
                                else if (pi.Name == "AdditionalInformation") // serialize name/value pairs
                                {
                                    if (pi.GetValue(localException, null) != null)
                                    {
                                        // The value is cast, so an AdditionalInformation property
                                        // of any other type throws InvalidCastException and ends
                                        // the whole serialization.
                                        Dictionary<string, string> additionalInformation = (Dictionary<string, string>)pi.GetValue(localException, null);

                                        // An empty dictionary writes nothing for this property,
                                        // not even the heading.
                                        if (additionalInformation.Count > 0) // are there any name value pairs to serialize?
                                        {
                                            SerializeStr.AppendFormat("{0}Additional Exception Information:", System.Environment.NewLine);

                                            foreach (string Key in additionalInformation.Keys)
                                            {
                                                SerializeStr.AppendFormat("{0}  {1}: {2}", System.Environment.NewLine, Key, additionalInformation[Key]);
                                            }
                                        }
                                    }
                                }
                                else // serialize value
                                {
                                    // Values are written through their ToString, so a property
                                    // such as Data shows only what its type's ToString returns,
                                    // not its entries.
                                    SerializeStr.AppendFormat("{0}{1}: {2}", System.Environment.NewLine, pi.Name, pi.GetValue(localException, null));
                                }
                            }
                        }

                        localException = localException.InnerException;
                        exceptionCount = exceptionCount + 1;
                    }
                }
                return SerializeStr;
            }
            catch (Exception Pex)
            {
                throw new Exception("Error serializing  exception to text", Pex);
            }
        }

        #endregion
        
        #region "Enumerations"

        /// <summary>
        /// LogMessage compares these values only for equality to choose the log4net call, so the
        /// numbers carry no ordering or threshold here.
        /// </summary>
        public enum LogLevel : int
        {
            DEBUG = 1,
            INFO = 2,
            WARN = 3,
            ERROR = 4,
            FATAL = 5
        }

        #endregion
    }


}
