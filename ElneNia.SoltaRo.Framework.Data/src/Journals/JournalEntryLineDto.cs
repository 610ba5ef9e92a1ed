namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This model represents a journal entry line data transfer object.  A line has a collection of
/// account and other dimension selections along with a comment and zero or more amounts.
/// </summary>
public class JournalEntryLineDto
{
    /// <summary>
    /// These line selections contain dimension elements for an entry line. Each line element
    /// has at least one dimension element selected, which typically would include the account
    /// for that partiuclar line. The Key represents the dimension name, and the value
    /// is the selected dimension element name. This collection is persisted to save the journal entry.
    /// </summary>
    public Dictionary<string, string> LineSelections { get; set; }

    /// <summary>
    /// A comment that is associated with this line item. String.Empty if there is not one.
    /// </summary>
    public string Comment { get; set; }

    /// <summary>
    /// The Is Credit Account flag is used to replace server-side rules that determine which
    /// JSON dimension element selection is designated the "credit account."  In many apps this
    /// rule is NE "NONE"
    /// </summary>
    public bool IsCreditAccount { get; set; }

    /// <summary>
    /// This is the number that represents change in value after this line is saved
    /// but prior to the last save. If no adjustment is recorded at this time, the
    /// value should be 0 on the original save.
    /// </summary>
    public double PreAdjAmount { get; set; }

    /// <summary>
    /// This is the value associated with the line's debit amount. This amount need not
    /// align with credits, as there is no restriction on debit/credit balance in a journal
    /// upsert. If this value is meant to reduce the value of the cube for this member intersection,
    /// simply use a negative machine double value.
    /// </summary>
    public double DebitAmount { get; set; }

    /// <summary>
    /// This is the value associated with the line's credit amount. This amount need not
    /// align with debits, as there is no restriction on debit/credit balance in a journal
    /// upsert. If this value is meant to reduce the value of the cube for this member intersection,
    /// simply use a negative machine double value.
    /// </summary>
    public double CreditAmount { get; set; }

    /// <summary>
    /// This is the number that represents change in value after this line is saved
    /// but prior to the last save. If no adjustment is recorded at this time, the
    /// value should be 0 on the original save.
    /// </summary>
    public double PostAdjAmount { get; set; }

    /// <summary>
    /// If this line item should be read-only, this flag is true.
    /// </summary>
    public bool IsReadOnly { get; set; }
}
