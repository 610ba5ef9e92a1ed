/*
 * Plain property bag describing one parameter by name, prompt text, type name and an untyped
 * value.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.API.Model
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class Parameter
    {
        public string Name { get; set; }
        public string Prompt { get; set; }
        public object Value { get; set; }
        public string Type { get; set; }
    }
}
