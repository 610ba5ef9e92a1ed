namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;

/// <summary>
/// The part a dimension plays in a journal entry. Session, Header and Line keep the ordinals of
/// the older settings they are upgraded from; the others follow.
/// </summary>
public enum DimensionJournalEntryType
{
	Session,
	Header,
	Line,
	None,
	Normal,
	Entry,
	Column,
	Source,
	HeaderAndLine,
	LineOnly,
	Debit,
	Credit,
	Numeric,
	Text
}
