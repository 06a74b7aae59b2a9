/*
 * Imports one test-results text file into a database through OLE DB, driven by a small state loop
 * in Main. State 0 takes the path from the first command-line argument and state 1 asks for one
 * with a file dialog. State 2 reads the file, fills defaults, inserts one test row and its data
 * rows, appends a log line and exits. A read error in state 2 steps back to state 1 so another
 * file can be chosen, while missing mandatory fields and database errors end the process. The
 * database path is read from a config file just before connecting.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Windows.Forms;

namespace PelvoNo
{
    class Program
    {
        /// <summary>
        /// Header values of one results file, each kept as the raw text after the first comma of
        /// its line. Fields stay null until a matching header line is read, which the
        /// default-filling checks in state 2 rely on.
        /// </summary>
        public struct TestData
        {
            public String date;
            public String time;
            public String person;
            public String blade;
            public String bladeCondition;
            public String score;
            public String label1;
            public String label2;
            public String label3;
            public String label4;
            public String label5;
            public String label6;
            public String label7;
            public String label8;
            public String label9;
            public String memo;
        }

        /// <summary>
        /// Shown only in the version box that appears when Shift is held at startup.
        /// </summary>
        static String progversion="v1.01";

        /// <summary>
        /// OpenFileDialog and the message boxes need a single-threaded apartment, so Main is marked
        /// STA.
        /// </summary>
        [STAThread]
        static void Main(string[] args)

        {
            // 0 means check the command-line path, 1 means show the open dialog, and 2 means
            // import the chosen file. State 2 steps back to 1 on a read error.
            int fsmState = 0;
            String filename = "";
            // Data rows as text: row 0 holds the running row index, row 1 the first column
            // (distance) and row 2 the second column (force). Room for 1000 lines; a 1001st line
            // throws and is reported as "No Data".
            String[,] rawData = new String[3, 1000];


            OleDbConnection conn = new OleDbConnection();
            OleDbCommand cmd = new OleDbCommand();
            TestData testData = new TestData();
            // rowCount counts data lines read, and newInd receives the largest TestID found after
            // the test row is inserted.
            int rowCount = 0, newInd = 0;
            // Holds the whole "Database" config line, then only the text after its first '='.
            String kDb = "";

            // The version box appears only when Shift alone is held, because the modifier state
            // must equal Keys.Shift exactly.
            if (Control.ModifierKeys == Keys.Shift)
            {
                MessageBox.Show("Prirerel Database Utility\n   Version: " + progversion, "Prirerel Ltd", MessageBoxButtons.OK, MessageBoxIcon.Information);

            }

            // The loop only leaves through Environment.Exit: a cancelled dialog, a finished
            // import, a fatal error or the outer catch.
            while (true)
            {
            // Any exception not handled inside a state ends the process with exit code 1, for
            // example a failure while writing the log.
            try
            {
                switch (fsmState)
                {

                    case 0:
                        try
                        {
                            // With no arguments args[0] throws, and the catch below sends control
                            // to the file dialog instead.
                            filename = args[0];
                           if (File.Exists(filename)){
                                fsmState = 2;
                            }
                            else
                            {
                                MessageBox.Show("ERROR: Specified file does not exist", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                                fsmState = 1;
                            }
                        }
                        catch
                        {
                            fsmState = 1;
                        }
                        break;

                    case 1:
                        OpenFileDialog openDialog = new OpenFileDialog();
                        // FilterIndex is 1-based, so the dialog opens with the .txt filter
                        // selected.
                        openDialog.Filter = "Text Files (.txt)|*.txt|Comma Separated Values Files (.csv)|*.csv|All Files (*.*)|*.*";
                        openDialog.FilterIndex = 1;

                        if (openDialog.ShowDialog() == DialogResult.OK)
                        {

                            // get path of selected file
                            filename = openDialog.FileName;
                            fsmState = 2;
                        }
                        else
                        {
                            // Cancelling the dialog ends the program with exit code 0 and writes
                            // nothing.
                            Environment.Exit(0);
                        }

                        break;

                    case 2:
                        // Each file read starts from an empty TestData and no rows, so that
                        // nothing of a rejected file carries over.
                        testData = new TestData();
                        rowCount = 0;
                        StreamReader f = null;
                        try
                        {
                            f = new StreamReader(filename);
                            String oneline;
                            // read file contents
                            while ((oneline = f.ReadLine()) != "#data#")
                            {
                                // Header lines are read up to "#data#". If the file ends first,
                                // ReadLine returns null, Split throws and the outer catch reports
                                // an invalid format. A known key with no comma makes txt[1] throw
                                // the same way.
                                String[] txt = oneline.Split(',');
                                // Keys match case-insensitively and unknown keys are skipped.
                                // Values are not trimmed and end at the next comma, so
                                // "Person,Ann,B" stores "Ann".
                                switch (txt[0].ToLower())
                                {
                                    case "date":
                                        testData.date = txt[1];
                                        break;
                                    case "time":
                                        testData.time = txt[1];
                                        break;
                                    case "person":
                                        testData.person = txt[1];
                                        break;
                                    case "bladeid":
                                        testData.blade = txt[1];
                                        break;
                                    case "bladecond":
                                        testData.bladeCondition = txt[1];
                                        break;
                                    case "score":
                                        testData.score = txt[1];
                                        break;
                                    case "label1":
                                        testData.label1 = txt[1];
                                        break;
                                    case "label2":
                                        testData.label2 = txt[1];
                                        break;
                                    case "label3":
                                        testData.label3 = txt[1];
                                        break;
                                    case "label4":
                                        testData.label4 = txt[1];
                                        break;
                                    case "label5":
                                        testData.label5 = txt[1];
                                        break;
                                    case "label6":
                                        testData.label6 = txt[1];
                                        break;
                                    case "label7":
                                        testData.label7 = txt[1];
                                        break;
                                    case "label8":
                                        testData.label8 = txt[1];
                                        break;
                                    case "label9":
                                        testData.label9 = txt[1];
                                        break;
                                    case "memo":
                                        testData.memo = txt[1];
                                        break;
                                }
                            }
                            try
                            {
                                // Each line up to "#end#" must hold at least two comma-separated
                                // columns. A missing column, the end of file before "#end#" or
                                // more than 1000 lines throws and lands in the "No Data" catch
                                // below. An empty section gives rowCount 0.
                                while ((oneline = f.ReadLine()) != "#end#")
                                {
                                    String[] data = oneline.Split(',');
                                    // The row index is stored as text and later written as
                                    // SortKey, keeping the order of the lines in the file.
                                    rawData[0, rowCount] = rowCount.ToString();
                                    rawData[1, rowCount] = data[0];
                                    rawData[2, rowCount] = data[1];
                                    rowCount++;
                                }
                            }
                            catch
                            {
                                // Stepping from 2 back to 1 reopens the file dialog. The break
                                // leaves the switch after the finally has closed the file.
                                MessageBox.Show("ERROR: No Data", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                                fsmState--;
                                break;
                            }
                        }
                        catch
                        {
                            // Reached on a header-section failure, including a file that cannot be
                            // opened; the state goes back to the dialog as well.
                            MessageBox.Show("ERROR: invalid file format", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                            fsmState--;
                            break;
                        }
                        finally
                        {
                            // The results file is closed on every path, so that a rejected file
                            // is not held open while the dialog asks for another.
                            if (f != null)
                            {
                                f.Close();
                            }
                        }
                        //fill mandatory fields, then try to connect to database
                        if (testData.date == null || testData.date.Length == 0)
                        {
                            // Missing date and time default to the current local date and time in
                            // the short formats of the current culture.
                            testData.date = DateTime.Now.ToShortDateString();
                        }
                        if (testData.time == null || testData.time.Length == 0)
                        {
                            testData.time = DateTime.Now.ToShortTimeString();
                        }
                        if (testData.person == null || testData.person.Length == 0)
                        {
                            // Person and BladeId are required, so a file without them ends the
                            // program before any database work.
                            MessageBox.Show("ERROR: mandatory field not present - Person", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                            Environment.Exit(0);
                        }
                        if (testData.blade == null || testData.blade.Length == 0)
                        {
                            MessageBox.Show("ERROR: mandatory field not present - BladeId", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                            Environment.Exit(0);
                        }
                        if (testData.memo == null || testData.memo.Length == 0)
                        {
                            // Missing memo, score, condition and labels get placeholder values, so
                            // no query parameter is null.
                            testData.memo = " ";
                        }
                        if (testData.score == null || testData.score.Length == 0)
                        {
                            testData.score = "0";
                        }
                        if (testData.bladeCondition == null || testData.bladeCondition.Length == 0)
                        {
                            testData.bladeCondition = "-";
                        }
                        if (testData.label1 == null || testData.label1.Length == 0)
                        {
                            testData.label1 = "-";
                        }
                        if (testData.label2 == null || testData.label2.Length == 0)
                        {
                            testData.label2 = "-";
                        }
                        if (testData.label3 == null || testData.label3.Length == 0)
                        {
                            testData.label3 = "-";
                        }
                        if (testData.label4 == null || testData.label4.Length == 0)
                        {
                            testData.label4 = "-";
                        }
                        if (testData.label5 == null || testData.label5.Length == 0)
                        {
                            testData.label5 = "-";
                        }
                        if (testData.label6 == null || testData.label6.Length == 0)
                        {
                            testData.label6 = "-";
                        }
                        if (testData.label7 == null || testData.label7.Length == 0)
                        {
                            testData.label7 = "-";
                        }
                        if (testData.label8 == null || testData.label8.Length == 0)
                        {
                            testData.label8 = "-";
                        }
                        if (testData.label9 == null || testData.label9.Length == 0)
                        {
                            testData.label9 = "-";
                        }
                        //get database location and connect
                        try
                        {
                            // Lines are read until one starts with "Database". If none does,
                            // ReadLine returns null at the end of the file, StartsWith throws and
                            // the catch exits.
                            StreamReader sf = new StreamReader("C:\\ProgramData\\Prirerel\\config.dat");
                            do
                            {
                                kDb = sf.ReadLine();
                            }
                            while (!(kDb.StartsWith("Database")));
                            sf.Close();
                            // Keeps the text after the first '='; for "Database=D:\data.accdb"
                            // this gives "D:\data.accdb". Without '=', IndexOf gives -1 and the
                            // whole line is kept.
                            kDb = kDb.Substring(kDb.IndexOf('=') + 1, kDb.Length - (kDb.IndexOf('=') + 1));
                        }
                        catch
                        {
                            MessageBox.Show("ERROR: Could not find Knifedata database - 0x01");
                            Environment.Exit(0);
                        }

                        try
                        {
                            // The connection string is set once here; the three database steps
                            // below each reopen and close the same connection.
                            conn.ConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + kDb + ";Persist Security Info = False; ";
                            conn.Open();
                        }
                        catch
                        {
                            MessageBox.Show("ERROR: Could not find Knifedata database - 0x02");
                            Environment.Exit(0);
                        }
                        try
                        {
                            cmd.Connection = conn;
                            // OLE DB binds '?' placeholders by position, not by name, so the
                            // AddWithValue calls below must keep this order. The 16 parameters
                            // fill TestDate to Score, then TestMemo, then label1 to label9 into
                            // TaskID through SteelMethod. The remaining columns get fixed
                            // literals.
                            cmd.CommandText = "INSERT into t_KnifeTests (TestRef,TestDate,TestTime,PersonID,KnifeID,KnifeCond,Score,DeviceModelUsed,ScoreType,TestMemo,TaskID,SpeciesID,DepartID,PlantID,Referredby,TroubleTask,GrindMethod,StoneMethod,SteelMethod,IgnorePeak,TipScore,NonTipScore,AcceptDecision,AcceptLimitHigh,TestType,MaxForce,AvgForce,PreLoadForce)" +
                            "Values('Sharpness',?,?,?,?,?,?,'KST-BOT300','Average',?,?,?,?,?,?,?,?,?,?,'No','" + 0 + "','" + 0 + "','N-A','" + 0 + "','Standard Mode','" + 0 + "','" + 0 + "','" + 0 + "')";
                            cmd.Parameters.AddWithValue("@date", testData.date);
                            cmd.Parameters.AddWithValue("@time", testData.time);
                            cmd.Parameters.AddWithValue("@person", testData.person);
                            cmd.Parameters.AddWithValue("@blade", testData.blade);
                            cmd.Parameters.AddWithValue("@bladeCondition", testData.bladeCondition);
                            cmd.Parameters.AddWithValue("@score", testData.score);
                            cmd.Parameters.AddWithValue("@memo", testData.memo);
                            cmd.Parameters.AddWithValue("@label1", testData.label1);
                            cmd.Parameters.AddWithValue("@label2", testData.label2);
                            cmd.Parameters.AddWithValue("@label3", testData.label3);
                            cmd.Parameters.AddWithValue("@label4", testData.label4);
                            cmd.Parameters.AddWithValue("@label5", testData.label5);
                            cmd.Parameters.AddWithValue("@label6", testData.label6);
                            cmd.Parameters.AddWithValue("@label7", testData.label7);
                            cmd.Parameters.AddWithValue("@label8", testData.label8);
                            cmd.Parameters.AddWithValue("@label9", testData.label9);

                            cmd.ExecuteNonQuery();
                            // The command object is reused; clearing its parameters keeps them
                            // from being sent with the concatenated queries that follow.
                            cmd.Parameters.Clear();
                            conn.Close();
                        }
                        catch
                        {
                            MessageBox.Show("ERROR: Database connection failed - 0x01");
                            Environment.Exit(0);
                        }
                        try
                        {
                            conn.Open();
                            cmd.Connection = conn;
                            // Every TestID is read and the largest kept. For IDs 3, 7 and 5 newInd
                            // becomes 7, and an empty table leaves it at 0.
                            cmd.CommandText = "SELECT TestID FROM t_KnifeTests";

                            OleDbDataReader associd = cmd.ExecuteReader();

                            while (associd.Read())
                            {
                                if (int.Parse(associd[0].ToString()) > newInd)
                                    newInd = int.Parse(associd[0].ToString());
                            }
                            conn.Close();
                        }
                        catch
                        {
                            MessageBox.Show("ERROR: Could not find assigned test ID");
                            Environment.Exit(0);
                        }
                        try
                        {
                            conn.Open();
                            cmd.Connection = conn;
                            // Each stored line becomes one row under newInd. The line "12,345" at
                            // index 0 is written as Distance 120, Force 345 and SortKey 0, because
                            // distance is multiplied by 10. A non-integer value makes int.Parse
                            // throw, and the catch below exits after the test row has already been
                            // inserted.
                            for (int tn = 0; tn < rowCount; tn++)
                            {
                                cmd.CommandText = "INSERT into t_KnifeTestData (testID,Distance,Force,SortKey)" +
                                "Values('" + newInd + "','" + (int.Parse(rawData[1, tn]) * 10) + "','" + int.Parse(rawData[2, tn]) + "','" + int.Parse(rawData[0, tn]) +
                                "')";


                                cmd.ExecuteNonQuery();
                            }
                            conn.Close();
                        }
                        catch
                        {
                            MessageBox.Show("ERROR: Could not find Knifedata database - 0x02");
                            Environment.Exit(0);
                        }

                        // The log is appended in the folder of the results file. For "C:\r\t1.txt"
                        // it is written to "C:\r\anagodb.log", and for "t1.txt" to the current folder.
                        StreamWriter sw = new StreamWriter(Path.Combine(Path.GetDirectoryName(filename), "anagodb.log"), true);
                        // One line is appended per import, giving the test ID together with the
                        // time and date as stored, which may be the defaults filled in above.
                        sw.WriteLine("Added: Test Id:" + newInd + "  Time:" + testData.time + "   Date:" + testData.date);
                        sw.Close();
                        // The program ends after one successful import, so the loop never reaches
                        // state 2 again.
                        Environment.Exit(0);
                        break;
                }
            }

            catch
            {
                // Exit code 1 sets apart failures that have no message box of their own from the 0
                // used on the other exits.
                Environment.Exit(1);
            }
            }
        }
    }
}
