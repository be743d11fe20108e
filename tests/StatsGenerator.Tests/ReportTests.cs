/*
 * Runs full service cycles against seeded rows. It compares the CSV files written under App_Data,
 * and the attachments of the mails received, with exact expected text. Each report test turns the
 * other report off so that a single mail arrives, and the constructor resets the shared servers
 * first.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace lorbeLor.Tests
{
    [Collection("Servers")]
    public class ReportTests
    {
        private readonly Servers servers;
        /// <summary>
        /// Report file names carry today's date as yyyyMMdd.
        /// </summary>
        private readonly string today = DateTime.Now.ToString("yyyyMMdd");

        public ReportTests(Servers servers)
        {
            this.servers = servers;
            servers.Reset();
        }

        private static string DaysAgo(int days)
        {
            // Gives a 17-digit yyyyMMddHHmmssfff stamp from Servers.Stamp, that many whole days in
            // the past.
            return Servers.Stamp(-days * 86400);
        }

        private static void AddUser(int userID, string name, string mobileNo)
        {
            // The name is split on spaces and its first two words become first and last name, so
            // it needs a space. MobileNo takes the Base64 cipher text that the report shows
            // decrypted.
            Servers.Execute("insert into user_master (UserID, Fname, Lname, MobileNo) values (@p0, @p1, @p2, @p3)", userID, name.Split(' ')[0], name.Split(' ')[1], mobileNo);
        }

        [Fact]
        public void AmbassadorReportListsRegularClientsAndProfessionalsAndIsMailed()
        {
            Servers.Execute("update StatsGenerator_Config set NotificationReport = @p0", false);
            AddUser(100, "Amal Haddad", "n26e9tifDI0m6omFgaw3cA==");
            AddUser(200, "Basel Nasser", "re5+/lbqAeITZUJGksuTtA==");
            AddUser(300, "Carla Rizk", "8dtomgHI3fPGlK5aHZ4i1A==");
            string ambassador = "insert into Users_Ambassadors (AmbassadorUserID, Type, Status, DateAdded, DateTreated, cycle, Professional_MinimumAmount, Professional_MinimumUsers) values (@p0, @p1, @p2, @p3, @p3, @p4, @p5, @p6)";
            // In the expected report, Type 0 appears as Regular and Type 1 as Professional.
            // Ambassador 300 gets a minimum amount of 50 and a minimum of 2 users, printed as
            // 50.00 and 2.
            Servers.Execute(ambassador, 100, 0, "Active", DaysAgo(20), 0, 0, 0);
            Servers.Execute(ambassador, 300, 1, "Active", DaysAgo(10), 1, 50, 2);
            string client = "insert into Users_Ambassadors_Clients (AmbassadorUserID, ClientUserID, Status, DateAdded, DateTreated, cycle) values (@p0, @p1, @p2, @p3, @p3, @p4)";
            Servers.Execute(client, 100, 200, "Active", DaysAgo(3), 0);
            // Client 201 has cycle 3 and no user_master row, and is absent from the expected
            // report.
            Servers.Execute(client, 100, 201, "Active", DaysAgo(3), 3);
            // Client 202 has no user_master row.
            Servers.Execute(client, 100, 202, "Active", DaysAgo(4), 0);
            // Of these three clients, 400 and 401 each have a payment of at least 50 and 402 has
            // only 20; the expected Unique Actions is 2.
            Servers.Execute(client, 300, 400, "Active", DaysAgo(5), 1);
            Servers.Execute(client, 300, 401, "Active", DaysAgo(5), 1);
            Servers.Execute(client, 300, 402, "Active", DaysAgo(5), 1);
            string action = "insert into Users_Actions (UserID, Description, Amount, AdditionalInfo, DateCreated) values (@p0, @p1, @p2, @p3, @p4)";
            Servers.Execute(action, 200, "Pay", 10, "", DaysAgo(3));
            Servers.Execute(action, 200, "Pay", 10, "", DaysAgo(2));
            Servers.Execute(action, 200, "Top up", 10, "", DaysAgo(1));
            // Client 200's actions span today back to three days ago. The expected Actions column
            // lists Pay/Top up, each name once, and Day 3 is the days since the client was added.
            Servers.Execute(action, 200, "Transfer", 10, "", DaysAgo(0));
            Servers.Execute(action, 400, "Pay", 60, "", DaysAgo(4));
            Servers.Execute(action, 401, "Pay", 70, "", DaysAgo(4));
            Servers.Execute(action, 401, "Pay", 80, "", DaysAgo(3));
            Servers.Execute(action, 402, "Pay", 20, "", DaysAgo(3));

            new StatsGenerator().RunCycle();

            // Each section has a header row, lines that end with a trailing comma, and four blank
            // lines after it. Client 202 shows a blank name and an empty mobile number.
            string expected = "AmbassadorUserID,AmbassadorName,AmbassadorMobileNO,ClientUserID,ChildName,ChildMobileNO,Type,cycle,Actions,Day,\r\n"
                + "100,Amal Haddad,0501234567,200,Basel Nasser,0507654321,Regular,Demo cycle,Pay/Top up,3,\r\n"
                + "100,Amal Haddad,0501234567,202, ,,Regular,Demo cycle,,4,\r\n\r\n\r\n\r\n\r\n"
                + "AmbassadorUserID,AmbassadorName,AmbassadorMobileNO,Type,cycle,Unique Actions,Minimum Amount,Minimum Actions,Day,\r\n"
                + "300,Carla Rizk,0509999999,Professional,1,2,50.00,2,10,\r\n\r\n\r\n\r\n\r\n";
            string report = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "AmbassadorReport", "AmbassadorReport(" + today + ").csv"));
            Assert.Equal(expected.Replace("\r\n", Environment.NewLine), report);
            string mail = servers.Mails().Single();
            Assert.Contains("To: ambassadors@localhost", mail);
            Assert.Contains("Subject: Ambassador Notifications List", mail);
            // File.ReadAllText drops a byte order mark from the file, so one is trimmed from the
            // decoded attachment before comparing.
            Assert.Equal(report, Servers.Attachment(mail, "\"AmbassadorReport(" + today + ").csv\"").TrimStart('\uFEFF'));
        }

        [Fact]
        public void NotificationReportCountsYesterdaysCampaignsAndIsMailed()
        {
            Servers.Execute("update StatsGenerator_Config set AmbassadorReport = @p0", false);
            DateTime yesterday = DateTime.Today.AddDays(-1);
            // Campaigns carry yyMMddHHmmss stamps. The campaign from two days back and the 9:00
            // campaign with Count 200 are absent from the expected rows.
            string campaign = "insert into Push_Marketing_Notification (Subject, ThreadID, DateCreated, Count, Type) values (@p0, @p1, @p2, @p3, 1)";
            Servers.Execute(campaign, "Spring", "thread1", yesterday.AddHours(10.25).ToString("yyMMddHHmmss"), 250);
            Servers.Execute(campaign, "Summer", "thread2", yesterday.AddHours(14).ToString("yyMMddHHmmss"), 300);
            Servers.Execute(campaign, "Small", "thread3", yesterday.AddHours(9).ToString("yyMMddHHmmss"), 200);
            Servers.Execute(campaign, "Old", "thread4", yesterday.AddDays(-1).ToString("yyMMddHHmmss"), 900);
            // thread5 has no Pushed_Notifications row.
            Servers.Execute(campaign, "Not pushed yet", "thread5", yesterday.AddHours(16).ToString("yyMMddHHmmss"), 400);
            string android = "{\"DeviceType\":\"Android\",\"isSent\":true,\"PayLoad\":\"{\\\"alert\\\":\\\"Hello\\\",\\\"ID\\\":\\\"7\\\"}\"}";
            string iphone = "{\"DeviceType\":\"iPhone\",\"isSent\":false,\"PayLoad\":\"\"}";
            string iphone2 = "{\"DeviceType\":\"iPad\",\"isSent\":true,\"PayLoad\":\"{\\\"aps\\\":{\\\"alert\\\":\\\"Bonjour\\\"},\\\"ID\\\":\\\"9\\\"}\"}";
            string pushed = "insert into Pushed_Notifications (ThreadID, Data, DateCreated) values (@p0, @p1, @p2)";
            // thread1 has 150 Android entries sent, 50 iPhone entries not sent and one entry with
            // no device type, against a Count of 250. The expected row shows Accuracy 80 and
            // Delivery ratio 60.
            Servers.Execute(pushed, "thread1", "[" + string.Join(",", Enumerable.Repeat(android, 150).Concat(Enumerable.Repeat(iphone, 50)).Concat(new[] { "{\"isSent\":true}" })) + "]", "");
            // iPad entries count as iOS: 30 sent of 300 gives 10 and 10, with iOS✔ 30.
            Servers.Execute(pushed, "thread2", "[" + string.Join(",", Enumerable.Repeat(iphone2, 30)) + "]", "");
            string trigger = "insert into User_Notification_Trigger (UserID, Flag, DateCreated) values (1, @p0, @p1)";
            // Triggers fall at several times yesterday with flags 7 and 9. The expected Trigger
            // Count is 2 for the 10:15 campaign, 1 for the 14:00 one and 0 for the 16:00 one.
            foreach (double hour in new[] { 10.5, 11.9, 12.5 })
            {
                Servers.Execute(trigger, 7, yesterday.AddHours(hour).ToString("yyyyMMddHHmmss"));
            }
            Servers.Execute(trigger, 9, yesterday.AddHours(15).ToString("yyyyMMddHHmmss"));
            Servers.Execute(trigger, 9, yesterday.AddHours(10.5).ToString("yyyyMMddHHmmss"));

            new StatsGenerator().RunCycle();

            string date = yesterday.ToString("dd-MM-yyyy");
            string lines = (date + ",\"Hello\",250,80,60,0,50,150,0,2\r\n" + date + ",\"Bonjour\",300,10,10,30,0,0,0,1\r\n"
                + date + ",\"\",400,0,0,0,0,0,0,0\r\n").Replace("\r\n", Environment.NewLine);
            string expected = "Date,Text,All,Accuracy,Delivery ratio,iOS✔,iOS✗,Android✔,Android✗,Trigger Count" + Environment.NewLine + lines;
            string mail = servers.Mails().Single();
            Assert.Contains("To: notifications@localhost", mail);
            Assert.Contains("Subject: Notification Report", mail);
            Assert.Equal(expected, Servers.Attachment(mail, "\"NotificationReport(" + today + ").csv\"").TrimStart('\uFEFF'));

            // A second export appends its rows to the App_Data file under the one header, so the
            // file holds the lines twice.
            Assert.True(new Functions().ExportResultPushedNot());

            string report = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "ixriRioMarketingNotifications.csv"));
            Assert.Equal(expected + lines, report);
        }

        [Theory]
        [InlineData("REGULAR", 17, 5)]
        [InlineData("regular", 14, 0)]
        [InlineData("PROFESSIONALS", 17, 5)]
        [InlineData("OTHER", 17, 0)]
        public void GetDiffrenceFromCountsDaysSinceTheUserJoined(string type, int digits, long expected)
        {
            // Cutting the stamp to 14 digits drops the milliseconds. A client row and an
            // ambassador row for user 2 both joined five days ago, so either type finds a date.
            string joined = DaysAgo(5).Substring(0, digits);
            Servers.Execute("insert into Users_Ambassadors_Clients (AmbassadorUserID, ClientUserID, Status, DateAdded, DateTreated, cycle) values (1, 2, @p0, @p1, @p1, 0)", "Active", joined);
            Servers.Execute("insert into Users_Ambassadors (AmbassadorUserID, Type, Status, DateAdded, DateTreated, cycle, Professional_MinimumAmount, Professional_MinimumUsers) values (2, 1, @p0, @p1, @p1, 0, 0, 0)", "Active", joined);

            Assert.Equal(expected, new Functions().GetDiffrenceFrom(2, type));
        }
    }
}
