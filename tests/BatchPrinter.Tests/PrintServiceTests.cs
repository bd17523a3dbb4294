using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using BatchPrinter.Models;
using BatchPrinter.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatchPrinter.Tests;

/// <summary>
/// Prints through PrintService to the stand-in printer "PDF" (stubs/printer.sh), as
/// MainWindow.StartPrint_Click does, and reads back the PDFs that cups-pdf writes.
/// </summary>
public class PrintServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("batchprinter-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static async Task<PrinterInfo> PdfPrinterAsync() =>
        (await new PrinterService().GetPrintersAsync()).Single(p => p.Name == "PDF");

    private static PrintJob Job(string path) =>
        new PrintJob { FileName = Path.GetFileName(path), FilePath = path, Status = PrintJobStatus.Pending };

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task PrintsTxtImageAndPdfInOrder()
    {
        var lines = Enumerable.Range(1, 100).Select(i => $"line {i:D3} of the text").ToList();
        lines[0] = $"收据 第一行 {lines[0]}";
        var txt = Write("pages.txt", string.Join("\n", lines));

        var png = Path.Combine(_folder, "picture.png");
        using (var bitmap = new Bitmap(300, 200))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.FillEllipse(Brushes.Blue, 50, 50, 200, 100);
            bitmap.Save(png, ImageFormat.Png);
        }

        var pdf = Write("two-pages.pdf", TwoPagePdf());

        var jobs = new List<PrintJob> { Job(txt), Job(png), Job(pdf) };
        var before = PrintOutput.Existing();

        await new PrintService().PrintQueueAsync(jobs, await PdfPrinterAsync());

        Assert.All(jobs, job => Assert.Equal(PrintJobStatus.Completed, job.Status));
        var printed = PrintOutput.WaitForNew(before, 3);
        Assert.Equal(3, printed.Count);
        Assert.Equal(2, PrintOutput.Pages(printed[0]));
        Assert.StartsWith(lines[0], PrintOutput.PageText(printed[0], 1));
        Assert.Contains(lines[^1], PrintOutput.PageText(printed[0], 2));
        Assert.Equal(1, PrintOutput.Pages(printed[1]));
        Assert.Equal(2, PrintOutput.Pages(printed[2]));
        // The Letter and landscape pages keep their aspect ratio on A4: each is drawn with equal
        // resolution across and down.
        var resolutions = PrintOutput.ImageResolutions(printed[2]);
        Assert.Equal(2, resolutions.Count(resolution => resolution.Type == "image"));
        Assert.All(resolutions, resolution => Assert.Equal(resolution.X, resolution.Y));
    }

    /// <summary>
    /// A4's printable width (8.27 in less the two 0.5 in margins) holds 87 characters of 10-pt
    /// Courier, 6 pt each.
    /// </summary>
    private const int CharsPerRow = 87;

    /// <summary>
    /// Lines wider than the page wrap onto the next rows, and a line that the page break cuts goes
    /// on at the top of the next page. On this machine libgdiplus draws text a third larger and
    /// places it in points rather than hundredths of an inch, so only about 68 characters of each
    /// row and 49 rows of each page reach the paper. The lines are therefore made of numbered
    /// pieces: the visible start of each row tells where in its line the row begins.
    /// </summary>
    [Fact]
    public async Task PrintsLongTxtLinesWholeAcrossRowsAndPages()
    {
        var wide = string.Concat(Enumerable.Range(0, 55).Select(i => $"w{i:D3}"));
        var crossing = string.Concat(Enumerable.Range(0, 600).Select(i => $"c{i:D4}"));
        var lines = new List<string> { "short line", wide };
        lines.AddRange(Enumerable.Range(1, 45).Select(i => $"row {i:D2}"));
        lines.Add(crossing);
        lines.Add("last");
        var txt = Write("long-lines.txt", string.Join("\n", lines));
        var job = Job(txt);
        var before = PrintOutput.Existing();

        await new PrintService().PrintQueueAsync(new List<PrintJob> { job }, await PdfPrinterAsync());

        Assert.Equal(PrintJobStatus.Completed, job.Status);
        var pdf = Assert.Single(PrintOutput.WaitForNew(before, 1));
        Assert.Equal(2, PrintOutput.Pages(pdf));
        var page1 = PrintOutput.PageText(pdf, 1);
        Assert.StartsWith("short line", page1);
        Assert.Equal(new[] { 0, CharsPerRow, 2 * CharsPerRow }, RowStarts(page1, wide));

        var page2 = PrintOutput.PageText(pdf, 2);
        var starts = RowStarts(page2, crossing);
        Assert.NotEmpty(starts);
        Assert.True(starts[0] > 0, "page 2 goes on in the middle of the line");
        var rows = Enumerable.Range(starts[0] / CharsPerRow, (crossing.Length - 1) / CharsPerRow - starts[0] / CharsPerRow + 1);
        Assert.Equal(rows.Select(row => row * CharsPerRow), starts);
        Assert.EndsWith("last", page2.Trim());
    }

    /// <summary>
    /// Where in <paramref name="line"/> each printed row of it begins.
    /// </summary>
    private static List<int> RowStarts(string pageText, string line) =>
        pageText.Split('\n').Select(row => row.Trim()).Where(row => row.Length > 0)
            .Select(row => line.IndexOf(row, StringComparison.Ordinal)).Where(index => index >= 0).ToList();

    [Fact]
    public async Task FailedJobsAreMarkedLoggedAndNotPrintedAgain()
    {
        var missing = Job(Path.Combine(_folder, "gone.pdf"));
        var unsupported = Job(Write("data.xyz", "data"));
        var word = Job(Write("letter.docx", "not opened: Word is absent here"));
        var jobs = new List<PrintJob> { missing, unsupported, word };
        var printer = await PdfPrinterAsync();
        var service = new PrintService();
        var before = PrintOutput.Existing();

        await service.PrintQueueAsync(jobs, printer);

        Assert.All(jobs, job => Assert.Equal(PrintJobStatus.Failed, job.Status));
        Assert.Equal($"文件不存在：{missing.FilePath}", missing.ErrorMessage);
        Assert.Equal("不支持的文件类型: .xyz", unsupported.ErrorMessage);
        Assert.StartsWith("Word printing failed: ", word.ErrorMessage);
        Assert.EndsWith("Please ensure Microsoft Word is installed.", word.ErrorMessage);

        await service.PrintQueueAsync(jobs, printer);

        Assert.All(jobs, job => Assert.Equal(PrintJobStatus.Failed, job.Status));
        Assert.Empty(PrintOutput.Existing().Except(before));
        var log = File.ReadAllText(Logger.GetLogFilePath());
        Assert.Contains(missing.ErrorMessage!, log);
        Assert.Contains(unsupported.ErrorMessage!, log);
    }

    [Fact]
    public async Task StopPrintingFinishesTheCurrentJobAndCancelsTheNext()
    {
        var jobs = Enumerable.Range(1, 3).Select(i => Job(Write($"stop{i}.txt", $"job {i}"))).ToList();
        var printer = await PdfPrinterAsync();
        var service = new PrintService();

        var run = service.PrintQueueAsync(jobs, printer);
        while (jobs[0].Status == PrintJobStatus.Pending && !run.IsCompleted)
        {
            await Task.Delay(50);
        }
        Assert.True(service.IsPrinting);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.PrintQueueAsync(jobs, printer));
        service.StopPrinting();
        await run;

        Assert.False(service.IsPrinting);
        Assert.Equal(PrintJobStatus.Completed, jobs[0].Status);
        Assert.Equal(PrintJobStatus.Failed, jobs[1].Status);
        Assert.Equal("用户取消", jobs[1].ErrorMessage);
        Assert.Equal(PrintJobStatus.Pending, jobs[2].Status);
    }

    /// <summary>
    /// A minimal PDF of two blank Letter pages, the second landscape, with a correct cross-reference
    /// table.
    /// </summary>
    private static string TwoPagePdf()
    {
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 792 612] >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToString();
    }
}
