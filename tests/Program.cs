using TorleMex.LoggingLV;

namespace TorleMex.Tests
{
    /// <summary>
    /// Started as a program by LogTests: writes two console log lines from managed thread 1, the
    /// only thread that the short line form is kept for.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Logger.Settings.WriteToConsole = true;
            var log = new Log();
            log.LogMessage(Logger.Severity.Warning, "first");
            log.LogMessage(Logger.Severity.Information, "second");
        }
    }
}
