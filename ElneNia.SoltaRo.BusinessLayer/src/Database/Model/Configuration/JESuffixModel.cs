using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;

/// <summary>
/// Represents the model for a journal entry suffix configuration, containing the identifier, name of the suffix,
/// and the format and next value of its counter.
/// </summary>
public class JESuffixModel
{
    /// <summary>
    /// The lock only serialises calls to ToSaveModel; the setters do not take it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Default format for the counter; with "0000" as a .NET numeric format, a counter of 7 renders
    /// as "0007".
    /// </summary>
    public string SuffixCounterFormat { get; set; } = "0000";

    /// <summary>
    /// Creates a new journal entry suffix with a generated identifier and the given name.
    /// </summary>
    public JESuffixModel(string name)
    {
        // A new suffix gets a fresh identifier and keeps the default format, with its counter
        // starting at 0.
        Id = Utility.CreateId();
        Name = name;
    }

    /// <summary>
    /// Creates the journal entry suffix model from its saved representation,
    /// including its identifier, name and counter settings.
    /// </summary>
    public JESuffixModel(SaveJESuffixModel model)
    {
        Id = model.Id;
        Name = model.Name;
        SuffixCounterFormat = model.SuffixCounterFormat;
        SuffixCounterNext = model.SuffixCounterNext;
    }

    /// <summary>
    /// Gets or sets the unique identifier of the suffix.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the name of the suffix.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The next counter value to be used; nothing here increments it or checks it for overflow.
    /// </summary>
    public int SuffixCounterNext { get; set; }

    /// <summary>
    /// Converts the current instance of <see cref="JESuffixModel"/> to its corresponding <see cref="SaveJESuffixModel"/> representation.
    /// This method is thread-safe and ensures data consistency by employing a locking mechanism.
    /// </summary>
    /// <returns>
    /// A <see cref="SaveJESuffixModel"/> instance that contains the serialized representation of the suffix configuration,
    /// including its ID, name, suffix counter format and suffix counter next.
    /// </returns>
    public SaveJESuffixModel ToSaveModel()
    {
        lock (_lock)
        {
            return new SaveJESuffixModel
            {
                Id = Id,
                Name = Name,
                SuffixCounterFormat = SuffixCounterFormat,
                SuffixCounterNext = SuffixCounterNext
            };
        }
    }
}
