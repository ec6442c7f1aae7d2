/*
 * End-to-end tests of the launcher window against fake HTTP sites, each filling a FakeSite file
 * table, seeding the install folder with LauncherRun.Put, and checking the status line, the prompt
 * buttons, the files left on disk and how often each path was requested. Every run passes --site,
 * and all but the launch-failure test pass --no-launch; that test leaves it out because it needs
 * the game start itself to fail. Start(true) begins with a saved install folder; only the
 * first-run test uses Start(false).
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Launcher.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// A and Old have the same length and differ in one character, so only the hash tells them
        /// apart.
        /// </summary>
        static readonly byte[] A = Encoding.UTF8.GetBytes("shop floor tiles v2"), B = Encoding.UTF8.GetBytes("level one\n"), Old = Encoding.UTF8.GetBytes("shop floor tiles v1");

        [Fact]
        public void FirstRunInstallsIntoTheChosenFolderAndRemembersIt()
        {
            using (var site = new FakeSite())
            using (var run = new LauncherRun())
            {
                site.Files["tiles.dat"] = A;
                site.Files["levels/level 1.txt"] = B;
                // No saved folder, so the form first asks for one; the test fills its only TextBox
                // and presses Install.
                run.Start(false, "--site", site.Url, "--no-launch");
                run.On(delegate
                {
                    LauncherRun.All(run.Form).OfType<TextBox>().Single().Text = run.Install;
                    LauncherRun.All(run.Form).OfType<Button>().First(b => b.Text == "Install").PerformClick();
                });
                Assert.True(run.Closed());
                Assert.Equal(A, File.ReadAllBytes(run.Local("tiles.dat")));
                Assert.Equal(B, File.ReadAllBytes(run.Local("levels/level 1.txt")));
                // No *.sttmp file may remain anywhere in the install folder afterwards.
                Assert.Empty(Directory.GetFiles(run.Install, "*.sttmp", SearchOption.AllDirectories));
                // The chosen folder is remembered in the config file.
                Assert.Equal(run.Install, File.ReadAllText(run.ConfigFile));
            }
        }

        [Fact]
        public void UpdateFetchesOnlyTheChangedAndMissingFilesFromTheCdn()
        {
            using (var site = new FakeSite())
            using (var cdn = new FakeSite())
            using (var run = new LauncherRun())
            {
                // The site only provides the manifest here; Fetched is read from the CDN, so
                // downloads must go to the --cdn address.
                site.Files["tiles.dat"] = cdn.Files["tiles.dat"] = A;
                site.Files["levels/level 1.txt"] = cdn.Files["levels/level 1.txt"] = B;
                site.Files["same.txt"] = cdn.Files["same.txt"] = B;
                // tiles.dat is outdated, level 1 is missing and same.txt matches, hence the
                // expected counts 1, 1, 0.
                run.Put("tiles.dat", Old);
                run.Put("same.txt", B);
                run.Start(true, "--cdn", cdn.Url, "--site", site.Url, "--no-launch");
                Assert.True(run.Closed());
                Assert.StartsWith("Updated — launching", run.Status);
                Assert.Equal(new[] { 1, 1, 0 }, new[] { cdn.Fetched("tiles.dat"), cdn.Fetched("levels/level 1.txt"), cdn.Fetched("same.txt") });
                Assert.Equal(A, File.ReadAllBytes(run.Local("tiles.dat")));
            }
        }

        [Fact]
        public void UpToDateFetchesNothing()
        {
            using (var site = new FakeSite())
            using (var run = new LauncherRun())
            {
                site.Files["tiles.dat"] = A;
                // The local copy matches, so no /build/ request may reach the site.
                run.Put("tiles.dat", A);
                run.Start(true, "--site", site.Url, "--no-launch");
                Assert.True(run.Closed());
                Assert.StartsWith("Up to date — launching", run.Status);
                Assert.Equal(0, site.Fetched("tiles.dat"));
            }
        }

        // Mono's Process.Start gives Win32 error 2 for a missing exe and 5 for a file that is no program.
        [Theory]
        [InlineData(false, "Game file missing — press Retry to repair | Retry / Exit")]
        [InlineData(true, "Windows blocked the game from starting | Retry / Exit")]
        public void LaunchFailureIsExplained(bool exeIsData, string prompt)
        {
            using (var site = new FakeSite())
            using (var run = new LauncherRun())
            {
                site.Files["tiles.dat"] = A;
                run.Put("tiles.dat", A);
                // Data bytes under the exe name, listed in the manifest with a matching hash so
                // the update passes and only the start fails; without this branch the exe is
                // absent.
                if (exeIsData) { site.Files["ShopTown.exe"] = B; run.Put("ShopTown.exe", B); }
                // No --no-launch, so the launcher really tries to start the game.
                run.Start(true, "--site", site.Url);
                Assert.Equal(prompt, run.Prompt());
            }
        }

        // status 0: nothing listens on the port
        [Theory]
        [InlineData(404, null, "Update not published yet — try again in a minute | Retry / Exit")]
        [InlineData(500, null, "Update server is having trouble — try again soon | Retry / Exit")]
        [InlineData(0, null, "Can't reach the update server | Retry / Exit")]
        [InlineData(200, "# no files yet\n\n", "Update info from the server is broken | Retry / Exit")]
        [InlineData(200, "abc\tbig\ttiles.dat\n", "Update info from the server is broken | Retry / Exit")]
        public void UpdateCheckFailureIsExplained(int status, string manifest, string prompt)
        {
            using (var site = new FakeSite())
            using (var run = new LauncherRun())
            {
                site.ManifestStatus = status;
                // Null keeps the built manifest, which lists nothing because Files is empty; the
                // two strings test a manifest of only a comment and blank lines, and one whose
                // size field is not a number.
                site.Manifest = manifest;
                // Status 0 points at a freed port with no listener, giving a connection failure
                // instead of an HTTP status.
                run.Start(true, "--site", status == 0 ? "http://127.0.0.1:" + FakeSite.FreePort() : site.Url, "--no-launch");
                Assert.Equal(prompt, run.Prompt());
                // Exit on the prompt must close the window.
                run.Click("Exit");
                Assert.True(run.Closed());
            }
        }

        [Fact]
        public void FailedUpdateCheckOffersToPlayAnInstalledGame()
        {
            using (var site = new FakeSite())
            using (var run = new LauncherRun())
            {
                site.ManifestStatus = 404;
                // An installed exe turns the first prompt button into Play anyway in place of
                // Retry.
                run.Put("ShopTown.exe", B);
                run.Start(true, "--site", site.Url, "--no-launch");
                Assert.Equal("Update not published yet — try again in a minute | Play anyway / Exit", run.Prompt());
                run.Click("Play anyway");
                Assert.True(run.Closed());
                Assert.StartsWith("Playing offline — launching", run.Status);
            }
        }

        [Fact]
        public void DamagedDownloadKeepsTheOldFileAndOneRetryCompletesIt()
        {
            using (var site = new FakeSite())
            using (var run = new LauncherRun())
            {
                site.Files["tiles.dat"] = A;
                // The server sends Old under A's hash, so every download of tiles.dat fails the
                // check.
                site.Damaged["tiles.dat"] = Old;
                run.Put("tiles.dat", Old);
                run.Start(true, "--site", site.Url, "--no-launch");
                Assert.Equal("A file arrived damaged — press Retry | Retry / Exit", run.Prompt());
                // After the failure the previous file is kept and no temporary file is left.
                Assert.Equal(Old, File.ReadAllBytes(run.Local("tiles.dat")));
                Assert.Empty(Directory.GetFiles(run.Install, "*.sttmp", SearchOption.AllDirectories));
                run.Click("Retry");
                Assert.Equal("A file arrived damaged — press Retry | Retry / Exit", run.Prompt());
                site.Damaged.Clear();
                run.Click("Retry");
                Assert.True(run.Closed());
                Assert.StartsWith("Installed — launching", run.Status);
                Assert.Equal(A, File.ReadAllBytes(run.Local("tiles.dat")));
                // Three manifest requests: the first check and one per Retry.
                Assert.Equal(3, site.Hits("/build_manifest.txt"));
            }
        }

        [Fact]
        public void ManifestPathOutsideTheInstallFolderIsRefused()
        {
            using (var site = new FakeSite())
            using (var run = new LauncherRun())
            {
                // The built manifest lists ../escaped.txt, a path outside the install folder.
                site.Files["../escaped.txt"] = A;
                run.Start(true, "--site", site.Url, "--no-launch");
                Assert.Equal("Update info from the server is broken | Retry / Exit", run.Prompt());
                Assert.False(File.Exists(Path.Combine(run.Install, "..", "escaped.txt")));
            }
        }

        [Fact]
        public void ManifestSkipsMalformedLinesAndMatchesAnyCaseHash()
        {
            using (var site = new FakeSite())
            using (var run = new LauncherRun())
            {
                site.Files["tiles.dat"] = A;
                site.Files["levels/level 1.txt"] = B;
                // A comment line, a blank line, an upper-case hash for tiles.dat, then a two-field
                // and a four-field line that must be ignored.
                site.Manifest = "# build 42\n\n" + FakeSite.Hash(A).ToUpperInvariant() + "\t" + A.Length + "\ttiles.dat\n"
                    + FakeSite.Hash(B) + "\t" + B.Length + "\tlevels/level 1.txt\n"
                    + "only\ttwo\n" + FakeSite.Hash(B) + "\t" + B.Length + "\tfour\tfields\n";
                run.Put("tiles.dat", A);
                run.Start(true, "--site", site.Url, "--no-launch");
                Assert.True(run.Closed());
                Assert.StartsWith("Updated — launching", run.Status);
                // tiles.dat matches despite the upper-case hash, so only level 1 is fetched.
                Assert.Equal(new[] { 0, 1 }, new[] { site.Fetched("tiles.dat"), site.Fetched("levels/level 1.txt") });
            }
        }
    }
}
