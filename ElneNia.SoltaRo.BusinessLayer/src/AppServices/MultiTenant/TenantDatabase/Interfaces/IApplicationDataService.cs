/*
 * Declares the async tenant database operations over regions, customer accounts, customer users,
 * job execution and user session audits, and application instances. Every method returns a Task;
 * most creates return the new entry, while the audit creates return a string. Once a customer user
 * is created, later calls address it by registration email, and audit records are addressed by
 * execution or session id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces
{
    public interface IApplicationDataService
    {
        Task<List<RegionEntry>> GetAllRegions();

        Task<RegionEntry> GetRegion(string regionId);

        Task<RegionEntry> SaveRegion(RegionEntry region);

        Task DeleteRegion(string regionId);

        /// <summary>
        /// Takes the region by name, while the region methods take a region id; the SLA type here
        /// is the customer account enum, not the application one.
        /// </summary>
        Task<CustomerAccountEntry> CreateCustomerAccount(string customerId, string customerName, CustomerAccountSlaTypesEnum slaType, string regionName, string webAppId, string functionAppId, string licenseKey);

        Task<List<CustomerAccountEntry>> GetAllCustomerAccounts();

        Task<List<CustomerAccountEntry>> GetCustomerAccountsBySlaType(CustomerAccountSlaTypesEnum slaType);

        Task<CustomerAccountEntry> GetCustomerAccount(string customerId);

        Task UpdateCustomerAccount(CustomerAccountEntry customerAccountEntry);

        Task DeleteCustomerAccount(string customerId);
        
        Task<List<CustomerUserEntry>> GetCustomerUsers(string customerId);

        Task<List<CustomerUserEntry>> GetAllCustomerUsers();
        
        Task UpdateCustomerUser(CustomerUserEntry customerUserEntry);

        Task<CustomerUserEntry> CreateCustomerUser(string customerId, string registrationEmail, CustomerUserLicenseTypesEnum licenseType, CustomerUserRoleTypesEnum roleType);

        /// <summary>
        /// Takes a customer account id, while the single-user reset and delete take a registration
        /// email.
        /// </summary>
        Task ResetAllCustomerUserAccounts(string customerAccountId);

        Task ResetCustomerUserAccount(string registrationEmail);

        Task DeleteCustomerUserAccount(string registrationEmail);

        Task<string> CreateAuditJobExecution(string executionId, string customerId);

        /// <summary>
        /// The caller type is an enum, but the running state, execution status and job status are
        /// passed as strings; the end date may be null, and the job, success and failure counts are
        /// plain ints.
        /// </summary>
        Task UpdateAuditJobExecution(string executionId, AuditJobExecutionCallerTypesEnum callerType, string callerName, string jobName, DateTimeOffset? endDate, string executionRunningState, string executionStatus, string jobStatus, int jobCount, int successCount, int failureCount, string errorDetails);

        Task<string> CreateAuditUserSession(string sessionId, string registrationEmail);

        Task UpdateAuditUserSession(string sessionId, bool closeSession = false);

        Task CreateAuditUserSessionActivity(string sessionId, string area, string activity, string identifier, string message);

        /// <summary>
        /// Defaults customerId to null, as do instanceId and the session filters below, while
        /// onlineOnly defaults to false.
        /// </summary>
        Task<List<AuditJobExecutionEntry>> GetAuditJobExecutions(string customerId = null);

        Task<List<AuditUserSessionEntry>> GetAuditUserSessions(string customerId = null, bool onlineOnly = false);

        Task<List<AuditUserSessionEntry>> GetApplicationAuditUserSessions(string applicationInstanceId, bool onlineOnly = false);

        Task<List<AuditUserSessionActivityEntry>> GetAuditUserSessionActivities(string sessionId);

        Task<List<AuditApplicationInstanceEntry>> GetAuditApplicationInstances(string instanceId = null);

        Task<List<AuditApplicationInstanceEntry>> GetAuditApplicationInstancesByServiceType(ApplicationServiceTypesEnum serviceType);

        Task<ApplicationInstanceEntry> CreateApplicationInstance(string applicationId, bool active, string applicationName, string regionName, ApplicationSlaTypesEnum slaType, ApplicationServiceTypesEnum serviceType);

        Task UpdateApplicationInstance(string applicationId, bool active, string applicationName, string regionName, ApplicationSlaTypesEnum slaType, ApplicationServiceTypesEnum serviceType);

        /// <summary>
        /// Takes no id, unlike GetApplicationInstanceEntry, so the implementation picks the
        /// instance.
        /// </summary>
        Task<ApplicationInstanceEntry> GetCurrentApplicationInstanceEntry();

        Task<ApplicationInstanceEntry> GetApplicationInstanceEntry(string applicationId);

        Task<List<ApplicationInstanceEntry>> GetAllApplicationInstances();

        Task<List<ApplicationInstanceEntry>> GetApplicationInstancesByServiceType(ApplicationServiceTypesEnum serviceType);

        /// <summary>
        /// Takes only a type and a message string, with no instance id.
        /// </summary>
        Task CreateAuditApplicationInstanceActivity(string type, string message);

        Task DeleteApplicationInstance(string applicationId);
    }
}
