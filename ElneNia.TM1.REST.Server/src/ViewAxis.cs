/*
 * Holds one view axis as a list of components, which starts empty.
 */
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server
{
    public class ViewAxis : IViewAxis
    {
        public List<IViewAxisComponent> AxisComponents { get; set; } = new List<IViewAxisComponent>();
    }
}
