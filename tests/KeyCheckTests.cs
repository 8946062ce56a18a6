/*
 * Tests GatewayKeyCheck, which sorts an API key into Accepted, Rejected or Unavailable. One test
 * runs CheckAsync against a local gateway stub started through Server with a list of keys;
 * CheckAsync reads the gateway address from the QUADATEC_GATEWAY environment variable set just
 * before. The other calls Classify directly on status codes and response bodies.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Quadatec.Setup.Tests
{
    public class KeyCheckTests
    {
        [Fact]
        public async Task GatewayAcceptsOnlyListedKeys()
        {
            string input = Support.ResetHome();
            string keys = Path.Combine(input, "keys.txt");
            File.WriteAllText(keys, "sk-listed-key-0001\n");
            // Starts the gateway stub script with the keys file, so only the one listed key is
            // accepted.
            using (var gateway = new Server("\"" + Path.Combine(Support.Root, "stubs", "gateway.py") + "\" \"" + keys + "\" {0}"))
            {
                // The variable stays set after the using block, so the last call still goes to the
                // address of the stopped stub.
                Environment.SetEnvironmentVariable("QUADATEC_GATEWAY", gateway.Address);
                Assert.Equal(GatewayKeyCheckResult.Accepted, await GatewayKeyCheck.CheckAsync("sk-listed-key-0001"));
                Assert.Equal(GatewayKeyCheckResult.Rejected, await GatewayKeyCheck.CheckAsync("sk-unlisted-key-01"));
            }
            // Nothing listens there any more: a network failure is never a rejection.
            Assert.Equal(GatewayKeyCheckResult.Unavailable, await GatewayKeyCheck.CheckAsync("sk-listed-key-0001"));
        }

        [Fact]
        public void ClassifyNeedsAnAssistantReply()
        {
            // Among these cases a 401 is the only rejection; a redirect counts as Unavailable.
            Assert.Equal(GatewayKeyCheckResult.Rejected, GatewayKeyCheck.Classify(401, null));
            Assert.Equal(GatewayKeyCheckResult.Unavailable, GatewayKeyCheck.Classify(302, null));
            // A 200 alone is not enough: the body must parse and hold a choice whose message has
            // role exactly lowercase assistant and non-blank content; a null entry among the
            // choices is skipped.
            Assert.Equal(GatewayKeyCheckResult.Unavailable, GatewayKeyCheck.Classify(200, ""));
            Assert.Equal(GatewayKeyCheckResult.Unavailable, GatewayKeyCheck.Classify(200, "{\"choices\":"));
            Assert.Equal(GatewayKeyCheckResult.Unavailable, GatewayKeyCheck.Classify(200, "{\"choices\":[]}"));
            Assert.Equal(GatewayKeyCheckResult.Unavailable, GatewayKeyCheck.Classify(200, "{\"choices\":[{\"message\":{\"role\":\"Assistant\",\"content\":\"READY\"}}]}"));
            Assert.Equal(GatewayKeyCheckResult.Unavailable, GatewayKeyCheck.Classify(200, "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\" \"}}]}"));
            Assert.Equal(GatewayKeyCheckResult.Accepted, GatewayKeyCheck.Classify(200, "{\"choices\":[null,{\"message\":{\"role\":\"assistant\",\"content\":\"READY\"}}]}"));
        }
    }
}
