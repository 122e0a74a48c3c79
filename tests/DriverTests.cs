using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static FenvaVio.Tests.Harness;

namespace FenvaVio.Tests
{
    /// <summary>The Drivers page and the offline and recovery actions of the window.</summary>
    public class DriverTests
    {
        [Fact]
        public void InstallSelectedMakesTheMissingDeviceWorkAndRecordsIt()
        {
            Pc();
            Ui(() => { using (var form = Window())
            {
                Call(form, "FindDrivers"); Wait(form);
                var grid = Field<DataGridView>(form, "updates");
                Assert.Equal(new[] { "Ethernet Controller", "Network Controller" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
                Call(form, "SelectRecommended");
                Assert.Equal(new object[] { null, true }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                Call(form, "Apply", true); Wait(form);
                var report = Field<HardwareReport>(form, "report");
                Assert.Equal(0, report.Devices.Single(d => d.Name == "Network Controller").ProblemCode);
                Assert.Contains("Network Controller: The formerly missing device is now working (driver 3.3.0.908).", Field<TextBox>(form, "logBox").Text);
                var entry = new HistoryStore(HistoryStore.DefaultPath).Load().First();
                Assert.Equal("Installing 1 selected driver package(s)", entry.Operation);
                Assert.Equal("Driver installation reported success — rescan to verify", entry.Outcome);
                Assert.True(Directory.Exists(entry.BackupFolder));
                Assert.Equal(28, entry.Before.Devices.Single(d => d.Name == "Network Controller").ProblemCode);
                Assert.Equal(0, entry.After.Devices.Single(d => d.Name == "Network Controller").ProblemCode);
            } });
        }
    }
}
