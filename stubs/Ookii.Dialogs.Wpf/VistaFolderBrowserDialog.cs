// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog (the package is not served here).
// Only the members BatchPrinter calls; it hands on to WPF's own Microsoft.Win32.OpenFolderDialog.
using System.Windows;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string Description { get; set; } = string.Empty;
    public bool UseDescriptionForTitle { get; set; }
    public string SelectedPath { get; set; } = string.Empty;

    public bool? ShowDialog(Window owner)
    {
        var dialog = new OpenFolderDialog();
        if (UseDescriptionForTitle)
        {
            dialog.Title = Description;
        }

        var result = dialog.ShowDialog(owner);
        if (result == true)
        {
            SelectedPath = dialog.FolderName;
        }
        return result;
    }
}
