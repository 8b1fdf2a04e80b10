using System;
using Server;
using Xunit;

namespace SAP.Net.Http.Tests
{
    /// <summary>The server stand-in, started once in-process on a free port.</summary>
    internal static class StandIn
    {
        private static readonly Lazy<StandInServer> server = new Lazy<StandInServer>(() =>
        {
            var started = new StandInServer(0, "user", "secret");
            started.Start();
            return started;
        });

        public static Uri At(string pathAndQuery) => new Uri("http://127.0.0.1:" + server.Value.Port + pathAndQuery);
    }

    /// <summary>Tests that show UI or set the device family share the process-wide UI stand-in: one at a time.</summary>
    [CollectionDefinition("UI", DisableParallelization = true)]
    public class UICollection
    {
    }
}
