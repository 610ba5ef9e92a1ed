/*
 * Builds view models for a navigation tree and a job-selection tree. NavigationViewModel copies a
 * NavigationModelRw and converts its whole Children subtree recursively, keeping Parent as the raw
 * model. TreeJobViewModel lists one selectable TreeRuntimeJobViewModel per runtime job and derives
 * its tri-state selection from them.
 */
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.WebApp.UI.Common.Model
{
    public class NavigationViewModel
    {
        public NavigationViewModel(NavigationModelRw modelRw)
        {
            this.Id = modelRw.Id;
            this.Name = modelRw.Name;
            this.Type = modelRw.Type;
            // The recursion converts every descendant at construction, so the cost grows with the
            // size of the subtree.
            this.Items = modelRw.Children.Select(x => new NavigationViewModel(x)).ToList();
            this.Parent = modelRw.Parent;
            this.Path = modelRw.Path;

            this.UpdateNodeIcon();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public DatabaseModelTypeEnumRw Type { get; set; }

        public bool IsSelected { get; set; }

        public bool HasChildren
        {
            get
            {
                return this.Items.Count > 0;
            }
        }

        public NavigationModelRw Parent { get; }

        public List<NavigationViewModel> Items { get; set; } = new();

        public string Icon { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Jobs always get the memo icon. Other nodes get an open folder only when the passed list
        /// holds this very instance, because Equals isn't overridden and Contains compares
        /// references. The constructor passes no list, so non-job nodes start with a closed folder.
        /// </summary>
        public void UpdateNodeIcon(List<NavigationViewModel> navigationViewModels = null)
        {
            if (this.Type == DatabaseModelTypeEnumRw.Job)
            {
                this.Icon = "fa far fa-memo";
            }
            else if (navigationViewModels?.Contains(this) == true)
            {
                this.Icon = "fa far fa-folder-open";
            }
            else
            {
                this.Icon = "fa far fa-folder";
            }
        }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Walks the raw Parent chain, nearest parent first, or root first when reverse is set.
        /// Each ancestor is a new view model with its own subtree rebuilt, not an instance from an
        /// existing tree.
        /// </summary>
        public List<NavigationViewModel> GetAncestors(bool reverse)
        {
            List<NavigationViewModel> ancestorViewModels = new();
            var parent = Parent;
            while (parent != null)
            {
                ancestorViewModels.Add(new NavigationViewModel(parent));
                parent = parent.Parent;
            }

            if (reverse)
            {
                ancestorViewModels.Reverse();
            }

            return ancestorViewModels;
        }
    }

    public class TreeJobViewModel : TreeViewModel
    {
        public TreeJobViewModel(JobModelRw jobModelRw, List<Plugin.Common.Application.Execution.Model.RuntimeJobV5> runtimeJobs)
        {
            this.Id = jobModelRw.Id;
            this.Name = jobModelRw.Name;
            this.Path = jobModelRw.Path;
            this.Icon = "fa far fa-memo";
            this.HasChildren = true;
            this.Items = runtimeJobs.Select(x => new TreeRuntimeJobViewModel(x)).ToList();
        }

        public TreeJobViewModel(BusinessLayer.AppServices.DataCollection.Model.DataCollectionProjectModelRw projectModelRw, List<Plugin.Common.Application.Execution.Model.RuntimeJobV5> runtimeJobs)
        {
            this.Id = projectModelRw.Id;
            this.Name = projectModelRw.Name;
            this.Path = projectModelRw.Path;
            this.Icon = "fa far fa-memo";
            this.HasChildren = true;
            this.Items = runtimeJobs.Select(x => new TreeRuntimeJobViewModel(x)).ToList();
        }

        public override string Id { get; }

        public override string Name { get; }

        public string Path { get; }

        public override string Icon { get; }

        public override bool HasChildren { get; }

        public List<TreeRuntimeJobViewModel> Items { get; }

        /// <summary>
        /// True only when at least one runtime job, but not every one, is selected. With no runtime
        /// jobs it is false, because All returns true on an empty list. Assignments are ignored
        /// since the value is derived.
        /// </summary>
        public bool IsSomeSelected
        {
            get
            {
                return !IsAllSelected && Items.Any(x => x.IsSelected);
            }
            set
            {
                // Do nothing.
            }
        }

        /// <summary>
        /// Setting it selects or clears every runtime job. Reading it with no runtime jobs returns
        /// true.
        /// </summary>
        public bool IsAllSelected
        {
            get
            {
                return Items.All(x => x.IsSelected);
            }
            set
            {
                Items.ForEach(x => x.IsSelected = value);
            }
        }
    }

    public class TreeRuntimeJobViewModel : TreeViewModel
    {
        /// <summary>
        /// Starts selected, so a new TreeJobViewModel reads as all selected. Its Id comes from a
        /// new CreateId call on each construction.
        /// </summary>
        public TreeRuntimeJobViewModel(Plugin.Common.Application.Execution.Model.RuntimeJobV5 runtimeJob)
        {
            this.RuntimeJob = runtimeJob;

            this.Id = Utility.CreateId();
            this.Name = runtimeJob.NameForLogging;
            this.Icon = "fa far fa-chart";
            this.HasChildren = false;
            this.IsSelected = true;
        }

        public Plugin.Common.Application.Execution.Model.RuntimeJobV5 RuntimeJob { get; }

        public override string Id { get; }

        public override string Name { get; }

        public override string Icon { get; }

        public override bool HasChildren { get; }

        public bool IsSelected { get; set; }
    }
}
