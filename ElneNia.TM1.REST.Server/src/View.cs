/*
 * Describes a cube view by its name, a privacy flag and three axes. Each axis starts as an empty
 * ViewAxis rather than null.
 */
namespace ElneNia.TM1.REST.Server
{
    public class View : IView
    {
        public string Name { get; set; }
        public bool IsPrivate { get; set; }
        public IViewAxis Rows { get; set; } = new ViewAxis();
        public IViewAxis Columns { get; set; } = new ViewAxis();
        public IViewAxis Titles { get; set; } = new ViewAxis();
    }
}
