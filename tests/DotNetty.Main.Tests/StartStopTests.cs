/*
 * Integration tests that start the program through the shared Gateway fixture on a free port, then
 * inspect its ClientServices row, found by host and port. One test seeds a stale row first and
 * expects the start to leave a single fresh active row. Another expects Stop to mark the row down.
 * The third points the program at its own database on "elsewhere", waits for registration, removes
 * that server's data directory and still expects Stop to succeed.
 */
using Core.DataAccess.Model;
using Dapper;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DotNetty.Main.Tests
{
    /// <summary>
    /// The program registers itself in the ClientServices table at start and marks itself down at stop.
    /// </summary>
    [Collection("gateway")]
    public class StartStopTests
    {
        /// <summary>
        /// Shared by every test in the "gateway" collection, and xUnit runs tests in one collection
        /// one after another.
        /// </summary>
        private readonly Gateway gateway;

        public StartStopTests(Gateway gateway) => this.gateway = gateway;

        /// <summary>
        /// The host is always "localhost", the address the program registers under in these tests.
        /// </summary>
        private ClientServices[] Rows(int port)
        {
            using var connection = new SqlConnection(Core.Framework.AppSetting.GetConnectionString("MSSQL"));
            return connection.GetList<ClientServices>("where [host] = @host and [port] = @port", new { host = "localhost", port }).ToArray();
        }

        [Fact]
        public void StartReplacesEarlierRowOfTheSameAddress()
        {
            // The seeded row has status 0 and was created a day ago. Finding a single row with a
            // recent createTime after the start shows it was replaced rather than added to.
            var port = Gateway.FreePort();
            using (var connection = new SqlConnection(Core.Framework.AppSetting.GetConnectionString("MSSQL")))
                connection.Insert(new ClientServices { host = "localhost", port = port, status = 0, createTime = DateTime.UtcNow.AddDays(-1), endHeartbeatTime = DateTime.UtcNow });

            var program = gateway.StartProgram(port, "Orleans 连接成功");
            try
            {
                var row = Assert.Single(Rows(port));
                Assert.Equal((int)ClientServiceStatus.ActiveOfUp, row.status);
                Assert.True(row.createTime > DateTime.UtcNow.AddHours(-1));
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the program running.
                program.Stop();
            }
        }

        [Fact]
        public void StopMarksTheRowDownAndExits()
        {
            var port = Gateway.FreePort();
            var program = gateway.StartProgram(port, "Orleans 连接成功");

            Assert.True(program.Stop());
            Assert.Contains("服务程序已正常退出", program.Output.ToString());
            // The row stays after stopping, now with the CloseOfDown status.
            Assert.Equal((int)ClientServiceStatus.CloseOfDown, Assert.Single(Rows(port)).status);
        }

        [Fact]
        public void StopExitsWhenTheDatabaseIsGone()
        {
            // A database of its own on the server "elsewhere", removed while the program runs.
            using (var master = new SqlConnection("Data Source=elsewhere;database=master"))
            {
                master.Open();
                new SqlCommand("CREATE DATABASE [Project.Orleans]", master).ExecuteNonQuery();
            }
            var port = Gateway.FreePort();
            Started program;
            using (var database = new SqlConnection("Data Source=elsewhere;database=Project.Orleans"))
            {
                database.Open();
                new SqlCommand(File.ReadAllText(Path.Combine(Gateway.Root, "src", "ClientServices.sql")), database).ExecuteNonQuery();
                // Started with its SQL arguments aimed at "elsewhere", so it registers only in the
                // database created just above.
                program = gateway.Start("src", "DotNetty.Main.dll", "Hello World", $"-netty:{port}@gone", "-sql:elsewhere@sa,sa");
                var until = DateTime.Now.AddSeconds(30);
                // Polls every 200 ms for up to 30 seconds until the program has inserted its row,
                // so the database disappears only after registration. On timeout it carries on
                // anyway.
                while (!database.GetList<ClientServices>("where [port] = @port", new { port }).Any() && DateTime.Now < until)
                    Thread.Sleep(200);
            }
            // Removing this server's data directory under the fixture's work directory is what
            // takes the database away.
            Directory.Delete(Path.Combine(gateway.WorkDir, "SqlServerData", "elsewhere"), true);

            // Stop must still report true although the program's status update has no database to
            // write to.
            Assert.True(program.Stop());
        }
    }
}
