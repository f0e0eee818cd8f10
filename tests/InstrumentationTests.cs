/*
 * Checks Instrumentation against a fresh temporary folder, reading the log table straight from its
 * database file with SQLite. Each test builds an Instrumentation on that folder, pairs Start ids
 * with Stop calls or clears the log, then compares the rows, in insertion order, with the expected
 * names, notes, sequences and timings. Dispose empties the SQLite connection pools before deleting
 * the folder, so no test may hold a connection past its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using ValriRen.Code;
using Xunit;

namespace ValriRen.Code.Tests {
    public class InstrumentationTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with an empty folder and
        /// no database.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        private string DatabaseFile { get { return Path.Combine(_folder, "CodeInstrumentation.mdb"); } }

        public void Dispose() {
            // Pooled SQLite connections can keep the database file open, which would make the
            // recursive delete fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_folder, true);
        }

        /// <summary>Reads every row of the log in the order written, each as column name to value.</summary>
        private List<Dictionary<string, object>> Rows() {
            using SqliteConnection connection = new SqliteConnection("Data Source=" + DatabaseFile + ";Mode=ReadOnly");
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            // Ordering by rowid returns rows in the order they were inserted, which the sequence
            // and list assertions depend on.
            command.CommandText = "SELECT * FROM ilogs_tbl ORDER BY rowid";
            using SqliteDataReader reader = command.ExecuteReader();
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            while (reader.Read()) {
                // Values keep the reader's own types, which is why the tests cast to string, long
                // or double.
                rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
            }
            return rows;
        }

        private IEnumerable<string> NamesAndNotes() {
            return Rows().Select(row => row["iname"] + " " + row["inote"]);
        }

        [Fact]
        public void DatabaseNameIsTheDefaultFileInAFolderOrElseThePathGiven() {
            // A folder yields the default CodeInstrumentation.mdb inside it; the file path is used
            // as given even though it was never created.
            Assert.Equal(DatabaseFile, new Instrumentation(_folder).DatabaseName);
            string file = Path.Combine(_folder, "log.mdb");
            Assert.Equal(file, new Instrumentation(file).DatabaseName);
        }

        [Fact]
        public void StopWritesOneRowForItsTiming() {
            Instrumentation log = new Instrumentation(_folder);
            string id = log.Start("slept");
            log.Start("never stopped");
            Thread.Sleep(30);
            log.Stop(id);
            log.Stop(log.Start("quick"));

            List<Dictionary<string, object>> rows = Rows();
            // Only two rows are expected because "never stopped" is never passed to Stop.
            Assert.Equal(2, rows.Count);
            Dictionary<string, object> slept = rows[0];
            Assert.Equal("slept", slept["iname"]);
            Assert.Equal("", slept["inote"]);
            Assert.True(DateTime.Parse((string)slept["end_time"]) > DateTime.Parse((string)slept["start_time"]));
            Assert.InRange((double)slept["elapsed_milliseconds"], 30, 5000);
            Assert.Equal((double)slept["elapsed_milliseconds"] / 1000, (double)slept["elapsed_seconds"], 9);
            Assert.Equal(nameof(StopWritesOneRowForItsTiming), slept["callingmethodonstart"]);
            Assert.Equal(nameof(StopWritesOneRowForItsTiming), slept["callingmethodonend"]);
            // Stop sits three lines below its matching Start, so moving either call breaks this
            // check.
            Assert.Equal(3L, (long)slept["linenumberonend"] - (long)slept["linenumberonstart"]);
            Assert.Equal("InstrumentationTests.cs", slept["applicationmame"]);
            // "quick" is expected to get sequence 3 because the unstopped Start took 2.
            Assert.Equal(1L, slept["sequence"]);
            Assert.InRange((double)rows[1]["elapsed_milliseconds"], 0, 20);
            Assert.Equal(3L, rows[1]["sequence"]);
        }

        [Fact]
        public void NestedTimingsEachGetTheirOwnShortSpan() {
            Instrumentation log = new Instrumentation(_folder);
            string outer = log.Start("outer");
            Thread.Sleep(10);
            string inner = log.Start("inner");
            Thread.Sleep(2);
            log.Stop(inner);
            log.Stop(outer);

            Dictionary<string, double> spans = Rows().ToDictionary(row => (string)row["iname"], row => (double)row["elapsed_milliseconds"]);
            // Outer includes its own 10 ms sleep before inner starts, so it must exceed inner by
            // more than 5 ms.
            Assert.True(spans["outer"] > spans["inner"] + 5, "outer " + spans["outer"] + " ms, inner " + spans["inner"] + " ms");
        }

        [Fact]
        public void NoteIsStoredCutToItsFirst254Characters() {
            Instrumentation log = new Instrumentation(_folder);
            // The note is 260 characters long, so the expected stored note is its first 254, all
            // of them 'n'.
            string note = new string('n', 250) + "abcdefghij";
            log.Stop(log.Start("noted", "short"));
            log.Stop(log.Start("noted", note));
            log.Stop(log.Start("noted", null));

            // A null note is expected to come back as an empty string, leaving only the trailing
            // space.
            Assert.Equal(new[] { "noted short", "noted " + note.Substring(0, 254), "noted " }, NamesAndNotes());
        }

        [Fact]
        public void StopOfAnUnknownOrStoppedIdWritesNothing() {
            Instrumentation log = new Instrumentation(_folder);
            log.Stop("unknown");
            // Stopping an id that was never started must not even create the database file.
            Assert.False(File.Exists(DatabaseFile));

            string id = log.Start("once");
            log.Stop(id);
            // A repeated Stop of an id that was already stopped must add no second row.
            log.Stop(id);
            Assert.Single(Rows());
        }

        [Fact]
        public void ClearLogRemovesEveryRowAndKeepsTheTable() {
            Instrumentation log = new Instrumentation(_folder);
            log.ClearLog();
            Assert.False(File.Exists(DatabaseFile));

            log.Stop(log.Start("a"));
            log.Stop(log.Start("b"));
            log.ClearLog();
            // Rows would throw if the table were gone, so an empty result also shows the table was
            // kept.
            Assert.Empty(Rows());
        }

        [Fact]
        public void ClearLogByNameAndNoteRemovesOnlyTheMatchingRows() {
            Instrumentation log = new Instrumentation(_folder);
            foreach (string name in new[] { "a", "b" }) {
                log.Stop(log.Start(name, "x"));
                log.Stop(log.Start(name, "y"));
            }

            // A null name with an empty note removes nothing; below, a null or empty argument
            // leaves that field unfiltered: ("a", null) drops "a x" and ("", "x") drops "b x".
            log.ClearLog(null, "");
            Assert.Equal(new[] { "a x", "a y", "b x", "b y" }, NamesAndNotes());
            log.ClearLog("a", "y");
            Assert.Equal(new[] { "a x", "b x", "b y" }, NamesAndNotes());
            log.ClearLog("a", null);
            Assert.Equal(new[] { "b x", "b y" }, NamesAndNotes());
            log.ClearLog("", "x");
            Assert.Equal(new[] { "b y" }, NamesAndNotes());
        }

        [Fact]
        public void ASecondInstanceAddsToTheExistingDatabase() {
            Instrumentation first = new Instrumentation(_folder);
            first.Stop(first.Start("first"));
            first.Stop(first.Start("first"));
            Instrumentation second = new Instrumentation(_folder);
            second.Stop(second.Start("second"));

            // The second instance's sequence starts again at 1, while the first instance's rows
            // are kept.
            Assert.Equal(new[] { "first 1", "first 2", "second 1" }, Rows().Select(row => row["iname"] + " " + row["sequence"]));
        }
    }
}
