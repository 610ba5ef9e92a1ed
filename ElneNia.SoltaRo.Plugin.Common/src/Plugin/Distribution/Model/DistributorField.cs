namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;

/// <summary>
/// A contact field a distributor reads, e.g. ("EmailTo", "Email Address"): Id is the key in the
/// contact's storage bag, Display the label the user sees.
/// </summary>
public class DistributorField
{
	public DistributorField(string id, string display)
	{
		Id = id;
		Display = display;
	}

	public string Id { get; set; }
	public string Display { get; set; }
}
