/*
 * Signs in against the collection's server and checks the stored session. The first test shows
 * that the right password gives a Bearer session that has not expired. It also shows that a wrong
 * password sets AuthenticationResults back to null. The second test saves a session, reads the
 * settings file as raw text to check that the token and the user name do not appear in it, and
 * then compares the saved session with the one read back.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using Xunit;

namespace Ralbedor.Tests
{
    [Collection("Ralbedor")]
    public class SignInTests
    {
        private readonly StandInServer server;

        public SignInTests(StandInServer server)
        {
            this.server = server;
        }

        [Fact]
        public void SignInGivesASessionAndAWrongPasswordLeavesNone()
        {
            RalbedorServicesManager.AuthenticateUser(server.Domain, "alice", "alice-pass");
            AuthenticationResult session = RalbedorServicesManager.AuthenticationResults;
            Assert.NotNull(session);
            Assert.False(string.IsNullOrEmpty(session.access_token));
            Assert.Equal("Bearer", session.token_type);
            Assert.False(session.IsExpired);

            // A failed sign-in clears the earlier session instead of keeping it.
            RalbedorServicesManager.AuthenticateUser(server.Domain, "alice", "wrong");
            Assert.Null(RalbedorServicesManager.AuthenticationResults);
        }

        [Fact]
        public void TheSessionIsStoredEncryptedAndReadBack()
        {
            var session = new AuthenticationResult
            {
                access_token = "token-1", token_type = "Bearer", expires_in = 36000, refresh_token = "refresh-1", scope = "read write",
                UserName = "alice", Domain = server.Domain, Key = "alice-pass", Created = new DateTime(2024, 5, 1, 10, 0, 0)
            };
            new AuthRepository().AddOrUpdateAuthenticationInfo(session);

            // The file is read from the fixture's temporary application-data folder.
            string file = File.ReadAllText(Path.Combine(server.AppData, "ralbedor.word.settings"));
            Assert.DoesNotContain("token-1", file);
            Assert.DoesNotContain("alice", file);
            // Comparing the JSON forms checks every serialised property at once, with no need for
            // AuthenticationResult to override Equals. The fixed Created value is part of what
            // must survive the round trip.
            Assert.Equal(JsonConvert.SerializeObject(session), JsonConvert.SerializeObject(new AuthRepository().GetAuthenticationResult()));
        }
    }
}
