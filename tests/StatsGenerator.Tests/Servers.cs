/*
 * Test fixture shared by the test classes in the Servers collection. It starts a database server
 * and an SMTP receiver once and gives tests helpers to run SQL and read received mail. Reset puts
 * rows and files back to a known state before each test. Execute and Query each open a fresh
 * connection through Command, whose parameters are named @p0, @p1 and so on in order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace lorbeLor.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (port 14331, as the tests' App.config says) with
    /// sql/StatsGenerator.sql, and Debian's aiosmtpd (port 2526) writing to a maildir; ends both
    /// by their process ids.
    /// </summary>
    public class Servers : IDisposable
    {
        public const string Connection = "Data Source=127.0.0.1,14331;Initial Catalog=StatsGenerator;User ID=statsgenerator;Password=statsgenerator";
        private readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// A new folder per run, so mail left by another run is never read.
        /// </summary>
        private readonly string maildir = Path.Combine(Path.GetTempPath(), "statsgenerator-tests-mail-" + Guid.NewGuid().ToString("N"));

        public Servers()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the output folder until it finds one holding sql/StatsGenerator.sql;
            // that root also gives the server script under stubs.
            while (!File.Exists(Path.Combine(root, "sql", "StatsGenerator.sql")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            // The Mailbox handler writes a maildir, which needs these three folders.
            foreach (string folder in new[] { "cur", "new", "tmp" })
            {
                Directory.CreateDirectory(Path.Combine(maildir, folder));
            }
            Start(Path.Combine(root, "stubs", "sqlserver", "tds_server.py") + " --port 14331 " + Path.Combine(root, "sql", "StatsGenerator.sql"), 14331);
            Start("-m aiosmtpd -n -l 127.0.0.1:2526 -c aiosmtpd.handlers.Mailbox " + maildir, 2526);
            // Points the service's SMTP setting at the receiver just started.
            Execute("update Mail_Parameters set SMTP_Port = @p0", 2526);
        }

        private void Start(string arguments, int port)
        {
            processes.Add(Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false }));
            // Polls the port every 100 ms. The filter lets the first 100 refusals be retried,
            // about ten seconds, and the next one escapes and fails the fixture.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            foreach (Process process in processes)
            {
                process.Kill();
            }
            Directory.Delete(maildir, true);
        }

        /// <summary>
        /// Clears what a test makes and leaves one instance, StatsGenerator1, ON at priority 1
        /// with a fresh heartbeat, auto switch on and no report made today.
        /// </summary>
        public void Reset()
        {
            // Every table a test writes to is emptied. StatsGenerator_Config and Mail_Parameters
            // are updated instead, so the SMTP port set at start survives.
            foreach (string table in new[] { "StatsGenerator_SrvDetails", "Modules_Notifications", "user_master", "Users_Ambassadors", "Users_Ambassadors_Clients", "Users_Actions", "Push_Marketing_Notification", "Pushed_Notifications", "User_Notification_Trigger" })
            {
                Execute("delete from " + table);
            }
            // An empty Datetreated means no report was made today, so the next cycle makes both.
            Execute("update StatsGenerator_Config set srv_autoSwitch = @p0, Datetreated = @p1, AmbassadorReport = @p0, NotificationReport = @p0", true, "");
            AddService("StatsGenerator1", "ON", 0, 1);
            // Report files from an earlier test are removed, so each test reads only its own.
            string appData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            if (Directory.Exists(appData))
            {
                Directory.Delete(appData, true);
            }
            foreach (string mail in Directory.GetFiles(Path.Combine(maildir, "new")))
            {
                File.Delete(mail);
            }
        }

        public void AddService(string name, string status, int minutesSinceHeartbeat, int priority)
        {
            // Creation date and heartbeat get the same stamp, minutesSinceHeartbeat minutes in the
            // past.
            Execute("insert into StatsGenerator_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority) values (@p0, @p1, @p2, @p2, NULL, @p3)",
                name, status, Stamp(-minutesSinceHeartbeat * 60), priority);
        }

        public static string Stamp(int secondsFromNow)
        {
            // Local time, in the 17-digit shape the service's stamps have in these tests.
            return DateTime.Now.AddSeconds(secondsFromNow).ToString("yyyyMMddHHmmssfff");
        }

        public static int Execute(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(Connection))
            using (SqlCommand command = Command(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection connection = new SqlConnection(Connection))
            using (SqlCommand command = Command(connection, sql, values))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // GetValues copies the row, because the reader's values are gone after the
                    // next Read.
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        private static SqlCommand Command(SqlConnection connection, string sql, object[] values)
        {
            connection.Open();
            SqlCommand command = new SqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }

        /// <summary>The mails received since the last Reset, as their raw text.</summary>
        public List<string> Mails()
        {
            return Directory.GetFiles(Path.Combine(maildir, "new")).Select(File.ReadAllText).ToList();
        }

        /// <summary>The decoded text of the attachment named name in a raw mail.</summary>
        public static string Attachment(string mail, string name)
        {
            // Finds the part by its name= header and skips to the blank line that ends the part
            // headers. It then cuts at the next boundary marker and decodes the Base64 body as
            // UTF-8. It expects LF line ends, as the maildir stores them.
            string part = mail.Substring(mail.IndexOf("name=" + name, StringComparison.Ordinal));
            part = part.Substring(part.IndexOf("\n\n", StringComparison.Ordinal) + 2);
            part = part.Substring(0, part.IndexOf("--", StringComparison.Ordinal));
            return Encoding.UTF8.GetString(Convert.FromBase64String(part.Trim()));
        }
    }

    /// <summary>
    /// xUnit gives one Servers instance to all classes marked with this collection and runs their
    /// tests one at a time, which the shared database and maildir need.
    /// </summary>
    [CollectionDefinition("Servers")]
    public class ServersCollection : ICollectionFixture<Servers>
    {
    }
}
