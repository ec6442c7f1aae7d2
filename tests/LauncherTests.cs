using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Launcher.Tests
{
    public class LauncherTests
    {
        static readonly byte[] A = Encoding.UTF8.GetBytes("shop floor tiles v2"), B = Encoding.UTF8.GetBytes("level one\n"), Old = Encoding.UTF8.GetBytes("shop floor tiles v1");

        [Fact]
        public void FirstRunInstallsIntoTheChosenFolderAndRemembersIt()
        {
            using (var site = new FakeSite())
            using (var run = new LauncherRun())
            {
                site.Files["tiles.dat"] = A;
                site.Files["levels/level 1.txt"] = B;
                run.Start(false, "--site", site.Url, "--no-launch");
                run.On(delegate
                {
                    LauncherRun.All(run.Form).OfType<TextBox>().Single().Text = run.Install;
                    LauncherRun.All(run.Form).OfType<Button>().First(b => b.Text == "Install").PerformClick();
                });
                Assert.True(run.Closed());
                Assert.Equal(A, File.ReadAllBytes(run.Local("tiles.dat")));
                Assert.Equal(B, File.ReadAllBytes(run.Local("levels/level 1.txt")));
                Assert.Empty(Directory.GetFiles(run.Install, "*.sttmp", SearchOption.AllDirectories));
                Assert.Equal(run.Install, File.ReadAllText(run.ConfigFile));
            }
        }
    }
}
