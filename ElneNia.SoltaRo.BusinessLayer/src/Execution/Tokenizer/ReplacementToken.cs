/*
 * Holds one replacement entry, made of a name, the token text and its value, all set by the
 * constructor and still publicly settable afterwards.
 */
namespace ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer
{
    public class ReplacementToken
    {
        public string Name { get; set; }
        public string Token { get; set; }
        public string Value { get; set; }

        public ReplacementToken(string name, string token, string value)
        {
            this.Name = name;
            this.Token = token;
            this.Value = value;
        }
    }
}
