/*
 * Runs the legacy callhistory3-to-cl_* converter from start to finish on hand-built rows. Each
 * test resets the database, inserts callhistory3 and calldetails rows made by the Call and Detail
 * builders, and runs Convert. It then reads the resulting cl_calls and cl_segments rows back as
 * pipe-joined strings. Convert must load the PBX configuration and reset the database before
 * inserting, and it subscribes to the converter's log so that messages can be asserted. Segments
 * flattens every segment with its source and destination DNs in seq_order, so a whole transfer or
 * queue trace compares as one array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CallHistoryReceiver;
using TCX.Configuration;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The legacy converter as Program.cs runs it ("convert"), on rows made by hand.</summary>
    public class CallHistoryConverterTests
    {
        /// <summary>
        /// Gathers each converter log line as "severity: message". xUnit builds a new class
        /// instance for each test, so every test starts with an empty list.
        /// </summary>
        readonly List<string> _messages = new();

        /// <summary>
        /// Builds a fresh database from the given rows, runs one full conversion and returns the
        /// count that ConvertAll reports. When startIndex is given, it goes to SetStartIndex before
        /// conversion: with a start index of 1, record 1 stays untouched and only record 2 is
        /// converted.
        /// </summary>
        int Convert((string Sql, object[] Values)[] rows, int? startIndex = null)
        {
            // PhoneSystem.Root, which Initialize receives below, depends on this configuration
            // being loaded first.
            Pbx.Load("{" + RunningReceiver.Config + "}");
            Db.Reset();
            foreach (var (sql, values) in rows)
            {
                Db.Execute(sql, values);
            }
            var converter = new CallHistoryConverter();
            // Subscribed before Initialize and ConvertAll, so messages raised during setup or
            // conversion are also captured.
            converter.LogMessageNotify += (severity, message) => _messages.Add($"{severity}: {message}");
            converter.Initialize(Db.ConnectionString, PhoneSystem.Root);
            if (startIndex.HasValue)
            {
                converter.SetStartIndex(startIndex.Value);
            }
            // .Result blocks until the asynchronous conversion has finished, and only then is the
            // converter disposed.
            var count = converter.ConvertAll(new HistoryResolver()).Result;
            converter.Dispose();
            return count;
        }

        /// <summary>
        /// Turns a clock time into that time on a fixed day, parsed with the invariant culture. A
        /// null time stays null, so an unanswered call gets a NULL answertime.
        /// </summary>
        static DateTime? At(string time) => time == null ? null : DateTime.Parse("2024-01-01 " + time, CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds one callhistory3 insert. $6 and $7 are each bound twice, so from_no equals
        /// callerid and to_no equals dialednumber. The duration text, such as "00:00:55", is parsed
        /// into a TimeSpan.
        /// </summary>
        static (string, object[]) Call(int id, string start, string end, string answer, string duration, string from, string to) =>
            ("INSERT INTO callhistory3 (idcallhistory3, starttime, endtime, answertime, duration, from_no, callerid, to_no, dialednumber, is_fromoutside, rate, totalcost) " +
             "VALUES ($1, $2, $3, $4, $5, $6, $6, $7, $7, false, 0, 0)", new object[] { id, At(start), At(end), At(answer), TimeSpan.Parse(duration), from, to });

        /// <summary>
        /// Builds a calldetails insert by column position. $5 fills two consecutive columns with
        /// the same DN, and the trailing NULLs and zeros fill the remaining columns.
        /// </summary>
        static (string, object[]) Detail(int id, int call, int num, int parent, string dn, int spec, string start, string answer, string duration, int status) =>
            ("INSERT INTO calldetails VALUES ($1, $2, $3, $4, $5, $5, NULL, $6, $7, $8, $9, $10, NULL, NULL, 0, 0)",
             new object[] { id, call, num, parent, dn, spec, At(start), At(answer), TimeSpan.Parse(duration), status });

        /// <summary>
        /// Each row reads type|action_id|source dn|destination dn|start|end. Both participants are
        /// joined through cl_participants to cl_party_info.
        /// </summary>
        static string[] Segments() => Db.Rows("""
            select s.type, s.action_id, src.dn, dst.dn, to_char(s.start_time, 'HH24:MI:SS'), to_char(s.end_time, 'HH24:MI:SS') from cl_segments s
            join cl_participants ps on ps.id = s.src_part_id join cl_party_info src on src.id = ps.info_id
            join cl_participants pd on pd.id = s.dst_part_id join cl_party_info dst on dst.id = pd.info_id order by s.seq_order
            """);

        [Fact]
        public void AnsweredCallIsConvertedAndDeleted()
        {
            // Only record 2 lies past the start index of 1, so exactly one record is converted.
            Assert.Equal(1, Convert(new[] { Call(1, "09:00:00", "09:01:00", "09:00:05", "00:00:55", "100", "101"),
                Call(2, "10:00:00", "10:01:05", "10:00:05", "00:01:00", "100", "101") }, startIndex: 1));

            // Record 2 answers at 10:00:05 and ends at 10:01:05, giving 5 s of ringing and 60 s of
            // talking.
            Assert.Equal(new[] { "2024-01-01 10:00:00|True|00:00:05|00:01:00" },
                Db.Rows("select to_char(start_time, 'YYYY-MM-DD HH24:MI:SS'), is_answered, ringing_dur, talking_dur from cl_calls"));
            Assert.Equal(new[] { "1|1|100|101|10:00:00|10:00:05", "2|5|100|101|10:00:05|10:01:05" }, Segments());
            // The converted source row is deleted, while the skipped record 1 remains.
            Assert.Equal(new[] { "1" }, Db.Rows("select idcallhistory3 from callhistory3"));
            Assert.Contains("Info: converted 1, failed 0", _messages);
        }

        [Fact]
        public void UnansweredCallIsConverted()
        {
            // With a null answer time, the whole 20 s appears as ringing and talking_dur stays
            // empty.
            Assert.Equal(1, Convert(new[] { Call(3, "11:00:00", "11:00:20", null, "00:00:20", "100", "101") }));
            Assert.Equal(new[] { "False|00:00:20|" }, Db.Rows("select is_answered, ringing_dur, talking_dur from cl_calls"));
            Assert.Equal(new[] { "1|415|100|101|11:00:00|11:00:20" }, Segments());
        }

        [Fact]
        public void TransferInTheDetailsIsConverted()
        {
            // 101 is busy, 102 answers, then transfers to 103, who answers at the instant the leg starts.
            Assert.Equal(1, Convert(new[] { Call(4, "12:00:00", "12:02:00", "12:00:15", "00:01:45", "100", "101"),
                Detail(1, 4, 1, 0, "101", 0, "12:00:00", null, "00:00:10", 2),
                Detail(2, 4, 2, 1, "102", 0, "12:00:10", "12:00:15", "00:00:45", 6),
                Detail(3, 4, 3, 2, "103", 0, "12:01:00", "12:01:00", "00:01:00", 6) }));

            // Expected trace: the busy leg to 101 runs from 12:00:00 to 12:00:10, then 102 rings
            // until it answers at 12:00:15. Its talk lasts until 103's leg starts at 12:01:00, and
            // the talk with 103 runs to the call end at 12:02:00.
            Assert.Equal(new[] { "1|421|100|101|12:00:00|12:00:10", "1|1|100|102|12:00:10|12:00:15", "2|10|100|102|12:00:15|12:01:00", "2|5|100|103|12:01:00|12:02:00" },
                Segments());
            // Every calldetails row of the converted call is removed with it.
            Assert.Empty(Db.Rows("select 1 from calldetails"));
        }

        [Fact]
        public void QueueCallIsConverted()
        {
            Assert.Equal(1, Convert(new[] { Call(5, "13:00:00", "13:01:30", "13:00:30", "00:01:00", "100", "800"),
                Detail(3, 5, 1, 0, "800", 2, "13:00:00", null, "00:00:20", 0),
                Detail(4, 5, 2, 1, "101", 0, "13:00:20", "13:00:30", "00:01:00", 6) }));

            // The queue DN 800 becomes the source of the agent's ringing segment. The agent's
            // answer at 13:00:30 yields a one-second segment from 800, plus the talk segment from
            // caller 100 to the end at 13:01:30.
            Assert.Equal(new[] { "1|415|100|800|13:00:00|13:00:20", "1|1|800|101|13:00:20|13:00:30", "2|12|800|101|13:00:30|13:00:31", "2|5|100|101|13:00:30|13:01:30" },
                Segments());
        }

        [Fact]
        public void InvalidRecordIsReportedAndLeftInPlace()
        {
            // The empty from number is the only flaw in this row, so the count of 0 and the error
            // below come from the caller check alone.
            Assert.Equal(0, Convert(new[] { Call(6, "14:00:00", "14:01:00", "14:00:05", "00:00:55", "", "101") }));
            Assert.Contains("Error: Invalid callhistory3 record(6): caller is not specified", _messages);
            Assert.Equal(new[] { "6" }, Db.Rows("select idcallhistory3 from callhistory3"));
            Assert.Empty(Db.Rows("select 1 from cl_calls"));
        }
    }
}
