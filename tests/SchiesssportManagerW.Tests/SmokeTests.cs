using Xunit;

namespace SchiesssportManagerW.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void ProgramAssemblyLoads()
        {
            Assert.Equal("SchiesssportManagerW", typeof(W1131StartupOptions).Assembly.GetName().Name);
        }
    }
}
