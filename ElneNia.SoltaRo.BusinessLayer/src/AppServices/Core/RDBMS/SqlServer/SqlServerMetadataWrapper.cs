/*
 * Reads and writes the SQL Server tables behind cubes, dimensions, journal entries, intercompany
 * hierarchies and batches, entry groups and users. Every method gets its connection from
 * GetSqlConnection, which asks the relational server service once and keeps the result in
 * _connection, so all commands, readers and transactions in this class run on that one connection.
 * Each reader is closed before the next command runs, because the connection is reused for every
 * call that follows. Writes that touch several rows run in transactions on that connection.
 * PutEntry passes its transaction to PutEntry_ArchiveCurrent, PutEntryHeaderElement and
 * PutEntryLine so the audit copies, deletes and re-inserts commit or roll back together. Failures
 * are logged and then rethrown as domain exceptions, and deleting an entry or a batch only sets
 * StatusID 4.
 */
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Security;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.Framework.Data;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS.SqlServer
{
    /// <summary>
    /// The only state kept between calls is the two injected services, the logger and the cached
    /// connection. Two calls on one instance therefore share one database session and run their
    /// commands one after another on it.
    /// </summary>
    public class SqlServerMetadataWrapper : IRelationalMetadataWrapper
    {
        /// <summary>
        /// Assigned twice in the constructor. The value kept is the one returned by
        /// LogUtils.GetLoggerOrDefault, and every method logs through it.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Used here only to read the application settings, which supply the journal display limit
        /// on every access to MaxJournalEntryItemsToReturn.
        /// </summary>
        private readonly IDatabaseRepositoryService _databaseRepositoryService;
        /// <summary>
        /// Supplies the database connection. GetSqlConnection calls it only while _connection is
        /// still null, so in practice it is asked once per wrapper.
        /// </summary>
        private readonly IRelationalServerService _rdbService;

        /// <summary>
        /// Null until the first GetSqlConnection call. After that the same instance serves every
        /// command, reader and transaction in this class. No member here opens, closes or disposes
        /// it.
        /// </summary>
        private SqlConnection _connection;

        /// <summary>
        /// Starting value for every settings XML column written when cubes and cube dimensions are
        /// created.
        /// </summary>
        private const string EmptyFinSettingsSchema = "<FinIntelSettings></FinIntelSettings>";

        /// <summary>
        /// The logger is reassigned below, so a null logger is replaced by the default from
        /// LogUtils.
        /// </summary>
        public SqlServerMetadataWrapper(IDatabaseRepositoryService databaseRepositoryService, IRelationalServerService rdbService, ILogger<IRelationalMetadataWrapper> logger = null)
        {
            _logger = logger;

            // Neither service is checked for null. A null repository service fails on the first
            // read of MaxJournalEntryItemsToReturn, and a null relational service fails on the
            // first GetSqlConnection call.
            _rdbService = rdbService;
            _databaseRepositoryService = databaseRepositoryService;

            _logger = LogUtils.GetLoggerOrDefault<IRelationalMetadataWrapper>(logger);

            // Must run after the logger has been resolved above, because it writes through
            // _logger, which holds the resolved logger only from that assignment on.
            ContextualLoggerUtils.LogConstruction(_logger, this, null);
        }

        #region Properties

        /// <summary>
        /// Read from the application settings on every access, so a changed setting applies to the
        /// next query.
        /// </summary>
        public int MaxJournalEntryItemsToReturn => _databaseRepositoryService.GetAppSettings().MaxJournalEntriesToDisplay;

        #endregion


        #region Public Methods

        /// <summary>
        /// Returns all cube names in table order. This is also used to decide whether a cube must
        /// be inserted.
        /// </summary>
        public List<string> GetAllSoltaRoCubeNames()
        {
            List<string> ret = new List<string>();

            // The query has no ORDER BY clause, so the row order is whatever SQL Server returns.
            // PutSoltaRoCube and AddSoltaRoUser use the result only for membership checks or not
            // at all.
            SqlCommand cmd = new SqlCommand("select [CubeName] from [Cubes]", GetSqlConnection());
            // This reader occupies the shared connection until it is closed below. Any command
            // issued on the connection in the meantime would fail.
            SqlDataReader rdr = cmd.ExecuteReader();


            while (rdr.Read())
            {
                // The cast expects CubeName to hold a string. A NULL would arrive as DBNull, and
                // the cast would throw InvalidCastException and stop the whole read.
                ret.Add((string)rdr["CubeName"]);
            }

            // Closing here frees the shared connection for the next command. In PutSoltaRoCube
            // that command is the dimension lookup that runs straight after this one.
            rdr.Close();

            return ret;
        }

        /// <summary>
        /// Maps every dimension name to its id. Dictionary.Add throws if a name appears twice.
        /// </summary>
        private Dictionary<string, int> GetAllSoltaRoDimensions()
        {
            // Keys use the default string comparer, which is ordinal and case-sensitive. Names
            // that differ only in case become separate keys, and lookups by a differently cased
            // name miss.
            Dictionary<string, int> ret = new Dictionary<string, int>();

            // Reads every dimension row with no filter. PutSoltaRoCube uses the whole map as its
            // snapshot for deciding which dimension names need an insert.
            SqlCommand cmd = new SqlCommand("select [DimensionID], [DimensionName] from [Dimensions]", GetSqlConnection());
            SqlDataReader rdr = cmd.ExecuteReader();


            while (rdr.Read())
            {
                // DimensionID is unboxed to int, which requires an int column, and DimensionName
                // is cast to string, which requires a non-NULL value in every row.
                ret.Add((string)rdr["DimensionName"], (int)rdr["DimensionID"]);
            }

            rdr.Close();

            return ret;
        }

        /// <summary>
        /// Maps dimension name to id for one cube. An unknown cube gives an empty dictionary. A
        /// dimension linked twice makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, int> GetSoltaRoDimensionsInCube(string cubeName)
        {
            // Filled only with dimensions already linked to the named cube through CubeDimensions.
            // PutSoltaRoCube uses it after its first commit to skip links that already exist.
            Dictionary<string, int> ret = new Dictionary<string, int>();

            // The inner joins keep only links whose cube and dimension rows both exist. The cube
            // is matched by name through the @cubeName parameter, not by id.
            SqlCommand cmd = new SqlCommand("select [CubeDimensions].[DimensionID], [Dimensions].[DimensionName] from [CubeDimensions]\r\n" +
                                              "inner join [Cubes] on [CubeDimensions].[CubeID] = [Cubes].[CubeID]\r\n" +
                                              "inner join [Dimensions] on [CubeDimensions].[DimensionID] = [Dimensions].[DimensionID]\r\n" +
                                              "where [Cubes].[CubeName] = @cubeName"
                                              , GetSqlConnection())
            {
                Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar} }
            };

            // The value is bound after construction because the collection initializer above
            // declares only the parameter name and type.
            cmd.Parameters["@cubeName"].Value = cubeName;
            SqlDataReader rdr = cmd.ExecuteReader();


            while (rdr.Read())
            {
                ret.Add((string)rdr["DimensionName"], (int)rdr["DimensionID"]);
            }

            rdr.Close();

            return ret;
        }

        /// <summary>
        /// Returns the cube name and its dimension names ordered by CubeOrder. The settings columns
        /// selected by both queries are not copied to the DTO. An unknown cube raises
        /// ArgumentException after logging.
        /// </summary>
        public SoltaRoCubeDto GetSoltaRoCubeConfiguration(string cubeName, XmlReaderSettings xmlRdrSettings)
        {
            // Dimensions starts as an empty list, so a cube with no linked dimensions is returned
            // with an empty list rather than null.
            SoltaRoCubeDto ret = new SoltaRoCubeDto
            {
                Dimensions = new List<SoltaRoDimensionDto>()
            };

            // Both queries below run on this connection one after the other. The first reader is
            // closed before the second command executes.
            SqlConnection conn = GetSqlConnection();

            // This first query serves as the existence check. Only CubeName is copied from its
            // row, and a missing row ends the method with the ArgumentException below.
            SqlCommand cmd = new SqlCommand("select \r\n" +
                                              "[CubeName], [Type], [JournalEntrySettings], [IntercompanySettings], \r\n" +
                                              "[OtherSettings], [Status] \r\n" +
                                              "from [Cubes]\r\n" +
                                              "where [CubeName] = @cubeName"
                                              , conn)
            {
                Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar} }
            };

            cmd.Parameters["@cubeName"].Value = cubeName;



            SqlDataReader rdr = cmd.ExecuteReader();

            // Read returns false when no Cubes row has this name. If several rows share the name,
            // only the first one read is used.
            if (rdr.Read())
            {
                ret.Name = (string)rdr["CubeName"];
            }
            else
            {
                // The reader is closed before throwing so that the shared connection can run later
                // commands.
                rdr.Close();
                // The requested name is embedded in both the logged text and the exception
                // message, so the two match.
                string err = "You must specify the name of a cube that has been configured in SoltaRo. Cube requested: '" + cubeName + "'.";
                _logger.LogError(err);
                throw new ArgumentException(err);
            }

            rdr.Close();

            // The second query replaces the first command object. The earlier reader has already
            // been closed on both paths that reach this point.
            cmd = new SqlCommand("select \r\n" +
                                   "[Cubes].[CubeName], \r\n" +
                                   "[Dimensions].[DimensionName], [Dimensions].[Type], [Dimensions].[Status], \r\n" +
                                   "[CubeDimensions].[CubeOrder], [CubeDimensions].[DisplayOrder], [CubeDimensions].[JournalEntryType], \r\n" +
                                   "[CubeDimensions].[JournalEntrySettings], [CubeDimensions].[IntercompanySettings], [CubeDimensions].[OtherSettings]\r\n" +
                                   "from [CubeDimensions] \r\n" +
                                   "INNER JOIN [Cubes] ON [Cubes].[CubeID] = [CubeDimensions].[CubeID]\r\n" +
                                   "INNER JOIN [Dimensions] ON [Dimensions].[DimensionID] = [CubeDimensions].[DimensionID]\r\n" +
                                   "where [Cubes].[CubeName] = @cubeName\r\n" +
                                   "order by [CubeDimensions].[CubeOrder]"
                                , conn)
            {
                Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar} }
            };

            cmd.Parameters["@cubeName"].Value = cubeName;


            rdr = cmd.ExecuteReader();

            // Rows arrive in CubeOrder, so the list follows that column. PutSoltaRoCube writes
            // CubeOrder 0 for every link it creates, so for cubes created that way the order among
            // tied rows is not fixed.
            while (rdr.Read())
            {
                // Only the dimension name is copied. Type, status, display order, journal entry
                // type and the settings columns that the query selects are left out of the DTO.
                ret.Dimensions.Add(new SoltaRoDimensionDto { Name = (string)rdr["DimensionName"] });
            }

            rdr.Close();
            return ret;
        }

        /// <summary>
        /// Adds any missing cube and dimension rows in a first transaction, commits, then links
        /// missing dimensions to the cube in a second transaction. Existing rows are left
        /// unchanged, so calling this again with the same cube adds nothing. New rows get empty
        /// type and status strings and the empty FinIntelSettings XML.
        /// </summary>
        public void PutSoltaRoCube(CubeModel cube)
        {
            // Every command and both transactions below use this shared connection. The lookups
            // called before the first transaction use it too.
            SqlConnection conn = GetSqlConnection();

            string cubeName = cube.Name;

            // Projected once and used by both loops. If a name appears twice and is missing from
            // the table, it is inserted twice, because neither snapshot is refreshed inside the
            // loops.
            List<string> cubeDimensions = cube.Dimensions.Select(x => x.Name).ToList();

            // Both lookups run before any transaction starts and decide which inserts happen.
            // GetAllSoltaRoDimensions uses Dictionary.Add, so duplicate dimension names in the
            // table make it throw.
            List<string> existingCubeList = GetAllSoltaRoCubeNames();

            Dictionary<string, int> existingDimList = GetAllSoltaRoDimensions();

            // The cube list and dimension map were read before this transaction began. The inserts
            // that follow are decided by those snapshots, not by a fresh read inside the
            // transaction.
            var transaction = conn.BeginTransaction();

            try
            {
                // List.Contains compares strings ordinally. A cube stored with different casing
                // counts as missing here, whatever the column collation says.
                if (!existingCubeList.Contains(cubeName))
                {
                    // The command is bound to the transaction. SqlClient requires this for any
                    // command run on a connection that has a pending local transaction.
                    SqlCommand cmd2 = new SqlCommand()
                    {
                        Connection = conn,
                        Transaction = transaction,
                        CommandText = "insert into [Cubes] ([CubeName], [Type], [JournalEntrySettings], [IntercompanySettings], [OtherSettings], [Status]) \r\n" +
                                                 "values( @cubeName, @cubeType, @journalEntrySettings, @intercoSettings, @otherSettings, @status)",

                        Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar} }
                    };

                    cmd2.Parameters["@cubeName"].Value = cubeName;

                    cmd2.Parameters.Add("@cubeType", System.Data.SqlDbType.NVarChar);
                    // New cubes get an empty string, not NULL, for both Type and Status.
                    cmd2.Parameters["@cubeType"].Value = "";

                    cmd2.Parameters.Add("@journalEntrySettings", System.Data.SqlDbType.Xml);
                    // The same empty settings document goes into all three XML columns of the new
                    // cube row.
                    cmd2.Parameters["@journalEntrySettings"].Value = EmptyFinSettingsSchema;

                    cmd2.Parameters.Add("@intercoSettings", System.Data.SqlDbType.Xml);
                    cmd2.Parameters["@intercoSettings"].Value = EmptyFinSettingsSchema;

                    cmd2.Parameters.Add("@otherSettings", System.Data.SqlDbType.Xml);
                    cmd2.Parameters["@otherSettings"].Value = EmptyFinSettingsSchema;

                    cmd2.Parameters.Add("@status", System.Data.SqlDbType.NVarChar);
                    cmd2.Parameters["@status"].Value = "";

                    cmd2.ExecuteNonQuery();
                }

                foreach (string dim in cubeDimensions)
                {
                    // Checks against the map read before the transaction. A missing name gets a
                    // new Dimensions row with empty type and status.
                    if (!existingDimList.ContainsKey(dim))
                    {
                        SqlCommand cmd2 = new SqlCommand()
                        {
                            Connection = conn,
                            Transaction = transaction,
                            CommandText = "insert into [Dimensions] ([DimensionName], [Type], [Status]) \r\n" +
                                                     "values( @dimensionName, @dimensionType, @status)",

                            Parameters = { { "@dimensionName", System.Data.SqlDbType.NVarChar} }
                        };

                        cmd2.Parameters["@dimensionName"].Value = dim;

                        cmd2.Parameters.Add("@dimensionType", System.Data.SqlDbType.NVarChar);
                        cmd2.Parameters["@dimensionType"].Value = "";

                        cmd2.Parameters.Add("@status", System.Data.SqlDbType.NVarChar);
                        cmd2.Parameters["@status"].Value = "";

                        cmd2.ExecuteNonQuery();
                    }
                }

                // The first commit makes the new cube and dimension rows visible to
                // GetSoltaRoDimensionsInCube. That lookup runs on the connection without a
                // transaction.
                transaction.Commit();

                // This lookup's command has no Transaction set. SqlClient accepts that only
                // because the first transaction was committed just above and none is pending.
                Dictionary<string, int> existingDimsInCube = GetSoltaRoDimensionsInCube(cubeName);

                // If the second transaction fails, the catch rolls back only the link inserts. New
                // cubes and dimensions from the first commit remain.
                transaction = conn.BeginTransaction();

                // Walks the same projected names again. Any name already linked to the cube by
                // name is skipped.
                foreach (string dim in cubeDimensions)
                {
                    if (!existingDimsInCube.ContainsKey(dim))
                    {
                        // The insert selects from Cubes crossed with Dimensions, filtered to one
                        // name each. It writes one row when each name matches one row, and none
                        // when either name is missing.
                        SqlCommand cmd2 = new SqlCommand()
                        {
                            Connection = conn,
                            Transaction = transaction,
                            CommandText = "insert into [CubeDimensions] ([CubeID], [DimensionID], [CubeOrder], [DisplayOrder], [JournalEntryType], \r\n" +
                                                                "[JournalEntrySettings], [IntercompanySettings], [OtherSettings]) \r\n" +
                                                  "select [Cubes].[CubeID], [Dimensions].[DimensionID], @cubeOrder, @displayOrder, \r\n" +
                                                         "@jeType, @jeSettings, @intercoSettings, @otherSettings\r\n" +
                                                  "from [Cubes], [Dimensions]\r\n" +
                                                  "where [Cubes].[CubeName] = @cubeName and [Dimensions].[DimensionName] = @dimensionName",

                            Parameters = { { "@cubeOrder", System.Data.SqlDbType.TinyInt } }
                        };

                        // Every new link gets CubeOrder 0 and DisplayOrder 0. Both are sent as
                        // TinyInt, which holds values from 0 to 255.
                        cmd2.Parameters["@cubeOrder"].Value = 0;

                        cmd2.Parameters.Add("@displayOrder", System.Data.SqlDbType.TinyInt);
                        cmd2.Parameters["@displayOrder"].Value = 0;


                        cmd2.Parameters.Add("@jeType", System.Data.SqlDbType.NVarChar);
                        cmd2.Parameters["@jeType"].Value = "";

                        cmd2.Parameters.Add("@jeSettings", System.Data.SqlDbType.Xml);
                        cmd2.Parameters["@jeSettings"].Value = EmptyFinSettingsSchema;

                        cmd2.Parameters.Add("@intercoSettings", System.Data.SqlDbType.Xml);
                        cmd2.Parameters["@intercoSettings"].Value = EmptyFinSettingsSchema;

                        cmd2.Parameters.Add("@otherSettings", System.Data.SqlDbType.Xml);
                        cmd2.Parameters["@otherSettings"].Value = EmptyFinSettingsSchema;


                        cmd2.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
                        cmd2.Parameters["@cubeName"].Value = cubeName;

                        cmd2.Parameters.Add("@dimensionName", System.Data.SqlDbType.NVarChar);
                        cmd2.Parameters["@dimensionName"].Value = dim;

                        cmd2.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Rolls back whichever transaction the variable holds: the first one if the
                // failure came before its commit, otherwise the second.
                transaction.Rollback();
                _logger.LogError(ex, "An error occurred while trying to save cube configuration.");
                // The cube name is attached to the wrapper exception, and the cause is kept as its
                // inner exception.
                throw new ConfigurationUpdateException(ex, cubeName);
            }
        }

        /// <summary>
        /// Processes only add actions for cube journal entry suffixes. Other action and object
        /// types pass through without effect. A suffix is inserted only if the cube does not
        /// already have it. These commands run without a transaction, so actions that finished
        /// before a failure stay applied.
        /// </summary>
        public void ExecuteMetadataActionsOnRDBServer(List<RelationalServerMetadataAction> actionList)
        {
            SqlConnection conn = GetSqlConnection();

            // Actions run in list order. The first failure ends the loop through the rethrow
            // below, so later actions are not attempted.
            foreach (RelationalServerMetadataAction rsmAction in actionList)
            {
                try
                {
                    // Both conditions must hold. Any other action or object type is skipped
                    // without logging.
                    if (rsmAction.ActionType == RelationalServerActionType.Add &&
                        rsmAction.ObjectType == RelationalServerObjectType.JournalsSuffix)
                    {
                        // ObjectName is matched against SuffixStringPart and ParentObjectName
                        // against the cube name. The same two values are reused by the insert
                        // below.
                        SqlCommand cmd = new SqlCommand("select [JournalEntrySuffixDefinitions].[SuffixID] \r\n" +
                                                        "from [JournalEntrySuffixDefinitions] \r\n" +
                                                        "inner join [Cubes] ON [JournalEntrySuffixDefinitions].[CubeID] = [Cubes].[CubeID] \r\n" +
                                                        "where [Cubes].[CubeName] = @cubeName and [JournalEntrySuffixDefinitions].[SuffixStringPart] = @suffixID"
                                                        , conn)
                        {
                            Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar} }
                        };

                        cmd.Parameters["@cubeName"].Value = rsmAction.ParentObjectName;

                        cmd.Parameters.Add("@suffixID", System.Data.SqlDbType.NVarChar);
                        cmd.Parameters["@suffixID"].Value = rsmAction.ObjectName;


                        SqlDataReader rdr = cmd.ExecuteReader();

                        // Only whether a row exists matters. The SuffixID value itself is never
                        // read.
                        bool found = rdr.Read();

                        // Closed before the insert so that the shared connection is free for cmd2.
                        rdr.Close();

                        if (!found)
                        {
                            // The insert takes CubeID from Cubes by name. An unknown cube name
                            // therefore selects no row and inserts nothing, without an error.
                            SqlCommand cmd2 = new SqlCommand()
                            {
                                Connection = conn,
                                CommandText = "insert into [JournalEntrySuffixDefinitions] ([CubeID], [SuffixStringPart]) \r\n" +
                                                          "select [Cubes].[CubeID], @suffixID\r\n" +
                                                          "from [Cubes]\r\n" +
                                                          "where [Cubes].[CubeName] = @cubeName",

                                Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar} }
                            };

                            cmd2.Parameters["@cubeName"].Value = rsmAction.ParentObjectName;

                            cmd2.Parameters.Add("@suffixID", System.Data.SqlDbType.NVarChar);
                            cmd2.Parameters["@suffixID"].Value = rsmAction.ObjectName;

                            cmd2.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An error occurred while trying to execute metadata actions.");
                    // Unlike the cube save, no object name is passed to the exception. The failing
                    // action can only be traced through the logged cause.
                    throw new ConfigurationUpdateException(ex);
                }
            }
        }

        /// <summary>
        /// Lists distinct filter members for one dimension. The query builder is created with empty
        /// filters, no batches and a limit of 500, and only its member query text is used.
        /// </summary>
        public List<string> GetSoltaRoCubeDimensionFilterItems(string cubeName, string dimensionName)
        {
            List<string> ret = new List<string>();

            // The command text is assigned only after the builder succeeds, so a builder failure
            // never reaches execution.
            SqlCommand cmd = new SqlCommand { Connection = GetSqlConnection() };

            string qry;

            try
            {
                // Only the query text is taken from the builder. Its QueryParameters are not
                // copied onto this command, unlike in GetEntryDescriptors and GetEntries.
                var queryBuilder = new SqlServerQueryBuilder(new List<JournalEntryFilterDto>(0), new JournalEntrySortOption(), new List<int>(0), 500);
                qry = queryBuilder.GetEntryDescriptorsFilterMembersQuery();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving journal filter members.");
                // Builder failures become ArgumentException with the cause kept as inner
                // exception. Errors raised while the query itself runs are not wrapped.
                throw new ArgumentException("An invalid query parameter was specified.", ex);
            }

            cmd.CommandText = qry;

            // The cube and dimension names are bound here by name rather than taken from the
            // builder.
            cmd.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
            cmd.Parameters["@cubeName"].Value = cubeName;

            cmd.Parameters.Add("@dimensionName", System.Data.SqlDbType.NVarChar);
            cmd.Parameters["@dimensionName"].Value = dimensionName;

            // The full query text is written to the debug log before it runs.
            _logger.LogDebug($"Running entry member filter query: {qry}");

            SqlDataReader rdr = cmd.ExecuteReader();

            int numberRecordsRead = 0;

            while (rdr.Read())
            {
                // ElementName must be a non-NULL string in every row. Duplicate removal depends on
                // the builder's query, not on this loop.
                ret.Add((string)rdr["ElementName"]);
                numberRecordsRead++;
            }

            rdr.Close();

            _logger.LogDebug($"Entry member filters query execution complete. Number records read: {numberRecordsRead}");

            return ret;
        }

        /// <summary>
        /// Returns entry descriptors filtered and sorted by the query builder. The limit is
        /// MaxJournalEntryItemsToReturn when limitToMaxDisplaySetting is true. When it is false, 0
        /// is passed, which GetEntryDescriptorsForICBatches uses to request all entries of the
        /// given batches.
        /// </summary>
        public List<JournalEntryDescriptorDto> GetEntryDescriptors(string cubeName, List<JournalEntryFilterDto> entryFilters, JournalEntrySortOption sortOptions,
           List<int> batchIDs, bool limitToMaxDisplaySetting = true)
        {
            List<JournalEntryDescriptorDto> ret = new List<JournalEntryDescriptorDto>();

            SqlCommand cmd = new SqlCommand { Connection = GetSqlConnection() };

            string qry;

            // Any failure while building the query or its parameters is reported as
            // ArgumentException. Errors from running the query are not wrapped this way.
            try
            {
                // Example: with limitToMaxDisplaySetting true and a display setting of 200, the
                // builder receives 200. With false it receives 0, whatever the setting is.
                var queryBuilder = new SqlServerQueryBuilder(entryFilters, sortOptions, batchIDs, limitToMaxDisplaySetting ? MaxJournalEntryItemsToReturn : 0);

                // The builder's parameters are moved onto this command inside the try, so a
                // failure while adding them is also reported as ArgumentException.
                foreach (SqlParameter queryParameter in queryBuilder.QueryParameters)
                {
                    cmd.Parameters.Add(queryParameter);
                }

                qry = queryBuilder.GetEntryDescriptorsQuery();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving journal entry descriptors.");
                throw new ArgumentException("An invalid journal entry query parameter was specified.", ex);
            }

            cmd.CommandText = qry;

            // Added outside the try and after the builder's parameters, so an error here is not
            // turned into ArgumentException.
            cmd.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
            cmd.Parameters["@cubeName"].Value = cubeName;

            _logger.LogDebug($"Running entry headers query: {qry}");

            // Parameter values are logged at debug level, including the cube name and the filter
            // values.
            foreach (SqlParameter param in cmd.Parameters)
            {
                _logger.LogDebug($"Entry headers query param (Name|Value): {param.ParameterName}|{param.Value}.");
            }

            // Rows are read in the order produced by the builder's query, which applies the sort
            // option passed in.
            SqlDataReader rdr = cmd.ExecuteReader();

            int numberRecordsRead = 0;

            while (rdr.Read())
            {
                // Each row becomes one descriptor. Nothing here removes duplicate entry numbers.
                JournalEntryDescriptorDto entryDesc = new JournalEntryDescriptorDto
                {
                    EntryNumber = (string)rdr["EntryNumber"]
                };

                var status = (string)rdr["StatusShortDescription"];

                // The status text must equal a JournalEntryStatus member name. Enum.IsDefined is
                // case-sensitive, and Parse is only reached once it passes. An unknown status
                // aborts the whole read with InvalidJournalStatusException.
                if (Enum.IsDefined(typeof(JournalEntryStatus), status))
                {
                    entryDesc.Status = (JournalEntryStatus)Enum.Parse(typeof(JournalEntryStatus), status);
                }
                else
                {
                    _logger.LogError("Entry headers query execution failed: invalid journal status returned: '" + status + "'.");
                    throw new InvalidJournalStatusException(status);
                }

                // Description is cast directly, so a NULL description throws InvalidCastException.
                // LastAuthor and Group go through the DBNull conversion instead.
                entryDesc.Description = (string)rdr["Description"];
                entryDesc.LastAuthor = (string)ConvertSQLServerNullValueToNull(rdr["UserDisplayName"]);
                // GroupName may be null in the database. It is mapped to a null Group instead of
                // failing the string cast.
                entryDesc.Group = (string)ConvertSQLServerNullValueToNull(rdr["GroupName"]);
                // LastUpdated is unboxed to DateTime and must be non-NULL in every row.
                entryDesc.LastUpdated = (DateTime)rdr["LastUpdated"];

                ret.Add(entryDesc);

                numberRecordsRead++;
            }

            rdr.Close();

            _logger.LogDebug("Entry headers query execution complete. Number records read: " + numberRecordsRead);

            return ret;
        }

        /// <summary>
        /// Counts an entry as existing only when StatusID is 1, 2 or 3. Entries that DeleteEntry
        /// marked with StatusID 4 report false.
        /// </summary>
        public bool EntryExists(string cubeName, string entryNumber)
        {
            // StatusID is compared against literal ids and the JournalEntryStatus table is not
            // consulted, so the rule is tied to those numeric ids.
            SqlCommand cmd = new SqlCommand(
                "select EntryNumber from JournalEntries join Cubes on Cubes.CubeID = JournalEntries.CubeID where Cubes.CubeName = @cubeName and EntryNumber = @entryNumber and StatusID in (1, 2, 3)"
                , GetSqlConnection())
            {
                Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } }
            };

            cmd.Parameters["@cubeName"].Value = cubeName;

            cmd.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
            cmd.Parameters["@entryNumber"].Value = entryNumber;

            SqlDataReader rdr = cmd.ExecuteReader();

            // A single Read is enough to decide. How many rows match is not counted.
            bool ret = rdr.Read();

            rdr.Close();

            return ret;
        }

        /// <summary>
        /// Batch lookups sort by ModifiedAndGroup descending and are never capped by the display
        /// limit.
        /// </summary>
        public List<JournalEntryDescriptorDto> GetEntryDescriptorsForICBatches(string cubeName, List<int> batchIDs)
        {
            // Passes a null filter list, EntryDateSort descending and the batch ids as given.
            // limitToMaxDisplaySetting false makes the builder receive a limit of 0.
            return GetEntryDescriptors(cubeName, null,
            new JournalEntrySortOption
            {
                SortType = JournalEntrySortType.EntryDateSort,
                SortAscending = false
            }, batchIDs, limitToMaxDisplaySetting: false);
        }

        /// <summary>
        /// Reads entries in four passes on one reused command: descriptors (limited to
        /// MaxJournalEntryItemsToReturn), header elements, lines, and line elements. The last three
        /// are restricted to the EntryIDs returned by the first pass. Each later row is matched to
        /// its entry through the lookup keyed by EntryNumber.
        /// </summary>
        public List<JournalEntryDto> GetEntries(string cubeName, List<JournalEntryFilterDto> entryFilters, JournalEntrySortOption sortOptions)
        {
            // Keyed by EntryNumber with the default case-sensitive comparer. The three later
            // passes find their entry through this key, not through EntryId.
            var lookup = new Dictionary<string, JournalEntryDto>();

            // Returned as it is, empty, when the first pass finds no entries.
            List<JournalEntryDto> ret = new List<JournalEntryDto>(0);
            // Filled in step with lookup: one EntryId per descriptor row, in read order. It feeds
            // the IN lists of the later passes.
            List<int> entryIds = new List<int>();

            SqlConnection conn = GetSqlConnection();

            SqlCommand cmd = new SqlCommand { Connection = conn };

            string query;

            try
            {
                // A null batch list is passed here, unlike the empty list used for filter members.
                var queryBuilder = new SqlServerQueryBuilder(entryFilters, sortOptions, null, MaxJournalEntryItemsToReturn);

                foreach (SqlParameter queryParameter in queryBuilder.QueryParameters)
                {
                    cmd.Parameters.Add(queryParameter);
                }

                query = queryBuilder.GetEntryDescriptorsQuery();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving journal entry descriptors.");
                throw new ArgumentException("An invalid journal entry query parameter was specified.", ex);
            }

            cmd.CommandText = query;

            // @cubeName is added after the builder's parameters and stays on the command for all
            // four passes.
            cmd.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
            cmd.Parameters["@cubeName"].Value = cubeName;

            _logger.LogDebug("Running entry headers query: " + query);

            foreach (SqlParameter param in cmd.Parameters)
            {
                _logger.LogDebug($"Entry headers query param (Name|Value): {param.ParameterName}|{param.Value}.");
            }

            SqlDataReader rdr = cmd.ExecuteReader();

            int numberRecordsRead = 0;

            while (rdr.Read())
            {
                // The nested initializer sets EntryNumber on the Descriptor that JournalEntryDto
                // already holds. It creates no new descriptor, so JournalEntryDto must build one
                // itself.
                JournalEntryDto entry = new JournalEntryDto
                {
                    Descriptor =
                    {
                        EntryNumber = (string)rdr["EntryNumber"]
                    }
                };

                var status = (string)rdr["StatusShortDescription"];

                if (Enum.IsDefined(typeof(JournalEntryStatus), status))
                {
                    entry.Descriptor.Status = (JournalEntryStatus)Enum.Parse(typeof(JournalEntryStatus), status);
                }
                else
                {
                    _logger.LogError("Entry headers query execution failed: invalid journal status returned: '" + status + "'.");
                    throw new InvalidJournalStatusException(status);
                }

                // The batch id is kept as a string, or as null when the column is NULL.
                entry.Descriptor.IntercoBatchId = (ConvertSQLServerNullValueToNull(rdr["IntercompanyBatchID"]) == null) ? null : ConvertSQLServerNullValueToNull(rdr["IntercompanyBatchID"]).ToString();
                entry.Descriptor.Description = (string)rdr["Description"];
                entry.Descriptor.LastAuthor = (string)ConvertSQLServerNullValueToNull(rdr["UserDisplayName"]);
                entry.Descriptor.Group = (string)ConvertSQLServerNullValueToNull(rdr["GroupName"]);
                entry.Descriptor.LastUpdated = (DateTime)rdr["LastUpdated"];

                // Dictionary.Add throws if the descriptor query returns the same EntryNumber
                // twice, so entry numbers must be unique within the result.
                lookup.Add(entry.Descriptor.EntryNumber, entry);

                // The id is recorded only after lookup.Add succeeds, which keeps entryIds and
                // lookup the same length.
                entryIds.Add((int)rdr["EntryId"]);

                numberRecordsRead++;
            }

            rdr.Close();

            _logger.LogDebug("Entry header query execution complete. Number records read: " + numberRecordsRead);

            // Returning early avoids building "in ()" from an empty id list, which SQL Server
            // would reject as a syntax error.
            if (lookup.Count == 0)
            {
                _logger.LogDebug("No entries found for the specified query parameters; exiting.");
                return ret;
            }

            // Ids are joined into a literal list for the IN clauses that follow. Example: ids 12,
            // 15 and 40 give "12,15,40". The values come from int columns read above.
            string subSelectIds = string.Join<int>(",", entryIds);

            // DISTINCT folds identical rows. CubeName and LastUpdated are selected but only
            // EntryNumber, DimensionName and ElementName are read below.
            string query4 = "select distinct \r\n" +
	                            "[Cubes].[CubeName], \r\n" +
	                            "[JournalEntries].[EntryNumber], \r\n" +
	                            "[Dimensions].[DimensionName],\r\n" +
	                            "[JournalEntryHeaderElements].[ElementName],\r\n" +
	                            "[JournalEntries].[LastUpdated]\r\n" +
                               "   from \r\n" +
                                "   [JournalEntries]\r\n" +
	                            "join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
	                            "join [JournalEntryHeaderElements] on [JournalEntries].[EntryID] = [JournalEntryHeaderElements].[EntryID]\r\n" +
	                            "join [Dimensions] on [JournalEntryHeaderElements].[DimensionID] = [Dimensions].[DimensionID]\r\n" +
	                           "where\r\n" +
                                "   [JournalEntries].[EntryID] in (" + subSelectIds + ")";

            // The command is reused, so the parameters added for the descriptor query remain
            // attached. This query text does not reference them.
            cmd.CommandText = query4;

            cmd.Parameters["@cubeName"].Value = cubeName;

            _logger.LogDebug("Running header elements query: " + query4);

            // The command is reused. This works because the descriptor reader was closed above.
            rdr = cmd.ExecuteReader();

            numberRecordsRead = 0;

            while (rdr.Read())
            {
                // Each row is routed by EntryNumber to the DTO built in the first pass.
                var entryNum = (string)rdr["EntryNumber"];

                // Rows for entry numbers that were not returned by the first pass are logged and
                // skipped.
                if (lookup.ContainsKey(entryNum))
                {
                    var dimName = (string)rdr["DimensionName"];
                    var elemName = (string)rdr["ElementName"];

                    JournalEntryDto entry = lookup[entryNum];

                    // Each dimension is kept only once per header. A second element for the same
                    // dimension is logged and dropped, and the first value read wins.
                    if (!entry.HeaderSelections.ContainsKey(dimName))
                    {
                        entry.HeaderSelections.Add(dimName, elemName);
                    }
                    else
                    {
                        _logger.LogWarning($"Header element ignored which violates dimension integrity in entry '{entryNum}':[{dimName}].[{elemName}].");
                    }
                }
                else
                {
                    _logger.LogWarning("Header element ignored because of an unexpected entry number: " + entryNum + ".");
                }

                numberRecordsRead++;
            }

            rdr.Close();

            _logger.LogDebug($"Header elements query execution complete. Number records read: {numberRecordsRead}.");

            // Ordered by entry number and then line number, so each entry's lines arrive in rising
            // LineNumber order and are appended in that order.
            var query5 = "select distinct\r\n" +
	                        "[Cubes].[CubeName], \r\n" +
	                        "[JournalEntries].[EntryNumber], \r\n" +
	                        "[JournalEntryLines].[LineNumber],\r\n" +
	                        "[JournalEntryLines].[PreValue],\r\n" +
	                        "[JournalEntryLines].[Credit],\r\n" +
	                        "[JournalEntryLines].[Debit],\r\n" +
	                        "[JournalEntryLines].[PostValue],\r\n" +
	                        "[JournalEntryLines].[Comment],\r\n" +
	                        "[JournalEntries].[LastUpdated]\r\n" +
                           "   from \r\n" +
                            "   [JournalEntries]\r\n" +
	                        "join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
	                        "join [JournalEntryLines] on [JournalEntries].[EntryID] = [JournalEntryLines].[EntryID]\r\n" +
	                       "where\r\n" +
                            "   [JournalEntries].[EntryID] in (" + subSelectIds + ")\r\n" +
                            "order by [JournalEntries].[EntryNumber], [JournalEntryLines].[LineNumber]";

            cmd.CommandText = query5;

            _logger.LogDebug("Running header elements query: " + query5 + ".");

            // The command text changed above, but the parameters from the descriptor pass are
            // still attached to the command.
            rdr = cmd.ExecuteReader();

            numberRecordsRead = 0;

            while (rdr.Read())
            {
                var entryNum = (string)rdr["EntryNumber"];

                if (lookup.ContainsKey(entryNum))
                {
                    // The LineNumber, PreValue, Debit, Credit and PostValue casts require smallint
                    // and float columns. A different column type makes the cast throw
                    // InvalidCastException.
                    var lineNumber = (short)rdr["LineNumber"];
                    // PreValue, Debit, Credit and PostValue are read by column name, so their
                    // order in the SELECT does not matter.
                    var preValue = (double)rdr["PreValue"];
                    var debitValue = (double)rdr["Debit"];
                    var creditValue = (double)rdr["Credit"];
                    var postValue = (double)rdr["PostValue"];
                    var comment = (string)ConvertSQLServerNullValueToNull(rdr["Comment"]);

                    JournalEntryDto entry = lookup[entryNum];

                    JournalEntryLineDto jel;

                    // Example: with three lines already read, a row for LineNumber 1 gives 2 > 1
                    // and updates Lines[1]. With one line read, a row for LineNumber 0 gives 0 >
                    // 0, which is false, so a new line is appended.
                    if (entry.Lines.Count - 1 > lineNumber)
                    {
                        _logger.LogWarning($"Same line updated because it unexpectedly appeared twice: [{entryNum}].[{lineNumber}]");
                        // Indexes Lines by the stored LineNumber. That equals the list position
                        // when stored numbers run 0, 1, 2 and so on, as PutEntry writes them.
                        jel = entry.Lines[lineNumber];
                        jel.Comment = comment;
                        jel.PreAdjAmount = preValue;
                        jel.DebitAmount = debitValue;
                        jel.CreditAmount = creditValue;
                        jel.PostAdjAmount = postValue;
                    }
                    else
                    {
                        // A new line is appended in read order, so its position in entry.Lines is
                        // its read position, not the stored LineNumber.
                        jel = new JournalEntryLineDto
                        {
                            LineSelections = new Dictionary<string, string>(),
                            Comment = comment,
                            IsCreditAccount = false,
                            PreAdjAmount = preValue,
                            DebitAmount = debitValue,
                            CreditAmount = creditValue,
                            PostAdjAmount = postValue
                        };

                        entry.Lines.Add(jel);
                    }
                }
                else
                {
                    _logger.LogWarning("Line ignored because of an unexpected entry number: " + entryNum);
                }

                numberRecordsRead++;
            }

            rdr.Close();

            _logger.LogDebug($"Lines query execution complete. Number records read: {numberRecordsRead}");

            // Also joins JournalEntryStatus, Groups and Users, but only EntryNumber, LineNumber,
            // DimensionName and ElementName are read from the result.
            var query7 = "select distinct \r\n" +
	                        "[Cubes].[CubeName], \r\n" +
	                        "[JournalEntries].[EntryNumber], \r\n" +
	                        "[JournalEntryLines].[LineNumber],\r\n" +
	                        "[Dimensions].[DimensionName],\r\n" +
	                        "[JournalEntryLineElements].[ElementName],\r\n" +
	                        "[JournalEntries].[LastUpdated]\r\n" +
                           "   from \r\n" +
                            "   [JournalEntries]\r\n" +
	                        "join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
	                        "join [JournalEntryStatus] on [JournalEntries].[StatusID] = [JournalEntryStatus].[StatusID]\r\n" +
	                        "left join [Groups] on [JournalEntries].[GroupID] = [Groups].[GroupID]\r\n" +
	                        "join [JournalEntryLines] on [JournalEntries].[EntryID] = [JournalEntryLines].[EntryID]\r\n" +
	                        "join [JournalEntryLineElements] on [JournalEntryLines].[EntryID] = [JournalEntryLineElements].[EntryID] AND \r\n" +
		                        "[JournalEntryLines].[LineNumber] = [JournalEntryLineElements].[LineNumber]\r\n" +
	                        "join [Dimensions] on [JournalEntryLineElements].[DimensionID] = [Dimensions].[DimensionID]\r\n" +
                            "left join [Users] on [JournalEntries].[LastUpdatedBy] = [Users].[UserName]\r\n" +
	                       "where\r\n" +
                            "   [JournalEntries].[EntryID] in (" + subSelectIds + ")";

            cmd.CommandText = query7;

            _logger.LogDebug("Running lines query: " + query7);

            rdr = cmd.ExecuteReader();

            numberRecordsRead = 0;

            while (rdr.Read())
            {
                var entryNum = (string)rdr["EntryNumber"];

                if (lookup.ContainsKey(entryNum))
                {
                    JournalEntryDto entry = lookup[entryNum];

                    // LineNumber must be a smallint column for this unboxing cast. It is compared
                    // with the list count below.
                    var lineNumber = (short)rdr["LineNumber"];
                    var dimName = (string)rdr["DimensionName"];
                    var elemName = (string)rdr["ElementName"];

                    // A line element is attached to entry.Lines[lineNumber]. When that index does
                    // not exist, the element is logged and ignored.
                    if (entry.Lines.Count > lineNumber)
                    {
                        JournalEntryLineDto jel = entry.Lines[lineNumber];

                        // As with header elements, only the first element per dimension on a line
                        // is kept.
                        if (!jel.LineSelections.ContainsKey(dimName))
                        {
                            jel.LineSelections.Add(dimName, elemName);
                        }
                        else
                        {
                            _logger.LogWarning($"Line element ignored which violates dimension integrity in entry '{entryNum}':[{dimName}].[{elemName}].");
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"Unexpected line number found and ignored in entry '{entryNum}':[{dimName}].[{elemName}].");
                    }
                }
                else
                {
                    _logger.LogWarning("Line ignored because of an unexpected entry number: " + entryNum);
                }

                numberRecordsRead++;
            }

            rdr.Close();

            _logger.LogDebug($"Line elements query execution complete. Number records read: {numberRecordsRead}.");

            // The order of the result comes from the dictionary's values. It is not re-sorted
            // here.
            ret = new List<JournalEntryDto>(lookup.Values);

            _logger.LogDebug($"Finished retrieving entries. Number entries found: {ret.Count}.");

            return ret;
        }

        /// <summary>
        /// Saves one entry in a single transaction. It archives the current rows, writes the header
        /// by update or insert, deletes every header element, line and line element, then
        /// re-inserts them from entryToSave. The helpers get the transaction by ref and run on it.
        /// Their own failure types roll back here and are rethrown unchanged. Any other exception
        /// rolls back and becomes JournalUpdateFailedException.
        /// </summary>
        public void PutEntry(string cubeName, JournalEntryDto entryToSave, string userName)
        {
            SqlConnection conn = GetSqlConnection();

            // One transaction covers every statement below, including those run inside the three
            // helper methods.
            var transaction = conn.BeginTransaction();

            try
            {
                // Archiving has to run before the update below. Otherwise the audit tables would
                // receive the new values instead of the previous ones.
                PutEntry_ArchiveCurrent(ref transaction, entryToSave.Descriptor.EntryNumber, cubeName);

                // The same local timestamp is written by the update and by the insert, so both
                // paths stamp an identical LastUpdated.
                DateTime ts = DateTime.Now;

                // Only one of this update and the following insert can touch a row. The update
                // matches only an existing entry, and the insert is guarded by NOT IN on the same
                // cube and entry number. The status is resolved by joining JournalEntryStatus on
                // its short description. If Status.ToString() matches no row there, neither
                // statement affects anything and the save ends in JournalUpdateFailedException.
                SqlCommand cmd6 = new SqlCommand("update [JournalEntries]\r\n" +
                                                              "set [StatusID] = [JournalEntryStatus].[StatusID],\r\n" +
                                                                  "[Description] = @entryDescription,\r\n" +
                                                                  "[GroupID] = [Groups].[GroupID],\r\n" +
                                                                  "[IntercompanyBatchID] = @intercoBatchID,\r\n" +
                                                                  "[LastUpdated] = @lastUpdatedTimestamp,\r\n" +
                                                                  "[LastUpdatedBy] = @userName\r\n" +
                                                              "from [JournalEntries] \r\n" +
                                                              "inner join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "left join ([CubeGroups] inner join [Groups] on [CubeGroups].[GroupID] = [Groups].[GroupID] and \r\n" +
                                                                  " [Groups].[GroupName] = @groupName) on [Cubes].[CubeID] = [CubeGroups].[CubeID],\r\n" +
                                                              "[JournalEntryStatus]\r\n" +
                                                              "where \r\n" +
                                                              "[Cubes].[CubeName] = @cubeName and \r\n" +
                                                              "[JournalEntries].[EntryNumber] = @entryNumber and\r\n" +
                                                              "[JournalEntryStatus].[StatusShortDescription] = @entryStatus;"
                                                              , conn)
                                                                { Transaction = transaction,
                                                                    Parameters = { { "@entryDescription", System.Data.SqlDbType.NVarChar} } };

                // Description goes in as given, without the DBNull conversion applied to the batch
                // id and the group.
                cmd6.Parameters["@entryDescription"].Value = entryToSave.Descriptor.Description;

                cmd6.Parameters.Add("@intercoBatchID", System.Data.SqlDbType.Int);
                // IntercoBatchId is a string on the DTO but the parameter is Int, so SqlClient
                // converts it when the command runs. Null becomes DBNull and clears the column.
                cmd6.Parameters["@intercoBatchID"].Value = ConvertValueForSQLServerNullableField(entryToSave.Descriptor.IntercoBatchId);

                cmd6.Parameters.Add("@lastUpdatedTimestamp", System.Data.SqlDbType.DateTime);
                cmd6.Parameters["@lastUpdatedTimestamp"].Value = ts;

                cmd6.Parameters.Add("@userName", System.Data.SqlDbType.NVarChar);
                cmd6.Parameters["@userName"].Value = userName;

                cmd6.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
                cmd6.Parameters["@cubeName"].Value = cubeName;

                cmd6.Parameters.Add("@groupName", System.Data.SqlDbType.NVarChar);
                // A null Group becomes DBNull, so the group join matches nothing and GroupID is
                // set to NULL. A group not linked to this cube gives NULL too.
                cmd6.Parameters["@groupName"].Value = ConvertValueForSQLServerNullableField(entryToSave.Descriptor.Group);

                cmd6.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                cmd6.Parameters["@entryNumber"].Value = entryToSave.Descriptor.EntryNumber;

                cmd6.Parameters.Add("@entryStatus", System.Data.SqlDbType.NVarChar);
                // The enum member name is matched against StatusShortDescription. GetEntries
                // parses the same text back into the enum when reading.
                cmd6.Parameters["@entryStatus"].Value = entryToSave.Descriptor.Status.ToString();

                // Counts the rows the update touched. It is added to the insert's count below, and
                // the total decides whether the save goes on.
                int numRecs1 = cmd6.ExecuteNonQuery();

                // Inserts the header only when the entry number is not yet used in this cube. The
                // NOT IN subquery counts entries of any status, including the status that
                // DeleteEntry sets. The group is looked up through the left-joined GrpLookup
                // derived table, so an unknown group gives a null GroupID.
                SqlCommand cmd = new SqlCommand("insert into [JournalEntries]\r\n" +
                                                          "([EntryNumber], [CubeID], [StatusID], [Description], [GroupID], \r\n" +
                                                          "[IntercompanyBatchID], [LastUpdated], [LastUpdatedBy])\r\n" +
                                                          "select \r\n" +
                                                          "@entryNumber, [Cubes].[CubeID], [JournalEntryStatus].[StatusID], \r\n" +
                                                          "@entryDescription, GrpLookup.[GroupID], @intercoBatchID, \r\n" +
                                                          "@lastUpdatedTimestamp, @userName\r\n" +
                                                          "from [Cubes]\r\n" +
                                                          "left join\r\n" +
                                                             "(select [CubeGroups].[CubeID], [CubeGroups].[GroupID] \r\n" +
                                                              "from [CubeGroups] \r\n" +
	                                                          "inner join [Groups] on [CubeGroups].[GroupID] = [Groups].[GroupID]\r\n" +
	                                                          "inner join [Cubes] on [CubeGroups].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where \r\n" +
	                                                          "[Cubes].[CubeName] = @cubeName and \r\n" +
                                                              "[Groups].[GroupName] = @groupName) GrpLookup on [Cubes].[CubeID] = GrpLookup.[CubeID],\r\n" +
                                                          "[JournalEntryStatus]\r\n" +
                                                          "where \r\n" +
                                                          "[Cubes].[CubeName] = @cubeName and \r\n" +
                                                          "@entryNumber NOT IN \r\n" +
                                                              "(SELECT DISTINCT [EntryNumber] FROM [JournalEntries] \r\n" +
                                                                  "inner join [Cubes] ON [JournalEntries].[CubeID] = [Cubes].[CubeID] \r\n" +
                                                                  "WHERE [Cubes].[CubeName] = @cubeName) and \r\n" +
                                                          "[JournalEntryStatus].[StatusShortDescription] = @entryStatus;"
                                                          , conn)
                {Transaction = transaction,
                    Parameters = { { "@entryNumber", System.Data.SqlDbType.NVarChar} } };

                cmd.Parameters["@entryNumber"].Value = entryToSave.Descriptor.EntryNumber;

                cmd.Parameters.Add("@entryDescription", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@entryDescription"].Value = entryToSave.Descriptor.Description;

                cmd.Parameters.Add("@intercoBatchID", System.Data.SqlDbType.Int);
                cmd.Parameters["@intercoBatchID"].Value = ConvertValueForSQLServerNullableField(entryToSave.Descriptor.IntercoBatchId);

                cmd.Parameters.Add("@lastUpdatedTimestamp", System.Data.SqlDbType.DateTime);
                cmd.Parameters["@lastUpdatedTimestamp"].Value = ts;

                cmd.Parameters.Add("@userName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@userName"].Value = userName;

                cmd.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@cubeName"].Value = cubeName;

                cmd.Parameters.Add("@groupName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@groupName"].Value = ConvertValueForSQLServerNullableField(entryToSave.Descriptor.Group);

                cmd.Parameters.Add("@entryStatus", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@entryStatus"].Value = entryToSave.Descriptor.Status.ToString();

                // This is 0 whenever the update above matched a row, because the NOT IN guard then
                // finds the entry number in the same cube.
                int numRecs2 = cmd.ExecuteNonQuery();

                // Exactly one header row must have been written, either by the update or by the
                // insert. A total of 0 means the cube or status text did not resolve. Only then
                // are the child rows replaced. Example: an existing entry gives 1 + 0 = 1 and a
                // new one gives 0 + 1 = 1.
                if ((numRecs1 + numRecs2) == 1)
                {
                    // Current implementation is to delete all entry lines, element lines and header elements and re-enter them

                    SqlCommand cmd2 = new SqlCommand("delete [JournalEntryLineElements] \r\n" +
                                                          "from [JournalEntryLineElements] \r\n" +
                                                          "inner join [JournalEntries] on [JournalEntryLineElements].[EntryID] = [JournalEntries].[EntryID]\r\n" +
                                                          "inner join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                          "where\r\n" +
                                                          "[Cubes].[CubeName] = @cubeName and \r\n" +
                                                          "[JournalEntries].[EntryNumber] = @entryNumber;"
                                                          , conn)
                    {Transaction = transaction,
                        Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                    cmd2.Parameters["@cubeName"].Value = cubeName;

                    cmd2.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                    cmd2.Parameters["@entryNumber"].Value = entryToSave.Descriptor.EntryNumber;

                    // Line elements are deleted before the lines they belong to, and header
                    // elements are deleted separately. All three deletes match on cube name plus
                    // entry number, the same key the re-inserts use.
                    cmd2.ExecuteNonQuery();

                    // Lines are removed after their elements. Neither delete touches
                    // JournalEntries, so the header row written above stays in place.
                    SqlCommand cmd3 = new SqlCommand("delete [JournalEntryLines] \r\n" +
                                                          "from [JournalEntryLines] \r\n" +
                                                          "inner join [JournalEntries] on [JournalEntryLines].[EntryID] = [JournalEntries].[EntryID]\r\n" +
                                                          "inner join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                          "where\r\n" +
                                                          "[Cubes].[CubeName] = @cubeName and \r\n" +
                                                          "[JournalEntries].[EntryNumber] = @entryNumber;"
                                                          , conn)
                    {Transaction = transaction,
                        Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                    cmd3.Parameters["@cubeName"].Value = cubeName;

                    cmd3.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                    cmd3.Parameters["@entryNumber"].Value = entryToSave.Descriptor.EntryNumber;

                    cmd3.ExecuteNonQuery();

                    SqlCommand cmd4 = new SqlCommand("delete [JournalEntryHeaderElements] \r\n" +
                                                          "from [JournalEntryHeaderElements] \r\n" +
                                                          "inner join [JournalEntries] on [JournalEntryHeaderElements].[EntryID] = [JournalEntries].[EntryID]\r\n" +
                                                          "inner join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                          "where\r\n" +
                                                          "[Cubes].[CubeName] = @cubeName and \r\n" +
                                                          "[JournalEntries].[EntryNumber] = @entryNumber;"
                                                          , conn)
                    {Transaction = transaction,
                        Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                    cmd4.Parameters["@cubeName"].Value = cubeName;

                    cmd4.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                    cmd4.Parameters["@entryNumber"].Value = entryToSave.Descriptor.EntryNumber;

                    // All three deletes match on cube name and entry number, so running them on a
                    // brand-new entry removes nothing.
                    cmd4.ExecuteNonQuery();

                    // One insert per HeaderSelections pair. A dimension can appear only once as a
                    // dictionary key, so each dimension gets at most one header element row.
                    foreach (var dc in entryToSave.HeaderSelections)
                    {
                        PutEntryHeaderElement(ref transaction, dc.Key, dc.Value, cubeName, entryToSave.Descriptor.EntryNumber);
                    }

                    // The list index i becomes the stored LineNumber, so lines are always
                    // renumbered 0..Count-1 on every save. Example: a three-line entry is stored
                    // with LineNumber values 0, 1 and 2.
                    for (int i = 0; i < entryToSave.Lines.Count; i++)
                    {
                        JournalEntryLineDto jeAccount = entryToSave.Lines[i];

                        // The transaction is passed by ref, but the helpers shown only read it.
                        // The variable here still holds the same transaction when Commit runs.
                        PutEntryLine(ref transaction, i, jeAccount, cubeName, entryToSave.Descriptor.EntryNumber);
                    }

                    // The commit covers the archive copies, the header write, the deletes and all
                    // re-inserts together.
                    transaction.Commit();
                }
                else
                {
                    // The rollback happens here, before the throw. That is why the
                    // JournalUpdateFailedException catch below rethrows without rolling back
                    // again.
                    transaction.Rollback();

                    _logger.LogError("Unable to update entry in the database: " + entryToSave.Descriptor.EntryNumber);
                    throw new JournalUpdateFailedException(entryToSave.Descriptor.EntryNumber);
                }
            }
            catch (JournalArchiveFailedException)
            {
                // The helper has already logged and wrapped the cause. This block only undoes the
                // transaction before rethrowing the helper's exception.
                transaction.Rollback();
                throw;
            }
            catch (JournalAddHeaderElementFailedException)
            {
                // Handled like an archive failure: roll back, then rethrow the helper's exception
                // type unchanged.
                transaction.Rollback();
                throw;
            }
            catch (JournalAddLineFailedException)
            {
                // The failing line index is carried by the helper's exception. Rolling back here
                // also discards the lines inserted before it.
                transaction.Rollback();
                throw;
            }
            catch (JournalUpdateFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Reached by errors from the statements run directly in this method. This includes
                // the conversion of a non-numeric IntercoBatchId when a command executes.
                transaction.Rollback();
                _logger.LogError(ex, "Error encountered while trying to update entry in the database: " + entryToSave.Descriptor.EntryNumber);
                // The cause becomes the inner exception, and the entry number travels with it.
                throw new JournalUpdateFailedException(ex, entryToSave.Descriptor.EntryNumber);
            }
        }

        /// <summary>
        /// Copies the entry header, lines, header elements and line elements into the audit tables
        /// while they still hold their pre-save values. Every insert runs on the caller's
        /// transaction, so a rollback in PutEntry also discards these copies. When the entry does
        /// not exist yet, each insert copies zero rows and no error is raised. Any failure is
        /// rethrown as JournalArchiveFailedException, and PutEntry rolls back on that type.
        /// </summary>
        private void PutEntry_ArchiveCurrent(ref SqlTransaction activeTransaction, string entryNumber, string cubeName)
        {
            try
            {
                // Copies the header columns except EntryNumber and CubeID. The audit row refers
                // back to the entry through EntryID.
                SqlCommand cmd1 = new SqlCommand("insert into [JournalEntries_Audit]\r\n" +
                                                              "([EntryID], [StatusID], [Description], [GroupID], \r\n" +
                                                                    "[IntercompanyBatchID], [LastUpdated], [LastUpdatedBy])\r\n" +
                                                              "select [EntryID], [StatusID], [Description], [GroupID], \r\n" +
                                                                    "[IntercompanyBatchID], [LastUpdated], [LastUpdatedBy]\r\n" +
                                                              "from [JournalEntries] \r\n" +
                                                              "inner join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and [JournalEntries].[EntryNumber] = @entryNumber"
                                                              , activeTransaction.Connection)
                {Transaction = activeTransaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                cmd1.Parameters["@cubeName"].Value = cubeName;

                cmd1.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                cmd1.Parameters["@entryNumber"].Value = entryNumber;

                // Counts are only logged. Zero rows and several rows are both accepted without an
                // error.
                int numRecs1 = cmd1.ExecuteNonQuery();

                _logger.LogDebug($"Finished JE Header Insert Query: {numRecs1} records inserted.");

                // Each audit line takes LastUpdated and LastUpdatedBy from the header. The stamp
                // shows the time and user of the previous save, not of this one.
                SqlCommand cmd2 = new SqlCommand("insert into [JournalEntryLines_Audit]\r\n" +
                                                              "([EntryID], [LineNumber], [PreValue], [Credit], [Debit], \r\n" +
                                                                    "[PostValue], [Comment], [LastUpdated], [LastUpdatedBy])\r\n" +
                                                              "select JE.[EntryID], JEL.[LineNumber], JEL.[PreValue], \r\n" +
                                                                    "JEL.[Credit], JEL.[Debit], JEL.[PostValue],  \r\n" +
                                                                    "JEL.[Comment], JE.[LastUpdated], JE.[LastUpdatedBy]\r\n" +
                                                              "from [JournalEntries] JE\r\n" +
                                                              "inner join [JournalEntryLines] JEL on JE.[EntryID] = JEL.[EntryID]\r\n" +
                                                              "inner join [Cubes] on JE.[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and JE.[EntryNumber] = @entryNumber"
                                                              , activeTransaction.Connection)
                {Transaction = activeTransaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                cmd2.Parameters["@cubeName"].Value = cubeName;

                cmd2.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                cmd2.Parameters["@entryNumber"].Value = entryNumber;

                int numRecs2 = cmd2.ExecuteNonQuery();

                _logger.LogDebug($"Finished JE Archive Lines Insert Query: {numRecs2} records inserted.");

                // Joins Cubes with a left join where the other statements use an inner join. The
                // WHERE on CubeName drops rows with no matching cube, so the rows selected are the
                // same.
                SqlCommand cmd3 = new SqlCommand("insert into [JournalEntryHeaderElements_Audit]\r\n" +
                                                              "([EntryID], [DimensionID], [ElementName], [LastUpdated], \r\n" +
                                                                    "[LastUpdatedBy])\r\n" +
                                                              "select JE.[EntryID], JEH.[DimensionID], JEH.[ElementName], \r\n" +
                                                                    "JE.[LastUpdated], JE.[LastUpdatedBy]\r\n" +
                                                              "from [JournalEntries] JE\r\n" +
                                                              "inner join [JournalEntryHeaderElements] JEH on JE.[EntryID] = JEH.[EntryID]\r\n" +
                                                              "left join [Cubes] on JE.[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and JE.[EntryNumber] = @entryNumber"
                                                              , activeTransaction.Connection)
                {Transaction = activeTransaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                cmd3.Parameters["@cubeName"].Value = cubeName;

                cmd3.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                cmd3.Parameters["@entryNumber"].Value = entryNumber;

                int numRecs3 = cmd3.ExecuteNonQuery();

                _logger.LogDebug($"Finished JE Archive Header Elements Insert Query: {numRecs3} records inserted.");

                // LineNumber and DimensionID are copied so that each archived element can be tied
                // back to its archived line.
                SqlCommand cmd4 = new SqlCommand("insert into [JournalEntryLineElements_Audit]\r\n" +
                                                              "([EntryID], [LineNumber], [DimensionID], [ElementName], \r\n" +
                                                                    "[LastUpdated], [LastUpdatedBy])\r\n" +
                                                              "select JE.[EntryID], JEL.[LineNumber], JEL.[DimensionID], \r\n" +
                                                                    "JEL.[ElementName], JE.[LastUpdated], JE.[LastUpdatedBy]\r\n" +
                                                              "from [JournalEntries] JE\r\n" +
                                                              "inner join [JournalEntryLineElements] JEL on JE.[EntryID] = JEL.[EntryID]\r\n" +
                                                              "inner join [Cubes] on JE.[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and JE.[EntryNumber] = @entryNumber"
                                                              , activeTransaction.Connection)
                {Transaction = activeTransaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                cmd4.Parameters["@cubeName"].Value = cubeName;

                cmd4.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                cmd4.Parameters["@entryNumber"].Value = entryNumber;

                int numRecs4 = cmd4.ExecuteNonQuery();

                _logger.LogDebug($"Finished JE Archive Line Elements Insert Query: {numRecs4} records inserted.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Archive operation failed for entry: '" + entryNumber + "'.");
                throw new JournalArchiveFailedException(ex, entryNumber);
            }
        }

        /// <summary>
        /// Inserts one header element on the caller's transaction. EntryID and DimensionID are
        /// resolved by cube name, entry number and dimension name. If the dimension name is
        /// unknown, the select returns no row and nothing is inserted, with no error. Insert
        /// failures surface as JournalAddHeaderElementFailedException.
        /// </summary>
        private void PutEntryHeaderElement(ref SqlTransaction activeTransaction, string dimensionName, string elementName, string cubeName, string entryNumber)
        {
            try
            {
                // Dimensions is cross-joined and filtered to one name to supply DimensionID. An
                // entry number that does not exist in the cube inserts nothing as well.
                SqlCommand cmd = new SqlCommand("insert into [JournalEntryHeaderElements]\r\n" +
                                                          "([EntryID], [DimensionID], [ElementName])\r\n" +
                                                          "select JE.[EntryID], [Dimensions].[DimensionID], @elementName\r\n" +
                                                          "from [JournalEntries] JE\r\n" +
                                                          "inner join [Cubes] on JE.[CubeID] = [Cubes].[CubeID],\r\n" +
                                                          "[Dimensions]\r\n" +
                                                          "where \r\n" +
                                                                "[Cubes].[CubeName] = @cubeName and \r\n" +
                                                                "JE.[EntryNumber] = @entryNumber and \r\n" +
                                                                "[Dimensions].[DimensionName] = @dimensionName"

                                                          , activeTransaction.Connection)
                {Transaction = activeTransaction,
                    Parameters = { { "@dimensionName", System.Data.SqlDbType.NVarChar} } };
                cmd.Parameters["@dimensionName"].Value = dimensionName;

                cmd.Parameters.Add("@elementName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@elementName"].Value = elementName;

                cmd.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@cubeName"].Value = cubeName;

                cmd.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@entryNumber"].Value = entryNumber;

                // numRecs1 is only logged. A count of zero is not treated as a failure.
                int numRecs1 = cmd.ExecuteNonQuery();

                _logger.LogDebug($"Finished JE Header Elements Insert Query: {numRecs1} records inserted.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Entry header element insert operation failed for entry: '" + entryNumber + "'.");
                throw new JournalAddHeaderElementFailedException(ex, entryNumber);
            }
        }

        /// <summary>
        /// Inserts one line and then one row per line selection, all under the same EntryID and
        /// LineNumber. LineNumber is sent as SmallInt, so the index must fit in a smallint. An
        /// unknown dimension name in LineSelections inserts nothing for that pair.
        /// </summary>
        private void PutEntryLine(ref SqlTransaction activeTransaction, int lineNumber, JournalEntryLineDto lineToStore, string cubeName, string entryNumber)
        {
            try
            {
                // The line row is inserted before its elements. The element inserts below reuse
                // the same EntryID and LineNumber key.
                SqlCommand cmd1 = new SqlCommand("insert into [JournalEntryLines]\r\n" +
                                                              "([EntryID], [LineNumber], [PreValue], [Credit], [Debit], \r\n" +
                                                                    "[PostValue], [Comment])\r\n" +
                                                              "select JE.[EntryID], @lineNumber, @preValue, \r\n" +
                                                                    "@creditValue, @debitValue, @postValue,  \r\n" +
                                                                    "@comment\r\n" +
                                                              "from [JournalEntries] JE\r\n" +
                                                              "join [Cubes] on JE.[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and JE.[EntryNumber] = @entryNumber"
                                                              , activeTransaction.Connection)
                {Transaction = activeTransaction,
                    Parameters = { { "@lineNumber", System.Data.SqlDbType.SmallInt } } };

                cmd1.Parameters["@lineNumber"].Value = lineNumber;

                cmd1.Parameters.Add("@preValue", System.Data.SqlDbType.Float);
                // The amounts are sent as Float, SQL Server's double-precision type. GetEntries
                // reads them back with double casts.
                cmd1.Parameters["@preValue"].Value = lineToStore.PreAdjAmount;

                cmd1.Parameters.Add("@creditValue", System.Data.SqlDbType.Float);
                // @creditValue and @debitValue follow the column list order, which puts Credit
                // before Debit.
                cmd1.Parameters["@creditValue"].Value = lineToStore.CreditAmount;

                cmd1.Parameters.Add("@debitValue", System.Data.SqlDbType.Float);
                cmd1.Parameters["@debitValue"].Value = lineToStore.DebitAmount;

                cmd1.Parameters.Add("@postValue", System.Data.SqlDbType.Float);
                cmd1.Parameters["@postValue"].Value = lineToStore.PostAdjAmount;

                // Comment is the only line field that goes through the DBNull conversion before it
                // is bound.
                cmd1.Parameters.Add("@comment", System.Data.SqlDbType.NVarChar);
                // A null comment is stored as DBNull. GetEntries turns it back into null when
                // reading.
                cmd1.Parameters["@comment"].Value = ConvertValueForSQLServerNullableField(lineToStore.Comment);

                cmd1.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
                cmd1.Parameters["@cubeName"].Value = cubeName;

                cmd1.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                cmd1.Parameters["@entryNumber"].Value = entryNumber;


                int numRecs1 = cmd1.ExecuteNonQuery();

                _logger.LogDebug($"Finished JE Lines Insert Query: {numRecs1} record(s) inserted.");

                // One insert per selection. The dictionary's enumeration order affects only the
                // order of the inserts.
                foreach (KeyValuePair<string, string> pair in lineToStore.LineSelections)
                {
                    SqlCommand cmd2 = new SqlCommand("insert into [JournalEntryLineElements]\r\n" +
                                                              "([EntryID], [LineNumber], [DimensionID], [ElementName])\r\n" +
                                                              "select JE.[EntryID], @lineNumber, [Dimensions].[DimensionID], \r\n" +
                                                                    "@elementName\r\n" +
                                                              "from [JournalEntries] JE\r\n" +
                                                              "join [Cubes] on JE.[CubeID] = [Cubes].[CubeID],\r\n" +
                                                              "[Dimensions]\r\n" +
                                                              "where \r\n" +
                                                                    "[Cubes].[CubeName] = @cubeName and \r\n" +
                                                                    "JE.[EntryNumber] = @entryNumber and \r\n" +
                                                                    "[Dimensions].[DimensionName] = @dimensionName"

                                                              , activeTransaction.Connection)
                    {Transaction = activeTransaction,
                        Parameters = { { "@lineNumber", System.Data.SqlDbType.SmallInt } } };


                    cmd2.Parameters["@lineNumber"].Value = lineNumber;
                    cmd2.Parameters.Add("@dimensionName", System.Data.SqlDbType.NVarChar);
                    cmd2.Parameters["@dimensionName"].Value = pair.Key;

                    cmd2.Parameters.Add("@elementName", System.Data.SqlDbType.NVarChar);
                    cmd2.Parameters["@elementName"].Value = pair.Value;

                    cmd2.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
                    cmd2.Parameters["@cubeName"].Value = cubeName;

                    cmd2.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                    cmd2.Parameters["@entryNumber"].Value = entryNumber;

                    int numRecs2 = cmd2.ExecuteNonQuery();

                    _logger.LogDebug($"Finished JE Line Elements Insert Query: {numRecs2} record(s) inserted.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Entry line and line element insert operation failed for entry & line: '{entryNumber}':{lineNumber}.");
                // The line index is carried in the exception, so the caller can tell which line
                // failed.
                throw new JournalAddLineFailedException(ex, entryNumber, lineNumber);
            }
        }

        /// <summary>
        /// Deletion is soft. The current header is copied to JournalEntries_Audit, then StatusID is
        /// set to 4 with the deleting user and time. Lines and elements stay in place.
        /// </summary>
        public void DeleteEntry(string cubeName, string entryNumber, string userName)
        {
            SqlConnection conn = GetSqlConnection();

            var transaction = conn.BeginTransaction();

            try
            {
                // Local time, like the timestamp written by PutEntry.
                DateTime ts = DateTime.Now;

                // Same header archive statement as in PutEntry_ArchiveCurrent. Lines and elements
                // are not archived here because this method does not change them.
                SqlCommand cmd1 = new SqlCommand("insert into [JournalEntries_Audit]\r\n" +
                                                              "([EntryID], [StatusID], [Description], [GroupID], \r\n" +
                                                                    "[IntercompanyBatchID], [LastUpdated], [LastUpdatedBy])\r\n" +
                                                              "select [EntryID], [StatusID], [Description], [GroupID], \r\n" +
                                                                    "[IntercompanyBatchID], [LastUpdated], [LastUpdatedBy]\r\n" +
                                                              "from [JournalEntries] \r\n" +
                                                              "inner join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and [JournalEntries].[EntryNumber] = @entryNumber"
                                                              , conn)
                { Transaction = transaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };
                cmd1.Parameters["@cubeName"].Value = cubeName;

                cmd1.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                cmd1.Parameters["@entryNumber"].Value = entryNumber;

                int numRecs1 = cmd1.ExecuteNonQuery();

                _logger.LogDebug($"Finished JE Archive Insert Query for Deleted Entry '{entryNumber}': {numRecs1} record(s) inserted.");

                // Neither the update nor the archive filters on the current status. Deleting an
                // entry already at status 4 succeeds again and adds another audit row.
                SqlCommand cmd2 = new SqlCommand("update [JournalEntries]\r\n" +
                                                              "set [StatusID] = 4,\r\n" +
                                                                  "[LastUpdated] = @lastUpdatedTimestamp,\r\n" +
                                                                  "[LastUpdatedBy] = @userName\r\n" +
                                                              "from [JournalEntries] \r\n" +
                                                              "inner join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and [JournalEntries].[EntryNumber] = @entryNumber"
                                                              , conn)
                {Transaction = transaction,
                    Parameters = { { "@userName", System.Data.SqlDbType.NVarChar } } };

                cmd2.Parameters["@userName"].Value = userName;

                cmd2.Parameters.Add("@lastUpdatedTimestamp", System.Data.SqlDbType.DateTime);
                cmd2.Parameters["@lastUpdatedTimestamp"].Value = ts;

                cmd2.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
                cmd2.Parameters["@cubeName"].Value = cubeName;

                cmd2.Parameters.Add("@entryNumber", System.Data.SqlDbType.NVarChar);
                cmd2.Parameters["@entryNumber"].Value = entryNumber;

                int numRecs2 = cmd2.ExecuteNonQuery();

                // This message reports numRecs1, the archive count, not numRecs2.
                _logger.LogDebug($"Finished JE Update Query for Deleted Entry '{entryNumber}': {numRecs1} record(s) updated.");

                // Both statements must touch exactly one row. A missing entry gives 0 + 0, and the
                // transaction is rolled back with JournalDeleteFailedException.
                if (numRecs1 == 1 && numRecs2 == 1)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();

                    _logger.LogError("Failed to delete entry: '" + entryNumber + ".");
                    throw new JournalDeleteFailedException(entryNumber);
                }
            }
            catch (JournalDeleteFailedException)
            {
                // Already rolled back and logged in the else branch, so it passes through
                // unchanged.
                throw;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                _logger.LogError(ex, "An error occurred while attempting to delete entry: '" + entryNumber + ".");
                throw new JournalDeleteFailedException(ex, entryNumber);
            }
        }

        /// <summary>
        /// Every returned node starts with Exists and IsValid set to false. These flags are left
        /// for the caller to fill in.
        /// </summary>
        public List<IntercoConsolidationNodeDto> GetIntercompanyConsolidationNodes(string cubeName)
        {
            List<IntercoConsolidationNodeDto> ret = new List<IntercoConsolidationNodeDto>();

            // No ORDER BY clause, so nodes come back in the order SQL Server returns them.
            SqlCommand cmd = new SqlCommand("select [TopMember], [DisplayName] " +
                                              " from [IntercompanyHierarchies] " +
                                              " join [Cubes] on [IntercompanyHierarchies].[CubeID] = [Cubes].[CubeID] " +
                                              " where [CubeName] = @cubeName"
                                              , GetSqlConnection())
            {
                Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar} }
            };

            cmd.Parameters["@cubeName"].Value = cubeName;
            SqlDataReader rdr = cmd.ExecuteReader();


            while (rdr.Read())
            {
                IntercoConsolidationNodeDto node = new IntercoConsolidationNodeDto();
                node.Exists = false;
                // DisplayName and TopMember are cast directly, so a NULL in either column throws
                // InvalidCastException.
                node.FriendlyName = (string)rdr["DisplayName"];
                node.MemberName = (string)rdr["TopMember"];
                node.IsValid = false;

                ret.Add(node);
            }

            rdr.Close();

            return ret;
        }

        /// <summary>
        /// Returns true when the cube already has a hierarchy with this top member.
        /// </summary>
        public bool CheckIntercoConsolidationNodeExists(string cubeName, string consolidationTopMember)
        {
            // Selects two columns, but only whether a row exists is used.
            SqlCommand cmd = new SqlCommand("select [TopMember], [DisplayName] " +
                                              " from [IntercompanyHierarchies] " +
                                              " join [Cubes] on [IntercompanyHierarchies].[CubeID] = [Cubes].[CubeID] " +
                                              " where [CubeName] = @cubeName and [TopMember] = @topMemberName"
                                              , GetSqlConnection())
            {
                Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar} }
            };

            cmd.Parameters["@cubeName"].Value = cubeName;

            cmd.Parameters.Add("@topMemberName", System.Data.SqlDbType.NVarChar);
            cmd.Parameters["@topMemberName"].Value = consolidationTopMember;

            SqlDataReader rdr = cmd.ExecuteReader();

            bool ret = rdr.Read();

            rdr.Close();

            return ret;
        }

        /// <summary>
        /// The delete is committed only when exactly one hierarchy row matched. Otherwise it is
        /// rolled back silently, so an unknown top member is not reported as an error.
        /// </summary>
        public void DeleteIntercoConsolidationNode(string cubeName, string consolidationTopMember)
        {
            SqlConnection conn = GetSqlConnection();

            var transaction = conn.BeginTransaction();

            try
            {
                SqlCommand cmd = new SqlCommand("delete [IntercompanyHierarchies]\r\n" +
                                                              "from [IntercompanyHierarchies]\r\n" +
                                                              "inner join [Cubes] on [IntercompanyHierarchies].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and [IntercompanyHierarchies].[TopMember] = @topMemberName"
                                                              , conn)
                {Transaction = transaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                cmd.Parameters["@cubeName"].Value = cubeName;

                cmd.Parameters.Add("@topMemberName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@topMemberName"].Value = consolidationTopMember;

                // ExecuteNonQuery returns the number of affected rows. Zero means no match, and
                // more than one means the top member appears several times in the cube. Both cases
                // are rolled back.
                if (cmd.ExecuteNonQuery() == 1)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                }
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // The exception is passed to the wrapper but not to this log call, so only the
                // message text is logged here.
                _logger.LogError($"Failed to remove the intercompany consolidation node '{consolidationTopMember}' from cube '{cubeName}'.");

                throw new IntercoConsolidationNodeDeleteFailedException(ex, cubeName, consolidationTopMember);
            }
        }

        /// <summary>
        /// An empty or whitespace original top member means a new node is inserted. Otherwise the
        /// top member is renamed. Either way, the display name is then set on the row found by the
        /// new top member. When the top member is unchanged, only the display name is updated.
        /// </summary>
        public void UpdateIntercoConsolidationNode(string cubeName, string originalConsolidationTopMember, string consolidationTopMember, string consolidationFriendlyName)
        {
            SqlConnection conn = GetSqlConnection();

            var transaction = conn.BeginTransaction();

            try
            {
                // An ordinal comparison. Example: "Total" against "total" counts as a change and
                // takes the rename or insert path.
                if (consolidationTopMember != originalConsolidationTopMember)
                {
                    int numRecs;

                    // Null counts as empty too, so a null original member also leads to an insert.
                    if (string.IsNullOrWhiteSpace(originalConsolidationTopMember))
                    {
                        // The left join with HierarchyID IS NULL lets the insert happen only when
                        // the cube has no hierarchy with this top member yet. A duplicate top
                        // member inserts zero rows.
                        SqlCommand cmd = new SqlCommand("insert into [IntercompanyHierarchies]\r\n" +
                                                                  "([CubeID], [DisplayName], [TopMember])\r\n" +
                                                                  "select [Cubes].[CubeID], @hierarchyDisplayName, @hierarchyTopMember\r\n" +
                                                                  "from [Cubes]\r\n" +
                                                                  "left outer join [IntercompanyHierarchies] on [Cubes].[CubeID] = [IntercompanyHierarchies].[CubeID] and [IntercompanyHierarchies].[TopMember] = @hierarchyTopMember\r\n" +
                                                                  "where [Cubes].[CubeName] = @cubeName and \r\n" +
                                                                  "[IntercompanyHierarchies].[HierarchyID] is null"
                                                                  , conn)
                        {Transaction = transaction,
                            Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                        cmd.Parameters["@cubeName"].Value = cubeName;

                        cmd.Parameters.Add("@hierarchyTopMember", System.Data.SqlDbType.NVarChar);
                        cmd.Parameters["@hierarchyTopMember"].Value = consolidationTopMember;

                        cmd.Parameters.Add("@hierarchyDisplayName", System.Data.SqlDbType.NVarChar);
                        cmd.Parameters["@hierarchyDisplayName"].Value = consolidationFriendlyName;

                        numRecs = cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // Renames every row of this cube that has the old top member. The check
                        // below requires that exactly one row was affected.
                        SqlCommand cmd = new SqlCommand("update [IntercompanyHierarchies]\r\n" +
                                                                  "set [IntercompanyHierarchies].[TopMember] = @newHierarchyTopMemberName\r\n" +
                                                                  "from [IntercompanyHierarchies]\r\n" +
                                                                  "inner join [Cubes] on [IntercompanyHierarchies].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                                  "where [Cubes].[CubeName] = @cubeName and [IntercompanyHierarchies].[TopMember] = @oldHierarchyTopMember"
                                                                  , conn)
                        {Transaction = transaction,
                            Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                        cmd.Parameters["@cubeName"].Value = cubeName;

                        cmd.Parameters.Add("@newHierarchyTopMemberName", System.Data.SqlDbType.NVarChar);
                        cmd.Parameters["@newHierarchyTopMemberName"].Value = consolidationTopMember;

                        cmd.Parameters.Add("@oldHierarchyTopMember", System.Data.SqlDbType.NVarChar);
                        cmd.Parameters["@oldHierarchyTopMember"].Value = originalConsolidationTopMember;

                        numRecs = cmd.ExecuteNonQuery();
                    }

                    // The rename or insert must affect exactly one row. Zero means an unknown
                    // cube, an unknown original member, or a duplicate on insert.
                    if (numRecs != 1)
                    {
                        // The rollback happens here because the matching catch below only
                        // rethrows.
                        transaction.Rollback();

                        _logger.LogError($"Failed to update intercompany consolidation node '{originalConsolidationTopMember}' for cube: '{cubeName}'.");

                        throw new IntercoConsolidationNodeUpdateFailedException(cubeName, originalConsolidationTopMember);
                    }
                }

                // Runs on all three paths. Its row count is not checked, so on the unchanged path
                // an unknown top member updates nothing and the transaction still commits.
                SqlCommand cmd2 = new SqlCommand("update [IntercompanyHierarchies]\r\n" +
                                                              "set [IntercompanyHierarchies].[DisplayName] = @hierarchyFriendlyName\r\n" +
                                                              "from [IntercompanyHierarchies]\r\n" +
                                                              "inner join [Cubes] on [IntercompanyHierarchies].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and [IntercompanyHierarchies].[TopMember] = @hierarchyTopMember"
                                                              , conn)
                {Transaction = transaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                cmd2.Parameters["@cubeName"].Value = cubeName;

                cmd2.Parameters.Add("@hierarchyTopMember", System.Data.SqlDbType.NVarChar);
                cmd2.Parameters["@hierarchyTopMember"].Value = consolidationTopMember;

                cmd2.Parameters.Add("@hierarchyFriendlyName", System.Data.SqlDbType.NVarChar);
                cmd2.Parameters["@hierarchyFriendlyName"].Value = consolidationFriendlyName;

                cmd2.ExecuteNonQuery();

                transaction.Commit();
            }
            catch (IntercoConsolidationNodeUpdateFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                _logger.LogError(ex, $"Failed to update intercompany consolidation node '{originalConsolidationTopMember}' for cube: '{cubeName}'.");

                throw new IntercoConsolidationNodeUpdateFailedException(ex, cubeName, originalConsolidationTopMember);
            }
        }

        /// <summary>
        /// Creates a batch with StatusID 1 and returns its id. The insert joins CubeGroups, Groups
        /// and IntercompanyHierarchies, so it writes a row only when the group is linked to the
        /// cube and the top member exists for that cube. Otherwise it writes nothing and throws
        /// IntercoBatchCreateFailedException.
        /// </summary>
        public int AddIntercompanyBatch(string cubeName, string consolidationTopMember, string groupName, string userName, string description, Dictionary<string, SoltaRoMemberDto> sessionElements)
        {
            SqlConnection conn = GetSqlConnection();

            SqlTransaction transaction = conn.BeginTransaction();

            try
            {
                // Example: if the group is linked to the cube once and the top member names one
                // hierarchy, the join yields one row. Duplicate links or duplicate top members
                // yield several rows and fail the count check below.
                SqlCommand cmd1 = new SqlCommand("insert into [IntercompanyJournalBatches] \r\n" +
                                                               "([StatusID], [HierarchyID], [CubeID], [GroupID], [Description], [LastUpdated], [LastUpdatedBy])\r\n" +
                                                            "select 1, [IntercompanyHierarchies].[HierarchyID], [Cubes].[CubeID], [Groups].[GroupID], @description, @lastUpdated, @lastUpdatedBy\r\n" +
                                                            "from [CubeGroups] \r\n" +
                                                            "join [Cubes] on [CubeGroups].[CubeID] = [Cubes].[CubeID] \r\n" +
                                                            "join [Groups] on [CubeGroups].[GroupID] = [Groups].[GroupID] \r\n" +
                                                            "join [IntercompanyHierarchies] on [Cubes].[CubeID] = [IntercompanyHierarchies].[CubeID] \r\n" +
                                                            "where [Cubes].[CubeName] = @cubeName \r\n" +
                                                                "and [Groups].[GroupName] = @groupName \r\n" +
                                                                "and [IntercompanyHierarchies].[TopMember] = @hierarchyTopMember"
                                                              , conn)
                {Transaction = transaction };

                // These parameters are VarChar, while most other queries use NVarChar for the same
                // kind of names.
                cmd1.Parameters.Add("@cubeName", System.Data.SqlDbType.VarChar);
                cmd1.Parameters["@cubeName"].Value = cubeName;

                cmd1.Parameters.Add("@groupName", System.Data.SqlDbType.VarChar);
                cmd1.Parameters["@groupName"].Value = groupName;

                cmd1.Parameters.Add("@hierarchyTopMember", System.Data.SqlDbType.VarChar);
                cmd1.Parameters["@hierarchyTopMember"].Value = consolidationTopMember;

                cmd1.Parameters.Add("@description", System.Data.SqlDbType.VarChar);
                cmd1.Parameters["@description"].Value = description;

                cmd1.Parameters.Add("@lastUpdatedBy", System.Data.SqlDbType.VarChar);
                cmd1.Parameters["@lastUpdatedBy"].Value = userName;

                cmd1.Parameters.Add("@lastUpdated", System.Data.SqlDbType.DateTime);
                // Local time, like the timestamps written elsewhere in this class.
                cmd1.Parameters["@lastUpdated"].Value = DateTime.Now;

                _logger.LogDebug("Query Executing: " + cmd1.CommandText);

                int numRecs1 = cmd1.ExecuteNonQuery();

                if (numRecs1 == 1)
                {
                    // The batch row is committed before its id is read and before its session
                    // elements are written in a second transaction. A failure in the element step
                    // therefore leaves the batch row without elements.
                    transaction.Commit();

                    // The batch has been created, now retrieve the new batch Id and add the selected intercompany elements

                    SqlCommand cmd = new SqlCommand
                    {
                        Connection = conn,
                        CommandText = "select cast(@@IDENTITY as int) as [NewBatchID]"
                    };

                    // @@IDENTITY returns the last identity value generated in this session, here
                    // by the batch insert. It is cast to int to match the Int batch id parameter.
                    _logger.LogDebug("Query Executing: " + cmd.CommandText);

                    // Stays 0 only if the query returns no row. Otherwise the value from the
                    // single row read below is kept.
                    int newBatchId = 0;

                    SqlDataReader readr = cmd.ExecuteReader();

                    while (readr.Read())
                    {
                        newBatchId = (int)readr["NewBatchID"];
                    }

                    readr.Close();

                    transaction = conn.BeginTransaction();

                    numRecs1 = 0;

                    // Each element maps a dimension name to a member. The member's Name is what
                    // gets stored as ElementName.
                    foreach (KeyValuePair<string, SoltaRoMemberDto> elem in sessionElements)
                    {
                        // Inserts nothing for an unknown dimension name. The number of element
                        // rows written does not decide whether the transaction commits.
                        cmd1 = new SqlCommand
                        {
                            Connection = conn,
                            Transaction = transaction,
                            CommandText = "insert into [IntercompanyJournalBatchSessionElements] \r\n" +
                                                    "([IntercompanyBatchID], [DimensionID], [ElementName])\r\n" +
                                                    "select @batchId, [Dimensions].[DimensionID], @elementName \r\n" +
                                                    "from [Dimensions]\r\n" +
                                                    "where [Dimensions].[DimensionName] = @dimensionName"
                        };

                        cmd1.Parameters.Add("@batchId", System.Data.SqlDbType.Int);
                        cmd1.Parameters["@batchId"].Value = newBatchId;

                        cmd1.Parameters.Add("@elementName", System.Data.SqlDbType.VarChar);
                        cmd1.Parameters["@elementName"].Value = elem.Value.Name;

                        cmd1.Parameters.Add("@dimensionName", System.Data.SqlDbType.VarChar);
                        cmd1.Parameters["@dimensionName"].Value = elem.Key;

                        _logger.LogDebug("Query Executing: " + cmd1.CommandText);

                        // The running total is kept in numRecs1, which was reset to 0 before the
                        // loop.
                        numRecs1 += cmd1.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    return newBatchId;
                }
                else
                {
                    transaction.Rollback();

                    IntercoBatchCreateFailedException batchCreateFailedException = new IntercoBatchCreateFailedException(cubeName,
                        consolidationTopMember);

                    _logger.LogError(batchCreateFailedException.Message);

                    // Thrown inside the try after the rollback. The first catch below rethrows it
                    // unchanged.
                    throw batchCreateFailedException;
                }
            }
            catch (IntercoBatchCreateFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                transaction.Rollback();

                // Logged without the exception object. The cause is kept as the inner exception of
                // the wrapper.
                var batchCreateFailedException = new IntercoBatchCreateFailedException(ex, cubeName, consolidationTopMember);
                _logger.LogError(batchCreateFailedException.Message);

                throw batchCreateFailedException;
            }
        }

        /// <summary>
        /// Finds batches of one cube and hierarchy whose status is not 4 and whose session elements
        /// include every given dimension and member pair. Each pair adds a SELECT with numbered
        /// parameters, and INTERSECT keeps only the batch ids found by every SELECT. An empty
        /// dictionary leaves the command text empty, and the resulting execution error comes back
        /// as ArgumentException.
        /// </summary>
        public List<int> GetIntercoBatchIDsFromSessionElements(string cubeName, string consolidationTopMember, Dictionary<string, SoltaRoMemberDto> sessionElements)
        {
            var conn = GetSqlConnection();

            try
            {
                SqlCommand cmd = new SqlCommand { Connection = conn };

                string query = "";

                int n = 0;

                foreach (KeyValuePair<string, SoltaRoMemberDto> elem in sessionElements)
                {
                    // Example: two elements produce @dim0 and @elem0, then @dim1 and @elem1. The
                    // values are bound as parameters and only these names appear in the SQL text.
                    string dimPar = $"@dim{n}";
                    string elemPar = $"@elem{n}";

                    cmd.Parameters.Add(dimPar, System.Data.SqlDbType.VarChar);
                    cmd.Parameters[dimPar].Value = elem.Key;

                    cmd.Parameters.Add(elemPar, System.Data.SqlDbType.VarChar);
                    cmd.Parameters[elemPar].Value = elem.Value.Name;

                    if (n > 0)
                    {
                        // INTERSECT also removes duplicates, so each batch id appears at most once
                        // in the result.
                        query += " intersect ";
                    }

                    query += " select [IntercompanyJournalBatchSessionElements].[IntercompanyBatchID] " +
                               " from [IntercompanyJournalBatchSessionElements] " +
                               " join [IntercompanyJournalBatches] on [IntercompanyJournalBatchSessionElements].[IntercompanyBatchID] = [IntercompanyJournalBatches].[IntercompanyBatchID] " +
                               " join [Cubes] on [IntercompanyJournalBatches].[CubeID] = [Cubes].[CubeID] " +
                               " join [IntercompanyHierarchies] on [IntercompanyJournalBatches].[HierarchyID] = [IntercompanyHierarchies].[HierarchyID] " +
                               " join [Dimensions] on [IntercompanyJournalBatchSessionElements].[DimensionID] = [Dimensions].[DimensionID] " +
                               " where [IntercompanyJournalBatches].[StatusID] <> 4 " +
                               " and [Dimensions].[DimensionName] = " + dimPar +
                               " and [IntercompanyJournalBatchSessionElements].[ElementName] = " + elemPar +
                               " and [Cubes].[CubeName] = @cubeName " +
                               " and [IntercompanyHierarchies].[TopMember] = @hierarchyName ";

                    // This logs cmd.CommandText before it is assigned, so it writes an empty
                    // string on each pass.
                    _logger.LogDebug("Query Executing: " + cmd.CommandText);

                    n++;
                }

                // The text is assigned once, after the whole chain of SELECT statements has been
                // built.
                cmd.CommandText = query;

                // @cubeName and @hierarchyName are shared by every SELECT in the chain, so they
                // are added once after the loop.
                cmd.Parameters.Add("@cubeName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@cubeName"].Value = cubeName;

                cmd.Parameters.Add("@hierarchyName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@hierarchyName"].Value = consolidationTopMember;

                _logger.LogDebug("Query Executing: " + cmd.CommandText);

                List<int> ret = new List<int>();

                SqlDataReader rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    ret.Add((int)rdr["IntercompanyBatchID"]);
                }

                rdr.Close();

                return ret;
            }
            catch (Exception ex)
            {
                string err = $"Failed to retrieve intercompany batches for cube '{cubeName}' and consolidation '{consolidationTopMember}' using the specified search criteria.";
                _logger.LogError(ex, err);

                // Every failure, including connection and SQL errors, becomes ArgumentException
                // with the cause kept as inner exception.
                throw new ArgumentException(err, ex);
            }
        }

        /// <summary>
        /// Soft-deletes each batch by setting StatusID 4 in its own transaction. Journal entries
        /// keep their reference to the batch id. An id that matches no row is rolled back and
        /// skipped without an error. Batches committed before a failure stay deleted.
        /// </summary>
        public void DeleteIntercompanyBatches(List<int> intercoBatchIDs)
        {
            // Declared outside the loop so that the catch can reach the transaction of the batch
            // that was in progress.
            SqlTransaction transaction = null;

            var conn = GetSqlConnection();

            try
            {
                // This is a soft delete currently, we need to preserve the reference in the journal entry metadata
                foreach (int batchId in intercoBatchIDs)
                {
                    // One transaction per id. Example: for ids 5, 6 and 7 where 6 fails, 5 stays
                    // marked deleted and 7 is never attempted.
                    transaction = conn.BeginTransaction();

                    SqlCommand cmd = new SqlCommand("update [IntercompanyJournalBatches]\r\n" +
                                                                 "set [IntercompanyJournalBatches].[StatusID] = 4 \r\n" +
                                                                 "where [IntercompanyJournalBatches].[IntercompanyBatchID] = @batchId"
                                                              , conn)
                    {Transaction = transaction };

                    cmd.Parameters.Add("@batchId", System.Data.SqlDbType.Int);
                    cmd.Parameters["@batchId"].Value = batchId;

                    _logger.LogDebug("Query Executing: " + cmd.CommandText);

                    // The current status is not checked, so an already deleted batch still affects
                    // one row and the transaction commits.
                    if (cmd.ExecuteNonQuery() == 1)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.Rollback();
                    }
                }
            }
            catch (Exception ex)
            {
                // The transaction may be null if the connection failed before the first batch, or
                // it may already be finished for the batch that failed.
                transaction?.Rollback();
                // All requested ids are logged, joined with ", ", not only the id that failed.
                _logger.LogError(ex, "Delete of interco batches failed: '" + string.Join<int>(", ", intercoBatchIDs) + "'");
                throw new IntercoBatchDeleteFailedException(ex);
            }
        }

        /// <summary>
        /// Group names are returned in ascending CubeGroups DisplayOrder. Groups added by
        /// UpdateOrAddEntryGroup all have order 0, so their relative order is not fixed.
        /// </summary>
        public List<string> GetSoltaRoCubeGroupNames(string cubeName)
        {
            List<string> ret = new List<string>();

            // The inner joins return only groups linked to this cube. A cube with no links gives
            // an empty list.
            SqlCommand cmd = new SqlCommand("select [Groups].[GroupName] \r\n" +
                                              "from [Groups] \r\n" +
                                              "inner join [CubeGroups] on [Groups].[GroupID] = [CubeGroups].[GroupID] \r\n" +
                                              "inner join [Cubes] on [CubeGroups].[CubeID] = [Cubes].[CubeID]\r\n" +
                                              "where [Cubes].[CubeName] = @cubeName\r\n" +
                                              "order by [CubeGroups].[DisplayOrder] asc"
                                              , GetSqlConnection())
            {
                Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar} }
            };
            cmd.Parameters["@cubeName"].Value = cubeName;

            SqlDataReader rdr = cmd.ExecuteReader();

            while (rdr.Read())
            {
                ret.Add((string)rdr["GroupName"]);
            }

            rdr.Close();

            // Written after every call, including when the list is empty.
            _logger.LogDebug("Successfully retrieved group names for cube '" + cubeName + "' from the database.");

            return ret;
        }

        /// <summary>
        /// Runs three steps in one transaction. It creates the group if no group has that name,
        /// links it to the cube if not already linked, and then sets the link's DisplayOrder to 0.
        /// Repeating the call leaves one group and one link.
        /// </summary>
        public void UpdateOrAddEntryGroup(string cubeName, string groupName)
        {
            SqlConnection conn = GetSqlConnection();

            var transaction = conn.BeginTransaction();

            try
            {
                // The INSERT with a SELECT and no FROM adds one row only when no group of any cube
                // has this name. Group rows are shared across cubes and linked to each cube
                // through CubeGroups.
                SqlCommand cmd = new SqlCommand("insert into [Groups]\r\n" +
                                                              "([GroupName], [Status])\r\n" +
                                                              "select @groupName, null\r\n" +
                                                              "where @groupName not in (select distinct [GroupName] from [Groups])"
                                                              , conn)
                {Transaction = transaction,
                    Parameters = { { "@groupName", System.Data.SqlDbType.NVarChar } } };

                cmd.Parameters["@groupName"].Value = groupName;

                int numRecs1 = cmd.ExecuteNonQuery();

                _logger.LogDebug($"Finished Groups Table Insert Query: {numRecs1} records inserted.");

                // Cubes is cross-joined with Groups and filtered by the two names. The NOT IN
                // subquery skips the insert when this pair is already linked.
                SqlCommand cmd3 = new SqlCommand("insert into [CubeGroups]\r\n" +
                                                              "([CubeID], [GroupID], [DisplayOrder], [Status])\r\n" +
                                                              "select [Cubes].[CubeID], [Groups].[GroupID], @displayOrder, null\r\n" +
                                                              "from [Cubes], [Groups]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and [Groups].[GroupName] = @groupName and \r\n" +
                                                              "[Groups].[GroupID] not in \r\n" +
                                                                "(select [CubeGroups].[GroupID] from [CubeGroups] \r\n" +
                                                                "inner join [Cubes] on [CubeGroups].[CubeID] = [Cubes].[CubeID] \r\n" +
                                                                "inner join [Groups] on [CubeGroups].[GroupID] = [Groups].[GroupID]\r\n" +
                                                                "where [Cubes].[CubeName] = @cubeName and [Groups].[GroupName] = @groupName)"
                                                              , conn)
                {Transaction = transaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                cmd3.Parameters["@cubeName"].Value = cubeName;

                cmd3.Parameters.Add("@groupName", System.Data.SqlDbType.NVarChar);
                cmd3.Parameters["@groupName"].Value = groupName;

                cmd3.Parameters.Add("@displayOrder", System.Data.SqlDbType.TinyInt);
                cmd3.Parameters["@displayOrder"].Value = 0;


                numRecs1 = cmd3.ExecuteNonQuery();

                _logger.LogDebug($"Finished CubeGroups Table Insert Query: {numRecs1} records inserted.");


                // Runs even when the link was just created with order 0, so in every case this
                // pair ends with DisplayOrder 0.
                SqlCommand cmd6 = new SqlCommand("update [CubeGroups]\r\n" +
                                                              "SET [DisplayOrder] = @displayOrder\r\n" +
                                                              "from [CubeGroups]\r\n" +
                                                              "inner join [Cubes] on [CubeGroups].[CubeID] = [Cubes].[CubeID] \r\n" +
                                                              "inner join [Groups] on [CubeGroups].[GroupID] = [Groups].[GroupID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and [Groups].[GroupName] = @groupName"
                                                              , conn)
                {Transaction = transaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                cmd6.Parameters["@cubeName"].Value = cubeName;

                cmd6.Parameters.Add("@groupName", System.Data.SqlDbType.NVarChar);
                cmd6.Parameters["@groupName"].Value = groupName;

                cmd6.Parameters.Add("@displayOrder", System.Data.SqlDbType.TinyInt);
                cmd6.Parameters["@displayOrder"].Value = 0;

                numRecs1 = cmd6.ExecuteNonQuery();

                _logger.LogDebug($"Finished CubeGroups Table Update Query: {numRecs1} records inserted.");

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                _logger.LogError(ex, $"Error encountered while trying to update entry group '{groupName}' for cube '{cubeName}' in the database.");
                throw new GroupUpdateFailedException(ex, cubeName, groupName);
            }
        }

        /// <summary>
        /// Removes only the link between the cube and the group. The Groups row remains. The delete
        /// commits only when exactly one link matched, and otherwise throws
        /// GroupDeleteFailedException.
        /// </summary>
        public void DeleteEntryGroup(string cubeName, string groupName)
        {
            SqlConnection conn = GetSqlConnection();

            var transaction = conn.BeginTransaction();

            try
            {
                SqlCommand cmd1 = new SqlCommand("delete [CubeGroups]\r\n" +
                                                              "from [CubeGroups]\r\n" +
                                                              "inner join [Cubes] on [CubeGroups].[CubeID] = [Cubes].[CubeID]\r\n" +
                                                              "inner join [Groups] on [CubeGroups].[GroupID] = [Groups].[GroupID]\r\n" +
                                                              "where [Cubes].[CubeName] = @cubeName and [Groups].[GroupName] = @groupName"
                                                              , conn)
                {Transaction = transaction,
                    Parameters = { { "@cubeName", System.Data.SqlDbType.NVarChar } } };

                cmd1.Parameters["@cubeName"].Value = cubeName;

                cmd1.Parameters.Add("@groupName", System.Data.SqlDbType.NVarChar);
                cmd1.Parameters["@groupName"].Value = groupName;

                // Example: deleting a link that does not exist affects 0 rows, rolls back and
                // throws. DeleteIntercoConsolidationNode rolls back without throwing in the same
                // case.
                if (cmd1.ExecuteNonQuery() == 1)
                {
                    transaction.Commit();

                    _logger.LogDebug($"Successfully deleted group '{groupName}' for cube '{cubeName}' from the database.");
                }
                else
                {
                    transaction.Rollback();

                    _logger.LogError($"Unable to delete entry group '{groupName}' for cube '{cubeName}' from the database.");
                    throw new GroupDeleteFailedException(cubeName, groupName);
                }
            }
            catch (GroupDeleteFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                transaction.Rollback();

                _logger.LogError(ex, $"Error encountered while trying to delete entry group '{groupName}' for cube '{cubeName}' from the database.");
                throw new GroupDeleteFailedException(ex, cubeName, groupName);
            }
        }

        /// <summary>
        /// Throws UserAlreadyExistsException before opening a transaction when the user name is
        /// already present. The insert writes the mapped names as given, and the cube list read
        /// here is not used afterward.
        /// </summary>
        public void AddSoltaRoUser(SoltaRoUserDto newUser)
        {
            // SoltaRoUserExists returns false on any error, so a failed lookup is not reported
            // here and the method goes on.
            if (SoltaRoUserExists(newUser.SoltaRoUserName))
            {
                _logger.LogError($"Cannot add new user because a user with the same name already exists: '" + newUser.SoltaRoUserName + "'.");
                throw new UserAlreadyExistsException(newUser.SoltaRoUserName);
            }

            List<string> cubeNames = GetAllSoltaRoCubeNames();

            // The command below takes its connection from transaction.Connection, which is the
            // shared connection.
            var transaction = GetSqlConnection().BeginTransaction();

            try
            {
                SqlCommand cmd = new SqlCommand()
                {
                    Connection = transaction.Connection,
                    Transaction = transaction,
                    CommandText = "insert into [Users] ([UserName], [UserDisplayName], [MappedOLAPUserName], [MappedRelationalUserName], [IsAdministrator], [IsActive]) \r\n" +
                                "values (@userName, @userDisplayName, @mappedOLAPName, @mappedRelationalName, @isAdministrator, @isActive)",

                    Parameters = { { "@userName", System.Data.SqlDbType.NVarChar} }
                };
                cmd.Parameters["@userName"].Value = newUser.SoltaRoUserName;

                cmd.Parameters.Add("@userDisplayName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@userDisplayName"].Value = newUser.DisplayName;

                cmd.Parameters.Add("@mappedOLAPName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@mappedOLAPName"].Value = newUser.OLAPUserName;

                cmd.Parameters.Add("@mappedRelationalName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@mappedRelationalName"].Value = newUser.RelationalUserName;

                cmd.Parameters.Add("@isAdministrator", System.Data.SqlDbType.Bit);
                // Both flags are sent as Bit.
                cmd.Parameters["@isAdministrator"].Value = newUser.IsSoltaRoAdministrator;

                cmd.Parameters.Add("@isActive", System.Data.SqlDbType.Bit);
                cmd.Parameters["@isActive"].Value = newUser.IsActive;

                cmd.ExecuteNonQuery();

                _logger.LogDebug($"Finished adding new SoltaRo user: '" + newUser.SoltaRoUserName + "'");

                transaction.Commit();
            }
            catch (ArgumentException)
            {
                // ArgumentException passes through unchanged, and no rollback runs on this path.
                // UserAlreadyExistsException is thrown before the try, so it never reaches this
                // block.
                throw;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                _logger.LogError(ex, "Error encountered while trying to add new user '" + newUser.SoltaRoUserName + "' to the database.");
                throw new UserUpdateFailedException(ex, newUser.SoltaRoUserName);
            }

            return;
        }

        /// <summary>
        /// Any error during the lookup, including a connection failure, is reported as false
        /// instead of being thrown.
        /// </summary>
        public bool SoltaRoUserExists(string userId)
        {
            try
            {
                var conn = GetSqlConnection();

                // Only whether a row exists is used. The other selected columns are not read.
                SqlCommand cmd = new SqlCommand("select [UserName], [UserDisplayName], [MappedRelationalUserName], [MappedOLAPUserName], [IsAdministrator], [IsActive] " +
                                                  " from [Users] where [UserName] = @userId"
                                              , conn)
                {
                    Parameters = { { "@userId", System.Data.SqlDbType.NVarChar} }
                };
                cmd.Parameters["@userId"].Value = userId;


                SqlDataReader rdr = cmd.ExecuteReader();

                bool ret = rdr.Read();

                rdr.Close();

                return ret;
            }
            catch
            {
                // Example: when the server cannot be reached this returns false, so GetSoltaRoUser
                // then throws its "does not exist" ArgumentException.
                return false;
            }
        }

        /// <summary>
        /// The existence check and the read are separate queries. The read repeats the check with
        /// its own ArgumentException.
        /// </summary>
        public SoltaRoUserDto GetSoltaRoUser(string userId)
        {
            if (!SoltaRoUserExists(userId))
            {
                _logger.LogError($"Cannot retrieve user because the user does not exist: '" + userId + "'.");
                throw new ArgumentException("The specified user does not exist: '" + userId + "'.");
            }

            var conn = GetSqlConnection();

            SoltaRoUserDto soltaRoUser = new SoltaRoUserDto();

            // The same query as in SoltaRoUserExists, run again to read the column values.
            SqlCommand cmd = new SqlCommand("select [UserName], [UserDisplayName], [MappedRelationalUserName], [MappedOLAPUserName], [IsAdministrator], [IsActive] " +
                                              " from [Users] where [UserName] = @userId"
                                              , conn)
            {
                Parameters = { { "@userId", System.Data.SqlDbType.NVarChar} }
            };
            cmd.Parameters["@userId"].Value = userId;

            SqlDataReader rdr = cmd.ExecuteReader();

            if (rdr.Read())
            {
                soltaRoUser.SoltaRoUserName = (string)rdr["UserName"];
                // OLAPUserName is set from UserName here and then overwritten from
                // MappedOLAPUserName below, so the mapped value is the one returned.
                soltaRoUser.OLAPUserName = (string)rdr["UserName"];
                // This helper maps null to DBNull and leaves a DBNull from the reader unchanged,
                // so a NULL display name makes the string cast throw.
                soltaRoUser.DisplayName = (string)ConvertSQLServerNullValueToNull(rdr["UserDisplayName"]);
                // ConvertSQLServerNullValueToNull turns DBNull into null, so a NULL mapped name
                // comes back as null.
                soltaRoUser.RelationalUserName = (string)ConvertSQLServerNullValueToNull(rdr["MappedRelationalUserName"]);
                soltaRoUser.OLAPUserName = (string)ConvertSQLServerNullValueToNull(rdr["MappedOLAPUserName"]);
                // IsAdministrator and IsActive must be non-NULL bit columns for these bool casts
                // to succeed.
                soltaRoUser.IsSoltaRoAdministrator = (bool)rdr["IsAdministrator"];
                soltaRoUser.IsActive = (bool)rdr["IsActive"];
            }
            else
            {
                _logger.LogError($"Query to return the specified user failed to return any data: '" + userId + "'.");
                // Reached only when the row disappears between the existence check and this read.
                throw new ArgumentException("The specified user does not exist: '" + userId + "'.");
            }

            rdr.Close();

            return soltaRoUser;
        }

        /// <summary>
        /// Reading the user first makes an unknown user fail with ArgumentException before any
        /// update. Null mapped names are written as DBNull. The ArgumentException catch lets that
        /// type pass without wrapping.
        /// </summary>
        public void UpdateSoltaRoUser(SoltaRoUserDto existingUser)
        {
            SoltaRoUserDto soltaRoUser = GetSoltaRoUser(existingUser.SoltaRoUserName);

            List<string> cubeNames = GetAllSoltaRoCubeNames();

            _logger.LogDebug($"Updating user: " + soltaRoUser.SoltaRoUserName + ".");

            var transaction = GetSqlConnection().BeginTransaction();

            try
            {
                SqlCommand cmd = new SqlCommand()
                {
                    Connection = transaction.Connection,
                    Transaction = transaction,
                    CommandText = "update [Users] SET [UserDisplayName] = @userDisplayName, [MappedRelationalUserName] = @mappedRelationalName, \r\n" +
                            "[MappedOLAPUserName] = @mappedOLAPName, [IsAdministrator] = @isAdministrator, [IsActive] = @isActive \r\n" +
                          "where [UserName] = @userName",

                    Parameters = { { "@userName", System.Data.SqlDbType.NVarChar} }
                };


                // The WHERE clause uses the caller's user name, the same one that GetSoltaRoUser
                // has just confirmed.
                cmd.Parameters["@userName"].Value = existingUser.SoltaRoUserName;

                cmd.Parameters.Add("@userDisplayName", System.Data.SqlDbType.NVarChar);
                // DisplayName is written as given, without the DBNull conversion applied to the
                // mapped names.
                cmd.Parameters["@userDisplayName"].Value = existingUser.DisplayName;

                cmd.Parameters.Add("@mappedRelationalName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@mappedRelationalName"].Value = ConvertValueForSQLServerNullableField(existingUser.RelationalUserName);

                cmd.Parameters.Add("@mappedOLAPName", System.Data.SqlDbType.NVarChar);
                cmd.Parameters["@mappedOLAPName"].Value = ConvertValueForSQLServerNullableField(existingUser.OLAPUserName);

                cmd.Parameters.Add("@isAdministrator", System.Data.SqlDbType.Bit);
                cmd.Parameters["@isAdministrator"].Value = existingUser.IsSoltaRoAdministrator;

                cmd.Parameters.Add("@isActive", System.Data.SqlDbType.Bit);
                cmd.Parameters["@isActive"].Value = existingUser.IsActive;


                // The number of affected rows is not checked before the commit.
                cmd.ExecuteNonQuery();

                transaction.Commit();
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                _logger.LogError(ex, "Error encountered while trying to update user '" + existingUser.SoltaRoUserName + "' in the database.");
                throw new UserUpdateFailedException(ex, existingUser.SoltaRoUserName);
            }
        }

        /// <summary>
        /// A NULL value in the mapped user name columns is returned as null.
        /// </summary>
        public List<SoltaRoUserDto> GetAllSoltaRoUsers()
        {
            var users = new List<SoltaRoUserDto>();

            var conn = GetSqlConnection();

            // No ORDER BY clause, so users come back in the order SQL Server returns them.
            SqlCommand cmd = new SqlCommand("select [UserName], [UserDisplayName], [MappedOLAPUserName], [MappedRelationalUserName], [IsAdministrator], [IsActive] " +
                                            " from [Users]", conn);

            SqlDataReader rdr = cmd.ExecuteReader();

            while (rdr.Read())
            {
                // UserName and the two bit columns are cast directly. Only the name and display
                // columns go through the null conversion.
                SoltaRoUserDto soltaRoUser = new SoltaRoUserDto
                {
                    SoltaRoUserName = (string)rdr["UserName"],
                    DisplayName = (string)ConvertSQLServerNullValueToNull(rdr["UserDisplayName"]),
                    OLAPUserName = (string)ConvertSQLServerNullValueToNull(rdr["MappedOLAPUserName"]),
                    RelationalUserName = (string)ConvertSQLServerNullValueToNull(rdr["MappedRelationalUserName"]),
                    IsSoltaRoAdministrator = (bool)rdr["IsAdministrator"],
                    IsActive = (bool)rdr["IsActive"]
                };

                users.Add(soltaRoUser);
            }

            rdr.Close();

            return users;
        }

        /// <summary>
        /// Reports false instead of throwing when no SQL Server connection can be obtained.
        /// </summary>
        public bool Connected
        {
            get
            {
                try
                {
                    // Triggers the first call to the relational service if no connection has been
                    // cached yet.
                    var connection = GetSqlConnection();

                    // Reports the state of the cached connection. A connection that was handed
                    // over closed reads as false.
                    return connection.State == ConnectionState.Open;
                }
                catch
                {
                    return false;
                }
            }
        }

        #endregion

        /// <summary>
        /// The first connection from the relational service is cached for the lifetime of this
        /// wrapper and shared by every method. Only SqlConnection is accepted, and any other type
        /// throws SQLServerConnectionFailedException. The connection is not opened here, so it is
        /// expected to arrive open.
        /// </summary>
        private SqlConnection GetSqlConnection()
        {
            // Once a connection is cached it is returned as is, whatever its current state.
            if (_connection == null)
            {
                // The service returns an object. The pattern match below accepts it only when it
                // is a SqlConnection.
                object connection = _rdbService.GetConnection();

                if (connection is SqlConnection rdsSQLConn)
                {
                    _connection = rdsSQLConn;
                }
                else
                {
                    // A null from the service also ends here. The interpolated type then prints as
                    // an empty string.
                    _logger.LogError($"Only SQL Server connections are supported. Connection type was '{connection?.GetType()}'");
                    throw new SQLServerConnectionFailedException();
                }
            }

            return _connection;
        }

        #region Utility

        /// <summary>
        /// Maps a C# null to DBNull.Value for parameters. Any other value is passed through
        /// unchanged.
        /// </summary>
        private object ConvertValueForSQLServerNullableField(object o)
        {
            if (o == null)
            {
                return System.DBNull.Value;
            }
            else
            {
                return o;
            }
        }

        /// <summary>
        /// Maps DBNull.Value read from a reader to null. Any other value is passed through
        /// unchanged.
        /// </summary>
        private object ConvertSQLServerNullValueToNull(object o)
        {
            // Compares by reference with the DBNull singleton. DBNull.Value is the only DBNull
            // instance, so every database NULL read from a reader is caught here.
            if (o == System.DBNull.Value)
            {
                return null;
            }
            else
            {
                return o;
            }
        }

        #endregion
    }
}
