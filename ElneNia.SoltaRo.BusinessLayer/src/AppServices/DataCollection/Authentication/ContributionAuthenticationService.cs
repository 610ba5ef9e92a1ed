/*
 * Answers data-collection questions across workspaces: how many licensed seats remain, which
 * contacts take part in each or every workspace, and which workspaces list a given email address.
 * Each workspace's contacts are read from the IContactRepositoryService that is resolved from that
 * workspace's own service provider, obtained through the scope provider.
 * GetContributionLicenseInfo counts seats using the all-workspace contact list, so a contact
 * flagged in two workspaces uses two seats. ContributionContactUser copies a saved contact into
 * flat fields that the filters here read.
 */
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Web.Common.UI.License;
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication
{
    public class ContributionAuthenticationService : IContributionAuthenticationService
    {
        private readonly IWorkspaceServiceScopeProvider _workspaceServiceScopeProvider;
        private readonly IWorkspaceRepositoryService _workspaceRepositoryService;
        private readonly IServerLicenseProvider _serverLicenseProvider;

        public ContributionAuthenticationService(IWorkspaceServiceScopeProvider workspaceServiceScopeProvider, IWorkspaceRepositoryService workspaceRepositoryService, IServerLicenseProvider serverLicenseProvider) {
            _workspaceServiceScopeProvider = workspaceServiceScopeProvider;
            _workspaceRepositoryService = workspaceRepositoryService;
            _serverLicenseProvider = serverLicenseProvider;
        }

        public ContributionLicenseInfo GetContributionLicenseInfo()
        {
            var license = _serverLicenseProvider.GetLicense();
            // RemainingUsers is the licensed user count minus the contacts flagged as contributor
            // or approver. For example, 10 licensed users with flagged contacts Ann, Bob, and Cy,
            // where Cy is in two workspaces, counts 4 and gives 6. The value is not clamped, so it
            // goes below zero once flagged contacts outnumber seats.
            return new ContributionLicenseInfo
            {
                HasContribution = license.AllowAccess,
                RemainingUsers = license.UserCount - GetContributionUsers().Count(x => x.IsContributor || x.IsApprover)
            };
        }

        /// <summary>
        /// Returns contacts of a single workspace, resolved through that workspace's own service
        /// provider.
        /// </summary>
        public List<ContributionContactUser> GetContributionUsers(string workspaceId)
        {
            // The workspace id picks which per-workspace provider supplies the contact repository,
            // so contacts never mix between workspaces.
            var workspaceProvider = _workspaceServiceScopeProvider.GetWorkspaceServiceProviderById(workspaceId);
            var contactRepositoryService = workspaceProvider.GetRequiredService<IContactRepositoryService>();
            return contactRepositoryService.GetContributionContacts();
        }

        /// <summary>
        /// Gathers contacts from every workspace without removing duplicates, so a contact present
        /// in two workspaces appears twice.
        /// </summary>
        public List<ContributionContactUser> GetContributionUsers()
        {
            var contributors = new List<ContributionContactUser>();

            // Every workspace provider is visited and its contacts are appended in order; no
            // workspace is skipped, even one whose list is empty.
            var workspaceProviders = _workspaceServiceScopeProvider.GetWorkspaceServiceProviders();

            foreach (var workspaceProvider in workspaceProviders)
            {
                var contactRepositoryService = workspaceProvider.GetRequiredService<IContactRepositoryService>();
                var contributionContacts = contactRepositoryService.GetContributionContacts();
                contributors.AddRange(contributionContacts);
            }

            return contributors;
        }

        /// <summary>
        /// Returns each workspace at most once, however many of its contacts share the address.
        /// </summary>
        public List<WorkspaceSettings> GetWorkspacesForUser(string emailAddress)
        {
            List<WorkspaceSettings> supportedWorkspaces = new List<WorkspaceSettings>();
            // Workspaces come from the repository's settings rather than the scope provider
            // because the method returns WorkspaceSettings; each setting's Id is then used to
            // reach that workspace's provider.
            var workspaces = _workspaceRepositoryService.GetAllWorkspaceSettings();
           

            foreach (var workspace in workspaces)
            {
                var workspaceProvider = _workspaceServiceScopeProvider.GetWorkspaceServiceProviderById(workspace.Id);
                var contactRepositoryService = workspaceProvider.GetRequiredService<IContactRepositoryService>();
                var contributionContacts = contactRepositoryService.GetContributionContacts();
                if (contributionContacts.Any(x => x.Email.ToLower() == emailAddress.ToLower()) == true) {
                    supportedWorkspaces.Add(workspace);

                }
            }

            return supportedWorkspaces;
        }
    }

    /// <summary>
    /// Flattens a contact's name and data-collection fields; the constructor requires
    /// DataCollectionContact to be set.
    /// </summary>
    public class ContributionContactUser
    {
        public ContributionContactUser(SaveContactModel saveContactModel) {
            Id = saveContactModel.Id;
            Name = saveContactModel.Name;
            // Email and the two role flags come from the nested DataCollectionContact, while Id
            // and Name come from the contact model itself.
            Email = saveContactModel.DataCollectionContact.Email;
            IsContributor = saveContactModel.DataCollectionContact.IsContributor;
            IsApprover = saveContactModel.DataCollectionContact.IsApprover;
        }
        public String Id { get; set; }
        public String Name { get; set; }
        public String Email { get; set; }
        public bool IsContributor { get; set; } = false;
        public bool IsApprover { get; set; } = false;
    }

}
