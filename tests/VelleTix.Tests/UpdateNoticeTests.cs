/*
 * Tests for the update check. StaticServer serves a fixed body at a URL, the updateUrl setting
 * points Program.CheckForUpdate at it, and the tests look for an UpdateToast among the open forms
 * and at the settings left in InitConfig. VersionRules calls UpdateNotice.ShouldNotify directly.
 * Its arguments are the latest version, the current version, a skipped version, the last noticed
 * version and date, and today's date, and the test checks how versions compare and the once-a-day
 * rule.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests
{
    public class UpdateNoticeTests : DataFolderTest
    {
        [Fact]
        public void ANewerVersionShowsTheToastOnceADayAndRemembersTheSkip()
        {
            using (var server = new StaticServer("{\"version\": \"9.1.0\"}"))
            {
                InitConfig.SetConfigValue("updateUrl", server.Url);
                OnUi(async () =>
                {
                    await Program.CheckForUpdate();
                    var toast = Application.OpenForms.OfType<UpdateToast>().Single();
                    Assert.True(toast.Visible);
                    var skip = toast.Controls.OfType<CheckBox>().Single();
                    Assert.False(skip.Checked);
                    skip.Checked = true;
                    // Ticking the checkbox writes the skipped version straight away, and unticking
                    // it removes the setting again.
                    Assert.Equal("9.1.0", InitConfig.GetConfigValue("skippedVersion"));
                    skip.Checked = false;
                    Assert.Null(InitConfig.GetConfigValue("skippedVersion"));
                    UpdateToast.CloseCurrent();
                    // Already noticed today: the second check shows nothing.
                    await Program.CheckForUpdate();
                    Assert.Empty(Application.OpenForms.OfType<UpdateToast>());
                });
                // The notice date is stored as today's date in yyyy-MM-dd form.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), InitConfig.GetConfigValue("lastNoticeDate"));
            }
        }

        [Theory]
        [InlineData("{\"version\": 2}")]
        [InlineData("{\"version\": \"not-a-version\"}")]
        [InlineData("<html>")]
        [InlineData("{\"version\": \"0.9\"}")]
        public void ABrokenOrOlderVersionShowsNothing(string body)
        {
            using (var server = new StaticServer(body))
            {
                InitConfig.SetConfigValue("updateUrl", server.Url);
                OnUi(async () =>
                {
                    await Program.CheckForUpdate();
                    Assert.Empty(Application.OpenForms.OfType<UpdateToast>());
                });
                // Nothing is recorded as noticed when no toast was shown.
                Assert.Null(InitConfig.GetConfigValue("lastNoticeVersion"));
            }
        }

        [Fact]
        public void AFailedCheckGoesToTheErrorLogOnly()
        {
            // Nothing listens on a newly chosen free port, so the request fails.
            InitConfig.SetConfigValue("updateUrl", "http://127.0.0.1:" + StaticServer.FreePort() + "/update.json");
            OnUi(() => Program.CheckForUpdate());
            // The failure ends up as exception text in error.log under the data folder.
            Assert.Contains("Exception", File.ReadAllText(Path.Combine(Root, "error.log")));
        }

        [Fact]
        public void VersionRules()
        {
            const string today = "2026-12-15";
            Assert.True(UpdateNotice.ShouldNotify("1.2", "1.1.9", null, null, null, today));
            Assert.False(UpdateNotice.ShouldNotify("1.1", "1.1.0.0", null, null, null, today));
            Assert.False(UpdateNotice.ShouldNotify("1.0.9", "1.1", null, null, null, today));
            // A skipped version hides itself and everything at or below it.
            Assert.False(UpdateNotice.ShouldNotify("1.3", "1.1", "1.3.0", null, null, today));
            Assert.False(UpdateNotice.ShouldNotify("1.2", "1.1", "1.3", null, null, today));
            Assert.True(UpdateNotice.ShouldNotify("1.4", "1.1", "1.3", null, null, today));
            // Once a day per version.
            Assert.False(UpdateNotice.ShouldNotify("1.4", "1.1", null, "1.4.0", today, today));
            Assert.True(UpdateNotice.ShouldNotify("1.4", "1.1", null, "1.4", "2026-12-14", today));
            Assert.True(UpdateNotice.ShouldNotify("1.5", "1.1", null, "1.4", today, today));
        }
    }
}
