namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This model represents journal entry data transfer object.  A journal entry has a header containing
/// header selection dimension data, lines with line selection data, and selections to be saved.  A journal
/// entry's line dimensions and header dimensions are internal-use only.
/// </summary>
public class JournalEntryDto
{
    /// <summary>
    /// Initializes a new instance of a Journal Entry DTO.
    /// </summary>
    public JournalEntryDto()
    {
        // The descriptor and all collections start non-null so that import and composition code
        // can fill them at once. A new entry therefore has no header selections and no lines until
        // they are added.
        this.Descriptor = new JournalEntryDescriptorDto();
        // Header and line dimension name lists are filled by internal composition and are meant to
        // say which dimensions apply, so that a lookup needs no conversion.
        this.HeaderDimensionNames = [];
        this.HeaderSelections = [];
        this.LineDimensionNames = [];
        // Lines start empty. A journal with no lines is still a valid object, although it carries
        // no amounts to post.
        this.Lines = [];
    }
    
    /// <summary>
    /// When a line item's credit and debit amounts sum to zero, the precision
    /// of the calculation determines whether the line item is added to the journal entry or not. If,
    /// for example, a line item has a credit value of 4509.97 and a debit value of -4509.96, then normal
    /// line composition might omit it if the precision calculation without any rounding applied was zero.
    /// By applying a threshold though, it is possible to include such a line, or else significant amounts
    /// of data may result in a non-posting journal entry.  In this example, if the threshold were 0.01,
    /// then the line item would be added since its line item sum was at least 0.01.
    /// </summary>
    public double PrecisionThreshold { get; set; }
    
    /// <summary>
    /// The header information for this entry.
    /// </summary>
    public JournalEntryDescriptorDto Descriptor { get; set; }
    
    /// <summary>
    /// The batch ID for multi-entity intercompany processing.
    /// </summary>
    public string IntercoBatchId { get; set; }

    /// <summary>
    /// These dimensions represent account dimensions that are assigned to line
    /// items. Keys in this collection are line items and values are the assigned
    /// dimensions lists. This collection is used to access whether a dimension
    /// is used in a journal entry line item so that a conversion is not necessary.
    /// IMPORTANT: This collection is internal-use only.
    /// </summary>
    public List<string> LineDimensionNames { get; set; }
    
    /// <summary>
    /// These dimensions represent entry dimensions that are assigned to the Entry. Keys
    /// in this collection are entry dimensions, which are shown in the Header section. This
    /// collection is used to access whether a dimension is used in a journal entry so that a
    /// conversion is not necessary. IMPORTANT: This collection is internal-use only.
    /// </summary>
    public List<string> HeaderDimensionNames { get; set; }
    
    /// <summary>
    /// These dimensions and elements represent header or entry dimensions and elements
    /// that are selected to compose the journal. Keys in this collection represent the
    /// entry dimension names that are shown in the Entry Header section, and values
    /// are the selected dimension elements. This collection is persisted to
    /// save the journal.
    /// </summary>
    public Dictionary<string, string> HeaderSelections { get; set; }

    /// <summary>
    /// These lines represent the individual journal entry line items. Keys on lines represent account
    /// dimension names, and values are the selected account dimension elements. The line dimensions
    /// should match the dimensions that are given for the LineDimensions collection above. This
    /// collection is persisted to save the journal.
    /// </summary>
    public List<JournalEntryLineDto> Lines { get; set; }
    
    /// <summary>
    /// This field exists to identify whether a journal imported is invalid
    /// because it exists and cannot be edited, either because it is already posted
    /// or it does not belong to the requesting user. It is determined during import.
    /// </summary>
    public bool IsInvalid { get; set; }

    /// <summary>
    /// This field exists to identify an import error encountered with a journal entry,
    /// e.g. it is null if IsInvalid is false.  It is determined during import.
    /// </summary>
    public string IsInvalidReason { get; set; }
}
