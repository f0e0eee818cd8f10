/*
 * Times named sections of code and writes one row per finished timing into a table in an Access
 * .mdb file through OleDbWrapper. Start captures the caller's method, line and source file name
 * from the stack, a wall-clock start time and a raw stopwatch reading, keeps them in a dictionary
 * under a fresh GUID string, and returns that string as the id. Stop looks the id up, records the
 * end caller and time, works out the span, writes the row and drops the pending entry. The file
 * and its table are created on the first write when the file was absent at construction, and the
 * _db_exists flag is shared by that write path and both ClearLog overloads.
 */
using System;
using System.Data.OleDb;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using ValriRen.Database;
using ValriRen.Utilities;

namespace ValriRen.Code {
    #region CLASS, Instrumentation
    /// <summary>
    /// Logs time taken and to run.
    /// </summary>
    public class Instrumentation {
        
        #region MEMBER VARIABLES
        // database table fields
        private const string FLD_DATEINSTRUMENTED = "dateinstrumented";
        /// <summary>
        /// Column names used both when building the table in _CreateDatabase and when filling a row
        /// in AddToDB, so a rename has to hold for both.
        /// </summary>
        private const string FLD_NAME = "iname";
        private const string FLD_STARTTIME = "start_time";
        private const string FLD_ENDTIME = "end_time";
        private const string FLD_ELAPSEDDAYS = "elapsed_days";
        private const string FLD_ELAPSEDHOURS = "elapsed_hours";
        private const string FLD_ELAPSEDMINUTES = "elapsed_minutes";
        private const string FLD_ELAPSEDSECONDS = "elapsed_seconds";
        private const string FLD_ELAPSEDMILLISECONDS = "elapsed_milliseconds";
        private const string FLD_METHODONSTART = "callingmethodonstart";
        private const string FLD_METHODONEND = "callingmethodonend";
        private const string FLD_LINEONSTART = "linenumberonstart";
        private const string FLD_LINEONEND = "linenumberonend";
        private const string FLD_APPLICATIONNAME = "applicationmame";
        private const string FLD_SEQUENCE = "sequence";
        private const string FLD_NOTE = "inote";
        private const string TBL_LOG = "ilogs_tbl";
        private const string DB_FILENAME = "CodeInstrumentation.mdb";

        /// <summary>
        /// Timings that have been started but not yet stopped, keyed by the id Start returns; an id
        /// that is never passed to Stop stays here for the life of the instance.
        /// </summary>
        private Dictionary<string, InstrumentedItemDetails> _list = new Dictionary<string, InstrumentedItemDetails>();
        /// <summary>
        /// Counts calls to Start, so the first timing gets 1. Rows are written in Stop order, so
        /// the numbers can come out of order: Start A (1), Start B (2), Stop B, Stop A writes 2 and
        /// then 1.
        /// </summary>
        private int                 _sequence = 0;
        /// <summary>
        /// Set once from File.Exists in the constructor and again after each creation attempt in
        /// AddToDB; assigning DatabaseName later does not refresh it.
        /// </summary>
        private bool                _db_exists = false;
        #endregion

        #region PROPERTIES


        private string _databaseName = String.Empty;
        /// <summary>
        /// Gets or sets the fully qualified path to the database
        /// Code Instrumentation will write to
        /// Database must be a Microsoft Access Database file (.mdb)
        /// </summary>
        public string DatabaseName { get { return _databaseName; } set { _databaseName = value; } }
        #endregion

        #region CONSTRUCTION
        /// <summary>
        /// Creates an instance
        /// </summary>
        /// <param name="database">Fully Qualified to database:  \\aFolder\\aSubFolder\\Name.mdb
        /// or a folder: \\aFolder\\aSubFolder\\  where the database name will default to "CodeInstrumentation.mdb"</param>
        public Instrumentation(string database) {
            // When the argument counts as a folder, the default file name is appended, so
            // "C:\logs\" becomes "C:\logs\CodeInstrumentation.mdb".
            if (Folder.IsFolder(database)) {
                database = Path.Combine(database, DB_FILENAME);
            }
            DatabaseName = database;
            _db_exists = File.Exists(DatabaseName);
        }
        #endregion

        #region METHODS

        #region LOGGER
        /// <summary>
        /// Initializes the timer
        /// </summary>
        /// <param name="name">The name that this bit of code is known as</param>
        public string Start(string name) {
            // Must be called directly inside the public method, because GetMethodDetails reads the
            // frame two levels up and only from here is that frame the code that called Start.
            CallingMethodDetails cmd = GetMethodDetails();
            string id = GetID();

            // Without a note the stored note is empty, which keeps the length check in AddToDB
            // from meeting a null.
            _Start(id, name, String.Empty, cmd);

            return id;
        }
        /// <summary>
        /// Initializes the timer
        /// </summary>
        /// <param name="name">The name that this bit of code is known as</param>
        /// <param name="note">A note that appears in the log for comment</param>
        public string Start(string name, string note) {
            CallingMethodDetails cmd = GetMethodDetails();
            string id = GetID();

            // A null note is stored as an empty one, as Start(name) does.
            _Start(id, name, note ?? String.Empty, cmd);
            
            return id;
        }

        private string GetID() {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Shared body of both Start overloads: fills a new item with its sequence number, start
        /// caller and both start readings, then stores it under the id.
        /// </summary>
        private void _Start(string id, string name, string note, CallingMethodDetails cmd) {
            InstrumentedItemDetails iitem = new InstrumentedItemDetails();
            _sequence++;
            iitem.Sequence =_sequence;
            iitem.CallingMethodOnStart = cmd.MethodName;
            iitem.LineNumberOnStart = cmd.LineNumber;
            iitem.ApplicationName = cmd.ApplicationName;
            
            iitem.Note = note;
            iitem.Name = name;
            // get datetime
            iitem.StartTime = DateTime.Now;
            // each timing keeps its own stopwatch reading
            iitem.StartTimestamp = Stopwatch.GetTimestamp();
            // Ids are new GUIDs, so each Start adds its own entry even when the same name is timed
            // twice at once.
            _list.Add(id, iitem);
            
        }
        /// <summary>
        /// Stops the timer.
        /// </summary>
        /// <param name="id">The id returned by Start.</param>
        public void Stop(string id) {
            // The stopwatch is read before anything else so that the lookups and stack walk
            // below are left out of the short-span measurement.
            long end_timestamp = Stopwatch.GetTimestamp();
            DateTime end_time = DateTime.Now;
            // An id that is unknown or already stopped is ignored: nothing is written and nothing
            // throws.
            if (_list.ContainsKey(id)) {
                InstrumentedItemDetails iitem = _list[id];
                iitem.EndTime = end_time;
                // Wall-clock span, kept for anything of 20 ms or more.
                iitem.Span = end_time.Subtract(iitem.StartTime);
                CallingMethodDetails cmd = GetMethodDetails();
                iitem.CallingMethodOnEnd = cmd.MethodName;
                iitem.LineNumberOnEnd = cmd.LineNumber;
                // Replaces the file name taken at Start with the one seen at Stop, so the row
                // names the file where the timing ended.
                iitem.ApplicationName = cmd.ApplicationName;

                
                // Spans under 20 ms come from the stopwatch instead of the DateTime difference,
                // because DateTime.Now moves in coarse steps. The reading taken at this item's own
                // Start is used, so nested and overlapping timings each get their own span.
                if (iitem.Span.TotalMilliseconds < 20) {
                    // Example: a DateTime difference of 15 ms is replaced by the stopwatch span
                    // between this item's own start reading and the reading taken at the top of
                    // Stop. A 25 ms difference is kept as it is.
                    iitem.Span = Stopwatch.GetElapsedTime(iitem.StartTimestamp, end_timestamp);
                }
                // The row is written before the entry is removed. If AddToDB throws, the id stays
                // pending and could be stopped again.
                AddToDB(iitem);
                _list.Remove(id);
            }
        }
        /// <summary>
        /// Gets the calling method and line information on method that called a function
        /// </summary>
        private CallingMethodDetails GetMethodDetails() {
            // Frame 0 is this method and frame 1 is Start or Stop, so frame 2 is their caller. The
            // true argument asks for file and line data, which depend on debug symbols being
            // available.
            StackFrame sf = new StackFrame(2, true);
            string mn = (sf.GetMethod()==null) ? string.Empty : sf.GetMethod().Name;
            // GetFileName gives null when no symbol data is found, and GetFileLineNumber then
            // gives 0. A null name is passed on unchanged and ends up in the row.
            string fn = sf.GetFileName();
            if (fn != null) {
                // Only the file name is kept, dropping its folder path, which helps it fit the
                // 100-character column.
                fn = Path.GetFileName(fn);
            }
            int ln = sf.GetFileLineNumber();
            CallingMethodDetails cmd = new CallingMethodDetails();
            cmd.ApplicationName = fn;
            cmd.LineNumber = ln;
            cmd.MethodName = mn;

            return cmd;
        }

        #endregion

        #region DATABASE
        /// <summary>
        /// Adds the data to the Database.
        /// </summary>
        private void AddToDB(InstrumentedItemDetails iitem) {
            // When the file was missing, creation is tried again on each write until it succeeds.
            // A write made while creation fails is dropped silently.
            bool success = false;
            if (!_db_exists) {
                success = _CreateDatabase();
                _db_exists = success;
            } else {
                success = _db_exists;
            }
            if (success) {
                // add the data
                OleDbWrapper db = new OleDbWrapper();
                db.DatabaseFile = DatabaseName;
                Hashtable data = new Hashtable();
                // Records the time the row is written, which comes after EndTime.
                data.Add(FLD_DATEINSTRUMENTED, DateTime.Now);
                data.Add(FLD_NAME, iitem.Name);
                data.Add(FLD_STARTTIME, iitem.StartTime);
                data.Add(FLD_ENDTIME, iitem.EndTime);
                // All five elapsed columns hold the same span in different units. A 90-second span
                // gives 0.025 hours, 1.5 minutes, 90 seconds and 90000 milliseconds.
                data.Add(FLD_ELAPSEDDAYS, iitem.Span.TotalDays);
                data.Add(FLD_ELAPSEDHOURS, iitem.Span.TotalHours);
                data.Add(FLD_ELAPSEDMINUTES, iitem.Span.TotalMinutes);
                data.Add(FLD_ELAPSEDSECONDS, iitem.Span.TotalSeconds);
                data.Add(FLD_ELAPSEDMILLISECONDS, iitem.Span.TotalMilliseconds);
                data.Add(FLD_METHODONSTART, iitem.CallingMethodOnStart);
                data.Add(FLD_METHODONEND, iitem.CallingMethodOnEnd);
                data.Add(FLD_LINEONSTART, iitem.LineNumberOnStart);
                data.Add(FLD_LINEONEND, iitem.LineNumberOnEnd);
                data.Add(FLD_APPLICATIONNAME, iitem.ApplicationName);
                data.Add(FLD_SEQUENCE, iitem.Sequence);
                // Notes are cut to 254 characters to fit the column created with length 254. For
                // example, a 300-character note keeps its first 254 characters.
                data.Add(FLD_NOTE, iitem.Note.Length > 254 ? iitem.Note.Substring(0, 254) : iitem.Note);

                db.Add(TBL_LOG, data);
            }
        }
        /// <summary>
        /// Makes an empty file at DatabaseName and then the log table. It returns true only when
        /// both steps report success, and a failed file step skips the table.
        /// </summary>
        private bool _CreateDatabase() {
            bool database_created = false;
            OleDbWrapper db = new OleDbWrapper();
            db.DatabaseFile = DatabaseName;
            database_created = db.CreateEmptyDatabaseFile(DatabaseName);
            if (database_created) {
                List<OleDbWrapper.DatabaseFieldParameters> parms = new List<OleDbWrapper.DatabaseFieldParameters>();
                // Every date column uses DBDate and every elapsed column uses Double, matching the
                // DateTime and TotalX values that AddToDB stores.
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_DATEINSTRUMENTED, OleDbType.DBDate));
                OleDbWrapper.DatabaseFieldParameters dfp = new OleDbWrapper.DatabaseFieldParameters();
                dfp.Name = FLD_NAME;
                dfp.FieldLength = 100;
                dfp.FieldType = OleDbType.VarChar;
                parms.Add(dfp);

                dfp = new OleDbWrapper.DatabaseFieldParameters();
                dfp.Name = FLD_NOTE;
                // This length and the 254 cut in AddToDB have to agree.
                dfp.FieldLength = 254;
                dfp.FieldType = OleDbType.VarChar;
                parms.Add(dfp);

                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_STARTTIME, OleDbType.DBDate));
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_ENDTIME, OleDbType.DBDate));
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_ELAPSEDDAYS, OleDbType.Double));
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_ELAPSEDHOURS, OleDbType.Double));
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_ELAPSEDMINUTES, OleDbType.Double));
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_ELAPSEDSECONDS, OleDbType.Double));
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_ELAPSEDMILLISECONDS, OleDbType.Double));
                dfp = new OleDbWrapper.DatabaseFieldParameters();
                dfp.Name = FLD_METHODONSTART;
                dfp.FieldLength = 100;
                dfp.FieldType = OleDbType.VarChar;
                parms.Add(dfp);
                
                dfp = new OleDbWrapper.DatabaseFieldParameters();
                dfp.Name = FLD_METHODONEND;
                dfp.FieldLength = 100;
                dfp.FieldType = OleDbType.VarChar;
                parms.Add(dfp);
                
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_LINEONSTART, OleDbType.Integer));
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_LINEONEND, OleDbType.Integer));
                
                dfp = new OleDbWrapper.DatabaseFieldParameters();
                dfp.Name = FLD_APPLICATIONNAME;
                dfp.FieldLength = 100;
                dfp.FieldType = OleDbType.VarChar;
                parms.Add(dfp);
                
                parms.Add(new OleDbWrapper.DatabaseFieldParameters(FLD_SEQUENCE, OleDbType.Integer));
                
                database_created = db.CreateTable(TBL_LOG, parms);
            }
            return database_created;
        }

        /// <summary>
        /// Clears the Log file.
        /// </summary>
        public void ClearLog() {
            // Does nothing until the file either existed at construction or was created by a
            // write.
            if (_db_exists) {
                OleDbWrapper db = new OleDbWrapper();
                db.DatabaseFile = DatabaseName;
                // Deletes every row but leaves the table, so later writes need no new creation.
                db.Delete("DELETE * FROM [" + TBL_LOG + "]");
            }
        }
        /// <summary>
        /// Clears the Log file.
        /// </summary>
        public void ClearLog(string name, string note) {
            if (_db_exists) {
                OleDbWrapper db = new OleDbWrapper();
                db.DatabaseFile = DatabaseName;
                Hashtable data = new Hashtable();
                // Only non-empty arguments become criteria handed to the wrapper's Delete for the
                // log table.
                if (!String.IsNullOrEmpty(name)) {
                    data.Add(FLD_NAME, name);
                }
                if (!String.IsNullOrEmpty(note)) {
                    data.Add(FLD_NOTE, note);
                }
                // With both arguments null or empty there is no criterion, and no delete is made.
                if (data.Count > 0) {
                    db.Delete(TBL_LOG, data);
                }
            }
        }
        #endregion

        #endregion

        #region CLASS, InstrumentedItemDetails
        /// <summary>
        /// Everything known about one pending timing, gathered at Start, completed at Stop, and
        /// then copied into the row by AddToDB. StartTimestamp holds raw Stopwatch ticks, which
        /// only mean something when passed back to Stopwatch.GetElapsedTime. Span is the TimeSpan
        /// chosen in Stop, and the string fields default to empty.
        /// </summary>
        class InstrumentedItemDetails {
            private string   _Name = String.Empty;
            private DateTime _StartTime = new DateTime();
            private DateTime _EndTime = new DateTime();
            private TimeSpan _Span;
            private long     _StartTimestamp;
            
            private string _CallingMethodOnStart = String.Empty;
            private int _LineNumberOnStart;
            private string _CallingMethodOnEnd = String.Empty;
            private int _LineNumberOnEnd;
            private string _ApplicationName = String.Empty;
            private int _Sequence = 0;
            private string _Note = String.Empty;

            public string Name { get { return _Name; } set { _Name = value; } }
            public DateTime StartTime { get { return _StartTime; } set { _StartTime = value; } }
            public DateTime EndTime { get { return _EndTime; } set { _EndTime = value; } }
            public TimeSpan Span { get { return _Span; } set { _Span = value; } }
            public long StartTimestamp { get { return _StartTimestamp; } set { _StartTimestamp = value; } }
            public string CallingMethodOnStart { get { return _CallingMethodOnStart; } set { _CallingMethodOnStart = value; } }
            public int LineNumberOnStart { get { return _LineNumberOnStart; } set { _LineNumberOnStart = value; } }
            public string CallingMethodOnEnd { get { return _CallingMethodOnEnd; } set { _CallingMethodOnEnd = value; } }
            public int LineNumberOnEnd { get { return _LineNumberOnEnd; } set { _LineNumberOnEnd = value; } }
            public string ApplicationName { get { return _ApplicationName; } set { _ApplicationName = value; } }
            public int Sequence { get { return _Sequence; } set { _Sequence = value; } }
            public string Note { get { return _Note; } set { _Note = value; } }
        }
        /// <summary>
        /// Holds the result of one stack inspection in GetMethodDetails: the method name, the line
        /// number, and the source file name, which is stored in the property named ApplicationName.
        /// </summary>
        class CallingMethodDetails {
            private string _MethodName = String.Empty;
            private int _LineNumber = 0;
            private string _ApplicationName = String.Empty;
            public string MethodName { get { return _MethodName; } set { _MethodName = value; } }
            public int LineNumber { get { return _LineNumber; } set { _LineNumber = value; } }
            public string ApplicationName { get { return _ApplicationName; } set { _ApplicationName = value; } }
        }
        #endregion
    }
    #endregion
}
