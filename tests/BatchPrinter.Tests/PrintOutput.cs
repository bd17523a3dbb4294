using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BatchPrinter.Tests;

/// <summary>
/// The PDFs that the stand-in printer (cups-pdf) writes into ~/PDF, one per print job.
/// </summary>
internal static class PrintOutput
{
    private static readonly string Folder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    public static HashSet<string> Existing() =>
        Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.pdf").ToHashSet() : new HashSet<string>();

    /// <summary>
    /// Waits for <paramref name="count"/> PDFs that were not there before and gives them in job order.
    /// </summary>
    public static List<string> WaitForNew(HashSet<string> before, int count)
    {
        var deadline = DateTime.Now.AddSeconds(60);
        List<string> added;
        do
        {
            Thread.Sleep(500);
            added = Existing().Except(before).ToList();
        }
        while (added.Count < count && DateTime.Now < deadline);
        Thread.Sleep(1000); // cups-pdf may still be writing the last one
        return added.OrderBy(JobNumber).ToList();
    }

    public static int Pages(string pdf) =>
        int.Parse(Regex.Match(Run("pdfinfo", pdf), @"Pages:\s+(\d+)").Groups[1].Value);

    public static string PageText(string pdf, int page) =>
        Run("pdftotext", "-f", page.ToString(), "-l", page.ToString(), pdf, "-");

    /// <summary>
    /// Each image in the PDF (and each image's mask) with its resolution across and down, as
    /// pdfimages lists them.
    /// </summary>
    public static List<(string Type, int X, int Y)> ImageResolutions(string pdf) =>
        Run("pdfimages", "-list", pdf).Split('\n').Skip(2)
            .Select(row => row.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(columns => columns.Length > 13)
            .Select(columns => (columns[2], int.Parse(columns[12]), int.Parse(columns[13]))).ToList();

    private static int JobNumber(string pdf) =>
        int.Parse(Regex.Match(Path.GetFileName(pdf), @"job_(\d+)").Groups[1].Value);

    private static string Run(string tool, params string[] arguments)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
