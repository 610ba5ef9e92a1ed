namespace ElneNia.SoltaRo.WebApp.UI.AddressBook.ViewModels;

/// <summary>
/// A contact as a pick list offers it: the id is the value, the name the text.
/// </summary>
public class ContactSelectViewModel
{
    public ContactSelectViewModel(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; set; }
    public string Name { get; set; }
}
