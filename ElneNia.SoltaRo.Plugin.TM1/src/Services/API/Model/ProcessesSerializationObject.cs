using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API.Model
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class ProcessesSerializationObject
    {
        // ReSharper disable once InconsistentNaming
        public List<ProcessSerializationObject> value { get; set; }
    }
}
