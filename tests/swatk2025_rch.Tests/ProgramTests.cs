/*
 * End-to-end tests that launch the built program through dotnet on sample inputs copied into a
 * fresh temporary folder. They then check its console output, exit code and the files in its out_
 * folder. Run prepares the folder, optionally swaps in generated RCH text or a locale, and returns
 * exit code, output and folder. Each test deletes the folder once its assertions pass.
 */
using System.Diagnostics;
using Xunit;

namespace swatk2025_rch.Tests;

// Runs the built program as its users do, on copies of sample/ in a temporary folder.
public class ProgramTests
{
    /// <summary>
    /// A null equation omits the third argument, which is how the usage message is reached.
    /// </summary>
    static (int code, string output, string dir) Run(string rch, string cio, string? equation, string? culture = null, string? rchText = null)
    {
        string dir = Directory.CreateTempSubdirectory("swatk2025_rch").FullName;
        foreach (string file in new[] { "output.rch", "file.cio" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sample", file), Path.Combine(dir, file));
        if (rchText != null)
            File.WriteAllText(Path.Combine(dir, "output.rch"), rchText);

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        // LC_ALL sets the child's current culture, which is how a comma-decimal locale is
        // exercised.
        if (culture != null)
            start.Environment["LC_ALL"] = culture;
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "swatk2025_rch.dll"));
        start.ArgumentList.Add(Path.Combine(dir, rch));
        start.ArgumentList.Add(Path.Combine(dir, cio));
        if (equation != null)
            start.ArgumentList.Add(equation);

        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, dir);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("de_DE.UTF-8")]
    public void WritesEveryFileWithTheSamplePeaksAndEquation(string? culture)
    {
        var (code, output, dir) = Run("output.rch", "file.cio", "v0 + 2 * v1 + 3 * v2", culture);

        Assert.Equal(0, code);
        // The sample's reach 3 is all zero in 2002, which takes the moved-peak path; its Max_step3
        // value is then 0 + 2·0 + 3·0 = 0.00. Under de_DE the same '.' output is expected.
        Assert.Contains("all flow = 0 , at Reach 3 year 2002", output);
        string outDir = Assert.Single(Directory.GetDirectories(dir, "out_*"));
        var expected = new List<string> { "all.csv", "Max_step1.csv", "Max_step3.csv", "Max_step3_equation.csv" };
        foreach (int reach in new[] { 1, 2, 3 })
            expected.AddRange([$"{reach}.csv", $"FlowDuration_{reach}.csv", $"Max_step1_{reach}.csv", $"Max_step2_{reach}.csv"]);
        // Expected files: four combined ones plus four per reach for reaches 1 to 3.
        Assert.Equal(expected.Order(), Directory.GetFiles(outDir).Select(Path.GetFileName).Order());

        string nl = Environment.NewLine;
        Assert.Equal($",1,2,3{nl}2001,3,8,0.4{nl}2002,6,9,0{nl}", File.ReadAllText(Path.Combine(outDir, "Max_step1.csv")));
        Assert.Equal($",1,2,3{nl}2001,13.00,35.00,1.90{nl}2002,25.50,42.00,0.00{nl}", File.ReadAllText(Path.Combine(outDir, "Max_step3.csv")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TakesThePeakWindowAcrossTheNewYearAndLeavesItOpenAtTheDataEnds()
    {
        // 2001 and 2002 day by day: reach 1 rises to 2001-12-31 and falls from 2002-01-01, reach 2 the other way round
        string rch = string.Concat(Enumerable.Repeat("header\n", 9));
        for (int day = 1; day <= 730; day++)
            for (int reach = 1; reach <= 2; reach++)
            {
                // Each line follows the program's column widths 5, 5, 9, 6, 12, 12 and 12, with
                // the flow in the last field.
                int dayOfYear = (day - 1) % 365 + 1, flow = (day <= 365) == (reach == 1) ? dayOfYear : 400 - dayOfYear;
                rch += $"REACH{reach,5}{0,9}{dayOfYear,6}{0,12}{flow,12}{flow,12}\n";
            }
        var (code, _, dir) = Run("output.rch", "file.cio", "v0 + 2 * v1 + 3 * v2", rchText: rch);

        Assert.Equal(0, code);
        string outDir = Assert.Single(Directory.GetDirectories(dir, "out_*"));
        string nl = Environment.NewLine;
        Assert.Equal(string.Join(nl, "2001-12-30,364", "2001-12-31,365", "2002-01-01,399", "", "2001-12-31,365", "2002-01-01,399", "2002-01-02,398", "", ""),
            File.ReadAllText(Path.Combine(outDir, "Max_step2_1.csv")));
        Assert.Equal(string.Join(nl, ",0", "2001-01-01,399", "2001-01-02,398", "", "2002-12-30,364", "2002-12-31,365", ",0", "", ""),
            File.ReadAllText(Path.Combine(outDir, "Max_step2_2.csv")));
        // Reach 1 in 2001 gives 364 + 2·365 + 3·399 = 2291. Reach 2 in 2001 has no day before, so
        // 0 + 2·399 + 3·398 = 1992. Reach 2 in 2002 has no day after, so 364 + 2·365 + 0 = 1094.
        Assert.Equal($",1,2{nl}2001,2291.00,1992.00{nl}2002,2357.00,1094.00{nl}", File.ReadAllText(Path.Combine(outDir, "Max_step3.csv")));
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData("output.rch", "file.cio", null, "Arguments Rule : File_Path(RCH) File_Path(CIO)")]
    [InlineData("none.rch", "file.cio", "v1", "There is no file(RCH)")]
    [InlineData("output.rch", "none.cio", "v1", "There is no file(CIO)")]
    [InlineData("output.rch", "file.cio", "v0 + (v1", "Equation Problem")]
    [InlineData("output.rch", "file.cio", "", "Equation Problem")]
    public void RefusesBadArguments(string rch, string cio, string? equation, string message)
    {
        var (code, output, dir) = Run(rch, cio, equation);

        Assert.Contains(message, output);
        // Only the missing-equation case exits with 1. No folder may exist, since every refusal
        // comes before the output folder is created.
        Assert.Equal(equation == null ? 1 : 0, code);
        Assert.Empty(Directory.GetDirectories(dir));
        Directory.Delete(dir, true);
    }
}
