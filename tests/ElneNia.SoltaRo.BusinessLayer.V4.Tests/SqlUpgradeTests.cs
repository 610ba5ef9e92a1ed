/*
 * Tests DatabaseUpgradeService.Restore, which reads an older SQL database into the current stores.
 * SqlOnlyDataService is a DispatchProxy that answers only GetSqlConnection and throws for any
 * other member, so the tests show that the upgrade reaches the older database through that one
 * call. The first test takes the connection from empty to unreachable and checks the exception at
 * each stage. The second builds a legacy schema with rows, serves it with SqlServerStandIn, and
 * checks that role rows of users already in the account store end up in the cube's user roles
 * metadata.
 */
using System.Reflection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.BusinessLayer.V4.Database;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Services.API.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using SqlServer;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Tests;

public class SqlUpgradeTests
{
    // Hands the upgrade the configured SQL connection; the older database is read only through it.
    public class SqlOnlyDataService : DispatchProxy
    {
        /// <summary>
        /// Set after the proxy exists, because DispatchProxy.Create builds the instance itself and
        /// takes no constructor arguments.
        /// </summary>
        public SqlNativeStoredConnection Connection;

        /// <summary>
        /// Any other member throws NotSupportedException carrying that member's name, so an
        /// unexpected call fails the test and names what was called.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) =>
            method.Name == nameof(ISoltaRoDataService.GetSqlConnection) ? Connection : throw new NotSupportedException(method.Name);
    }

    [Fact]
    public async Task The_older_database_is_read_over_the_configured_sql_connection()
    {
        // The returned object is both the interface the service takes and a SqlOnlyDataService,
        // hence the cast through object to reach its Connection field.
        var dataService = DispatchProxy.Create<ISoltaRoDataService, SqlOnlyDataService>();
        var connection = ((SqlOnlyDataService)(object)dataService).Connection = new SqlNativeStoredConnection();
        // Both stores are null here; the exceptions expected below come from the connection before
        // either store is used.
        var service = new DatabaseUpgradeService(null, null, dataService);

        // No connection string: the restore stops before any query runs.
        await Assert.ThrowsAsync<SqlNotConnectedException>(service.Restore);

        // No server on this loopback port: the schema version query reaches the connection's open.
        connection.ConnectionString = "Server=tcp:127.0.0.1,1;Connect Timeout=1;ConnectRetryCount=0;Encrypt=false";
        // Port 1 with ConnectRetryCount 0 and a 1 second timeout keeps the failed open short.
        await Assert.ThrowsAsync<SqlException>(service.Restore);
    }
    private class OneWorkspace : IWorkspaceLocator
    {
        public string GetWorkspaceId() => "ws1";
    }

    [Fact]
    public async Task A_legacy_users_role_on_a_cube_is_restored_into_that_cubes_user_roles()
    {
        // The known-types binder is set up once per process, and the null check skips setup when
        // another test has already done it.
        if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);
        var folder = Directory.CreateTempSubdirectory("cw-v4-sql-").FullName;
        var schema = Path.Combine(folder, "legacy.sql");
        // The schema holds only tables the restore reads. Its rows give one OLAP cube and two
        // users; the first user has roles 1 and 2 on that cube, the second only role 1.
        File.WriteAllText(schema, """
            create table [Settings] ([SettingName] nvarchar(255) not null primary key, [SettingValue] nvarchar(255) null);
            create table [Cubes] ([CubeID] int identity(1,1) not null primary key, [CubeName] nvarchar(255) not null, [Type] nvarchar(50) not null,
                [JournalEntrySettings] xml null, [IntercompanySettings] xml null, [OtherSettings] xml null, [Status] nvarchar(50) null);
            create table [Dimensions] ([DimensionID] int identity(1,1) not null primary key, [DimensionName] nvarchar(255) not null, [Type] nvarchar(50) not null, [Status] nvarchar(50) null);
            create table [CubeDimensions] ([CubeID] int not null, [DimensionID] int not null, [CubeOrder] tinyint not null, [DisplayOrder] tinyint not null,
                [JournalEntryType] nvarchar(50) not null, [JournalEntrySettings] xml null, [IntercompanySettings] xml null, [OtherSettings] xml null);
            create table [Groups] ([GroupID] int identity(1,1) not null primary key, [GroupName] nvarchar(255) not null);
            create table [CubeGroups] ([CubeID] int not null, [GroupID] int not null, [DisplayOrder] tinyint not null);
            create table [JournalEntrySuffixDefinitions] ([SuffixID] int identity(1,1) not null primary key, [CubeID] int not null,
                [SuffixStringPart] nvarchar(255) not null, [SuffixCounterFormat] nvarchar(50) not null, [SuffixCounterNext] int not null);
            create table [IntercompanyHierarchies] ([HierarchyID] int identity(1,1) not null primary key, [CubeID] int not null, [DisplayName] nvarchar(255) null, [TopMember] nvarchar(255) not null);
            create table [Users] ([UserName] nvarchar(255) not null primary key, [UserDisplayName] nvarchar(255) null, [MappedOLAPUserName] nvarchar(255) null,
                [MappedRelationalUserName] nvarchar(255) null, [IsAdministrator] bit not null, [IsActive] bit not null);
            create table [Roles] ([RoleID] int not null primary key, [RoleName] nvarchar(50) not null);
            create table [UserRoles] ([UserName] nvarchar(255) not null, [RoleID] int not null, [CubeID] int not null);
            insert into [Settings] ([SettingName], [SettingValue]) values ('DatabaseVersion', '3.8');
            insert into [Cubes] ([CubeName], [Type]) values ('Finance', 'OLAP');
            insert into [Users] ([UserName], [IsAdministrator], [IsActive]) values ('ann@example.com', 0, 1), ('bob@example.com', 0, 1);
            insert into [Roles] ([RoleID], [RoleName]) values (1, 'Save'), (2, 'Post');
            insert into [UserRoles] ([UserName], [RoleID], [CubeID]) values ('ann@example.com', 1, 1), ('ann@example.com', 2, 1), ('bob@example.com', 1, 1);
            """);
        await using var sql = await SqlServerStandIn.StartAsync(Path.Combine(folder, "legacy.db"), 0, schema);
        var storage = new FileRepositoryStorageService(new RepoPathService(Path.Combine(folder, "repo")), new NullRepositoryCacheService());
        var accounts = new AuthenticationRepositoryService(storage);
        // Ann is a user of the current store; Bob, who also has a role in the older database, is not.
        accounts.CreatePermissionSet("ann@example.com");
        // Cubes live in the same file repository, scoped to ws1 by OneWorkspace.
        var cubes = new DatabaseRepositoryService(new OneWorkspace(), storage, new NullAuditService(), new NullCustomerEventService());
        var dataService = DispatchProxy.Create<ISoltaRoDataService, SqlOnlyDataService>();
        ((SqlOnlyDataService)(object)dataService).Connection = new SqlNativeStoredConnection { ConnectionString = sql.ConnectionString };

        // Restore reads users, roles and cubes over the proxy's connection and writes into the
        // account and cube stores.
        await new DatabaseUpgradeService(accounts, cubes, dataService).Restore();

        var cube = Assert.IsType<SaveCubeModel>(Assert.Single(cubes.GetCubes()));
        // A single AppRoles entry: the second legacy user, who is absent from the account store,
        // is left out.
        var roles = Assert.Single(cube.Metadata.GetMetadata<UserRolesMetadata>().AppRoles);
        Assert.Equal("ann@example.com", roles.Key);
        // Roles 1 and 2, named Save and Post, map to JECanSave and JECanPost; no other role rows
        // exist, so approve and delete stay false.
        Assert.True(roles.Value.JECanSave && roles.Value.JECanPost);
        Assert.False(roles.Value.JECanApprove || roles.Value.JECanDelete);
    }
}
