/*
 * Logs a plain message, one carrying source id 42, and then a caught exception with an inner
 * exception at ERROR level with no HTTP context, all through LogUtility's static methods.
 */
using System;
using IXROTIX.CommonComponent;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // The instance is discarded; the constructor is called for its side effect, which the
            // tests check configures log4net before any logging call.
            new LogUtility();

            LogUtility.LogMessage("Example", "Started", LogUtility.LogLevel.INFO);
            LogUtility.LogMessage(42, "Example", "Started with a source id", LogUtility.LogLevel.INFO);

            try
            {
                throw new InvalidOperationException("Something went wrong", new ArgumentException("Bad argument"));
            }
            catch (Exception ex)
            {
                LogUtility.LogException("Example", "Caught an exception", LogUtility.LogLevel.ERROR, ex, null);
            }
        }
    }
}
