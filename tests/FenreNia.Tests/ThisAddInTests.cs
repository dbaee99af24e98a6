/*
 * Checks that the add-in's startup reads back a saved session and saved preferences, and that its
 * shutdown writes the preferences back and deletes the block pictures. The constructor points
 * XDG_CONFIG_HOME at a fresh temporary folder and asserts that ApplicationData follows it, so
 * everything the test writes lives there; Dispose deletes that folder. The test seeds the data
 * through AuthRepository, starts the add-in with a provider that serves a Word Application,
 * changes a preference, creates a block picture, then runs shutdown.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Word;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Xunit;

namespace FenreNia.Tests
{
    /// <summary>
    /// The add-in's start as Word's runtime drives it, with no document open (a pane needs WPF). The add-in's
    /// entry object can be made once per process, so one test covers the start and the shutdown (preferences saved, block pictures deleted).
    /// </summary>
    public class ThisAddInTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives each test instance its own folder, so runs never share settings
        /// files.
        /// </summary>
        private readonly string appData = Path.Combine(Path.GetTempPath(), "fenrenia-tests-" + Guid.NewGuid().ToString("N"));

        public ThisAddInTests()
        {
            Directory.CreateDirectory(appData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            // Fails the constructor before anything is written if the application-data folder did
            // not move to the temporary one.
            Assert.Equal(appData, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        public void Dispose()
        {
            Directory.Delete(appData, true);
        }

        [Fact]
        public void StartupRestoresSessionAndPreferencesAndShutdownSavesThePreferences()
        {
            AuthRepository repository = new AuthRepository();
            // Startup is expected to join UserName and Domain with "||" into the static
            // UserIdentifier.
            repository.AddOrUpdateAuthenticationInfo(new AuthenticationResult
            {
                access_token = "token", token_type = "Bearer", expires_in = 36000, UserName = "alice", Domain = "http://127.0.0.1:5123", Created = DateTime.Now
            });
            repository.SaveUserPreferences(new UserPreferences { LastSelectedProjectID = 2, LastSelectedWorkspaceID = 1, UpdatePreference = false });
            // A Version of "16.0" should come back as WordVersion 16.
            Application word = new Application { Version = "16.0" };
            ThisAddIn addIn = new ThisAddIn(new ApplicationFactory(), new HostItems(word));

            addIn.RunStartup();

            Assert.Equal("alice||http://127.0.0.1:5123", ThisAddIn.UserIdentifier);
            Assert.Equal(2, addIn.UserPreference.LastSelectedProjectID);
            Assert.False(addIn.UserPreference.UpdatePreference);
            Assert.Equal("1.0.0", ThisAddIn.assemblyVersion);
            Assert.Equal(16, addIn.WordVersion);

            // The value moves from the seeded 2 to 5, so reading 5 afterwards proves that shutdown
            // saved it.
            addIn.UserPreference.LastSelectedProjectID = 5;
            string blockPicture = Path.Combine(Directory.CreateDirectory(Path.Combine(appData, "valiBlocks")).FullName, "block.png");
            // Only the file's existence matters: shutdown must delete it from the valiBlocks
            // folder.
            File.WriteAllText(blockPicture, "");
            addIn.RunShutdown();
            Assert.Equal(5, repository.GetUserPreferences().LastSelectedProjectID);
            Assert.False(File.Exists(blockPicture));
        }

        private sealed class HostItems : IServiceProvider
        {
            private readonly Application word;

            public HostItems(Application word)
            {
                this.word = word;
            }

            public object GetService(Type serviceType)
            {
                // Only the Application type is served; any other type gets null.
                return serviceType == typeof(Application) ? word : null;
            }
        }
    }
}
