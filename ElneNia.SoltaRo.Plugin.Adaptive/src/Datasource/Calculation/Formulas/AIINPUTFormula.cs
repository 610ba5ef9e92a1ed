/*
 * Implements the AIINPUT sheet formula, which marks a cell whose value is to be uploaded to
 * Adaptive. ParseParameters records the referenced cell's position and current value. A non-empty
 * second argument switches the upload from a standard account to a cube sheet, and any further
 * arguments become tuple parts. Process resolves the tuple that identifies the target, checks the
 * version and returns an AIInputUploadEntry. That entry turns the tuple into a matching header
 * list and value row, plus a GroupKey that is equal for entries sharing version, target kind and
 * header. Failures are recorded on the formula and Process returns null.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas.Types;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas
{
    public class AIINPUTFormula : FormulaRequest
    {
        public override string FormulaNames => "AIINPUT";

        public int InputRow { get; set; }
        public int InputCol { get; set; }
        public List<string> Args { get; set; } = new List<string>();
        public object InputValue { get; set; }
        public string AdaptiveSheetName { get; set; }
        public AIInputDataType UploadType { get; private set; }

        public bool HasTupleInFormula { get; set; }

        public AIINPUTFormula()
        {
            // The constructor flags the formula as an input formula for code that handles input
            // formulas separately.
            this.IsInputFormula = true;

        }

        public override void ParseParameters(List<object> parameters)
        {
            if (parameters.Count < 1)
            {
                throw new Exceptions.TooFewParametersException(1);
            }

            // Only the top-left cell of the reference is used, for position and value alike.
            var cell = this.ParameterObjects[0] as ReferredArea;
            if (cell == null)
            {
                throw new Exception("Input cell is not a cell reference");
            }

            // Standard account is the default, and only a non-empty second argument changes it to
            // a cube upload.
            this.UploadType = AIInputDataType.StandardAccount;
            this.InputRow = cell.StartRow;
            this.InputCol = cell.StartColumn;
            this.InputValue = cell.GetValue(0, 0);

            if (parameters.Count >= 2)
            {
                this.AdaptiveSheetName = parameters[1].ToString();
                if (!string.IsNullOrEmpty(AdaptiveSheetName))
                {
                    this.UploadType = AIInputDataType.CubeAccount;
                }
            }

            // Every parameter from the third onward is kept as text and read by GetVectorFromArgs
            // as a "Dimension|Member" pair.
            if (parameters.Count >= 3)
            {
                //This means a tuple exists in the formula
                this.Args = parameters.Skip(2).Select(x => x.ToString()).ToList();
                this.HasTupleInFormula = true;
            }
        }


        public override void Evaluate()
        {
            return;
        }

        public AIInputUploadEntry Process(AdaptiveMetadata metadata, Dictionary<string, string> tupleMap)
        {
            if (this.IsError)
            {
                return null;
            }

            try
            {
                if (this.UploadType == AIInputDataType.None)
                {
                    throw new Exception($"Missing Upload Type input cell Row {this.InputRow} Col {this.InputCol}");
                }

                // The cell is cleared first, so a later exception's SetError replaces this empty
                // value.
                SetValue(string.Empty);

                var vector = GetTupleVector(metadata, tupleMap);
                var tupleVersionId = vector.GetElement(EntityType.Version).Id;
                var version = metadata.GetElementName(EntityType.Version, -1, tupleVersionId);


                if (this.UploadType == AIInputDataType.CubeAccount)
                {
                    var adaptiveVersion = metadata.GetVersionById(tupleVersionId);
                    // Cube uploads accept only plan or actual versions, and any other version type
                    // becomes this formula's error.
                    if (!(adaptiveVersion.IsPlan || adaptiveVersion.IsActual))
                    {
                        throw new Exception("Can not load data into version type '" + adaptiveVersion.Type + "'");
                    }

                    return new AIInputUploadEntry(metadata, version, this.AdaptiveSheetName, adaptiveVersion.IsPlan, vector, this.InputValue, this);
                }
                else if (this.UploadType == AIInputDataType.StandardAccount)
                {
                    return new AIInputUploadEntry(metadata, version, vector, this.InputValue, this);
                }

            }
            catch (Exception ex)
            {
                this.SetError(ex);
            }

            // Null is returned when an error was already set, when an exception was caught, or
            // when the upload type matched neither branch.
            return null;
        }

        public AIVector GetTupleVector(AdaptiveMetadata metadata, Dictionary<string, string> tupleMap)
        {
            //Tuple parts given in the formula take precedence over the tuple map and the sheet's custom properties
            return GetVectorFromArgs(metadata, Args) ?? GetVector(tupleMap);
        }

        /// <summary>
        /// Returns null only for an empty list, which is the sole case where GetTupleVector falls
        /// back to the map. Parts with no "|", or with more than one, are skipped, so arguments
        /// with none valid give an empty vector instead of a fallback. For example, "Region|West"
        /// becomes the West member of the Region dimension.
        /// </summary>
        public static AIVector GetVectorFromArgs(AdaptiveMetadata metadata, List<string> tupleParts)
        {
            if (tupleParts.Count == 0)
            {
                return null;
            }

            var coordinates = new List<Coordinate>();

            foreach (var part in tupleParts)
            {
                if (!string.IsNullOrEmpty(part) && part.Contains("|"))
                {
                    var memberSplit = part.Split('|');

                    if (memberSplit.Length == 2)
                    {
                        var dimensionName = memberSplit[0];
                        var memberName = memberSplit[1];

                        var dimension = metadata.GetDimension(dimensionName);
                        var member = dimension.GetElementByName(memberName);
                        if (member == null)
                        {
                            // A named member absent from its dimension aborts the whole tuple and
                            // is recorded as the formula's error by Process.
                            throw new Exception($"Missing member '{memberName}' in dimension '{dimensionName}'");
                        }

                        var coordinate = Coordinate.CreateCoordinate(dimension, member);
                        coordinates.Add(coordinate);
                    }
                }
            }

            return new AIVector(coordinates);
        }

        private AIVector GetVector(Dictionary<string, string> tupleMap)
        {
            var vectorKey = string.Empty;
            // For InputRow 4 and InputCol 2 the map key is "R4C2", and the custom property checked
            // next is "AIINPUT_4_2".
            var celllocation = $"R{InputRow}C{InputCol}";
            if (tupleMap != null && tupleMap.ContainsKey(celllocation))
            {
                vectorKey = tupleMap[celllocation];
            }

            // If dict has no data for the cell, get from custom properties
            if (string.IsNullOrEmpty(vectorKey))
            {
                var customPropertyName = $"AIINPUT_{InputRow}_{InputCol}";
                var customProperty = this.Location.Worksheet.CustomProperties[customPropertyName];
                if (customProperty == null)
                {
                    throw new Exception($"Missing tuple for input cell Row {InputRow} Col {InputCol}");
                }

                vectorKey = customProperty.Value;
            }

            // Also rejects a custom property that exists but holds an empty value.
            if (string.IsNullOrEmpty(vectorKey))
            {
                throw new Exception($"Missing tuple for input cell Row {InputRow} Col {InputCol}");
            }

            // The parsed key is validated before it is returned for upload.
            var vector = AIVector.ParseVectorKey(vectorKey);
            vector.CheckValidTuple();
            return vector;
        }
    }

    /// <summary>
    /// Holds one upload row together with its header and the key used to group it with compatible
    /// rows.
    /// </summary>
    public class AIInputUploadEntry
    {
        public string Version { get; set; }
        public AIINPUTFormula AIInputFormula { get; }
        public string SheetName { get; set; }
        public bool IsPlan { get; set; }
        public List<string> Header { get; set; }
        public List<string> Row { get; set; }
        public bool IsStandardAccount { get; set; }

        public string GroupKey { get; }

        public bool HasValue { get; set; }

        public AIInputUploadEntry(AdaptiveMetadata metadata, string version, AIVector vector, object value, AIINPUTFormula aiinputFormula)
        {
            this.AIInputFormula = aiinputFormula;
            this.Version = version;
            // Standard entries include the Split Label column and set HasValue from the value
            // text, whereas the cube constructor leaves HasValue false.
            this.Header = GetHeader(metadata, vector, true);
            this.Row = GetRow(metadata, vector, value, true);
            this.IsStandardAccount = true;
            // For version "Plan A" and one dimension "Region" with period "P1", the key is
            // "STANDARD|Plan A|Account|Level|Split Label|Region|P1".
            this.GroupKey = $"STANDARD|{Version}|{this.Header.ToDelimitedList("|")}";
            HasValue = !string.IsNullOrEmpty(value?.ToString());
        }

        public AIInputUploadEntry(AdaptiveMetadata metadata, string version, string sheetName, bool isPlan, AIVector vector, object value, AIINPUTFormula aiinputFormula)
        {
            this.AIInputFormula = aiinputFormula;
            this.Version = version;
            this.SheetName = sheetName;
            this.IsPlan = isPlan;
            this.Header = GetHeader(metadata, vector, false);
            this.Row = GetRow(metadata, vector, value, false);
            this.IsStandardAccount = false;
            // Cube keys also carry the sheet name and "PLAN" or "BUDGET" from IsPlan, so the same
            // header on another sheet or version kind groups apart.
            this.GroupKey = $"CUBE|{Version}|{SheetName}|{(IsPlan ? "PLAN" : "BUDGET")}|{this.Header.ToDelimitedList("|")}";
        }

        /// <summary>
        /// The header ends with the period name, so the value column is named by its time element.
        /// Dimensions are sorted by DimensionKey, and GetRow must use the same sort or values land
        /// under the wrong dimension.
        /// </summary>
        public static List<string> GetHeader(AdaptiveMetadata metadata, AIVector vector, bool isStandardAccount)
        {
            var result = new List<string>();
            result.Add("Account");
            result.Add("Level");
            if (isStandardAccount)
            {
                result.Add("Split Label");
            }

            foreach (var coordinate in vector.Coordinates.Where(x => x.Type == EntityType.Dimension).OrderBy(x => x.DimensionKey).ToList())
            {
                var dimension = metadata.GetDimension(EntityType.Dimension, coordinate.EntityId);
                var dimensionName = dimension.Name;

                result.Add(dimensionName);
            }

            var timeElement = vector.GetElement(EntityType.Time);
            var timeName = metadata.GetElementName(EntityType.Time, -1, timeElement.Id, 1);

            result.Add(timeName);

            return result;
        }

        /// <summary>
        /// Builds values in the same column order as GetHeader: account, level, a blank split label
        /// for standard accounts, the member names in DimensionKey order, then the value.
        /// </summary>
        public static List<string> GetRow(AdaptiveMetadata metadata, AIVector vector, object value, bool isStandardAccount)
        {
            var result = new List<string>();

            var accountElement = vector.GetElement(EntityType.Account);
            var accountName = metadata.GetElementName(EntityType.Account, -1, accountElement.Id, 1);
            result.Add(accountName);

            var levelElement = vector.GetElement(EntityType.Level);
            var levelName = metadata.GetElementName(EntityType.Level, -1, levelElement.Id, 0);

            result.Add(levelName);

            //If there is a standard account then add a blank split label
            if (isStandardAccount)
            {
                result.Add("");
            }

            foreach (var coordinate in vector.Coordinates.Where(x => x.Type == EntityType.Dimension).OrderBy(x => x.DimensionKey).ToList())
            {
                var element = coordinate.Element as AIElement;
                var elementName = metadata.GetElementName(EntityType.Dimension, -1, element.Id);
                result.Add(elementName);
            }

            // A null value yields a null last cell rather than an empty string.
            result.Add(value?.ToString());

            return result;
        }
    }
}
