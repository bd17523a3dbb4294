/*
 * Holds one file queued for printing and reports its progress to WPF bindings through
 * INotifyPropertyChanged. Only Status and ErrorMessage have backing fields and raise change
 * events. StatusText and StatusColor are computed from them on every read, so those setters also
 * announce the derived names to make bound views refresh.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace BatchPrinter.Models;

public enum PrintJobStatus
{
    Pending,
    Printing,
    Completed,
    Failed
}

public class PrintJob : INotifyPropertyChanged
{
    private PrintJobStatus _status;
    private string? _errorMessage;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name when none is passed; the setters here
    /// pass names explicitly so they can also notify the derived properties.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Each instance gets a fresh GUID string unless a caller overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public int Copies { get; set; } = 1;
    public bool Duplex { get; set; }
    
    public PrintJobStatus Status
    {
        get => _status;
        set
        {
            // Assigning the current value is ignored, so no events fire when the status does not
            // change.
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusColor));
            }
        }
    }
    
    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (_errorMessage != value)
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }
    
    /// <summary>
    /// The Failed text embeds ErrorMessage; a failed job with a null message reads "Failed: Unknown
    /// error".
    /// </summary>
    public string StatusText => Status switch
    {
        PrintJobStatus.Pending => "Pending",
        PrintJobStatus.Printing => "Printing",
        PrintJobStatus.Completed => "Completed",
        PrintJobStatus.Failed => "Failed: " + (ErrorMessage ?? "Unknown error"),
        _ => "Unknown"
    };
    
    /// <summary>
    /// A new SolidColorBrush is built on every read; nothing is cached or reused between calls.
    /// </summary>
    public Brush StatusColor => Status switch
    {
        PrintJobStatus.Pending => new SolidColorBrush(Color.FromRgb(107, 114, 128)),
        PrintJobStatus.Printing => new SolidColorBrush(Color.FromRgb(37, 99, 235)),
        PrintJobStatus.Completed => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
        PrintJobStatus.Failed => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
        _ => new SolidColorBrush(Color.FromRgb(107, 114, 128))
    };
}
