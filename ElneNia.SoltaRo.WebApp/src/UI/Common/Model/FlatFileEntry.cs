/*
 * Models a report provider's storage as a lazily loaded tree for a file browser. The public
 * constructor makes the root entry for a provider. The private constructors make folder and file
 * entries, and only LoadItems calls them while filling a parent's Folders and Items. Every entry
 * keeps the provider, and entries below the root keep a Parent link, so children query the same
 * provider. File entries fetch nothing, so their lists stay empty.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.WebApp.UI.Common.Model
{
    public class FlatFileEntry
    {
        private readonly IReportProvider _reportProvider;
        private readonly ReportFolder _reportFolder;
        private readonly ReportFile _reportFile;
        /// <summary>
        /// Set after the first LoadItems, even a failed one, and blocks repeat fetches until force
        /// is passed.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// Root entry for a provider: always a directory that claims children, using the provider's
        /// storage capabilities rather than the file-management ones that folder and file entries
        /// take.
        /// </summary>
        public FlatFileEntry(IReportProvider reportProvider)
        {
            this._reportProvider = reportProvider;
            this.Id = Utility.CreateId();
            this.IsProvider = true;
            this.Name = reportProvider.Settings.RootDisplayName;
            this.Size = 0;
            this.IsDirectory = true;
            this.DateCreatedUtc = DateTime.Now;
            this.DateModifiedUtc = DateTime.Now;
            this.HasChildren = true;
            this.Capabilities = reportProvider.GetProviderStorageCapabilities();
        }

        private FlatFileEntry(IReportProvider reportProvider, ReportFolder reportFolder, FlatFileEntry parent)
        {
            this._reportProvider = reportProvider;
            this._reportFolder = reportFolder;
            this.Id = Utility.CreateId();
            this.Parent = parent;
            this.IsFolder = true;
            this.Name = reportFolder.Name;
            this.Size = 0;
            this.IsDirectory = true;
            this.DateCreatedUtc = reportFolder.DateCreatedUtc;
            this.DateModifiedUtc = reportFolder.DateModifiedUtc;
            // The expander flag comes from the folder's own data, before any of its children are
            // loaded.
            this.HasChildren = reportFolder.HasSubFolders;
            this.Capabilities = reportProvider.GetFileManagementCapabilities();
        }

        private FlatFileEntry(IReportProvider reportProvider, ReportFile reportFile, FlatFileEntry parent)
        {
            this._reportProvider = reportProvider;
            this._reportFile = reportFile;
            this.Id = Utility.CreateId();
            this.Parent = parent;
            this.IsFile = true;
            this.Name = reportFile.Filename;
            this.Size = reportFile.Size;
            this.IsDirectory = false;
            this.DateCreatedUtc = reportFile.DateCreatedUtc;
            this.DateModifiedUtc = reportFile.DateModifiedUtc;
            this.HasChildren = false;
            this.Type = ReportFile.Type.GetDisplayName();
            this.Capabilities = reportProvider.GetFileManagementCapabilities();

            // Picks the largest 1024-based unit not above the size. For 1536 bytes,
            // log(1536)/log(1024) is about 1.06, so order is 1 and 1536/1024 gives "1.5 KB". A
            // size of 0 skips the logarithm and gives "0 Bytes".
            var sizes = new List<string> { "Bytes", "KB", "MB", "GB", "TB" };
            int order = this.Size > 0 ? (int)Math.Floor(Math.Log(this.Size) / Math.Log(1024)) : 0;
            // When ContainsIndex rejects order, the suffix falls back to the first entry, Bytes.
            string suffix = sizes.ContainsIndex(order) ? sizes[order] : sizes.FirstOrDefault();
            this.SizeDisplay = $"{Math.Round(this.Size / Math.Pow(1024, order), 2)} {suffix}";
        }

        public string Id { get; set; }

        public string ReportProviderInstanceId
        {
            get
            {
                return _reportProvider.Settings.ProviderInstanceID;
            }
        }

        public string Name { get; set; }

        public string Type { get; set; }

        public long Size { get; set; }

        public string SizeDisplay { get; set; }

        public bool IsDirectory { get; set; }

        public DateTime DateCreated { get => this.DateCreatedUtc.ToLocalTime(); }

        public DateTime DateModified { get => this.DateModifiedUtc.ToLocalTime(); }

        public DateTime DateCreatedUtc { get; set; }

        public DateTime DateModifiedUtc { get; set; }

        public bool HasChildren { get; set; }

        public FlatFileEntry Parent { get; set; }

        public ReportFile ReportFile
        {
            get
            {
                return _reportFile;
            }
        }

        public ReportFolder ReportFolder
        {
            get
            {
                return _reportFolder;
            }
        }

        /// <summary>
        /// Both lists start empty and are replaced as a whole by LoadItems, never appended to.
        /// </summary>
        public List<FlatFileEntry> Folders { get; set; } = new();

        public List<FlatFileEntry> Items { get; set; } = new();

        public bool HasDirectories
        {
            get
            {
                return true;
            }
        }

        public string Extension
        {
            get
            {
                return Path.GetExtension(Name);
            }
        }

        public bool IsProvider { get; set; }

        public bool IsFolder { get; set; }

        public bool IsFile { get; set; }

        public FileManagementCapabilities Capabilities { get; set; }

        /// <summary>
        /// Fetches subfolders and then files, wrapping each as a child with this entry as Parent. A
        /// folder asks for its own ReportFolder and the root passes null in place of a folder. Each
        /// load builds new child entries, dropping earlier ones and their loaded children.
        /// </summary>
        public async Task LoadItems(bool force = false)
        {
            // Without force, an entry that is already loaded keeps its current children.
            if (!force && _loaded)
            {
                return;
            }

            try
            {
                if (this.IsFolder)
                {
                    var folders = await _reportProvider.GetFolders(this._reportFolder);
                    this.Folders = folders.Select(x => new FlatFileEntry(_reportProvider, x, this)).ToList();

                    var files = await _reportProvider.GetFiles(this._reportFolder);
                    this.Items = files.Select(x => new FlatFileEntry(_reportProvider, x, this)).ToList();
                }
                else if (this.IsProvider)
                {
                    var folders = await _reportProvider.GetFolders(null);
                    this.Folders = folders.Select(x => new FlatFileEntry(_reportProvider, x, this)).ToList();

                    var files = await _reportProvider.GetFiles(null);
                    this.Items = files.Select(x => new FlatFileEntry(_reportProvider, x, this)).ToList();
                }
            }
            finally
            {
                // Runs even when a provider call throws, so the exception propagates but the entry
                // still counts as loaded, and any list not yet replaced keeps its old contents.
                _loaded = true;
            }
        }

        public override string ToString()
        {
            // Only the root entry has neither a folder nor a file, so it falls to the Provider
            // branch.
            if (_reportFolder != null)
            {
                return "Folder: " + Name;
            }
            else if (_reportFile != null)
            {
                return Name ?? "";
            }
            else
            {
                return "Provider: " + Name;
            }
        }
    }
}
