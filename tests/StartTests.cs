/*
 * Checks that a started manager imports using its stored config, pauses while the server is in
 * maintenance, resumes afterwards, and does nothing once stopped.
 */
using Common.Enum;
using Common.GlobalProperties;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class StartTests : TestServer
    {
        private const string ItemLine = "I|A100|Pasta|PASTA|22|PZ|3|0|6|0|0|G1|C1|2|1250|x|0.5|10|20|5|0|0|0|1|8001234567890$1";

        [Fact]
        public void StartedFunctionReadsItsConfigAndMakesPassesOutsideMaintenanceUntilStopped()
        {
            var config = Config(CeDiType.Custom);
            config.CeDiImportItemsVarFilePath = File("a.txt", ItemLine);
            Store(config);

            Start();
            Archived(config.CeDiImportItemsVarFilePath, "PV_OLD");

            GlobalServerProperty.Instance().InMaintenance = true;
            config.CeDiImportItemsVarFilePath = File("b.txt", ItemLine);
            // The new config reaches the running manager through its message handler.
            Send(config);
            Thread.Sleep(9000);
            // If the file is still present after nine seconds, no pass ran during maintenance.
            Assert.True(System.IO.File.Exists(config.CeDiImportItemsVarFilePath));

            GlobalServerProperty.Instance().InMaintenance = false;
            Archived(config.CeDiImportItemsVarFilePath, "PV_OLD");

            // After Stop, even a freshly sent config must leave its file untouched.
            Stop();
            config.CeDiImportItemsVarFilePath = File("c.txt", ItemLine);
            Send(config);
            Thread.Sleep(10000);
            Assert.True(System.IO.File.Exists(config.CeDiImportItemsVarFilePath));
        }
    }
}
