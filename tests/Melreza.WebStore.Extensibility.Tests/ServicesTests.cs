/*
 * Checks that PingServicesPath completes against the fixture's running services and throws for a
 * loopback port on which nothing listens.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Melreza.WebStore.Extensibility.Tests
{
    [Collection("Services")]
    public class ServicesTests
    {
        private readonly ServicesFixture _services;

        public ServicesTests(ServicesFixture services)
        {
            this._services = services;
        }

        [Fact]
        public async Task PingAnswersOnlyWhereTheServicesListen()
        {
            await DeploymentHandler.PingServicesPath(this._services.ServicesPath);
            // FreePort closes its listener before returning, so no one listens on that port.
            await Assert.ThrowsAnyAsync<Exception>(() => DeploymentHandler.PingServicesPath(new Uri("http://127.0.0.1:" + TestProject.FreePort() + "/WebStore/")));
        }
    }
}
