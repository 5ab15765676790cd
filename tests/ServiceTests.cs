using System.Reflection;
using SOLROTIA.AutoUpdate;
using Xunit;

namespace SOLROTIA.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void TheUpdateServiceRefusesAnUpdaterWithoutAValidSignature()
        {
            // AutoUpdateThread runs a downloaded updater only when this check returns 0; an unsigned
            // program (this test assembly) must not pass.
            MethodInfo verify = typeof(UpdateEngine).Assembly.GetType("SOLROTIA.AutoUpdate.VerifyCodeSigning")
                .GetMethod("WinVerifyTrust", new[] { typeof(string) });

            uint result = (uint)verify.Invoke(null, new object[] { typeof(ServiceTests).Assembly.Location });

            Assert.NotEqual(0u, result);
        }
    }
}
