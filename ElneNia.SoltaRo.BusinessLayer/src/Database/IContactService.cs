/*
 * Contact operations over ContactModel; Create takes only a name and returns a string, and lookup
 * works by id or name.
 */
using System.Collections.Generic;
using System.IO;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;

namespace ElneNia.SoltaRo.BusinessLayer.Database;

public interface IContactService
{
    string Create(string name);
    List<ContactModel> GetContacts();
    ContactModel GetContactByName(string name);
    ContactModel GetContact(string id);
    void SaveContact(ContactModel recipient);
    void DeleteContact(string id);
    void RemoveCustomField(string customField);

    /// <summary>
    /// Export and import go through a MemoryStream, and each needs a distributor repository service
    /// passed in.
    /// </summary>
    MemoryStream ContactsExport(IDistributorRepositoryService distributorRepositoryService);
    void ContactsImport(MemoryStream stream, IDistributorRepositoryService distributorRepositoryService);
}
