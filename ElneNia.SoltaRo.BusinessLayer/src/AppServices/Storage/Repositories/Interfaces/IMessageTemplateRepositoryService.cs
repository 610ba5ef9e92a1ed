/*
 * Stores message templates by string id, exposes an OnListChanged event, and can load a default
 * set through LoadDefaults.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IMessageTemplateRepositoryService
{
    event Action OnListChanged;
    
    void LoadDefaults();
    List<MessageTemplateItem> GetTemplates();
    void SetTemplate(MessageTemplateItem template);
    MessageTemplateItem GetTemplate(string id);
    void DeleteTemplate(string id);
}
