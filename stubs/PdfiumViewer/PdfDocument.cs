// Stand-in for the PdfiumViewer package (not served here): only the members BatchPrinter calls.
// It hands on to the served Docnet.Core, which wraps PDFium.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer;

[Flags]
public enum PdfRenderFlags
{
    ForPrinting = (int)RenderFlags.RenderForPrinting
}

public sealed class PdfDocument : IDisposable
{
    private readonly string _path;
    private readonly IDocReader _reader;

    private PdfDocument(string path)
    {
        _path = path;
        // A scaling factor of 1 gives page sizes in points.
        _reader = DocLib.Instance.GetDocReader(path, new PageDimensions(1.0));
    }

    public static PdfDocument Load(string path) => new PdfDocument(path);

    public int PageCount => _reader.GetPageCount();

    /// <summary>
    /// Each page's size in points.
    /// </summary>
    public IList<SizeF> PageSizes => Enumerable.Range(0, PageCount).Select(PageSize).ToList();

    private SizeF PageSize(int page)
    {
        using var pageReader = _reader.GetPageReader(page);
        return new SizeF(pageReader.GetPageWidth(), pageReader.GetPageHeight());
    }

    /// <summary>
    /// Renders the page scaled to fit width x height, keeping its aspect ratio.
    /// </summary>
    public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
    {
        var dimensions = new PageDimensions(Math.Min(width, height), Math.Max(width, height));
        using var reader = DocLib.Instance.GetDocReader(_path, dimensions);
        using var pageReader = reader.GetPageReader(page);
        var bgra = pageReader.GetImage((RenderFlags)flags);

        var bitmap = new Bitmap(pageReader.GetPageWidth(), pageReader.GetPageHeight(), PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        try
        {
            for (int row = 0; row < bitmap.Height; row++)
            {
                Marshal.Copy(bgra, row * bitmap.Width * 4, data.Scan0 + row * data.Stride, bitmap.Width * 4);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        bitmap.SetResolution(dpiX, dpiY);
        return bitmap;
    }

    public void Dispose() => _reader.Dispose();
}
