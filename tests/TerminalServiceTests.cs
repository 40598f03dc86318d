/*
 * Checks that InitializeService returns true and raises Initialize once; the assembly attribute
 * makes xUnit run every test class one after another.
 */
using System;
using SmartTerminal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartTerminal.Tests
{
    public class TerminalServiceTests
    {
        [Fact]
        public void InitializeService_RaisesInitializeAndSucceeds()
        {
            IService service = new TerminalService();
            int raised = 0;
            service.Initialize += (sender, e) => raised++;

            Assert.True(service.InitializeService());
            Assert.Equal(1, raised);
        }
    }
}
