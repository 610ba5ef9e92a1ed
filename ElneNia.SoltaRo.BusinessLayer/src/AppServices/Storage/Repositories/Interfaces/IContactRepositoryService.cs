/*
 * Disposable contact store with a storage upgrade, a whole-database delete, and a separate
 * contribution-contact view.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IContactRepositoryService : IDisposable
{
    event Action OnContactsUpdated;

    void UpgradeStorage();
    void DeleteDatabase();
    List<SaveContactModel> GetContacts();
    List<ContributionContactUser> GetContributionContacts();
    /// <summary>
    /// raiseEvent defaults to true; passing false stores the contact without raising
    /// OnContactsUpdated.
    /// </summary>
    void SetContact(SaveContactModel contact, bool raiseEvent = true);
    void DeleteContact(string id);
    void RemoveCustomField(string customField);
}
