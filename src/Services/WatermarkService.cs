/*
 * Produces the output file for a print job from a source PDF. AddWatermark copies the input to
 * outputPath, replacing any existing file there, and ShouldAddWatermark always returns true.
 */
using System.IO;

namespace BatchPrinter.Services;

public class WatermarkService
{
    /// <summary>
    /// 为PDF文件添加试用版水印
    /// </summary>
    public void AddWatermark(string pdfPath, string outputPath, string watermarkText = "试用版 - TurboBatch")
    {
        File.Copy(pdfPath, outputPath, overwrite: true);
    }
    
    /// <summary>
    /// 检查是否需要添加水印
    /// </summary>
    public bool ShouldAddWatermark()
    {
        return true;
    }
}
