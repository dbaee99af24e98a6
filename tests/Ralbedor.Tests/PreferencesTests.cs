/*
 * Saves user, vali and template preferences through AuthRepository and reads each kind back. The
 * "Ralbedor" collection runs it with that collection's fixture, which moves the application-data
 * folder to a temporary one, so the saved files never reach the user's own profile.
 */
using System.Collections.Generic;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Xunit;

namespace Ralbedor.Tests
{
    [Collection("Ralbedor")]
    public class PreferencesTests
    {
        [Fact]
        public void PreferencesAreSavedAndReadBackWithoutTheCreateNewTemplate()
        {
            var repository = new AuthRepository();
            repository.SaveUserPreferences(new UserPreferences { LastSelectedProjectID = 2, LastSelectedWorkspaceID = 1, UpdatePreference = false });
            repository.SaveValiPreferences(new ValiPreferences { separator = ":", format = "Plain" });
            // Two templates go in, but Assert.Single below requires the one named "Create New" to
            // be left out.
            repository.SaveTemplatePreferences(new List<TemplatePreferences>
            {
                new TemplatePreferences { TemplateID = 1, TemplateName = "Create New" },
                new TemplatePreferences { TemplateID = 2, TemplateName = "Mass line", TemplateText = "{mass} kg", isUploaded = true }
            });

            UserPreferences user = repository.GetUserPreferences();
            // Comparing tuples checks every field in one assertion and shows all of them when it
            // fails.
            Assert.Equal((2, 1, false), (user.LastSelectedProjectID, user.LastSelectedWorkspaceID, user.UpdatePreference));
            ValiPreferences vali = repository.GetValiPreferences();
            Assert.Equal((":", "Plain"), (vali.separator, vali.format));
            TemplatePreferences template = Assert.Single(repository.GetTemplatePreferences());
            Assert.Equal((2, "Mass line", "{mass} kg", true), (template.TemplateID, template.TemplateName, template.TemplateText, template.isUploaded));
        }
    }
}
