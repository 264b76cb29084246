/*
 * Drives the launcher form end to end: shows it, awaits its loading task, checks status and news,
 * toggles the language, then clicks play and expects game/started.txt within three seconds.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DorroNor
{
    public class LauncherFormTests
    {
        [Fact]
        public async Task RunsTheLauncherJobs()
        {
            // Keeps WinForms from installing its synchronization context when the form is created,
            // so the awaits below do not resume through that context.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            var form = new LauncherForm();
            form.Show();
            await form.Loading;
            Assert.Equal("Online | 1.0.2", form.StatusLabel.Text);
            Assert.Single(form.NewsList.Items);
            form.LanguageButton.PerformClick();
            Assert.Equal("Site", form.LanguageButton.Parent.Controls[0].Text);
            form.PlayButton.PerformClick();
            // A fixed wait, not polling, so the launched game must create its file within three
            // seconds.
            await Task.Delay(3000);
            Assert.True(System.IO.File.Exists("game/started.txt"));
        }
    }
}
