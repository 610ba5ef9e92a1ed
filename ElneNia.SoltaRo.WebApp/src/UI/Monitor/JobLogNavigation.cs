/*
 * Holds a named node with a path and a list of child nodes, so instances can be nested into a
 * tree; HasChildren reflects whether that list is non-empty.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.WebApp.UI.Monitor
{
    public class JobLogNavigation
    {
        public List<JobLogNavigation> Children { get; set; } = new List<JobLogNavigation>();
        public bool HasChildren => Children.Count > 0;
        public string Path { get; }
        public string Name { get; }

        public JobLogNavigation(string name, string path)
        {
            Path = path;
            Name = name;
        }
    }
}
