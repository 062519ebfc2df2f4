/*
 * Writes log lines through NLog as TeamCity service messages, so a build log shows info lines and
 * marks errors with status ERROR.
 */
using Common.Services.Providers;

namespace Evrifen.Teamcity.Loggers
{
    public class TeamcityLogger : IProviderLogger
    {
        private readonly NLog.Logger logger;

        public TeamcityLogger(NLog.Logger logger)
        {
            this.logger = logger;
        }

        public void Info(string message)
        {
            logger.Info($"##teamcity[message text='{Escape(message)}']");
        }

        public void Error(string message)
        {
            logger.Error($"##teamcity[message text='{Escape(message)}' status='ERROR']");
        }

        private static string Escape(string value)
        {
            // Pipes must be doubled first, or the pipes added by the later replacements would be
            // escaped again; for example, it's becomes it|'s.
            return value.Replace("|", "||").Replace("'", "|'").Replace("\n", "|n").Replace("\r", "|r").Replace("[", "|[").Replace("]", "|]");
        }
    }
}
