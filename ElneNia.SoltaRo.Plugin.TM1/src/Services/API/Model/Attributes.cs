namespace ElneNia.SoltaRo.Plugin.TM1.Services.API.Model
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class Attributes
    {
        //Caption is implemented when serialised to retrieve member captions
        public string Caption { get; set; }
    }
}
