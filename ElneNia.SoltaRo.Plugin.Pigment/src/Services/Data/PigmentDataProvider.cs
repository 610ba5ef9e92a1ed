/*
 * Reads and writes pass straight through to the injected API, while the table form adds a parsing
 * step on top. LoadDataAsTupleTable fetches data for the query, deserializes the fixed view text
 * from GetSomeTextResult, and builds a DataResult from both. It then calls Parse before returning,
 * because DataResult's Headers are only set by Parse. After construction the provider keeps only
 * the API and the logger, both read-only, so calls share no mutable state. None of the methods
 * forwards its cancellation token, so a cancelled token does not stop a call already under way.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data
{
    /// <summary>
    /// Fetches data through the API; the table form joins it with a view description to build
    /// labelled lines.
    /// </summary>
    public class PigmentDataProvider : IPigmentDataProvider
    {
        /// <summary>
        /// Every public method that touches data goes through this API: LoadData and
        /// LoadDataAsTupleTable read from it, and SaveData writes to it.
        /// </summary>
        private readonly IPigmentAPI _api;
        private readonly ILogger _logger;
        /// <summary>
        /// An implementation of IPigmentDataProvider
        /// </summary>
        public PigmentDataProvider(IPigmentAPI api, ILogger logger)
        {
            // The references are stored as given, with no null check. A null API therefore fails
            // only later, with a NullReferenceException on the first data call, not here.
            _api = api;
            _logger = logger;
            
        }

        /// <summary>
        /// The cancellation token is accepted but not passed to the API call.
        /// </summary>
        public PigmentDataResult LoadData(PigmentQuery query, CancellationToken cancellationToken)
        {
            // The API result goes back to the caller unchanged, with no parsing or logging in
            // between. Unlike LoadDataAsTupleTable, no view is attached and Parse is not run, so
            // callers get the raw columns and projections.
            return _api.GetData(query);
        }

        /// <summary>
        /// The value is typed as object and handed on as is, so any conversion or validation of it
        /// is left to the API.
        /// </summary>
        public void SaveData(PigmentInputTuple input, object value, CancellationToken cancellationToken)
        {
            _api.SaveData(input, value);
        }

        /// <summary>
        /// Each call deserializes the same fixed text again, so every DataResult gets its own new
        /// view object rather than sharing one between calls.
        /// </summary>
        public DataResult LoadDataAsTupleTable(PigmentQuery query, CancellationToken cancellationToken)
        {
            // Data comes from the query, while the view is always read from the fixed JSON text
            // below, not from the query's own view.
            PigmentDataResult dataResult = _api.GetData(query);

            // FirstOrDefault gives null if the array were empty; the fixed text holds exactly one
            // view.
            GetSomeResult view =
                JsonConvert.DeserializeObject<List<GetSomeResult>>(GetSomeTextResult()).FirstOrDefault();

            // DataResult keeps references to both objects, not copies. Parse assigns ModalityIds
            // and layer or reference indices onto the pivot and value columns of dataResult, so
            // the data object returned by the API is changed in place.
            DataResult parsedDataResult = new DataResult(view, dataResult);
            // Exceptions from Parse reach the caller uncaught. These come from a dimension column
            // with a null target, a dimension with no modality list, or an index outside the value
            // columns, and no partial DataResult is returned.
            parsedDataResult.Parse();
            // Parse is called exactly once here. A second call would add every projection to
            // Projections again, because that list is appended to and never cleared.
            return parsedDataResult;

        }
        /// <summary>
        /// Returns a fixed view description as a JSON array of one object; its pages, rows, columns
        /// and values layout is what DataResult receives as the view.
        /// </summary>
        public static string GetSomeTextResult()
        {
            // The verbatim string doubles each quote, so the text reads as a JSON array holding a
            // single view object with pages, rows, columns, values, pivot table settings, sorts
            // and filters. The text is constant, so FirstOrDefault in LoadDataAsTupleTable always
            // finds one element. Any edit must stay valid JSON, or the deserialization there
            // throws before any parsing starts. The method is static and reads no instance state,
            // so it can be called without a provider.
            return @"[
  {
    ""id"": ""8f17f2c5-5d39-4830-bb1a-8cde2e9f2e40"",
    ""ancestorId"": ""8f17f2c5-5d39-4830-bb1a-8cde2e9f2e40"",
    ""organizationId"": ""00000000-0000-0000-0000-000000000001"",
    ""applicationId"": ""00000000-0000-0000-0000-000000000002"",
    ""createdAt"": ""2023-01-11T16:32:24.95+00:00"",
    ""lastUpdatedAt"": ""2023-07-07T13:45:17.996+00:00"",
    ""createdBy"": ""00000000-0000-0000-0000-000000000003"",
    ""lastUpdatedBy"": ""00000000-0000-0000-0000-000000000004"",
    ""friendlyName"": ""Sub Region View"",
    ""description"": ""Copied view"",
    ""underlyingType"": ""Table"",
    ""underlyingId"": ""a2cc8158-4173-46e8-a9e3-179e29496905"",
    ""isDefaultView"": false,
    ""purpose"": ""Configure"",
    ""pages"": [
      {
        ""id"": ""cd56bc1f-231e-4e08-aec9-576900417dc6"",
        ""singleModality"": false,
        ""disableDynamicPages"": false,
        ""adaptivePageDisplayMode"": ""Full"",
        ""aggregators"": {},
        ""kind"": ""Scenario"",
        ""alwaysShowScenarioHeader"": false
      },
      {
        ""id"": ""2c219e75-d1ab-4ec8-9729-190eb56c6549"",
        ""dimensionId"": ""d46b09b2-56e7-4b1f-9717-9059658a9cab"",
        ""singleModality"": false,
        ""disableDynamicPages"": false,
        ""adaptivePageDisplayMode"": ""Full"",
        ""aggregators"": {},
        ""kind"": ""Dimension"",
        ""alwaysShowScenarioHeader"": false,
        ""customDisplayProperty"": ""description""
      },
      {
        ""id"": ""9824b73e-85ab-4745-a7ba-a448f1e16c5a"",
        ""dimensionId"": ""fa52f766-7cca-447a-bbc9-221bcf47e9be"",
        ""singleModality"": false,
        ""disableDynamicPages"": false,
        ""adaptivePageDisplayMode"": ""Full"",
        ""aggregators"": {},
        ""filteredModalityReferences"": [
          {
            ""type"": ""Fixed"",
            ""fixedValue"": ""d3618e92-ea13-40f7-bc76-40080b24a8f4""
          }
        ],
        ""availableModalityReferences"": [],
        ""kind"": ""Dimension"",
        ""alwaysShowScenarioHeader"": false
      },
      {
        ""id"": ""c128218b-d441-4c23-ae26-313dd0280465"",
        ""dimensionId"": ""fbb85d4c-c62e-404a-a05d-75589f92c2f5"",
        ""listPropertyPath"": [
          ""_year""
        ],
        ""singleModality"": false,
        ""disableDynamicPages"": false,
        ""adaptivePageDisplayMode"": ""Full"",
        ""aggregators"": {},
        ""filteredModalityReferences"": [
          {
            ""type"": ""Fixed"",
            ""fixedValue"": ""beb10b64-605f-41ed-b844-a22f903bff1b""
          }
        ],
        ""availableModalityReferences"": [],
        ""kind"": ""Grouping"",
        ""alwaysShowScenarioHeader"": false
      }
    ],
    ""rows"": [
      {
        ""id"": ""4ce7a3aa-52d7-4b6f-9065-10bd02be33c9"",
        ""dimensionId"": ""d5a6e9b0-a45b-4a21-a1c3-0eff950fbd5f"",
        ""listPropertyPath"": [
          ""region""
        ],
        ""singleModality"": false,
        ""disableDynamicPages"": false,
        ""adaptivePageDisplayMode"": ""Full"",
        ""aggregators"": {},
        ""kind"": ""Grouping"",
        ""alwaysShowScenarioHeader"": false
      },
      {
        ""id"": ""e7fced76-a4f3-48a8-856c-aa47a67e87df"",
        ""dimensionId"": ""d5a6e9b0-a45b-4a21-a1c3-0eff950fbd5f"",
        ""listPropertyPath"": [
          ""sub_region""
        ],
        ""singleModality"": false,
        ""disableDynamicPages"": false,
        ""adaptivePageDisplayMode"": ""Full"",
        ""aggregators"": {},
        ""kind"": ""Grouping"",
        ""alwaysShowScenarioHeader"": false
      },
      {
        ""id"": ""791f8f9f-c916-43f0-bd29-71594cffe12f"",
        ""dimensionId"": ""d5a6e9b0-a45b-4a21-a1c3-0eff950fbd5f"",
        ""singleModality"": false,
        ""disableDynamicPages"": false,
        ""adaptivePageDisplayMode"": ""Full"",
        ""aggregators"": {},
        ""availableModalityReferences"": [],
        ""kind"": ""Dimension"",
        ""alwaysShowScenarioHeader"": false
      }
    ],
    ""columns"": [
      {
        ""id"": ""090339f7-8cdd-4443-ab38-13f8243c459f"",
        ""dimensionId"": ""fbb85d4c-c62e-404a-a05d-75589f92c2f5"",
        ""singleModality"": false,
        ""disableDynamicPages"": false,
        ""adaptivePageDisplayMode"": ""Full"",
        ""aggregators"": {},
        ""kind"": ""Dimension"",
        ""alwaysShowScenarioHeader"": false
      },
      {
        ""id"": ""fd3fcd79-b662-4ebe-8d1e-4b5a6d5eb498"",
        ""singleModality"": false,
        ""disableDynamicPages"": false,
        ""adaptivePageDisplayMode"": ""Full"",
        ""aggregators"": {},
        ""kind"": ""Scenario"",
        ""alwaysShowScenarioHeader"": false
      }
    ],
    ""values"": [
      {
        ""id"": ""69306d73-35d3-4fe3-8bdc-67bd0f7bf655"",
        ""type"": ""Metric"",
        ""sourceId"": ""6d76b4ae-aea4-4967-a20a-cc6cbb008389"",
        ""displayed"": true,
        ""showValueAsConfiguration"": {
          ""type"": ""None""
        }
      }
    ],
    ""pivotTableConfig"": {
      ""displayMode"": ""Tree"",
      ""columnBranch"": {
        ""collapsed"": false,
        ""childrenCollapsedByDefault"": false,
        ""pivots"": []
      },
      ""columnTotalsFirst"": false,
      ""rowBranch"": {
        ""collapsed"": false,
        ""childrenCollapsedByDefault"": false,
        ""pivots"": []
      },
      ""rowTotalsFirst"": true,
      ""defaultCellWidth"": 100,
      ""fieldsHeaderWidth"": 100,
      ""cellWidthForPivotField"": {},
      ""formatOverrides"": [
        {
          ""scope"": {
            ""path"": [],
            ""area"": ""Both""
          },
          ""format"": {
            ""styleOptions"": {},
            ""numberFormatOptions"": {
              ""numFractionDigits"": 0,
              ""zeroValue"": ""Dash"",
              ""negativeValue"": ""Parentheses""
            }
          }
        }
      ],
      ""columnWidthByModalityId"": {},
      ""rowWidthByIndex"": [
        275
      ],
      ""noHeaderSquashing"": false,
      ""displayExpandCollapseRowsButton"": false,
      ""displayExpandCollapseColumnsButton"": false,
      ""rowCellHeight"": ""Medium""
    },
    ""sorts"": [],
    ""filters"": {
      ""joinOperator"": ""And"",
      ""filteringOptions"": [],
      ""sparseSettings"": {
        ""showEmptyRows"": false,
        ""showEmptyColumns"": false
      }
    },
    ""metricsPosition"": {
      ""metricsLocation"": ""Pages"",
      ""metricsIndex"": 3
    },
    ""showTotalDetails"": false,
    ""breakdown"": {
      ""definitions"": []
    },
    ""customAggregation"": {
      ""aggregationsByValue"": {}
    },
    ""isPublic"": true
  }
]";
        }
    }
}
