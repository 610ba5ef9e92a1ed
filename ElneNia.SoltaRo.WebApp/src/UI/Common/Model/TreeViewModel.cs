/*
 * Common base for tree nodes: subclasses supply id, name, icon and child flag, and a node's text
 * is its name.
 */
namespace ElneNia.SoltaRo.WebApp.UI.Common.Model
{
    public abstract class TreeViewModel
    {
        public abstract string Id { get; }
        public abstract string Name { get; }
        public abstract string Icon { get; }
        public abstract bool HasChildren { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
