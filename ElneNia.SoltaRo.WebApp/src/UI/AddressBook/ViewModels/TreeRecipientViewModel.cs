namespace ElneNia.SoltaRo.WebApp.UI.AddressBook.ViewModels;

/// <summary>
/// One row of the address book's contact tree; contacts have no children.
/// </summary>
public class TreeRecipientViewModel
{
    public TreeRecipientViewModel(ContactViewModel contactViewModel)
    {
        ContactViewModel = contactViewModel;
    }

    public ContactViewModel ContactViewModel { get; }
    public string Id => ContactViewModel.Id;
    public string Name => ContactViewModel.Name;
    public bool HasChildren => false;
}
