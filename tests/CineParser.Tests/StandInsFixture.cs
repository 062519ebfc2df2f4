/*
 * Starts MongoStandIn and AllocineStandIn once for every test in the "StandIns" collection. Run
 * launches CineParser.dll with a mode and returns its standard output.
 */
using System.Diagnostics;
using StandIns;
using Xunit;

namespace CineParser.Tests
{
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandInsFixture>
    {
    }

    public class StandInsFixture
    {
        public StandInsFixture()
        {
            new MongoStandIn().Start();
            new AllocineStandIn(Path.Combine(AppContext.BaseDirectory, "allocine")).Start();
        }

        public static string Run(string mode)
        {
            var start = new ProcessStartInfo("dotnet", $"CineParser.dll -mode {mode}") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            // The proxy variable sends the program's web requests to port 8080.
            start.Environment["http_proxy"] = "http://127.0.0.1:8080";
            using var process = Process.Start(start);
            // Reading all output before waiting keeps a full output pipe from blocking the child
            // process.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
