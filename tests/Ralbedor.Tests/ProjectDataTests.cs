using System.Linq;
using Ralbedor.Services;
using Xunit;

namespace Ralbedor.Tests
{
    /// <summary>
    /// The stand-in's data file holds valis 1-4, requirements 1-3 and test procedure 1 in project 1, and valis 5-7,
    /// requirements 4-5 and test procedure 2 in project 2. Requirement 1 changed on 2024-04-01; requirement 3 was
    /// made on 2024-03-15.
    /// </summary>
    [Collection("Ralbedor")]
    public class ProjectDataTests
    {
        private readonly StandInServer server;

        public ProjectDataTests(StandInServer server)
        {
            this.server = server;
        }

        [Fact]
        public void ProjectDataIsThatProjectsOnly()
        {
            RalbedorServicesManager.AuthenticateUser(server.Domain, "bob", "bob-pass");

            Assert.Equal(new[] { 5, 6, 7 }, RalbedorServicesManager.GetVali(2).Select(v => v.id));
            var requirements = RalbedorServicesManager.GetRequirements(1);
            Assert.Equal(new[] { 1, 2, 3 }, requirements.Select(r => r.id));
            Assert.Equal("The rover mass shall not exceed 160 kg.", requirements[0].text);
            Assert.Equal(new[] { 2 }, RalbedorServicesManager.GetTestProcedures(2).Select(p => p.id));
        }

        [Fact]
        public void HistoryGivesTheVersionsOfThatTime()
        {
            RalbedorServicesManager.AuthenticateUser(server.Domain, "bob", "bob-pass");

            var requirements = RalbedorServicesManager.GetRequirementsHistory("2024-03-01T03:30");
            Assert.Equal(new[] { 1, 2, 4, 5 }, requirements.Select(r => r.id));
            Assert.Equal("The rover mass shall not exceed 150 kg.", requirements[0].text);
        }

        [Fact]
        public void WithoutASessionNothingIsAsked()
        {
            RalbedorServicesManager.AuthenticateUser(server.Domain, "bob", "wrong");

            // A request would need the session's token: without the session check the call throws.
            Assert.Empty(RalbedorServicesManager.GetVali(1));
        }

        [Fact]
        public void TheLatestAddInVersionIsRead()
        {
            RalbedorServicesManager.AuthenticateUser(server.Domain, "bob", "bob-pass");

            Assert.Equal("1.1.0", RalbedorServicesManager.GetLatestVersion("/rest/plugins/word/windows/"));
        }
    }
}
