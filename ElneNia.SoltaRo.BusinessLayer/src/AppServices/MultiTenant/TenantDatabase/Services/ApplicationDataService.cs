/*
 * Wraps one Entity Framework Core context with read and write operations for regions, customer
 * accounts, customer users, application instances and several audit trails, and turns stored
 * entities into entry objects for callers. Every public method except
 * GetCurrentApplicationInstanceEntry acquires a single-slot semaphore before it touches the
 * context and releases it in a finally block, so calls on the same service instance run one at a
 * time against the shared context. Read methods query with AsNoTracking and return detached
 * snapshots. Update and delete methods load tracked entities, change them and persist with
 * SaveChangesAsync. Private helpers resolve related application instances and regions and take no
 * lock, so they are only called while a public method holds it.
 */
using Microsoft.EntityFrameworkCore;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Services;

/// <summary>
/// Public methods return entry types built from entities rather than the entities themselves; the
/// private helpers at the end hand back raw entities for use inside other methods.
/// </summary>
public class ApplicationDataService : IApplicationDataService
{
   /// <summary>
   /// Shared by every method. A DbContext does not support concurrent operations, which is why all
   /// public access goes through the semaphore below.
   /// </summary>
   private readonly ApplicationDbContext _applicationDbContext;
   /// <summary>
   /// Only its ApplicationId is read, to identify the instance this process runs as in
   /// GetCurrentApplicationInstanceEntry, CreateAuditUserSession and
   /// CreateAuditApplicationInstanceActivity.
   /// </summary>
   private readonly ICloudConfiguration _cloudConfiguration;
   
   /// <summary>
   /// Initial and maximum count of 1 make this a mutual-exclusion lock. It is not reentrant: a
   /// method holding it that called another public method of this class would wait forever, which
   /// is why shared lookups live in private helpers that do not acquire it. It belongs to this
   /// instance, so it only orders calls made through the same service object.
   /// </summary>
   private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

   public ApplicationDataService(ApplicationDbContext context, ICloudConfiguration cloudConfiguration)
   {
      _applicationDbContext = context;
      _cloudConfiguration = cloudConfiguration;
   }

   #region Regions
   
   public async Task<List<RegionEntry>> GetAllRegions()
   {
      // Waits with no timeout or cancellation token, so a caller blocks until the current holder
      // releases; the finally block releases the lock even when the query throws.
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Ordered by Id so the list order is stable between calls; Settings is included so
         // RegionEntry can read it from the loaded graph without a further query.
         return await _applicationDbContext.Regions.AsNoTracking().OrderBy(region => region.Id).Include(x => x.Settings).Select(x => new RegionEntry(x)).ToListAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }

   public async Task<RegionEntry> GetRegion(string regionId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // The lookup compares the stored Name column with the regionId argument; a miss throws
         // KeyNotFoundException rather than returning null.
         var originalRegion = await _applicationDbContext.Regions.AsNoTracking().Include(x => x.Settings).FirstOrDefaultAsync(x => x.Name == regionId); 
         if (originalRegion == null)
         {
            throw new KeyNotFoundException($"Region not found: {regionId}.");
         }
         
         return new RegionEntry(originalRegion);
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }

   /// <summary>
   /// Upsert keyed on the region's name: the entry's RegionId is matched against stored Name
   /// values, so a hit updates that row and a miss inserts the entry converted by GetDbRegion.
   /// </summary>
   public async Task<RegionEntry> SaveRegion(RegionEntry region)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Loaded without AsNoTracking so the assignments below are detected by SaveChangesAsync;
         // Settings is included because HostingRegionName is written through it.
         var originalRegion = await _applicationDbContext.Regions.Include(x => x.Settings).FirstOrDefaultAsync(x => x.Name == region.RegionId);
         if (originalRegion != null)
         {
            // Explicit
            originalRegion.Name = region.Name;

            // Settings
            originalRegion.Active = region.Active;
            originalRegion.Settings.HostingRegionName = region.HostingRegionName;
            
            // Save
            await _applicationDbContext.SaveChangesAsync();
            
            // Return updated value
            return new RegionEntry(originalRegion);
         }
         else
         {
            // Add
            var addedRegion = await _applicationDbContext.Regions.AddAsync(region.GetDbRegion());
            // After the save the added entity carries any database-generated key, so the returned
            // entry reflects the stored row rather than only the input.
            await _applicationDbContext.SaveChangesAsync();

            // Return original value
            return new RegionEntry(addedRegion.Entity);
         }
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }

   public async Task DeleteRegion(string regionId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Found by Name; Remove attaches the untracked entity in the Deleted state, so
         // SaveChangesAsync issues the delete even though the query used AsNoTracking.
         var originalRegion = await _applicationDbContext.Regions.AsNoTracking().Include(x => x.Settings).FirstOrDefaultAsync(x => x.Name == regionId); 
         if (originalRegion == null)
         {
            throw new KeyNotFoundException($"Region not found: {regionId}.");
         }

         _applicationDbContext.Regions.Remove(originalRegion);
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }
   
   #endregion
   
   #region Customer Accounts
   
   public async Task<List<CustomerAccountEntry>> GetAllCustomerAccounts()
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Includes both application links, the region and the SLA type so CustomerAccountEntry
         // can read them from the loaded graph.
         return await _applicationDbContext.CustomerAccounts
            .AsNoTracking()
            .Include(x => x.WebApplication)
            .Include(x => x.FunctionApplication)
            .Include(x => x.Region)
            .Include(x => x.SlaType)
            .Select(x => new CustomerAccountEntry(x))
            .ToListAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }

   public async Task<List<CustomerAccountEntry>> GetCustomerAccountsBySlaType(CustomerAccountSlaTypesEnum slaType)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Same shape as GetAllCustomerAccounts, with the SlaTypeId filter applied in the database
         // query.
         return await _applicationDbContext.CustomerAccounts
            .AsNoTracking()
            .Include(x => x.WebApplication)
            .Include(x => x.FunctionApplication)
            .Include(x => x.Region)
            .Include(x => x.SlaType)
            .Where(x => x.SlaTypeId == slaType)
            .Select(x => new CustomerAccountEntry(x))
            .ToListAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }
   
   public async Task<CustomerAccountEntry?> GetCustomerAccount(string customerId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         var originalCustomerAccount = await _applicationDbContext.CustomerAccounts
            .AsNoTracking()
            .Include(x => x.WebApplication)
            .Include(x => x.FunctionApplication)
            .Include(x => x.Region)
            .Include(x => x.SlaType)
            .FirstOrDefaultAsync(x => x.CustomerId == customerId); 
         if (originalCustomerAccount != null)
         {
            return new CustomerAccountEntry(originalCustomerAccount);
         }
         
         // An unknown customerId does not return null despite the nullable signature: it yields an
         // entry wrapped around a new, empty CustomerAccount, so callers detect a miss from the
         // entry's fields rather than by a null check.
         return new CustomerAccountEntry(new CustomerAccount());
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }

   public async Task UpdateCustomerAccount(CustomerAccountEntry customerAccountEntry)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Tracked load so the field changes below are persisted; a miss throws a plain Exception
         // naming the customer id.
         var originalCustomerAccount = await _applicationDbContext.CustomerAccounts
            .Include(x => x.WebApplication)
            .Include(x => x.FunctionApplication)
            .Include(x => x.Region)
            .Include(x => x.SlaType)
            .FirstOrDefaultAsync(x => x.CustomerId == customerAccountEntry.CustomerId);
         
         // Validate
         if (originalCustomerAccount == null)
         {
            throw new Exception($"Invalid or missing customer account '{customerAccountEntry.CustomerId}'");
         }

         // Simple link changes
         var webApplication = await GetApplicationInstance(customerAccountEntry.WebApplicationId);
         // Both application lookups throw if their id has no instance, and the region helper may
         // insert and save a new region. All of this runs before any account field is changed, so
         // a failed lookup leaves the account as it was.
         var jobRigQueueApplication = await GetApplicationInstance(customerAccountEntry.JobRigQueueId);
         var accountRegion = await GetOrCreateRegionInstance(customerAccountEntry.RegionName);
         
         // Update explicit fields
         originalCustomerAccount.AccessEnabled = customerAccountEntry.AccessEnabled;
         originalCustomerAccount.LicenseKey = customerAccountEntry.LicenseKey;
         originalCustomerAccount.WebApplication = webApplication;
         originalCustomerAccount.FunctionApplication = jobRigQueueApplication;
         // Creates the OIDC configuration with an empty argument when the account has none, so
         // AuthTenantId can be assigned in every case.
         originalCustomerAccount.OidcConfiguration ??= new OidcConfiguration("");
         originalCustomerAccount.OidcConfiguration.AuthTenantId = customerAccountEntry.AuthTenantId;
         originalCustomerAccount.LicenseEnabled = customerAccountEntry.LicenseEnabled;
         // The nullable cast requires a value: an entry with no LicenseExpirationDate throws
         // InvalidOperationException here, before anything is saved.
         originalCustomerAccount.LicenseExpirationDate = (DateTimeOffset)customerAccountEntry.LicenseExpirationDate!;
         // Stored as the enum member's name in lower case, not its numeric value.
         originalCustomerAccount.LicenseType = customerAccountEntry.LicenseType.ToString().ToLower();
         originalCustomerAccount.Region = accountRegion;
         originalCustomerAccount.SlaTypeId = customerAccountEntry.SlaType;
         
         // Save
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }
   
   public async Task DeleteCustomerAccount(string customerId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Tracked load; a missing account throws before any user is removed.
         var originalCustomerAccount = _applicationDbContext.CustomerAccounts.FirstOrDefault(x => x.CustomerId == customerId);
         // Validate
         if (originalCustomerAccount == null)
         {
            throw new Exception($"Invalid or missing customer account record '{customerId}'");
         }

         // Delete any related users
         var originalCustomerUsers = _applicationDbContext.CustomerUsers.Where(x => x.CustomerAccount.CustomerId == customerId);
         // RemoveRange enumerates the query, loading the account's users and marking each one
         // Deleted. They and the account are removed by the single SaveChangesAsync below, where
         // EF orders the deletes so dependent users go first.
         _applicationDbContext.CustomerUsers.RemoveRange(originalCustomerUsers);
         
         // Delete account
         _applicationDbContext.CustomerAccounts.Remove(originalCustomerAccount);
         
         // Save
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }

   /// <summary>
   /// Requires the web and function application lookups to succeed, and the region is created if
   /// absent. New accounts start with AccessEnabled set to true.
   /// </summary>
   public async Task<CustomerAccountEntry> CreateCustomerAccount(string customerId, string customerName, CustomerAccountSlaTypesEnum slaType, string regionName, string webAppId, string functionAppId, string licenseKey)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Create account
         var customerAccount = new CustomerAccount()
         {
            Name = customerName,
            CustomerId = customerId,
            SlaTypeId = slaType,
            AccessEnabled = true,
            Region = await GetOrCreateRegionInstance(regionName),
            WebApplication = await GetApplicationInstance(webAppId),
            FunctionApplication = await GetApplicationInstance(functionAppId),
            LicenseKey = licenseKey
         };
         
         // Save
         var savedCustomerAccount = await _applicationDbContext.CustomerAccounts.AddAsync(customerAccount);
         // Region creation inside the initializer may already have saved once; this save inserts
         // the account and its links.
         await _applicationDbContext.SaveChangesAsync();
         
         // Return saved 
         return new CustomerAccountEntry(savedCustomerAccount.Entity);
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }
   
   #endregion
   
   #region Customer Users

   public async Task<List<CustomerUserEntry>> GetCustomerUsers(string customerId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Filters on the related account's CustomerId; an unknown customer yields an empty list
         // rather than an exception.
         return await _applicationDbContext.CustomerUsers
            .AsNoTracking()
            .Where(x => x.CustomerAccount.CustomerId == customerId)
            .Include(x => x.CustomerAccount)
            .Include(x => x.LicenseType)
            .Include(x => x.RoleType)
            .Select(x => new CustomerUserEntry(x))
            .ToListAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }

   public async Task<List<CustomerUserEntry>> GetAllCustomerUsers()
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Covers users of every customer, with account, license type and role type included for
         // CustomerUserEntry.
         return await _applicationDbContext.CustomerUsers
            .AsNoTracking()
            .Include(x => x.CustomerAccount)
            .Include(x => x.LicenseType)
            .Include(x => x.RoleType)
            .Select(x => new CustomerUserEntry(x))
            .ToListAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }

   public async Task UpdateCustomerUser(CustomerUserEntry customerUserEntry)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Users are keyed by RegistrationEmail, so the entry's email selects the row and is then
         // written back with the same value; this method cannot change a user's email.
         var originalCustomerUser = _applicationDbContext.CustomerUsers.FirstOrDefault(x => x.RegistrationEmail == customerUserEntry.RegistrationEmail);
         
         // Validate
         if (originalCustomerUser == null)
         {
            throw new Exception($"Invalid or missing user account '{customerUserEntry.RegistrationEmail}'");
         }

         // Update explicit fields
         originalCustomerUser.AccessEnabled = customerUserEntry.AccessEnabled;
         originalCustomerUser.LicenseTypeId = customerUserEntry.LicenseType;
         originalCustomerUser.RoleTypeId = customerUserEntry.RoleType;
         originalCustomerUser.RegistrationEmail = customerUserEntry.RegistrationEmail;

         // Creates the claims holder when absent so the six claim fields below can always be
         // written.
         originalCustomerUser.LastKnownClaims ??= new LastKnownClaims();

         originalCustomerUser.LastKnownClaims.FirstName = customerUserEntry.LastKnownFirstName;
         originalCustomerUser.LastKnownClaims.LastName = customerUserEntry.LastKnownLastName;
         originalCustomerUser.LastKnownClaims.UID = customerUserEntry.LastKnownUID;
         originalCustomerUser.LastKnownClaims.UserName = customerUserEntry.LastKnownUserName;
         originalCustomerUser.LastKnownClaims.Email = customerUserEntry.LastKnownEmail;
         originalCustomerUser.LastKnownClaims.TenantId = customerUserEntry.LastKnownTenantId;
         
         // Save
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }

   public async Task<CustomerUserEntry> CreateCustomerUser(string customerId, string registrationEmail, CustomerUserLicenseTypesEnum licenseType, CustomerUserRoleTypesEnum roleType)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // An unknown customerId leaves customerAccount null, and the null-forgiving read of Id
         // below then throws NullReferenceException before anything is added.
         var customerAccount  = _applicationDbContext.CustomerAccounts.FirstOrDefault(x => x.CustomerId == customerId);

         // Create user
         var customerUserAccount = new CustomerUser()
         {
            RegistrationEmail = registrationEmail,
            
            CustomerAccountId = customerAccount!.Id,
            AccessEnabled = true,
            LicenseTypeId = licenseType,
            RoleTypeId = roleType,
         };
         
         // Save
         await _applicationDbContext.CustomerUsers.AddAsync(customerUserAccount);
         await _applicationDbContext.SaveChangesAsync();

         // Built from the entity after the save, so any database-generated key is present in the
         // returned entry.
         return new CustomerUserEntry(customerUserAccount);
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }
   
   public async Task ResetCustomerUserAccount(string registrationEmail)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Unlike UpdateCustomerUser, this method does not create LastKnownClaims; a user with no
         // stored claims causes a NullReferenceException on the first assignment, and nothing is
         // saved.
         var originalCustomerUser = await _applicationDbContext.CustomerUsers.FirstOrDefaultAsync(x => x.RegistrationEmail == registrationEmail);
      
         // Validate
         if (originalCustomerUser == null)
         {
            throw new Exception($"Invalid or missing user account '{registrationEmail}'");
         }

         // Clear stored claims
         originalCustomerUser.LastKnownClaims!.UserName = string.Empty;
         originalCustomerUser.LastKnownClaims!.Email = string.Empty;
         originalCustomerUser.LastKnownClaims!.FirstName = string.Empty;
         originalCustomerUser.LastKnownClaims!.LastName = string.Empty;
         originalCustomerUser.LastKnownClaims!.TenantId = string.Empty;
         originalCustomerUser.LastKnownClaims!.UID = string.Empty;
         
         // Save
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }
   
   public async Task DeleteCustomerUserAccount(string registrationEmail)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Only the user row is removed; the customer account it belongs to is left untouched.
         var originalCustomerUser = _applicationDbContext.CustomerUsers.FirstOrDefault(x => x.RegistrationEmail == registrationEmail);
         
         // Validate
         if (originalCustomerUser == null)
         {
            throw new Exception($"Invalid or missing customer user account record '{registrationEmail}'");
         }
         
         // Delete user
         _applicationDbContext.CustomerUsers.Remove(originalCustomerUser);
         
         // Save
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }
   
   public async Task ResetAllCustomerUserAccounts(string customerId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // The query does not use AsNoTracking, so the entities streamed by ForEachAsync are
         // tracked and the edits made in the callback are picked up by the single SaveChangesAsync
         // that follows.
         var originalCustomerUsers = _applicationDbContext.CustomerUsers.AsQueryable().Where(x => x.CustomerAccount.CustomerId == customerId);
         
         // Each matched user must have LastKnownClaims set, otherwise the callback throws
         // NullReferenceException and no user is saved. A customer with no users results in a save
         // with no changes.
         await originalCustomerUsers.ForEachAsync(x =>
         {
            // Clear stored claims
            x.LastKnownClaims!.UserName = string.Empty;
            x.LastKnownClaims!.Email = string.Empty;
            x.LastKnownClaims!.FirstName = string.Empty;
            x.LastKnownClaims!.LastName = string.Empty;
            x.LastKnownClaims!.TenantId = string.Empty;
            x.LastKnownClaims!.UID = string.Empty;
         });
         
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();         
      }
   }
   
   #endregion

   #region Audit JobExecution
   
   public async Task<string> CreateAuditJobExecution(string executionId, string customerId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // StartDate uses local time with its offset. Only the start, execution id and customer id
         // are set here; the remaining fields are filled in later by UpdateAuditJobExecution.
         await _applicationDbContext.AuditJobExecutions.AddAsync(new AuditJobExecution
         {
            StartDate = DateTimeOffset.Now,
            ExecutionId = executionId,
            CustomerId = customerId
         });
         
         await _applicationDbContext.SaveChangesAsync();
         
         // Returns the caller's executionId unchanged, not a generated key.
         return executionId;
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }

   public async Task UpdateAuditJobExecution(string executionId, AuditJobExecutionCallerTypesEnum callerType, string callerName, string jobName, DateTimeOffset? endDate, string executionRunningState,
      string executionStatus, string jobStatus, int jobCount, int successCount, int failureCount, string errorDetails)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Every field below is overwritten, including EndDate with a null endDate, so callers
         // pass the complete current state on each update.
         var auditJobExecution = _applicationDbContext.AuditJobExecutions.FirstOrDefault(x => x.ExecutionId == executionId);
         if (auditJobExecution == null)
         {
            throw new Exception($"Invalid or missing job execution audit record '{executionId}'");
         }
         
         auditJobExecution.CallerTypeId = callerType;
         auditJobExecution.CallerName = callerName;
         auditJobExecution.JobName = jobName;
         auditJobExecution.EndDate = endDate;
         auditJobExecution.ExecutionRunningState = executionRunningState;
         auditJobExecution.ExecutionStatus = executionStatus;
         auditJobExecution.JobStatus = jobStatus;
         auditJobExecution.JobCount = jobCount;
         auditJobExecution.SuccessCount = successCount;
         auditJobExecution.FailureCount = failureCount;
         auditJobExecution.ErrorDetails = errorDetails;
         
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   public async Task<List<AuditJobExecutionEntry>> GetAuditJobExecutions(string? customerId = null)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Limited to records created in the last 30 days by the server's local clock. Called at
         // noon on some day, it excludes rows created before noon thirty days earlier. A null or
         // empty customerId disables the customer filter, and results come newest first.
         // ConfigureAwait(false) lets the continuation resume off the captured context, and the
         // release in finally runs on whichever thread that is.
         return await _applicationDbContext.AuditJobExecutions
            .AsNoTracking()
            .Where(x => x.CreatedDate >= DateTimeOffset.Now.AddDays(-30) && (string.IsNullOrEmpty(customerId) || x.CustomerId == customerId))
            .OrderByDescending(x => x.CreatedDate)
            .Select(x => new AuditJobExecutionEntry(x))
            .ToListAsync()
            .ConfigureAwait(false);
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }

   #endregion
   
   #region Audit User Session
   
   public async Task<string> CreateAuditUserSession(string sessionId, string registrationEmail)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Find related information
         var applicationInstance = await GetCurrentApplicationInstance();
         // A missing user throws before any record is added.
         var customerUser = _applicationDbContext.CustomerUsers.FirstOrDefault(x => x.RegistrationEmail == registrationEmail);
         if (customerUser == null)
         {
            throw new Exception($"Invalid or missing CustomerUser '{registrationEmail}'");
         }
         
         // Save
         var newUserSessionAuditRecord = new AuditCustomerUserSession()
         {
            ApplicationInstanceId = applicationInstance.Id,
            SessionId = sessionId,
            CustomerUserId = customerUser.Id,
            StartTime = DateTimeOffset.Now,
            HeartbeatTime = DateTimeOffset.Now,
            Status = AuditUserSessionStatusEnum.Online.ToString(),
            CloseType = AuditUserSessionCloseTypeEnum.None.ToString(),
         };

         // StartTime and HeartbeatTime come from separate DateTimeOffset.Now reads, so they can
         // differ slightly. Status and CloseType are stored as enum names, which are the strings
         // GetAuditUserSessions compares against.
         await _applicationDbContext.AuditCustomerUserSessions.AddAsync(newUserSessionAuditRecord);
         await _applicationDbContext.SaveChangesAsync();
         
         return sessionId;
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   public async Task UpdateAuditUserSession(string sessionId, bool closeSession)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Serves as both heartbeat and close: the heartbeat is refreshed on every call, and
         // closeSession also stamps EndTime and marks the session Offline with a Clean close. A
         // missing session throws before anything changes.
         var authUserSessionAudit = _applicationDbContext.AuditCustomerUserSessions.FirstOrDefault(x => x.SessionId == sessionId);
         if (authUserSessionAudit == null)
         {
            throw new Exception($"Invalid or missing user session audit record '{sessionId}'");
         }
         
         // Always update heartbeat
         authUserSessionAudit.HeartbeatTime = DateTimeOffset.Now;
         
         if (closeSession)
         {
            authUserSessionAudit.EndTime = DateTimeOffset.Now;
            authUserSessionAudit.Status = AuditUserSessionStatusEnum.Offline.ToString();
            authUserSessionAudit.CloseType = AuditUserSessionCloseTypeEnum.Clean.ToString();
         }
         
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   public async Task<List<AuditUserSessionEntry>> GetAuditUserSessions(string? customerId = null, bool onlineOnly = false)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Both filters fold into the query. A null or empty customerId and an onlineOnly of false
         // each make their condition true for every row. The Online comparison matches the enum
         // name string written by CreateAuditUserSession. Results come newest first.
         var userSessions = await _applicationDbContext.AuditCustomerUserSessions
            .AsNoTracking()
            .Include(x => x.CustomerUser)
            .ThenInclude(x => x.CustomerAccount)
            .Include(x => x.ApplicationInstance)
            .Where(x => (string.IsNullOrEmpty(customerId) || x.CustomerUser.CustomerAccount.CustomerId == customerId))
            .Where(x => onlineOnly == false || x.Status == AuditUserSessionStatusEnum.Online.ToString())
            .OrderByDescending(x => x.CreatedDate)
            .Select(x => new AuditUserSessionEntry(x))
            .ToListAsync();
         
         // Enrich with collection of session activity records
         foreach (var userSession in userSessions)
         {
            // One extra query per returned session fills ActivityEntries, so 20 sessions cost 21
            // round trips, all made while the lock is held.
            userSession.ActivityEntries = await _applicationDbContext.AuditCustomerUserSessionActions
                  .AsNoTracking()
                  .Include(x => x.CustomerUserSession)
                  .Where(x => x.CustomerUserSession.SessionId == userSession.SessionId)
                  .OrderByDescending(x => x.CreatedDate)
                  .Select(x => new AuditUserSessionActivityEntry(x))
                  .ToListAsync()
               ;
         }
         
         return userSessions;
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   public async Task<List<AuditUserSessionEntry>> GetApplicationAuditUserSessions(string applicationInstanceId, bool onlineOnly = false)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Same as GetAuditUserSessions, but filtered by the application instance's ApplicationId;
         // an empty applicationInstanceId returns sessions of all instances.
         var userSessions = await _applicationDbContext.AuditCustomerUserSessions
            .AsNoTracking()
            .Include(x => x.CustomerUser)
            .ThenInclude(x => x.CustomerAccount)
            .Include(x => x.ApplicationInstance)
            .Where(x => (string.IsNullOrEmpty(applicationInstanceId) || x.ApplicationInstance.ApplicationId == applicationInstanceId))
            .Where(x => onlineOnly == false || x.Status == AuditUserSessionStatusEnum.Online.ToString())
            .OrderByDescending(x => x.CreatedDate)
            .Select(x => new AuditUserSessionEntry(x))
            .ToListAsync();
         
         // Enrich with collection of session activity records
         foreach (var userSession in userSessions)
         {
            // Enriched the same way, with one activity query per session, newest activity first.
            userSession.ActivityEntries = await _applicationDbContext.AuditCustomerUserSessionActions
                  .AsNoTracking()
                  .Include(x => x.CustomerUserSession)
                  .Where(x => x.CustomerUserSession.SessionId == userSession.SessionId)
                  .OrderByDescending(x => x.CreatedDate)
                  .Select(x => new AuditUserSessionActivityEntry(x))
                  .ToListAsync()
               ;
         }
         
         return userSessions;
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }

   public async Task<List<AuditUserSessionActivityEntry>> GetAuditUserSessionActivities(string sessionId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Matches actions through their session's SessionId and returns them newest first; an
         // unknown session gives an empty list.
         return await _applicationDbContext.AuditCustomerUserSessionActions
            .AsNoTracking()
            .Include(x => x.CustomerUserSession)
            .Where(x => x.CustomerUserSession.SessionId == sessionId)
            .OrderByDescending(x => x.CreatedDate)
            .Select(x => new AuditUserSessionActivityEntry(x))
            .ToListAsync();
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }

   public async Task CreateAuditUserSessionActivity(string sessionId, string area, string activity, string identifier, string message)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Get related audit session record
         var authUserSessionAudit = _applicationDbContext.AuditCustomerUserSessions.FirstOrDefault(x => x.SessionId == sessionId);
         // A missing session throws, so activities can only be recorded against a session that
         // already exists.
         if (authUserSessionAudit == null)
         {
            throw new Exception($"Invalid or missing user session audit record '{sessionId}'");
         }
         
         // Update heartbeat
         authUserSessionAudit.HeartbeatTime = DateTimeOffset.Now;
         
         var newUserSessionActivityAudit = new AuditCustomerUserSessionAction()
         {
            CustomerUserSessionId = authUserSessionAudit.Id,
            ApplicationArea = area,
            ActivityType = activity,
            Identifier = identifier,
            Message = message
         };
         
         await _applicationDbContext.AuditCustomerUserSessionActions.AddAsync(newUserSessionActivityAudit);
         // The heartbeat change and the new action are written by this one SaveChangesAsync call.
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   #endregion
   #region Application Instances
   
   public async Task<ApplicationInstanceEntry> GetCurrentApplicationInstanceEntry()
   {
      // Takes no lock itself; the lock is acquired inside GetApplicationInstanceEntry, so calling
      // this while already holding the lock would block.
      return await GetApplicationInstanceEntry(_cloudConfiguration.ApplicationId);
   }

   public async Task<ApplicationInstanceEntry> GetApplicationInstanceEntry(string applicationId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Throws when no instance has this ApplicationId, so the entry is never built from null.
         var originalApplicationInstance = await GetApplicationInstance(applicationId);
         
         // Return stored value
         return new ApplicationInstanceEntry(originalApplicationInstance);
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }

   public async Task<List<ApplicationInstanceEntry>> GetAllApplicationInstances()
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Region, SLA type and service type are included so ApplicationInstanceEntry can read
         // them.
         var originalApplicationInstance = await _applicationDbContext.ApplicationInstances.AsNoTracking()
            .Include(x => x.Region)
            .Include(x => x.SlaType)
            .Include(x => x.ServiceType)
            .Select(x => new ApplicationInstanceEntry(x))
            .ToListAsync();
         
         // Return stored value
         return originalApplicationInstance;
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   public async Task<List<ApplicationInstanceEntry>> GetApplicationInstancesByServiceType(ApplicationServiceTypesEnum serviceType)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Filtered on ServiceTypeId in the database, with the same includes as
         // GetAllApplicationInstances.
         var originalApplicationInstance = await _applicationDbContext.ApplicationInstances.AsNoTracking()
            .Include(x => x.Region)
            .Include(x => x.SlaType)
            .Include(x => x.ServiceType)
            .Where(x => x.ServiceTypeId == serviceType)
            .Select(x => new ApplicationInstanceEntry(x))
            .ToListAsync();
         
         // Return stored value
         return originalApplicationInstance;
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   /// <summary>
   /// Lock-free helper for methods that already hold the lock. The first lookup returns an entity
   /// tracked by the context, so callers can assign it to navigation properties of other tracked
   /// entities without EF treating it as new. If no instance is found, it throws an Exception
   /// naming the id.
   /// </summary>
   private async Task<ApplicationInstance?> GetApplicationInstance(string applicationId)
   {
      var originalApplicationInstance = await _applicationDbContext.ApplicationInstances.FirstOrDefaultAsync(x => x.ApplicationId == applicationId);
      if (originalApplicationInstance == null)
      {
         originalApplicationInstance = await _applicationDbContext.ApplicationInstances.AsNoTracking()
            .Include(x => x.Region).ThenInclude(x => x.Name)
            .Include(x => x.SlaType)
            .Include(x => x.ServiceType)
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId);
      }
      
      // Validate
      if (originalApplicationInstance == null)
      {
         throw new Exception($"Invalid or missing ApplicationId '{applicationId}'");
      }

      return originalApplicationInstance;
   }
   
   /// <summary>
   /// Runs its query synchronously and wraps the result in a completed task. The method is not
   /// async, so a missing instance throws at the call rather than when the task is awaited; this
   /// makes no difference to callers that await it at once inside their try block.
   /// </summary>
   private Task<ApplicationInstance> GetCurrentApplicationInstance()
   {
      var instanceId = _cloudConfiguration.ApplicationId;
      
      // Find related information
      var applicationInstance = _applicationDbContext.ApplicationInstances.FirstOrDefault(x => x.ApplicationId == instanceId);
      if (applicationInstance == null)
      {
         throw new Exception($"Invalid or missing ApplicationId '{instanceId}'");
      }
      
      return Task.FromResult(applicationInstance);
   }
   
   #endregion
   #region Audit Application Instances
   
   public async Task<List<AuditApplicationInstanceEntry>> GetAuditApplicationInstancesByServiceType(ApplicationServiceTypesEnum serviceType)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Joins each audit row to its instance and region, keeps rows whose instance has the
         // given service type, and returns them newest first.
         var originalApplicationInstance = await _applicationDbContext.AuditApplicationInstances.AsNoTracking()
            .Include(x => x.ApplicationInstance).ThenInclude(x => x.Region)
            .Where(x => x.ApplicationInstance.ServiceTypeId == serviceType)
            .OrderByDescending(x => x.CreatedDate)
            .Select(x => new AuditApplicationInstanceEntry(x))
            .ToListAsync();
         
         // Return stored value
         return originalApplicationInstance;
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   #endregion
   #region Admin Application Service

   public async Task<ApplicationInstanceEntry> CreateApplicationInstance(string applicationId, bool active, string applicationName, string regionName, ApplicationSlaTypesEnum slaType, ApplicationServiceTypesEnum serviceType)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Delegates to the lock-free internal method, which holds the creation logic itself.
         return await CreateApplicationInstanceInternal(applicationId, active, applicationName, regionName, slaType, serviceType);
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   private async Task<ApplicationInstanceEntry> CreateApplicationInstanceInternal(string applicationId, bool active, string applicationName, string regionName, ApplicationSlaTypesEnum slaType, ApplicationServiceTypesEnum serviceType)
   {
      // The region is resolved before the instance is added, and it is created and saved first if
      // it is new.
      var newApplicationInstance = new ApplicationInstance()
      {
         Name = applicationName,
         ApplicationId = applicationId,
         Active = active,
         Region = await GetOrCreateRegionInstance(regionName),
         SlaTypeId = slaType,
         ServiceTypeId = serviceType
      };
      
      // Save
      await _applicationDbContext.ApplicationInstances.AddAsync(newApplicationInstance);
      await _applicationDbContext.SaveChangesAsync();
      
      // Built from the tracked entity after the save, so its generated key is present.
      return new ApplicationInstanceEntry(newApplicationInstance);
   }
   
   public async Task UpdateApplicationInstance(string applicationId, bool active, string applicationName, string regionName, ApplicationSlaTypesEnum slaType, ApplicationServiceTypesEnum serviceType)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // Looked up by ApplicationId, which is then reassigned the same value, so this method
         // cannot change an instance's ApplicationId.
         var applicationInstanceItem = _applicationDbContext.ApplicationInstances.FirstOrDefault(x => x.ApplicationId == applicationId);
         
         // Validate
         if (applicationInstanceItem == null)
         {
            throw new Exception($"Invalid or missing application instance record '{applicationId}'");
         }

         // Update explicit fields
         applicationInstanceItem.Name = applicationName;
         applicationInstanceItem.ApplicationId = applicationId;
         applicationInstanceItem.Active = active;
         // Name and Active are already changed when this runs. If the region is new, the helper's
         // own SaveChangesAsync persists those changes together with the region.
         applicationInstanceItem.Region = await GetOrCreateRegionInstance(regionName);
         applicationInstanceItem.SlaTypeId = slaType;
         applicationInstanceItem.ServiceTypeId = serviceType;
         
         // Save
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }

   public async Task DeleteApplicationInstance(string applicationId)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // A missing instance throws before Remove is called.
         var originalApplicationInstance = _applicationDbContext.ApplicationInstances.FirstOrDefault(x => x.ApplicationId == applicationId);
         
         // Validate
         if (originalApplicationInstance == null)
         {
            throw new Exception($"Invalid or missing application instance record '{applicationId}'");
         }
         
         // Delete application instance
         _applicationDbContext.ApplicationInstances.Remove(originalApplicationInstance);
         
         // Save
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }

   #endregion
   #region Audit Admin Service
   
   public async Task CreateAuditApplicationInstanceActivity(string type, string message)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // The tracked current instance is linked through the navigation property, so only the
         // audit row is inserted and the instance is not added again.
         var applicationInstance = await GetCurrentApplicationInstance();
         
         await _applicationDbContext.AuditApplicationInstances.AddAsync(new AuditApplicationInstance()
         {
            ApplicationInstance = applicationInstance,
            Type = type,
            Message = message
         });
         
         await _applicationDbContext.SaveChangesAsync();
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   public async Task<List<AuditApplicationInstanceEntry>> GetAuditApplicationInstances(string? instanceId = null)
   {
      await _semaphoreSlim.WaitAsync();
      
      try
      {
         // A null or empty instanceId returns audit rows for all instances, each with its instance
         // and region, newest first.
         return await _applicationDbContext.AuditApplicationInstances
            .AsNoTracking()
            .Include(x => x.ApplicationInstance)
            .ThenInclude(x => x.Region)
            .Where(x => string.IsNullOrEmpty(instanceId) || x.ApplicationInstance.ApplicationId == instanceId)
            .OrderByDescending(x => x.CreatedDate)
            .Select(x => new AuditApplicationInstanceEntry(x))
            .ToListAsync();
      }
      finally
      {
         _semaphoreSlim.Release();
      }
   }
   
   #endregion

   #region Shared
   
   /// <summary>
   /// Lock-free helper that returns a region by Name and creates one when no row matches. A new
   /// region is saved at once. That SaveChangesAsync also flushes any other pending changes on the
   /// shared context, so edits a caller has already made to tracked entities are persisted at this
   /// point.
   /// </summary>
   private async Task<Region> GetOrCreateRegionInstance(string regionName)
   {
      // Try uncached first
      var regionInstance = await _applicationDbContext.Regions.FirstOrDefaultAsync(x => x.Name == regionName);
      if (regionInstance == null)
      {
         // Check cached list
         regionInstance = _applicationDbContext.Regions.AsNoTracking().FirstOrDefault(x => x.Name == regionName);
      }
      
      // Create new
      if (regionInstance == null)
      {
         // New regions start Active with only a name. The entity stays tracked, so assigning it to
         // a navigation property links to the saved row.
         var savedRegion = await _applicationDbContext.Regions.AddAsync(new Region()
         {
            Name = regionName,
            Active = true
         });
         
         regionInstance = savedRegion.Entity;
         await _applicationDbContext.SaveChangesAsync();
      }
      
      return regionInstance;
   }
   
   private async Task<Region?> FindExistingRegion(long id)
   {
      // FindAsync checks the entities the context already tracks before it queries, and returns
      // null when no region has this key.
      return await _applicationDbContext.Regions.FindAsync(id);
   }

   #endregion
}
