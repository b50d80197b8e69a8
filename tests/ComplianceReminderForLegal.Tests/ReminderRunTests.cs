/*
 * End-to-end tests of the reminder program. Each test builds a fresh SQLite TLOG.db in its own
 * temp folder from TLOG.sql, then fills it through Branch, Item and Answer. Run starts
 * MailWebService.exe and then ComplianceReminderForLegal.exe under mono, with that folder as the
 * working directory, and returns the lines of Log.txt. Mails parses the .eml files the service
 * dropped into MailDrop back into Cc, Subject and table rows, keyed by To. The constructor must
 * run first, since every helper writes through its one open connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using Xunit;

namespace ComplianceReminderForLegal.Tests
{
    /// <summary>
    /// Runs the reminder program under Mono, as the start command does, on a TLOG.db made here,
    /// with the mail web service stand-in delivering into MailDrop, and reads the mails and Log.txt.
    /// </summary>
    public class ReminderRunTests : IDisposable
    {
        /// <summary>
        /// Expected tail of every checked Cc, after any branch head and region head addresses;
        /// tests compare whole Cc strings, so order counts.
        /// </summary>
        private const string FixedCc = "j.doe@corp.example,legal.office@corp.example,legal.desk@freight.example,legal@corp.example,Legal.compliance@corp.example";
        /// <summary>
        /// Folder of the test assembly, from CodeBase as a local path; TLOG.sql and both
        /// executables are looked up here.
        /// </summary>
        private static readonly string bin = Path.GetDirectoryName(new Uri(typeof(ReminderRunTests).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Default due date in yyyy-MM-dd, one day back, so an item is overdue unless a test passes
        /// another date.
        /// </summary>
        private static readonly string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        /// <summary>
        /// Unique per test instance, so each test gets its own database, Log.txt and MailDrop.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly SqliteConnection db;
        /// <summary>
        /// Feeds COMPLETE_ID and the B{id} branch code; expected rows such as B1, B2, B3 follow the
        /// order of Item calls.
        /// </summary>
        private int nextId = 1;

        public ReminderRunTests()
        {
            Directory.CreateDirectory(dir);
            db = new SqliteConnection("Data Source=" + Path.Combine(dir, "TLOG.db"));
            db.Open();
            // The whole schema script runs as one command before any helper inserts rows.
            new SqliteCommand(File.ReadAllText(Path.Combine(bin, "TLOG.sql")), db).ExecuteNonQuery();
        }

        public void Dispose()
        {
            // The connection is closed first so the database file is released before the folder is
            // deleted recursively.
            db.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RemindsEachBranchOfItsOverdueItemsAndLogsEachSend()
        {
            // C1 has both heads and C2 none, so the Cc check shows the branch head before the
            // region head.
            Branch("R1", "C1", "legal.c1@corp.example", "head.c1@corp.example", "head.r1@corp.example");
            Branch("R1", "C2", "legal.c2@corp.example");
            Item("R1", "C1", "Shop licence", remarks: "Renew <before> audit\nnow");
            Item("R1", "C1", "Fire NOC");
            Item("R1", "C2", "Trade licence");

            string[] log = Run();

            Dictionary<string, Mail> mails = Mails();
            Assert.Equal(new[] { "legal.c1@corp.example", "legal.c2@corp.example" }, mails.Keys.OrderBy(k => k));
            string due = DateTime.Today.AddDays(-1).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            Assert.Equal("Legal Pending Compliance Reminder", mails["legal.c1@corp.example"].Subject);
            Assert.Equal("head.c1@corp.example,head.r1@corp.example," + FixedCc, mails["legal.c1@corp.example"].Cc);
            // Rows are serial, region, controlling, branch, description, due date as dd/MM/yyyy
            // and remarks; the serial restarts at 1 in each mail, and remarks come back
            // HTML-escaped with the newline as <br />.
            Assert.Equal(new[] { "1|R1|C1|B1|Shop licence|" + due + "|Renew &lt;before&gt; audit<br />now", "2|R1|C1|B2|Fire NOC|" + due + "|remark" }, mails["legal.c1@corp.example"].Rows);
            Assert.Equal(new[] { "1|R1|C2|B3|Trade licence|" + due + "|remark" }, mails["legal.c2@corp.example"].Rows);
            Assert.Equal(new[]
            {
                "---------Comliance MailShooter Executing To legal.c1@corp.example--------- Reminder SEND succesfully ",
                "---------Comliance MailShooter Executing To legal.c2@corp.example--------- Reminder SEND succesfully ",
            }, log);
        }

        [Fact]
        public void ListsPendingItemsBySourceThenAnswerStatusAndOnlyWhenOverdue()
        {
            Branch("R1", "C1", "legal.c1@corp.example");
            // SYSTEM items go by their own status and ignore the answer: a null status is listed
            // even though the answer says COMPLETED.
            Answer(Item("R1", "C1", "System item pending", dataSource: "SYSTEM"), "COMPLETED");
            Answer(Item("R1", "C1", "System item done", dataSource: "SYSTEM", status: "COMPLETED"), "PENDING");
            // For USER items the answer decides, in any letter case: Completed hides an item whose
            // own status is PENDING, and Pending shows one marked COMPLETED.
            Answer(Item("R1", "C1", "Answered done", status: "PENDING"), "Completed");
            Answer(Item("R1", "C1", "Answered pending", status: "COMPLETED"), "Pending");
            Item("R1", "C1", "Unanswered", status: "pending");
            // Due today, another nature and division 2 are all left out, so only three rows
            // remain, numbered 1 to 3 in insertion order.
            Item("R1", "C1", "Due today", dueDate: DateTime.Today.ToString("yyyy-MM-dd"));
            Item("R1", "C1", "Other nature", nature: "Statutory Audit");
            Item("R1", "C1", "Other division", division: 2);

            Run();

            Assert.Equal(new[] { "1|System item pending", "2|Answered pending", "3|Unanswered" },
                Mails()["legal.c1@corp.example"].Rows.Select(r => r.Split('|')[0] + "|" + r.Split('|')[4]));
        }

        [Fact]
        public void MailsOnlyOpenDivisionOneBranchesWithLegalAddressAndOverdueItems()
        {
            // Only C1 qualifies: C2 is closed, C3 has no legal address, C4 is division 2 and C5's
            // only item falls due tomorrow.
            Branch("R1", "C1", "legal.c1@corp.example");
            Branch("R1", "C2", "legal.c2@corp.example", closeDate: "2020-01-01");
            Branch("R1", "C3", null);
            Branch("R1", "C4", "legal.c4@corp.example", division: 2);
            Branch("R1", "C5", "legal.c5@corp.example");
            foreach (string controlling in new[] { "C1", "C2", "C3", "C4" })
            {
                Item("R1", controlling, "Licence");
            }
            Item("R1", "C5", "Not yet due", dueDate: DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"));

            string[] log = Run();

            Assert.Equal(new[] { "legal.c1@corp.example" }, Mails().Keys);
            Assert.Equal(new[] { "---------Comliance MailShooter Executing To legal.c1@corp.example--------- Reminder SEND succesfully " }, log);
        }

        [Fact]
        public void CopiesOnlyTheActiveHeadsThatExist()
        {
            Branch("R1", "C1", "legal.c1@corp.example", branchHead: "head.c1@corp.example");
            // A RESIGNED region head of R1 must not be copied.
            Insert("HTM_EMPLOYEE", "OLD", 1, "R1", "ADRH10", "RESIGNED", "old.r1@corp.example");
            Branch("R2", "C2", "legal.c2@corp.example", regionHead: "head.r2@corp.example");
            Branch("R3", "C3", "legal.c3@corp.example");
            Item("R1", "C1", "Licence");
            Item("R2", "C2", "Licence");
            Item("R3", "C3", "Licence");

            string[] log = Run();

            Dictionary<string, Mail> mails = Mails();
            Assert.Equal("head.c1@corp.example," + FixedCc, mails["legal.c1@corp.example"].Cc);
            Assert.Equal("head.r2@corp.example," + FixedCc, mails["legal.c2@corp.example"].Cc);
            Assert.Equal(FixedCc, mails["legal.c3@corp.example"].Cc);
            Assert.All(log, line => Assert.EndsWith(" Reminder SEND succesfully ", line));
        }

        [Fact]
        public void FindsTheItemsOfCodesHoldingAnApostrophe()
        {
            // Apostrophes in the region and controlling codes must not stop the items from being
            // found.
            Branch("R'1", "C'1", "legal.c1@corp.example");
            Item("R'1", "C'1", "Licence");

            Run();

            Assert.Equal(new[] { "R'1|C'1" }, Mails()["legal.c1@corp.example"].Rows.Select(r => r.Split('|')[1] + "|" + r.Split('|')[2]));
        }

        [Fact]
        public void LogsSentOtherStatusThrownSendsAndDatabaseErrors()
        {
            Branch("R1", "C1", "legal.c1@corp.example");
            Branch("R1", "C2", "not an address");
            Item("R1", "C1", "Licence");
            Item("R1", "C2", "Licence");

            string[] sent = Run();
            // Log.txt is deleted between runs so each array holds only that run's lines.
            File.Delete(Path.Combine(dir, "Log.txt"));
            // With no service listening, each recipient gets an error line instead of a status.
            string[] down = Run(serviceUp: false);
            File.Delete(Path.Combine(dir, "Log.txt"));
            // Dropping the answers table makes the item query fail, giving one database error line
            // and no send lines.
            new SqliteCommand("DROP TABLE COMPL_ACTIVITY_SCHEDULE_ANS", db).ExecuteNonQuery();
            string[] broken = Run();

            Assert.Equal("---------Comliance MailShooter Executing To legal.c1@corp.example--------- Reminder SEND succesfully ", sent[0]);
            Assert.Matches("^---------Comliance MailShooter Executing To not an address--------- Reminder FAIL :.+ $", sent[1]);
            Assert.Equal(2, down.Length);
            Assert.StartsWith("---------Comliance MailShooter Executing To legal.c1@corp.example--------- Error To Sending Reminder To legal.c1@corp.example is :", down[0]);
            Assert.StartsWith("---------Comliance MailShooter Executing To not an address--------- Error To Sending Reminder To not an address is :", down[1]);
            // The lines are joined, and [^-]* admits no dash, so the log holds only the error; it
            // ends with the table name and a trailing space.
            Assert.Matches("^Error In Compliance Reminder :[^-]*COMPL_ACTIVITY_SCHEDULE_ANS $", string.Join("\n", broken));
        }

        /// <summary>
        /// A branch with its legal address and, where given, its active branch and region heads.
        /// </summary>
        private void Branch(string region, string controlling, string legalEmail, string branchHead = null, string regionHead = null, int division = 1, string closeDate = null)
        {
            // Inserts are positional, so the values follow the column order in TLOG.sql.
            Insert("CM_BRANCH_TLOG", "TCI", division, region, controlling, closeDate);
            Insert("COMPL_LEGAL_MAIL_MAST", division, region, controlling, legalEmail);
            if (branchHead != null)
            {
                // Branch heads are stored against the controlling code and region heads against
                // the region code, each with its own designation code.
                Insert("HTM_EMPLOYEE", "CH" + controlling, division, controlling, "OPZZ80", "ACTIVE", branchHead);
            }
            if (regionHead != null)
            {
                Insert("HTM_EMPLOYEE", "RH" + region, division, region, "ADRH10", "ACTIVE", regionHead);
            }
        }

        /// <summary>
        /// An item due yesterday at branch B{id}, of division 1 unless given; returns its COMPLETE_ID.
        /// </summary>
        private int Item(string region, string controlling, string desc, string dueDate = null, string dataSource = "USER", string status = null, string nature = "Legal and Regulatory Compliance", string remarks = "remark", int division = 1)
        {
            Insert("COMPL_ACTIVITY_SCHEDULE", nextId, division, region, controlling, "B" + nextId, nature, desc, dueDate ?? yesterday, remarks, dataSource, status);
            return nextId++;
        }

        private void Answer(int completeId, string status)
        {
            Insert("COMPL_ACTIVITY_SCHEDULE_ANS", completeId, status);
        }

        private void Insert(string table, params object[] values)
        {
            // Values are bound as @p0, @p1, … parameters, so apostrophes reach the database
            // unchanged; only the table name is concatenated.
            using (SqliteCommand command = new SqliteCommand("INSERT INTO " + table + " VALUES (" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", db))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs the program in the test's folder, with the mail service up or down, and returns
        /// the lines of Log.txt.
        /// </summary>
        private string[] Run(bool serviceUp = true)
        {
            // The service starts first, and its "Listening" line is awaited so the listener is
            // ready before the program sends.
            Process service = serviceUp ? Mono("MailWebService.exe", "MailDrop") : null;
            try
            {
                if (service != null)
                {
                    Assert.StartsWith("Listening", service.StandardOutput.ReadLine());
                }
                using (Process program = Mono("ComplianceReminderForLegal.exe", ""))
                {
                    program.WaitForExit();
                    // Exit code 0 is expected even in the error runs; failures show up only in
                    // Log.txt.
                    Assert.Equal(0, program.ExitCode);
                }
            }
            finally
            {
                if (service != null)
                {
                    // The service loops forever, so it is killed in finally, even when an
                    // assertion fails.
                    service.Kill();
                    service.WaitForExit();
                    service.Dispose();
                }
            }
            string log = Path.Combine(dir, "Log.txt");
            // A run that wrote no log gives an empty array.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        private Process Mono(string exe, string arguments)
        {
            // The working directory is the test folder, so the relative MailDrop argument resolves
            // to dir/MailDrop.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, exe) + "\" " + arguments)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all lets Mono resolve paths regardless of letter case and backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        private class Mail
        {
            public string Cc;
            public string Subject;
            public List<string> Rows;
        }

        /// <summary>
        /// The mails in the drop by their To, each item row as its cells joined with '|'.
        /// </summary>
        private Dictionary<string, Mail> Mails()
        {
            Dictionary<string, Mail> mails = new Dictionary<string, Mail>();
            string drop = Path.Combine(dir, "MailDrop");
            foreach (string file in Directory.Exists(drop) ? Directory.GetFiles(drop, "*.eml") : new string[0])
            {
                // Folded header lines, which continue with leading whitespace, are joined so a
                // long Cc reads as one line.
                string text = Regex.Replace(File.ReadAllText(file), @"\r?\n[ \t]+", " ");
                Func<string, string> header = name => Regex.Match(text, "^" + name + @": (.*?)\r?$", RegexOptions.Multiline).Groups[1].Value;
                // Item cells carry class dtl1 or dtl2; every seven consecutive cells form one row,
                // and integer division drops any leftover.
                List<string> cells = Regex.Matches(text, "<td class='dtl[12]'>(.*?)</td>").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                // Mails are keyed by To, so a second mail to the same address replaces the first;
                // the Cc has ", " collapsed to ",".
                mails[header("To")] = new Mail
                {
                    Cc = Regex.Replace(header("Cc"), @",\s+", ","),
                    Subject = header("Subject"),
                    Rows = Enumerable.Range(0, cells.Count / 7).Select(r => string.Join("|", cells.Skip(r * 7).Take(7))).ToList(),
                };
            }
            return mails;
        }
    }
}
