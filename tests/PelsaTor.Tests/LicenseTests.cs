/*
 * Checks how LicenseCheck classifies the licence cache file written by LicenseClient.SaveCache,
 * and how LicenseDialog treats an empty key. XDG_CONFIG_HOME points at the test folder so the
 * cache lands at CacheFile, and Dispose restores it. Each case writes a cache, corrupts it or
 * leaves it absent, and then reads the status back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Helpers;
using PelsaTor.Services;
using Xunit;

namespace PelsaTor.Tests
{
    // The licence cache lives under ApplicationData, which Mono takes from XDG_CONFIG_HOME at
    // each call; the tests point it at a temporary folder, so they must not run beside others.
    [CollectionDefinition("LicenseCache", DisableParallelization = true)]
    public class LicenseCacheCollection { }

    [Collection("LicenseCache")]
    public class LicenseTests : TempFolderTest
    {
        private readonly string _oldConfigHome;

        public LicenseTests()
        {
            _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Set before any test touches the cache, since the cache path is resolved on each
            // call.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            base.Dispose();
        }

        private string CacheFile => Path.Combine(Dir, "PelsaTor", "license.dat");

        /// <summary>
        /// Now plus the given days in UTC, as the text passed into ActivationResponse dates.
        /// </summary>
        private static string UtcInDays(double days) =>
            DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");

        [Fact]
        public async Task NoCache_IsMissing_BeforeAndAfterRefresh()
        {
            Assert.Equal(LicenseStatus.Missing, LicenseCheck.GetCachedStatus());
            // Refreshing with no cache still reports Missing and writes no file.
            Assert.Equal(LicenseStatus.Missing, await LicenseCheck.RefreshAsync());
            Assert.False(File.Exists(CacheFile));
        }

        [Theory]
        [InlineData("KEY-1", "не дата", LicenseStatus.Corrupted)]
        [InlineData("KEY-1", "-1", LicenseStatus.Expired)]
        [InlineData("KEY-1", "7.5", LicenseStatus.ExpiringSoon)]
        [InlineData("KEY-1", "8.5", LicenseStatus.Valid)]
        [InlineData(null, "30", LicenseStatus.Missing)]
        public void CachedStatus_FollowsSavedCache(string key, string expires, LicenseStatus expected)
        {
            // A number is parsed as days from now in the invariant culture, so 7.5 means 7 days 12
            // hours ahead in any locale; other text is stored unchanged and must read as
            // Corrupted. The cases put the ExpiringSoon limit between 7.5 and 8.5 days, and a null
            // key reads as Missing.
            string expiresAt = double.TryParse(expires, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var days) ? UtcInDays(days) : expires;
            LicenseClient.SaveCache(new ActivationResponse
            {
                Valid = true,
                StartsAt = UtcInDays(-30),
                ExpiresAt = expiresAt
            }, key);

            Assert.Equal(expected, LicenseCheck.GetCachedStatus());
        }

        [Fact]
        public void UnreadableCacheFile_IsCorrupted()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            // Five bytes that do not form a cache the reader can parse.
            File.WriteAllBytes(CacheFile, new byte[] { 1, 2, 3, 4, 5 });

            Assert.Equal(LicenseStatus.Corrupted, LicenseCheck.GetCachedStatus());
        }

        [Fact]
        public void Dialog_EmptyKey_AsksForKeyWithoutActivating()
        {
            using (var dialog = new LicenseDialog())
            {
                dialog.Show();
                var all = AllControls(dialog).ToList();
                // Whitespace alone counts as an empty key.
                all.OfType<TextBox>().Single().Text = "   ";
                var activate = all.OfType<Button>().Single(b => b.Text == "Активировать");

                activate.PerformClick();

                Assert.Contains(all.OfType<Label>(), l => l.Text == "Введите ключ лицензии.");
                Assert.True(activate.Enabled);
                Assert.False(dialog.ActivationSucceeded);
                // The refused activation must leave no cache behind.
                Assert.Equal(LicenseStatus.Missing, LicenseCheck.GetCachedStatus());
                dialog.Close();
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent)
        {
            // Depth first, with each control returned before its children.
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var child in AllControls(c))
                    yield return child;
            }
        }
    }
}
