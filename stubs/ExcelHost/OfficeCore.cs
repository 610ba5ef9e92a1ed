// Stand-in for Microsoft.Office.Core (office.dll): the COM add-ins list of the host and the command
// bar button, as far as the add-in calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Core
{
    public class CommandBarButton
    {
        public bool Enabled { get; set; } = true;
        public string Caption { get; set; }
    }

    /// <summary>One loaded COM add-in; Object is what the add-in hands out to other code.</summary>
    public class COMAddIn
    {
        public string ProgId { get; set; }
        public string Description { get; set; }
        public bool Connect { get; set; }
        public object Object { get; set; }
    }

    public class COMAddIns : IEnumerable
    {
        private readonly List<COMAddIn> _addIns = new List<COMAddIn>();

        public int Count => _addIns.Count;

        /// <summary>By ProgId or 1-based position; an unknown one throws, as Excel does.</summary>
        public COMAddIn Item(ref object Index)
        {
            if (Index is int i) return _addIns[i - 1];
            var key = Convert.ToString(Index);
            return _addIns.FirstOrDefault(a => string.Equals(a.ProgId, key, StringComparison.OrdinalIgnoreCase))
                   ?? throw new System.Runtime.InteropServices.COMException("The COM add-in is not registered: " + key);
        }

        internal void Register(COMAddIn addIn)
        {
            _addIns.RemoveAll(a => string.Equals(a.ProgId, addIn.ProgId, StringComparison.OrdinalIgnoreCase));
            _addIns.Add(addIn);
        }

        public IEnumerator GetEnumerator() => _addIns.GetEnumerator();
    }
}
