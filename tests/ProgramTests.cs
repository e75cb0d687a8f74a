/*
 * Tests drive the program's static methods through reflection against a SQLite file that each test
 * rebuilds from schema.sql, then read the tables back through the program's own GetDataTable. One
 * test runs Main over a folder of scraped listing files and checks the console lines, the moved
 * file and the jobs, entities and JobsAttributesValues rows. Another calls AddJEV directly. A
 * third drops a table to make two statements fail on separate threads, then restores it and checks
 * the eventlog. Every test calls FreshDatabase first, since all of them share one file name in the
 * working folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

namespace RTAgentDeep.Tests
{
    public class ProgramTests
    {
        private static object Call(string name, params object[] args)
        {
            // The assembly-qualified name loads the type from the assembly named Program. Private
            // static methods are found because NonPublic is included, and Invoke gets a null
            // target because they are static. An unknown name makes GetMethod return null, so
            // Invoke then throws NullReferenceException.
            Type program = Type.GetType("RTAgentDeep.Program, Program");
            return program.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
        }

        private static DataTable Select(string sql)
        {
            return (DataTable)Call("GetDataTable", sql);
        }

        private static List<string> Values(DataTable jav, object jobid, int attributetypeid)
        {
            var values = new List<string>();
            foreach (DataRow r in jav.Rows)
                if (r["jobid"].ToString() == jobid.ToString() && (long)r["attributetypeid"] == attributetypeid) values.Add(r["value"].ToString());
            return values;
        }

        // A database made fresh from src/schema.sql, in the working folder where the program looks for it.
        private static void FreshDatabase()
        {
            // Pooled connections keep the file open, so they are cleared first so that File.Delete
            // can remove it. File.Delete does nothing if the file is absent.
            SqliteConnection.ClearAllPools();
            File.Delete("GCrawlerProduction.db");
            using (var conn = new SqliteConnection("Data Source=GCrawlerProduction.db"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // The whole script runs as one command text, and Microsoft.Data.Sqlite runs
                    // each statement in it in turn.
                    cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Three listings in older.txt share one name block. Listings 1 and 2 have the same URL
        /// once the escaped slashes are undone, so the second is reported as an update.
        /// </summary>
        [Fact]
        public void BatchRunRecordsOlderFileAndMovesIt()
        {
            FreshDatabase();
            DirectoryInfo ready = Directory.CreateTempSubdirectory();
            ready.CreateSubdirectory("processed");
            File.WriteAllLines(Path.Combine(ready.FullName, "older.txt"), new string[] {
                "Name: Jane  Doe",
                "State:\tTX",
                "OfficeName: Lone Star Realty",
                "ProfilePhones: [\"Mobile~(512) 555-0101\",\"Office~(512) 555-0199\"]",
                "Languages: [<br/>  \"\"<br/>]",
                "Title: Broker",
                "Slogan: Your home first",
                "listing_id: 1",
                "detailpageURL: \\/realestateandhomes-detail\\/1-Main-St",
                "PropertyPrice: $350,000",
                "PropertyStatus: \"for sale\"",
                "City: Austin",
                "Zip:\t78701",
                "JsonData: {\"mls\": \"(MLS #: 12345)\"}",
                "listing_id: 2",
                "detailpageURL: /realestateandhomes-detail/1-Main-St",
                "PropertyPrice: $345,000.50",
                "PropertyStatus: \"sold\"",
                "",
                "",
                "listing_id: 3",
                "detailpageURL: /realestateandhomes-detail/2-Oak-Ln",
                "PropertyPrice: Call for price",
                "PropertyStatus: \"off market\"",
                "City: " });
            // The one-second gap gives newer.txt a later write time. The asserts expect only
            // older.txt to be processed and moved, while newer.txt stays in place.
            Thread.Sleep(1000);
            File.WriteAllLines(Path.Combine(ready.FullName, "newer.txt"), new string[] { "Name: John Roe", "listing_id: 9", "detailpageURL: /x", "PropertyPrice: $1", "PropertyStatus: \"for sale\"" });

            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The string[] is wrapped in an object[] so Invoke passes it as Main's single
                // argument instead of spreading it as the argument list.
                Call("Main", new object[] { new string[] { ready.FullName } });
            }
            finally
            {
                // The console is restored in finally so a throwing Main does not leave later
                // output captured.
                Console.SetOut(console);
            }

            Assert.False(File.Exists(Path.Combine(ready.FullName, "older.txt")));
            Assert.True(File.Exists(Path.Combine(ready.FullName, "processed", "older.txt")));
            Assert.True(File.Exists(Path.Combine(ready.FullName, "newer.txt")));
            // Prices lose separators and cents, and unparsable text gives 0. For example,
            // "$345,000.50" prints as $345000 and "Call for price" as $0. The status "for sale"
            // prints as active and "off market" as not for sale.
            Assert.Contains(": new $350000 - 1 - active", output.ToString());
            Assert.Contains(": update $345000 - 2 - sold", output.ToString());
            Assert.Contains(": new $0 - 3 - not for sale", output.ToString());

            DataTable jobs = Select("select * from jobs order by id");
            Assert.Equal(3, jobs.Rows.Count);
            Assert.Equal("http://www.realtor.com/realestateandhomes-detail/1-Main-St", jobs.Rows[0]["URL"]);
            Assert.Equal("http://www.realtor.com/realestateandhomes-detail/1-Main-St", jobs.Rows[1]["URL"]);
            // Job 1's row holds listing 2's price and status with state 1, while job 2's row
            // carries state 3.
            Assert.Equal(new object[] { 1L, "345000", "sold" }, new object[] { jobs.Rows[0]["state"], jobs.Rows[0]["price"], jobs.Rows[0]["listingstatus"] });
            Assert.Equal(new object[] { 3L, "345000", "sold" }, new object[] { jobs.Rows[1]["state"], jobs.Rows[1]["price"], jobs.Rows[1]["listingstatus"] });
            Assert.Equal(new object[] { 1L, "0", "not for sale" }, new object[] { jobs.Rows[2]["state"], jobs.Rows[2]["price"], jobs.Rows[2]["listingstatus"] });

            DataTable entities = Select("select * from entities order by id");
            Assert.Equal(2, entities.Rows.Count);
            Assert.Equal(entities.Rows[0]["id"], jobs.Rows[0]["forentityid"]);
            Assert.Equal(entities.Rows[0]["id"], jobs.Rows[1]["forentityid"]);
            Assert.Equal(entities.Rows[1]["id"], jobs.Rows[2]["forentityid"]);
            // Both entities end in state 3. The first entity's bestURLID points at the second job,
            // which shares its URL.
            Assert.Equal(new object[] { jobs.Rows[1]["id"], 3L }, new object[] { entities.Rows[0]["bestURLID"], entities.Rows[0]["state"] });
            Assert.Equal(new object[] { jobs.Rows[2]["id"], 3L }, new object[] { entities.Rows[1]["bestURLID"], entities.Rows[1]["state"] });

            DataTable jav = Select("select * from JobsAttributesValues");
            object first = jobs.Rows[0]["id"], third = jobs.Rows[2]["id"];
            Assert.Equal(new string[] { "Austin" }, Values(jav, first, 3));
            Assert.Equal(new string[] { "TX" }, Values(jav, first, 4));
            Assert.Equal(new string[] { "78701" }, Values(jav, first, 5));
            // Only the digits are kept from "(MLS #: 12345)". Only the first phone is stored,
            // without its "Mobile~" prefix.
            Assert.Equal(new string[] { "12345" }, Values(jav, first, 82));
            Assert.Equal(new string[] { "(512) 555-0101" }, Values(jav, first, 24));
            // Lines that fit no other field are joined with CRLF. The double space in "Jane  Doe"
            // collapses to one.
            Assert.Equal(new string[] { "Title: Broker\r\nSlogan: Your home first\r\n" }, Values(jav, first, 5210));
            Assert.Equal(new string[] { "Jane Doe" }, Values(jav, first, 23));
            Assert.Empty(Values(jav, first, 5207));
            // The third listing's empty City gives no row. The shared State TX is still recorded
            // for it.
            Assert.Empty(Values(jav, third, 3));
            Assert.Equal(new string[] { "TX" }, Values(jav, third, 4));
            Assert.Equal(new string[] { "not for sale" }, Values(jav, third, 1));
        }

        [Fact]
        public void AddJEVUpdatesHeldTypeAndSkipsEmptyValues()
        {
            FreshDatabase();
            // The value made only of two quote marks and the value of a single space are both
            // expected to store nothing, which leaves one row in the end.
            var d = new Dictionary<string, string> { { "City", "Austin" }, { "Zip", "\"\"" }, { "address", " " } };
            DataTable td = Select("select * from  JobsAttributesValues where jobid=7");
            Call("AddJEV", td, 3, d, "City", "7");
            Call("AddJEV", td, 5, d, "Zip", "7");
            Call("AddJEV", td, 2, d, "address", "7");

            d["City"] = "Dallas";
            // The held rows are read again so they include the City row written above. The assert
            // expects that row changed to Dallas rather than a second row added.
            td = Select("select * from  JobsAttributesValues where jobid=7");
            Call("AddJEV", td, 3, d, "City", "7");

            DataTable jav = Select("select * from JobsAttributesValues");
            Assert.Equal(1, jav.Rows.Count);
            Assert.Equal(new object[] { 3L, 7L, "Dallas" }, new object[] { jav.Rows[0]["attributetypeid"], jav.Rows[0]["jobid"], jav.Rows[0]["value"] });
            Assert.NotEqual("", jav.Rows[0]["datecreated"].ToString());
        }

        [Fact]
        public void FailingStatementIsLoggedAtTenthTryAndRetriedUntilItGoesThrough()
        {
            FreshDatabase();
            // With jobs dropped, both statements below fail with "no such table: jobs".
            Call("ExecuteSQL", "drop table jobs");
            string select = "select top 1 * from jobs where url='http://www.realtor.com/x' and infosourceid=-19 order by id desc";
            string update = "update jobs set forentityid='1' where id=1";
            DataTable found = null;
            var selecting = new Thread(() => { found = Select(select); });
            var updating = new Thread(() => { Call("ExecuteSQL", update); });
            selecting.IsBackground = true;
            // Background threads cannot keep the test process alive if the retries never end.
            updating.IsBackground = true;
            selecting.Start();
            updating.Start();

            DataTable log = Select("select * from eventlog");
            // The loop polls for up to 300 × 100 ms = 30 s for one log row per failing statement.
            for (int i = 0; i < 300 && log.Rows.Count < 2; i++)
            {
                Thread.Sleep(100);
                log = Select("select * from eventlog");
            }
            Assert.Equal(2, log.Rows.Count);
            Assert.True(selecting.IsAlive && updating.IsAlive);

            // Both threads are expected to finish after this, so the script's first line must
            // recreate the jobs table.
            Call("ExecuteSQL", File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "schema.sql"))[0]);
            Assert.True(selecting.Join(30000) && updating.Join(30000));
            Assert.Empty(found.Rows);

            log = Select("select * from eventlog order by id");
            // No further rows are logged after the first failure of each statement. The logged
            // text is the SQL as given, still containing "top 1", before SqlCommand rewrites it to
            // limit.
            Assert.Equal(2, log.Rows.Count);
            string events = log.Rows[0]["event"] + "\n" + log.Rows[1]["event"];
            Assert.StartsWith("err: ", log.Rows[0]["event"].ToString());
            Assert.StartsWith("err: ", log.Rows[1]["event"].ToString());
            Assert.Contains("no such table: jobs", events);
            Assert.Contains(select, events);
            Assert.Contains(update, events);
        }
    }
}
