/*
 * Tests DeviceSynchronisation with this machine as the master. The ping to the master must
 * succeed, the wait for its upgrade share must end once the share's folder appears, and the file
 * wait must see a file written later and give up on one that never comes.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    public class DeviceSynchronisationTests : FreshDirectory
    {
        private readonly DeviceSynchronisation _sync;

        public DeviceSynchronisationTests()
        {
            // Made after the base constructor has pointed the master at this machine.
            _sync = new DeviceSynchronisation();
        }

        [Fact]
        public async Task ReachesTheMasterAndWaitsForItsUpgradeShare()
        {
            Assert.True(_sync.Wait4Ping2Master(5000, 100));

            Task<bool> wait = Task.Run(() => _sync.Wait4UpgradeShare());
            await Task.Delay(300);
            // After 300 ms with no share the wait must still be running, so it blocks rather than
            // failing at once.
            Assert.False(wait.IsCompleted);
            Directory.CreateDirectory(@"\\127.0.0.1\U");
            // WhenAny against a 5 s delay bounds the test: once the share folder exists, the wait
            // must finish first.
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(5000)));
            Assert.True(await wait);
        }

        [Fact]
        public void WaitForFileExistSeesAFileAppearAndTimesOutOnAMissingOne()
        {
            // The file is written 300 ms later on another task, so the wait has to poll for it.
            Task.Delay(300).ContinueWith(t => WriteFile(@"D:\temp\ready.trc"));
            Assert.True(_sync.WaitForFileExist(@"D:\temp\ready.trc", 5000, 50));

            // This file is never written, so the call must return false once its shorter limit
            // passes.
            Assert.False(_sync.WaitForFileExist(@"D:\temp\never.trc", 300, 50));
        }
    }
}
