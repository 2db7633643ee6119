/*
 * Holds the state of one file in a compression batch and turns its raw byte counts and status into
 * display text, raising PropertyChanged so bound views refresh. The setters of Status and
 * CompressedSizeBytes also raise notifications for the computed display properties that read them,
 * because those properties have no backing fields and a view re-reads them only when notified. The
 * size and savings display strings show "-" until Status is Completed, so they appear only once a
 * file finishes. FormatBytes is static and usable without an item.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace PDFCompressor.Models
{
    public class CompressedFileItem : INotifyPropertyChanged
    {
        public string FilePath { get; set; } = string.Empty;
        
        /// <summary>
        /// Computed from FilePath on every read, so C:\Docs\a.pdf gives a.pdf. FilePath raises no
        /// change notification, so a later change to it is not pushed to bound views.
        /// </summary>
        public string FileName => Path.GetFileName(FilePath);

        /// <summary>
        /// Raises no notification of its own. SavingsPercentage reads it, and that value is
        /// refreshed only through the notifications sent from CompressedSizeBytes and Status.
        /// </summary>
        public long OriginalSizeBytes { get; set; }

        private string _outputPath = string.Empty;
        public string OutputPath
        {
            get => _outputPath;
            set
            {
                _outputPath = value;
                OnPropertyChanged();
            }
        }

        private FileCompressionStatus _status;
        public FileCompressionStatus Status
        {
            get => _status;
            set
            {
                // The equality guard means assigning the same status again sends no events. The
                // other setters here notify on every assignment, even when the value does not
                // change.
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged();
                    // StatusDisplay depends on Status, and so do the Completed checks in
                    // CompressedSizeDisplay and SavingsDisplay, so all three are raised.
                    OnPropertyChanged(nameof(StatusDisplay));
                    OnPropertyChanged(nameof(CompressedSizeDisplay));
                    OnPropertyChanged(nameof(SavingsDisplay));
                }
            }
        }

        private long _compressedSizeBytes;
        public long CompressedSizeBytes
        {
            get => _compressedSizeBytes;
            set
            {
                _compressedSizeBytes = value;
                OnPropertyChanged();
                // The formatted size and both savings figures are computed from this value, so
                // each one is named in a notification here.
                OnPropertyChanged(nameof(CompressedSizeDisplay));
                OnPropertyChanged(nameof(SavingsPercentage));
                OnPropertyChanged(nameof(SavingsDisplay));
            }
        }

        private int _imagesProcessed;
        public int ImagesProcessed
        {
            get => _imagesProcessed;
            set
            {
                _imagesProcessed = value;
                OnPropertyChanged();
            }
        }

        private int _imagesSkipped;
        public int ImagesSkipped
        {
            get => _imagesSkipped;
            set
            {
                _imagesSkipped = value;
                OnPropertyChanged();
            }
        }

        private int _pageCount;
        public int PageCount
        {
            get => _pageCount;
            set
            {
                _pageCount = value;
                OnPropertyChanged();
            }
        }

        private double _progressPercentage;
        public double ProgressPercentage
        {
            get => _progressPercentage;
            set
            {
                _progressPercentage = value;
                OnPropertyChanged();
            }
        }

        private string _statusMessage = "Pending";
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        public double SavingsPercentage
        {
            get
            {
                // Returns 0 when either size is unknown (non-positive) or the output did not
                // shrink, so the figure is never negative. For example, 1000 bytes in and 250 out
                // gives (1 - 0.25) * 100 = 75.
                if (OriginalSizeBytes <= 0 || CompressedSizeBytes <= 0 || CompressedSizeBytes >= OriginalSizeBytes)
                    return 0;
                return (1.0 - ((double)CompressedSizeBytes / OriginalSizeBytes)) * 100.0;
            }
        }

        public string OriginalSizeDisplay => FormatBytes(OriginalSizeBytes);

        public string CompressedSizeDisplay
        {
            get
            {
                if (Status != FileCompressionStatus.Completed) return "-";
                return FormatBytes(CompressedSizeBytes);
            }
        }

        public string SavingsDisplay
        {
            get
            {
                if (Status != FileCompressionStatus.Completed) return "-";
                // A zero percentage covers both an unchanged and a larger output, and both read as
                // No savings. The 0.# format keeps at most one decimal, so 62.34 shows as 62.3%
                // saved.
                if (SavingsPercentage <= 0) return "No savings";
                return $"{SavingsPercentage:0.#}% saved";
            }
        }

        public string StatusDisplay
        {
            get
            {
                return Status switch
                {
                    FileCompressionStatus.Pending => "Queued",
                    FileCompressionStatus.Compressing => "Compressing...",
                    FileCompressionStatus.Completed => "Completed",
                    FileCompressionStatus.Skipped => "Skipped",
                    FileCompressionStatus.Failed => "Failed",
                    _ => "Unknown"
                };
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this with no
        /// argument. Dependent computed properties are passed explicitly with nameof.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static string FormatBytes(long bytes)
        {
            // Non-positive sizes print as 0 B. The loop divides by 1024 until the value is under
            // 1024 or the GB suffix is reached, so 1536 gives 1.5 KB and 3 TB stays in GB as 3072
            // GB.
            if (bytes <= 0) return "0 B";
            string[] suffix = { "B", "KB", "MB", "GB" };
            double dblBytes = bytes;
            int i = 0;
            while (dblBytes >= 1024 && i < suffix.Length - 1)
            {
                dblBytes /= 1024;
                i++;
            }
            return $"{dblBytes:0.#} {suffix[i]}";
        }
    }
}
