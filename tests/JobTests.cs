using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WelvoNex.Tests
{
    // One test a job of shared/JOBS.md, each through the window as Program starts it.
    [Collection("ui")]
    public class JobTests
    {
        [Fact]
        public void Start_ShowsTheWindowWithTheTwoReadyLines()
        {
            using (var app = new App())
            {
                Assert.Contains("软件就绪｜默认 9600 bps", app.Log);
                Assert.Contains("操作顺序：选择串口 → 连接设备", app.Log);
                Assert.Equal("● 未连接", app.Text("statusLbl"));
            }
        }
    }
}
