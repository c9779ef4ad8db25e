/*
 * Reads a fixed-width RCH text of daily flows per reach and dates each row from a starting year
 * taken from the CIO file. It then writes CSV tables into a new timestamped folder beside the RCH
 * file. Main runs as one pass: argument checks and a trial run of the user's equation come first,
 * then reading, then the per-reach and combined flow tables. After that, for every year and reach,
 * it builds a descending flow ranking and a three-day window around the peak day. MyEval puts the
 * window's flows in place of v0, v1 and v2 in the equation and evaluates it with NCalc, and each
 * result goes to Max_step3.csv.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using NCalc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using swatk2025_rch;

internal class TestClass
{
    /// <summary>
    /// Every check that can refuse the run happens before the output folder is created, so a
    /// refused run leaves no folder behind.
    /// </summary>
    static void Main(string[] args)
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var versionString = version.ToString();
        DateTime startTime = System.DateTime.Now;
        Console.WriteLine(startTime.ToString() + " start. Version = " + versionString);

        // Only a short argument list ends with exit code 1. The missing-file and bad-equation
        // cases return from Main and so end with exit code 0.
        if (args.Length < 3)
        {
            Console.WriteLine("Arguments Rule : File_Path(RCH) File_Path(CIO) K");
            Console.WriteLine("User Equation(sample) = 0.5 * v0 + 0.5 * v2 + (2 * v1 - v0 - v2)/2");
            Environment.Exit(1);
        }

        String strPathRch = args[0];

        if ( false == File.Exists(strPathRch) )
        {
            Console.WriteLine("There is no file(RCH)");
            return;
        }

        String strPathCio = args[1];
        if ( false == File.Exists(strPathCio) )
        {
            Console.WriteLine("There is no file(CIO)");
            return;
        }

        String strUserEquation = args[2];
        Console.WriteLine(strPathRch);
        Console.WriteLine(strPathCio);
        Console.WriteLine("User Equation = " + strUserEquation);

        #region TEST_EQUATION
        // The equation is evaluated once with fixed values before any data is read. A syntax error
        // therefore stops the program here, not midway through the per-year loop, where MyEval has
        // no handler.
        bool bTestEquation = true;
        if (bTestEquation)
        {
            double v0 = 11.1;
            double v1 = 22.2;
            double v2 = 17.1;
            bool bTestOk = false;
            double dResult = 0.0;
            Console.Write("Equation Test, using  v0={0} , v1={1} , v2={2}  ->", [v0, v1, v2, strUserEquation]);
            try
            {
                dResult = MyEval(strUserEquation, v0, v1, v2);
                Console.WriteLine(dResult);
            }
            catch (System.Exception myErr)
            {
                Console.WriteLine("Equation Problem : " + myErr.Message);
                return;
            }
        }
        #endregion TEST_EQUATION

        String[] linesCio = File.ReadAllLines(strPathCio);

        //NBYR(yrskip) : Read Years
        Console.WriteLine(linesCio[8]);
        //IYR: IHOUT   : Year / Month
        Console.WriteLine(linesCio[59]);

        Console.WriteLine(linesCio[8].Split("|")[0]);
        Console.WriteLine(linesCio[59].Split("|")[0]);

        // The first year is the sum of the leading '|'-separated fields of CIO elements 8 and 59;
        // for example, fields 3 and 1998 give 2001. Convert.ToInt16 accepts surrounding whitespace
        // but throws on other text or on values beyond 32767.
        int intYearBeginFirst = System.Convert.ToInt16(linesCio[8].Split("|")[0]) + System.Convert.ToInt16(linesCio[59].Split("|")[0]);
        // Starts one year early because the counter is incremented on the first row of reach 1,
        // day 1, and that row then carries the first year.
        int intYearBeginLastUpdate = intYearBeginFirst - 1;
        Console.WriteLine("start year " + intYearBeginFirst.ToString());

        Console.WriteLine(DateTime.Now.ToString());

        using TextFieldParser tfp_rch = new TextFieldParser(strPathRch);

        // The first nine lines of the RCH file are headers and are discarded before fixed-width
        // parsing starts.
        tfp_rch.ReadLine();
        tfp_rch.ReadLine();
        tfp_rch.ReadLine();
        tfp_rch.ReadLine();
        tfp_rch.ReadLine();
        tfp_rch.ReadLine();
        tfp_rch.ReadLine();
        tfp_rch.ReadLine();
        tfp_rch.ReadLine();

        tfp_rch.TextFieldType = FieldType.FixedWidth;
        // The widths split each row into seven fields: index 1 is the reach number, index 3 the
        // day of the year and index 6 the outflow. The other fields are not used.
        int[] widths = { 5, 5, 9, 6, 12, 12, 12 };
        tfp_rch.SetFieldWidths(widths);

        List<cClassData> listAllData = new List<cClassData>();

        int intlongest_rch = 0;

        // Base date for the current year's rows; rows read before the first reach-1, day-1 row are
        // dated from this 1900 value.
        DateTime rowYearbegin = new DateTime(1900, 1, 1);

        while (!tfp_rch.EndOfData)
        {
            try
            {
                #region READ_RCH
                string[] currentRow = tfp_rch.ReadFields();

                // A day field that does not parse as an integer becomes 0, which dates the row to
                // the day before the current year begins.
                int intMyJulDate = int.TryParse(currentRow[3], out intMyJulDate) ? intMyJulDate : 0;
                int intMyRCH = int.Parse(currentRow[1]);

                if (intlongest_rch < intMyRCH)
                    intlongest_rch = intMyRCH;

                // The year advances only at a row of reach 1 on day 1, so each year's block must
                // open with reach 1. Rows of other reaches read after it take the new year.
                if (intMyRCH == 1 && intMyJulDate == 1)
                {
                    intYearBeginLastUpdate++;
                    rowYearbegin = new DateTime(intYearBeginLastUpdate, 1, 1);
                    Console.Write("reading .. " + intYearBeginLastUpdate.ToString());
                    if (!Console.IsOutputRedirected) Console.CursorLeft = 0;
                }

                // Day 1 maps to 1 January; for example, day 32 of 2001 gives 2001-02-01. The
                // neighbour lookups later match on this date string, while the peak lookup matches
                // on day and year.
                DateTime cellDate = rowYearbegin.AddDays(intMyJulDate - 1);
                // Invariant culture keeps '.' as the decimal separator whatever the system locale,
                // so a run under a comma-decimal culture reads the same numbers.
                double fMyFlowOut = double.Parse(currentRow[6], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture);

                cClassData oneData = new cClassData(intMyRCH, intYearBeginLastUpdate, intMyJulDate, cellDate.ToString("yyyy-MM-dd"), fMyFlowOut);
                listAllData.Add(oneData);
                #endregion READ_RCH
            }
            catch (MalformedLineException err)
            {
                // Only rows the parser rejects as malformed are skipped. A reach or flow field
                // that fails to parse throws past this handler and ends the program.
                Console.WriteLine("Line " + err.Message + "is not valid and will be skipped.");
            }
        }

        Console.WriteLine(DateTime.Now.ToString() + " completed (reading)");
        Console.WriteLine("reach max = " + intlongest_rch.ToString());
        Console.WriteLine(listAllData.Count());

        // The last year is wherever the counter stopped: the first year plus the number of
        // reach-1, day-1 rows, minus one.
        int intYearEnd = intYearBeginLastUpdate;
        Console.WriteLine("year end " + intYearEnd.ToString());

        #region saveRCH_by_reach
        // by each reach
        string dirPath = Path.GetDirectoryName(strPathRch);
        // The folder name is stamped to the second, so each run writes into its own folder beside
        // the RCH file.
        string dirOut = Path.Combine(dirPath, "out_" + DateTime.Now.ToString("yyMMdd_HHmmss"));
        Directory.CreateDirectory(dirOut);

        StringBuilder strbReach = new StringBuilder("");
        // Reaches are numbered 1 to the largest reach seen; a number with no rows still gets a
        // file, left empty.
        for (int intRCH = 1; intRCH < intlongest_rch + 1; intRCH++)
        {
            // yyyy-MM-dd strings sort in calendar order, so ordering by the string orders by date.
            var resultByRCH = listAllData.Where(MyDataOneRow => (MyDataOneRow.RCH == intRCH)).OrderBy(MyDataOneRow => MyDataOneRow.DateString);
            strbReach = new StringBuilder("");
            foreach (var eachRow in resultByRCH)
            {
                strbReach.Append(eachRow.DateString);
                strbReach.Append(",");
                strbReach.AppendLine(eachRow.FLOW_OUTcms.ToString(CultureInfo.InvariantCulture));
            }

            string pathFileOut = Path.Combine(dirOut, string.Format("{0}.csv", intRCH));
            File.WriteAllText(pathFileOut, strbReach.ToString());

            Console.Write("Generating .. " + System.IO.Path.GetFileNameWithoutExtension(pathFileOut));
            if (!Console.IsOutputRedirected) Console.CursorLeft = 0;
        }
        Console.WriteLine("");

        // all
        string strHeaderReach = "";
        for (int intRCH = 1; intRCH < intlongest_rch + 1; intRCH++)
        {
            // The header starts with a comma so that the reach numbers sit above the value
            // columns, after the date column.
            strHeaderReach = strHeaderReach + "," + intRCH.ToString();
        }

        // Long headers are shortened on the console to their first and last 30 characters; the
        // files always get the full header.
        if (strHeaderReach.Length < 60)
            Console.WriteLine("reach : " + strHeaderReach);
        else
            Console.WriteLine("reach : " + strHeaderReach.Substring(0, 30) + " ... " + strHeaderReach.Substring(strHeaderReach.Length - 30, strHeaderReach.Length - (strHeaderReach.Length - 30)));

        var resultAll = listAllData.OrderBy(MyDataOneRow => MyDataOneRow.DateString)
                      .ThenBy(MyDataOneRow => MyDataOneRow.RCH);

        strbReach = new StringBuilder("");
        string strPrevDate = "";
        foreach (var eachRow in resultAll)
        {
            // A new date starts a new line. The header has no line break of its own, so the break
            // added for the first date ends the header line.
            if (strPrevDate != eachRow.DateString)
            {
                strbReach.Append(Environment.NewLine);
                strbReach.Append(eachRow.DateString);
                strPrevDate = eachRow.DateString;
            }

            strbReach.Append(",");
            strbReach.Append(eachRow.FLOW_OUTcms.ToString(CultureInfo.InvariantCulture));
        }

        string pathFileOut_all = Path.Combine(dirOut, "all.csv");
        File.WriteAllText(pathFileOut_all, strHeaderReach + strbReach.ToString());

        Console.WriteLine(DateTime.Now.ToString() + " " + System.IO.Path.GetFileNameWithoutExtension(pathFileOut_all));
        #endregion saveRCH_by_reach

        // process all
        double[,,] arrValueOrdered = new double[2101, 501, 367];        //YYYY, RCH, row
        // These tables are indexed directly by calendar year and reach number, so a year above
        // 2100, a reach above 500 or more than 366 rows per year and reach throws
        // IndexOutOfRangeException. In the date and flow tables, slot 0 holds the day before the
        // peak, slot 1 the peak day and slot 2 the day after.
        string[,,] arrValueDate = new string[2101, 501, 3];             //YYYY, RCH, row
        double[,,] arrValueFlow = new double[2101, 501, 3];             //YYYY, RCH, row
        double[,] arrAnswer = new double[2101, 501];                    //YYYY, RCH, 

        for (int intYY = intYearBeginFirst; intYY < intYearEnd + 1; intYY++)
        {
            Console.WriteLine($"Processing .. year {intYY} ");
            for (int intRCH = 1; intRCH < intlongest_rch + 1; intRCH++)
            {
                {
                    Console.Write($"{intRCH}");
                    if (!Console.IsOutputRedirected) Console.CursorLeft = 0;
                }

                #region NOR
                // Flows of one reach and year, sorted from largest to smallest, fill ranks 1
                // upward. Rank 0 is never used, and ranks past the row count stay 0, for example
                // rank 366 in a 365-row year.
                var result = listAllData.Where(MyDataOneRow => (
                                                            MyDataOneRow.RCH == intRCH
                                                            && MyDataOneRow.myYear == intYY
                                                            ))
                                    .OrderByDescending(MyDataOneRow => MyDataOneRow.FLOW_OUTcms);

                int intRow = 0;

                foreach (var eachRow in result)
                {
                    intRow++;
                    arrValueOrdered[intYY, intRCH, intRow] = eachRow.FLOW_OUTcms;
                }
                #endregion NOR


                #region MAX_DAY_STEP1
                bool b_debug = false;
                // MaxBy keeps the first row with the largest flow, so on ties the earliest row in
                // file order wins.
                var intMyRchItem = listAllData.Where(MyDataOneRow =>
                                                            (MyDataOneRow.RCH == intRCH
                                                            && MyDataOneRow.myYear == intYY
                                                            ))
                                    .MaxBy(p => p.FLOW_OUTcms);

                int intMaxValueDate = intMyRchItem.JulDate;

                // Because the first maximum wins, a peak on day 1 with zero flow means every flow
                // of that year is zero. The peak day is then moved to day 2 so that the window
                // covers days 1 to 3 of the same year.
                if (intMaxValueDate == 1 && intMyRchItem.FLOW_OUTcms == 0)     //if all zero , max is 1
                {
                    Console.WriteLine("all flow = 0 , at Reach {0} year {1}", intRCH, intYY);
                    intMaxValueDate = 2;
                }

                #endregion MAX_DAY_STEP1

                #region MAX_STEP2
                // The day before the peak is 1 January plus (peak day − 2) days. It is looked up
                // by date string across all years, so a peak on day 1 of 2002 takes its
                // predecessor from 2001-12-31.
                string strPreDate = new DateTime(intYY, 1, 1).AddDays(intMaxValueDate - 2).ToString("yyyy-MM-dd");
                var preInx = listAllData.Find(
                    p => p.DateString == strPreDate
                        && p.RCH == intRCH
                    );

                // When no row has that date, as before the first year, the date stays null and the
                // flow 0.
                arrValueDate[intYY, intRCH, 0] = preInx?.DateString;
                arrValueFlow[intYY, intRCH, 0] = preInx?.FLOW_OUTcms ?? 0;

                var MaxInx = listAllData.Find(
                    p => p.JulDate == intMaxValueDate
                        && p.RCH == intRCH
                        && p.myYear == intYY
                    );

                arrValueDate[intYY, intRCH, 1] = MaxInx.DateString;
                arrValueFlow[intYY, intRCH, 1] = MaxInx.FLOW_OUTcms;

                // The day after is 1 January plus the peak day; for example, peak day 365 of 2001
                // gives 2002-01-01. Past the last data day no row matches, and it is stored as
                // null and 0.
                string strNextDate = new DateTime(intYY, 1, 1).AddDays(intMaxValueDate).ToString("yyyy-MM-dd");
                var nextInx = listAllData.Find(
                    p => p.DateString == strNextDate
                        && p.RCH == intRCH
                    );

                arrValueDate[intYY, intRCH, 2] = nextInx?.DateString;
                arrValueFlow[intYY, intRCH, 2] = nextInx?.FLOW_OUTcms ?? 0;

                #endregion MAX_STEP2

                #region MAX_STEP3
                double qP = arrValueFlow[intYY, intRCH, 0];
                double qM = arrValueFlow[intYY, intRCH, 1];
                double qN = arrValueFlow[intYY, intRCH, 2];

                // The flows of the day before, the peak day and the day after become v0, v1 and v2
                // of the user's equation.
                double resultCalc = MyEval(strUserEquation, qP, qM, qN);

                arrAnswer[intYY, intRCH] = resultCalc;
                #endregion MAX_STEP3
            }
        }
        Console.WriteLine("");


        #region save_in_analysis
        for (int intRCH = 1; intRCH < intlongest_rch + 1; intRCH++)
        {
            // one reach file
            string strValueNOR = "";
            string strHeader = ",";
            // Rows are ranks 1 to 366 with one column per year. The year header is collected while
            // the rank-1 row is built, and every line ends in a comma.
            for (int intRow = 1; intRow < 367; intRow++)
            {
                string strOneLine = intRow.ToString() + ",";
                for (int intYY = intYearBeginFirst; intYY < intYearEnd + 1; intYY++)
                {
                    if( intRow == 1)
                    {
                        strHeader = strHeader + intYY.ToString() + ",";
                    }
                    strOneLine = strOneLine + arrValueOrdered[intYY, intRCH, intRow].ToString(CultureInfo.InvariantCulture) + ",";
                }
                strValueNOR = strValueNOR + strOneLine + System.Environment.NewLine;      // use NewLine , we need OS independent filess
            }

            string pathFileOutNor = Path.Combine(dirOut, string.Format("FlowDuration_{0}.csv", intRCH));

            File.WriteAllText(pathFileOutNor, strHeader + System.Environment.NewLine + strValueNOR);
        }

        // max step 1
        for (int intRCH = 1; intRCH < intlongest_rch + 1; intRCH++)
        {
            // one reach file
            string strValue = "";

            for (int intYY = intYearBeginFirst; intYY < intYearEnd + 1; intYY++)
            {
                // One line per year with that reach's peak-day flow.
                strValue = strValue + intYY.ToString() + "," + arrValueFlow[intYY, intRCH, 1].ToString(CultureInfo.InvariantCulture) + System.Environment.NewLine;
            }

            string pathFileOut = Path.Combine(dirOut, string.Format("Max_step1_{0}.csv", intRCH));
            File.WriteAllText(pathFileOut, strValue);

        }

        // max step 1 - all
        string strValueMax = "";
        for (int intYY = intYearBeginFirst; intYY < intYearEnd + 1; intYY++)
        {
            strValueMax = strValueMax + intYY.ToString();

            for (int intRCH = 1; intRCH < intlongest_rch + 1; intRCH++)
            {
                // Combined table: one line per year, one peak flow per reach, under the same reach
                // header as all.csv.
                strValueMax = strValueMax + "," + arrValueFlow[intYY, intRCH, 1].ToString(CultureInfo.InvariantCulture);
            }
            strValueMax = strValueMax + Environment.NewLine;     // use NewLine , we need OS independent filess
        }

        string pathFileOutMax = Path.Combine(dirOut, "Max_step1.csv");

        File.WriteAllText(pathFileOutMax, strHeaderReach + Environment.NewLine + strValueMax);

        // report
        string strResult = "";
        for (int intRCH = 1; intRCH < intlongest_rch + 1; intRCH++)
        {
            string strValue = "";
            for (int intYY = intYearBeginFirst; intYY < intYearEnd + 1; intYY++)
            {
                for (int inx = 0; inx < 3; inx++)
                {
                    // Three lines per year hold the date and flow of the day before, the peak day
                    // and the day after, followed by a blank line. A missing neighbour prints as
                    // an empty date with 0.
                    strValue = strValue + arrValueDate[intYY, intRCH, inx] + "," + arrValueFlow[intYY, intRCH, inx].ToString(CultureInfo.InvariantCulture) + System.Environment.NewLine;       // use NewLine , we need OS independent filess
                }
                strValue = strValue + Environment.NewLine;
            }

            string pathFileOutSpecial = Path.Combine(dirOut, string.Format("Max_step2_{0}.csv", intRCH));
            File.WriteAllText(pathFileOutSpecial, strValue);
        }
        #endregion save_in_analysis


        string strResultValue = "";
        for (int intYY = intYearBeginFirst; intYY < intYearEnd + 1; intYY++)
        {
            string strOneLine = intYY.ToString();
            for (int intRCH = 1; intRCH < intlongest_rch + 1; intRCH++)
            {
                // Equation results are written with two decimals and '.' as the separator,
                // whatever the locale.
                strOneLine = strOneLine + "," + arrAnswer[intYY, intRCH].ToString("F2", CultureInfo.InvariantCulture);
            }
            strResultValue = strResultValue + strOneLine + System.Environment.NewLine;      // use NewLine , we need OS independent filess
        }

        string pathFileOut_Max = Path.Combine(dirOut, "Max_step3.csv");
        File.WriteAllText(pathFileOut_Max, strHeaderReach + System.Environment.NewLine + strResultValue);

        string pathFileOutEquation = Path.Combine(dirOut, "Max_step3_equation.csv");
        // The equation text is saved with the results, so each output folder records how its
        // Max_step3 values were computed.
        File.WriteAllText(pathFileOutEquation, strUserEquation);

        Console.WriteLine($"{DateTime.Now.ToString()} completed , {(DateTime.Now - startTime).TotalMinutes:F1} minutes collapsed");
    }

    /// <summary>
    /// Returns the equation's value for the three flows. It throws when NCalc cannot parse or
    /// evaluate the text, and Main catches that only during the trial run.
    /// </summary>
    public static double MyEval(string strExp, double v0, double v1, double v2)
    {
        string strCalc = strExp;
        // Substitution is plain text replacement by invariant-culture numbers, so NCalc always
        // sees '.' decimals. Any longer name containing v0, v1 or v2, such as v10, is altered as
        // well.
        strCalc = strCalc.Replace("v0", v0.ToString(CultureInfo.InvariantCulture));
        strCalc = strCalc.Replace("v1", v1.ToString(CultureInfo.InvariantCulture));
        strCalc = strCalc.Replace("v2", v2.ToString(CultureInfo.InvariantCulture));

        NCalc.Expression expression = new NCalc.Expression(strCalc);
        object res = expression.Evaluate();

        double dbResult = 0.0;
        // The result is formatted and parsed back with the current culture on both sides, so the
        // round trip keeps the value under any locale.
        dbResult = double.Parse(res.ToString());
        return dbResult;
    }
}
