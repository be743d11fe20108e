/*
 * Tests how an instance decides whether it is the active one. It covers heartbeat writing,
 * takeover of a stalled peer by priority, maintenance notices when auto switch is off, and reports
 * being made once a day.
 */
using System;
using System.Linq;
using Xunit;

namespace lorbeLor.Tests
{
    [Collection("Servers")]
    public class ServiceCycleTests
    {
        private readonly Servers servers;

        public ServiceCycleTests(Servers servers)
        {
            this.servers = servers;
            servers.Reset();
        }

        private static string Status(string name)
        {
            // Reads the first matching row; names are unique in these tests.
            return (string)Servers.Query("select srv_status from StatsGenerator_SrvDetails where srv_name = @p0", name)[0][0];
        }

        [Fact]
        public void CycleWritesTheHeartbeatAndAnInstanceThatIsOffMakesNoReport()
        {
            // The only instance is OFF with a two-minute-old heartbeat. The cycle still refreshes
            // srv_dateProcessed but makes no report and sends no mail.
            Servers.Execute("update StatsGenerator_SrvDetails set srv_status = @p0, srv_dateProcessed = @p1", "OFF", Servers.Stamp(-120));

            new StatsGenerator().RunCycle();

            string heartbeat = (string)Servers.Query("select srv_dateProcessed from StatsGenerator_SrvDetails")[0][0];
            Assert.InRange(DateTime.ParseExact(heartbeat, "yyyyMMddHHmmssfff", null), DateTime.Now.AddSeconds(-30), DateTime.Now);
            Assert.Equal("", Servers.Query("select Datetreated from StatsGenerator_Config")[0][0]);
            Assert.Empty(servers.Mails());
        }

        [Fact]
        public void PriorityOneTakesOverAStalledPeerAndPostsANotice()
        {
            // Instance 1, OFF at priority 1, faces an ON peer at priority 2 whose heartbeat is 30
            // minutes old.
            Servers.Execute("update StatsGenerator_SrvDetails set srv_status = @p0", "OFF");
            servers.AddService("StatsGenerator2", "ON", 30, 2);

            Assert.True(new Functions().checkSrvMaintenanceAndProcess());

            Assert.Equal("ON", Status("StatsGenerator1"));
            Assert.Equal("OFF", Status("StatsGenerator2"));
            object[] notice = Servers.Query("select module_name, subject, body, priority, isNotificationPopUp, isRead from Modules_Notifications").Single();
            Assert.Equal(new object[] { "Ambassador", "Service StatsGenerator1 Maintenance" }, notice.Take(2));
            // The body gives the stall as days, hours and minutes.
            Assert.Contains("Service StatsGenerator2 not running since 0 Days 0 Hours 30 minutes", (string)notice[2]);
            // Priority 1, pop-up shown, not read.
            Assert.Equal(new object[] { 1, true, false }, notice.Skip(3));
        }

        /// <summary>
        /// At priority 2 with the higher peer fresh, instance 1 stays OFF; with that peer 30
        /// minutes stale, it takes over. At priority 0 it stays OFF even then.
        /// </summary>
        [Theory]
        [InlineData(2, 1, true)]
        [InlineData(2, 30, false)]
        [InlineData(0, 30, true)]
        public void LowerPriorityTakesOverOnlyWhenEveryHigherPriorityIsStalled(int priority, int minutesSinceHigherHeartbeat, bool staysOff)
        {
            Servers.Execute("update StatsGenerator_SrvDetails set srv_status = @p0, priority = @p1", "OFF", priority);
            servers.AddService("StatsGenerator2", "OFF", minutesSinceHigherHeartbeat, 1);
            servers.AddService("StatsGenerator3", "ON", 30, 3);

            Assert.Equal(!staysOff, new Functions().checkSrvMaintenanceAndProcess());

            Assert.Equal(staysOff ? "OFF" : "ON", Status("StatsGenerator1"));
            Assert.Equal(staysOff ? "ON" : "OFF", Status("StatsGenerator3"));
            // A takeover posts exactly one notice; staying off posts none.
            Assert.Equal(staysOff ? 0 : 1, Servers.Query("select id from Modules_Notifications").Count);
        }

        [Fact]
        public void WithoutAutoSwitchEachStaleServiceGetsAMaintenanceNotice()
        {
            // With auto switch off, each stale service gets a notice naming its current status, ON
            // or OFF, and no status changes.
            Servers.Execute("update StatsGenerator_Config set srv_autoSwitch = @p0", false);
            servers.AddService("StatsGenerator2", "ON", 30, 2);
            servers.AddService("StatsGenerator3", "OFF", 40, 3);

            Assert.True(new Functions().checkSrvMaintenanceAndProcess());

            var notices = Servers.Query("select subject, body from Modules_Notifications order by id");
            Assert.Equal(new[] { "Service Maintenance", "Service Maintenance" }, notices.Select(n => n[0]));
            Assert.EndsWith("Service StatsGenerator2 status is currently ON", (string)notices[0][1]);
            Assert.EndsWith("Service StatsGenerator3 status is currently OFF", (string)notices[1][1]);
            Assert.Equal("ON", Status("StatsGenerator2"));
        }

        [Fact]
        public void ReportsAreMadeOnceADay()
        {
            new StatsGenerator().RunCycle();
            string treated = (string)Servers.Query("select Datetreated from StatsGenerator_Config")[0][0];
            // Datetreated is written starting with yyMMdd, which FormatDates reads back as today.
            Assert.Equal(DateTime.Now.ToString("yyMMdd"), treated.Substring(0, 6));
            Assert.Equal(2, servers.Mails().Count);

            // Same day, so the second cycle sends nothing more.
            new StatsGenerator().RunCycle();

            Assert.Equal(2, servers.Mails().Count);
        }
    }
}
