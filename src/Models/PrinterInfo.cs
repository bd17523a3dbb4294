/*
 * Describes an installed printer; ToString returns only Name, so any list that displays the object
 * shows the printer's name.
 */
namespace BatchPrinter.Models;

public class PrinterInfo
{
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public string Status { get; set; } = "Unknown";
    
    public override string ToString()
    {
        return Name;
    }
}
