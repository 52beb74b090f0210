/*
 * Checks CommandLineParser on three kinds of input: typed flags, action names it does not know,
 * and a single link argument whose body after the scheme is Base64 JSON of a whole Options object.
 */
using Newtonsoft.Json;
using Xunit;

namespace SeltaVan.Tests
{
    public class CommandLineParserTests
    {
        private static Options Parse(params string[] args)
        {
            // Each case goes to the parser as a full argv with a program path first and the test's
            // arguments after it.
            var argv = new string[args.Length + 1];
            argv[0] = "TelbetroWebAgent.exe";
            args.CopyTo(argv, 1);
            return new CommandLineParser().ParseArguments(argv);
        }

        [Fact]
        public void TypedOptions()
        {
            var options = Parse("--action", "connect", "--server", "gw:8443", "--teamid", "T1", "--loglevel", "debug", "--legacymode");
            Assert.Equal(Action.Connect, options.Action);
            Assert.Equal("gw:8443", options.Server);
            Assert.Equal("T1", options.TeamId);
            Assert.Equal(LogLevel.Debug, options.LogLevel);
            Assert.True(options.LegacyMode);
            Assert.False(options.AgentlessMode);
        }

        [Fact]
        public void UnknownActionIsUnknown()
        {
            Assert.Equal(Action.Unknown, Parse("--action", "bogus").Action);
            // The numeric text "42" also gives Unknown. By contrast, the JSON in a link may give
            // Action as a number: 2 gives Disconnect.
            Assert.Equal(Action.Unknown, Parse("--action", "42").Action);
            Assert.Equal(Action.Unknown, Parse().Action);
        }

        [Fact]
        public void LinkCarriesBase64JsonOptions()
        {
            var sent = new Options { Action = Action.PortMap, TeamId = "T2", PipeName = "p", PortMapping = new PortMapping { name = "ssh" } };
            string payload = Util.Base64Encode(JsonConvert.SerializeObject(sent));
            // A browser may escape the padding and add a trailing slash.
            var options = Parse("pritaviosem://" + payload.Replace("=", "%3D") + "/");
            Assert.Equal(Action.PortMap, options.Action);
            Assert.Equal("T2", options.TeamId);
            Assert.Equal("ssh", options.PortMapping.name);
            // This link has a second scheme name in mixed case, with no escaping and no trailing
            // slash, and its JSON sets only Action.
            Assert.Equal(Action.Disconnect, Parse("PritaVioWebAgent://" + Util.Base64Encode("{\"Action\":2}")).Action);
        }
    }
}
