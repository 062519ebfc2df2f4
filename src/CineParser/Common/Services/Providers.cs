/*
 * Logging contract with info and error levels, used by the crawler.
 */
namespace Common.Services.Providers
{
    public interface IProviderLogger
    {
        void Info(string message);

        void Error(string message);
    }
}
