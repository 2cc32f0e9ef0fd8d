/*
 * Runs the parse worker end to end against temporary files and the database behind the
 * SqlConnection context, then checks the output file, the saved Clients rows and which terminal
 * event fired. The constructor makes a fresh temp directory, which Dispose deletes, and empties
 * both tables. Start attaches every handler to a Run, starts the worker, can cancel at once, and
 * waits for a terminal event. RecordLines and Input build the text the worker reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LibraryFSharp.ParceTxtFileRennorix;
using Xunit;

namespace LibraryFSharp.Tests
{
    // Every test here starts from empty tables in the stand-in database; xunit runs a class's tests one at a time.
    public class ParseBackgroundWorkerTests : IDisposable
    {
        /// <summary>
        /// Every worker gets this pattern. The expected outputs show keys such as "an1: " gone from
        /// the values.
        /// </summary>
        private const string Pattern = @"^\w+: ";

        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ParseBackgroundWorkerTests()
        {
            Directory.CreateDirectory(this.dir);
            using (var db = SqlConnection.GetDataContext())
            {
                // Ids restart at zero each run, so leftover rows would break the id checks and the
                // duplicate-key test.
                db.DataContext.ExecuteCommand("DELETE FROM [dbo].[Clients]");
                db.DataContext.ExecuteCommand("DELETE FROM [dbo].[Table]");
            }
        }

        public void Dispose()
        {
            Directory.Delete(this.dir, true);
        }

        /// <summary>
        /// Handlers fill these on the worker's side, and the test reads them after the wait.
        /// Progress is a concurrent queue because reports may still arrive afterwards.
        /// </summary>
        private sealed class Run
        {
            public string Outcome;
            public object Sender;
            public object Started;
            public readonly ConcurrentQueue<int> Progress = new ConcurrentQueue<int>();
        }

        // Ten kept lines and one dropped line a record: name, company (unless null), fields, policy last.
        private static IEnumerable<string> RecordLines(string name, string company, string policy)
        {
            yield return "-----";
            yield return "an1: " + name;
            if (company != null)
            {
                yield return "ctxtComp: " + company;
            }
            // With a company the fields run 1..7, and without one 0..7. Either way a record is
            // eleven lines: separator, name, eight more, policy.
            for (int k = company == null ? 0 : 1; k < 8; k++)
            {
                yield return "txtField" + k + ": value " + k;
            }
            yield return "txtPolisNumber: " + policy;
        }

        private string Input(IEnumerable<string> lines)
        {
            string path = Path.Combine(this.dir, "in.txt");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Handlers are attached before RunWorkerAsync so no event is missed. Cancelling straight
        /// after starting catches the worker early in the parse. The two-minute limit fails the
        /// test instead of hanging it.
        /// </summary>
        private static Run Start(ParseBackgroundWorker worker, bool cancel)
        {
            var run = new Run();
            var done = new ManualResetEventSlim();
            worker.WorkerCompleted += (s, e) => { run.Outcome = "completed"; run.Sender = s; done.Set(); };
            worker.WorkerError += (s, e) => { run.Outcome = "error"; run.Sender = s; done.Set(); };
            worker.WorkerCancelled += (s, e) => { run.Outcome = "cancelled"; run.Sender = s; done.Set(); };
            worker.ProgressChanged += (s, e) => run.Progress.Enqueue((int)s);
            worker.Started.AddHandler((s, name) => run.Started = name);
            worker.RunWorkerAsync();
            if (cancel)
            {
                worker.CancelAsync();
            }
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the worker did not finish");
            return run;
        }

        private static List<SqlConnection.ServiceTypes.Clients> Rows()
        {
            using (var db = SqlConnection.GetDataContext())
            {
                // The rows are loaded first and then sorted by Id in memory.
                return db.Clients.ToList().OrderBy(c => c.Id).ToList();
            }
        }

        private string ThreeRecords()
        {
            return this.Input(RecordLines("Ivanov I.I. 01.02.1980", "Alfa", "111")
                .Concat(RecordLines("Petrov P.P. 03.04.1970", "Beta", "222"))
                .Concat(RecordLines("Sidorov S.S. 05.06.1990", "Gamma", "333")));
        }

        [Fact]
        public void ParseWritesSavesAndReports()
        {
            string input = this.ThreeRecords();
            string output = Path.Combine(this.dir, "out.txt");
            Run run = Start(new ParseBackgroundWorker(input, output, Pattern), false);

            Assert.Equal("completed", run.Outcome);
            // The completed event passes the string "O.K." as its sender. Started passes the input
            // path.
            Assert.Equal("O.K.", run.Sender);
            Assert.Equal(input, run.Started);
            string[] expected = { "Ivanov I.I. 01.02.1980 ;Alfa ;111", "Petrov P.P. 03.04.1970 ;Beta ;222", "Sidorov S.S. 05.06.1990 ;Gamma ;333" };
            Assert.Equal(expected, File.ReadAllLines(output));
            // The 100 % report is not assumed to have come by the time Completed fires, so this
            // polls for up to five seconds.
            Assert.True(SpinWait.SpinUntil(() => run.Progress.Contains(100), 5000));
            Assert.All(run.Progress, p => Assert.InRange(p, 0, 100));

            List<SqlConnection.ServiceTypes.Clients> rows = Rows();
            // Rows are numbered from zero in record order.
            Assert.Equal(new[] { 0, 1, 2 }, rows.Select(r => r.Id));
            // The Fio column holds the whole output line. The comparison is trimmed to ignore
            // trailing padding.
            Assert.Equal(expected, rows.Select(r => r.Fio.Trim()));
            // Every row gets the same Strax and Polis values whatever the input held. Polis is not
            // the parsed policy, which would be 111, 222 and 333.
            Assert.All(rows, r => Assert.Equal("www", r.Strax.Trim()));
            Assert.All(rows, r => Assert.Equal("334", r.Polis.Trim()));
        }

        [Fact]
        public void ParserRules()
        {
            // A policy line before any name line closes nothing; a record without a company line
            // keeps the previous company. Three slots, two records: the third line stays empty.
            var lines = new List<string> { "txtPolisNumber: 000" };
            lines.AddRange(RecordLines("Ivanov", "Alfa", "111"));
            lines.AddRange(RecordLines("Petrov", null, "222"));
            // The kept lines are 1 + 10 + 10 + 9 = 30, one slot for each ten. That gives the three
            // slots, of which the two records fill two.
            lines.AddRange(Enumerable.Range(0, 9).Select(k => "txtExtra" + k + ": x"));
            string output = Path.Combine(this.dir, "out.txt");
            Run run = Start(new ParseBackgroundWorker(this.Input(lines), output, Pattern), false);

            Assert.Equal("completed", run.Outcome);
            Assert.Equal(new[] { "Ivanov ;Alfa ;111", "Petrov ;Alfa ;222", "" }, File.ReadAllLines(output));
            // The empty third slot is not saved as a row.
            Assert.Equal(2, Rows().Count);
        }

        [Fact]
        public void ShortInputKeepsEveryRecord()
        {
            // Fewer than ten kept lines, and more than one record per ten lines.
            string output = Path.Combine(this.dir, "out.txt");
            string input = this.Input(new[] { "an1: A", "ctxtComp: B", "txtPolisNumber: 1", "an1: C", "txtPolisNumber: 2" });
            Run run = Start(new ParseBackgroundWorker(input, output, Pattern), false);

            Assert.Equal("completed", run.Outcome);
            // The second record has no company line, so it keeps "B".
            Assert.Equal(new[] { "A ;B ;1", "C ;B ;2" }, File.ReadAllLines(output));
            Assert.Equal(2, Rows().Count);
        }

        [Fact]
        public void CancelRaisesCancelledOnly()
        {
            // 5000 records make 55,000 lines, so the parse is still running when CancelAsync
            // arrives.
            string input = this.Input(Enumerable.Range(0, 5000).SelectMany(k => RecordLines("Name" + k, "Comp", k.ToString())));
            string output = Path.Combine(this.dir, "out.txt");
            Run run = Start(new ParseBackgroundWorker(input, output, Pattern), true);

            Assert.Equal("cancelled", run.Outcome);
            // A cancel during the parse writes no file and saves no row.
            Assert.False(File.Exists(output));
            Assert.Empty(Rows());
        }

        [Fact]
        public void MissingInputRaisesError()
        {
            string output = Path.Combine(this.dir, "out.txt");
            Run run = Start(new ParseBackgroundWorker(Path.Combine(this.dir, "missing.txt"), output, Pattern), false);

            Assert.Equal("error", run.Outcome);
            // On error the sender is the exception itself.
            Assert.IsAssignableFrom<Exception>(run.Sender);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void SecondRunFailsOnDuplicateKey()
        {
            string input = this.ThreeRecords();
            Assert.Equal("completed", Start(new ParseBackgroundWorker(input, Path.Combine(this.dir, "1.txt"), Pattern), false).Outcome);
            // The same input yields ids 0 to 2 again, which clash with the rows the first run
            // saved.
            Run second = Start(new ParseBackgroundWorker(input, Path.Combine(this.dir, "2.txt"), Pattern), false);

            Assert.Equal("error", second.Outcome);
            Assert.Contains("Duplicate entry", ((Exception)second.Sender).Message);
            // The failed run adds no rows to the three already saved.
            Assert.Equal(3, Rows().Count);
        }

        [Fact]
        public void TableMapsLowercaseColumns()
        {
            using (var db = SqlConnection.GetDataContext())
            {
                db.Table.InsertOnSubmit(new SqlConnection.ServiceTypes.Table { Id = 7, Fio = "fio", Strax = "strax", Polis = "polis" });
                db.DataContext.SubmitChanges();
            }
            // A second context reads the row back, so the checks see the stored values and not the
            // object just inserted.
            using (var db = SqlConnection.GetDataContext())
            {
                SqlConnection.ServiceTypes.Table row = Assert.Single(db.Table.ToList());
                Assert.Equal(7, row.Id);
                Assert.Equal(new[] { "fio", "strax", "polis" }, new[] { row.Fio.Trim(), row.Strax.Trim(), row.Polis.Trim() });
            }
        }
    }
}
