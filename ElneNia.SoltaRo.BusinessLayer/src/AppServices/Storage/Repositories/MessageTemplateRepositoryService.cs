/*
 * Stores message templates of the current workspace as one item per template id under
 * Segments/{workspaceId}/MessageTemplates in repository storage. LoadDefaults seeds that folder
 * from a Templates directory next to the code base without overwriting existing items, and
 * DeleteTemplate calls it after every delete. Writes and deletes announce themselves through the
 * customer event service under one event name, which the handler attached in the constructor turns
 * into OnListChanged. Reads return a single template by id, throwing when none exists, or all
 * templates sorted by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories
{
    public class MessageTemplateRepositoryService :IMessageTemplateRepositoryService
    {
        #region "Private Fields"

        private readonly IWorkspaceLocator _workspaceLocator;
        private readonly IRepositoryStorageService _repositoryStorageService;
        private readonly ICustomerEventService _customerEventService;
        private readonly IAuditService _auditService;

        private readonly ILogger _logger;

        #endregion


        public const string BuiltInNotification_ApproverInvitation = "approver_invitation";
        public const string BuiltInNotification_ApproverReminder = "approver_reminder";
        public const string BuiltInNotification_ApproverWorkflow = "approver_workflow";
        public const string BuiltInNotification_ContributorInvitation = "contributor_invitation";
        public const string BuiltInNotification_ContributorReminder = "contributor_reminder";
        public const string BuiltInNotification_ContributorWorkflow = "contributor_workflow";

        /// <summary>
        /// Raised with no arguments when the event service delivers the name used by SetTemplate
        /// and DeleteTemplate; subscribers re-read the list themselves.
        /// </summary>
        public event Action OnListChanged;

        #region "Constructors"

        /// <summary>
        /// Creates an instance of the MessageTemplateRepositoryService
        /// </summary>
        public MessageTemplateRepositoryService(IWorkspaceLocator workspaceLocator, IRepositoryStorageService repositoryStorageService, ICustomerEventService customerEventService, IAuditService auditService, ILogger<IGlobalVariableRepositoryService> logger = null)
        {
            this._workspaceLocator = workspaceLocator;
            this._repositoryStorageService = repositoryStorageService;
            this._customerEventService = customerEventService;
            this._auditService = auditService;

            _logger = LogUtils.GetLoggerOrDefault<IGlobalVariableRepositoryService>(logger);
            _logger.LogConstruction(this);

            this._customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
        }


        public void LoadDefaults()
        {
            // The defaults folder is resolved from the code base path, not from the workspace;
            // when the folder is absent the method does nothing.
            var path = Path.Combine(Utility.GetCodeBasePath(), "Templates");

            if (Directory.Exists(path))
            {
                foreach (var file in Directory.GetFiles(path, "*.json"))
                {
                    var json = File.ReadAllText(file);
                    // The file name without extension becomes the template id: a file
                    // 'sample.json' seeds the item .../MessageTemplates/sample.json, which
                    // GetTemplate('sample') then reads.
                    var name = Path.GetFileNameWithoutExtension(file);
                    var itemName = $"Segments/{this._workspaceLocator.GetWorkspaceId()}/MessageTemplates/{name}.json";

                    // Existing items are never overwritten, so a workspace's edits to a default
                    // survive repeated calls.
                    if (!this._repositoryStorageService.ItemExists(itemName))
                    {
                        this._repositoryStorageService.SetItem(itemName, json);
                    }
                }
            }
        }

        private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
        {
            // Reacts only to the exact name that SetTemplate and DeleteTemplate pass to
            // InvokeEvent.
            if (eventName == "MessageTemplateRepositoryService.OnListChanged")
            {
                this.OnListChanged?.Invoke();
            }
        }

        #endregion
        #region "Public Methods"

        /// <summary>
        /// Returns a specific message template according to id
        /// </summary>
        /// <param name="id"></param>
        /// <exception cref="Exception"></exception>
        public MessageTemplateItem GetTemplate(string id)
        {
            _logger.LogCall(this);

            // A missing item makes the null-coalescing throw fire with the id in its message;
            // callers probing for existence get an exception, not null.
            return 
                this._repositoryStorageService.GetItem<MessageTemplateItem>($"Segments/{this._workspaceLocator.GetWorkspaceId()}/MessageTemplates/{id}.json") 
                ?? throw new Exception($"There is no message template with the id '{id}'.");
        }


        /// <summary>
        /// Returns a list of message templates
        /// </summary>
        public List<MessageTemplateItem> GetTemplates()
        {
            _logger.LogCall(this);
            // Templates come back sorted ascending by Name.
            return this._repositoryStorageService.GetItems<MessageTemplateItem>($"Segments/{this._workspaceLocator.GetWorkspaceId()}/MessageTemplates").OrderBy(x => x.Name).ToList();
        }


        /// <summary>
        /// Updates a new or existing message template
        /// </summary>
        /// <param name="template"></param>
        public void SetTemplate(MessageTemplateItem template)
        {
            _logger.LogCall(this, ("id", template.Id), ("name", template.Name));

            // The audit context names the template and stays open until the method returns,
            // covering both the write and the event.
            using var o = this._auditService.SetObjectContext(ObjectCategoryEnum.MessageTemplate, "MessageTemplates", template.Name);

            // The item key is the Id, so saving a template with an existing Id replaces it, and a
            // changed Name does not create a new item.
            this._repositoryStorageService.SetItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/MessageTemplates/{template.Id}.json", template);
            this._customerEventService.InvokeEvent("MessageTemplateRepositoryService.OnListChanged");
        }


        /// <summary>
        /// Deletes a specific message template
        /// </summary>
        /// <param name="id"></param>
        public void DeleteTemplate(string id)
        {
            _logger.LogCall(this, ("id", id));

            // GetTemplate runs first to get the name for the audit context, so deleting an unknown
            // id throws here and nothing is deleted or announced.
            using var o = this._auditService.SetObjectContext(ObjectCategoryEnum.MessageTemplate, "MessageTemplates", this.GetTemplate(id).Name);

            // If the id belongs to a default whose file is still in the Templates folder, the
            // LoadDefaults call below writes it again at once, so such a delete restores the
            // default instead of removing it.
            this._repositoryStorageService.DeleteItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/MessageTemplates/{id}.json");

            // ensure defaults are there
            this.LoadDefaults();

            // Raised after the defaults are reseeded, so listeners that re-read the list see it in
            // its final state.
            this._customerEventService.InvokeEvent("MessageTemplateRepositoryService.OnListChanged");
        }


        #endregion
    }
}
