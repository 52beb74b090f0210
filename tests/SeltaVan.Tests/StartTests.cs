/*
 * Runs the agent with command-line arguments through Programs.RunAgent and checks its exit code
 * and output. The last test depends on an earlier run registering the PritaVioSEM scheme, so that
 * a link opened on the host reaches the agent with options carried inside the link.
 */
using System;
using Newtonsoft.Json;
using SeltaVan.Tests.Support;
using Xunit;

namespace SeltaVan.Tests
{
    /// <summary>
    /// Starting the agent: help, version, typed options, the PritaVioSEM link and a second instance.
    /// </summary>
    public class StartTests
    {
        // Linux keeps the low byte of an exit code: ERROR_BAD_CONFIGURATION (1610) is seen as 74.
        private const int BadConfiguration = 1610 & 0xFF;

        [Fact]
        public void HelpAndVersion()
        {
            // Help exits with 0 and must mention both options that the later tests pass.
            var (code, output) = Programs.RunAgent("--help");
            Assert.Equal(0, code);
            Assert.Contains("--action", output);
            Assert.Contains("--teamid", output);
            (code, output) = Programs.RunAgent("--version");
            Assert.Equal(0, code);
            Assert.Contains("Secure Endpoint Manager 1.0.0.0", output);
        }

        [Fact]
        public void UnknownActionAndMissingServerAreRefused()
        {
            string team = Guid.NewGuid().ToString("N");
            // The same team id is used for both refused runs.
            var (code, output) = Programs.RunAgent("--action", "bogus", "--teamid", team);
            Assert.Equal(BadConfiguration, code);
            Assert.Contains("Invalid action", output);
            (code, output) = Programs.RunAgent("--action", "connect", "--teamid", team);
            // The action is valid here, but no server is given, so the run fails with the same
            // truncated code.
            Assert.Equal(BadConfiguration, code);
            Assert.Contains("Server and TeamId are required in order to connect.", output);
        }

        [Fact]
        public void LinkOpensTheAgentThroughItsRegisteredScheme()
        {
            // Any run registers the scheme for the agent's own exe.
            Programs.RunAgent("--action", "bogus", "--teamid", Guid.NewGuid().ToString("N"));
            // Options is serialized to JSON and Base64-encoded after the scheme, so Version = true
            // reaches the agent without a command line.
            string link = "PritaVioSEM://" + Util.Base64Encode(JsonConvert.SerializeObject(new Options { Version = true }));
            using (var open = Programs.StartOnHost("--open", link))
            {
                Assert.True(open.WaitForExit(60000));
                // After the timed wait succeeds, the untimed call also waits for redirected output
                // to finish before it is read.
                open.WaitForExit();
                Programs.WaitUntil(() => Programs.Output(open).Contains("Secure Endpoint Manager 1.0.0.0"), 30, "the agent's version");
            }
        }
    }
}
