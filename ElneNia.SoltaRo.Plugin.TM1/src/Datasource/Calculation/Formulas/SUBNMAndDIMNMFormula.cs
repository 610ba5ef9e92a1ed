/*
 * Looks up an element of a dimension, by name or by 1-based position in a subset or the whole
 * dimension, and returns its name or an alias value. ParseParameters splits the first argument
 * into server and dimension and reads the PA calc mode flag for that server. That flag decides
 * whether bad arguments throw or only warn. DIMNM calls are reshaped to the SUBNM argument layout
 * by inserting an empty subset. Evaluate checks the dimension, loads the subset unless it is blank
 * or "all", finds the element, and applies an alias when one of Alias type is found.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Factories;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
internal class SUBNMAndDIMNMFormula : TM1FormulaRequest, IHaveServer
{
    public override string FormulaNames => "SUBNM;DIMNM";

    /// <summary>
    /// Stays -1 unless a numeric index is parsed; Evaluate looks up by position only when Index is
    /// above 0.
    /// </summary>
    public int Index { get; private set; } = -1;

    public SUBNMAndDIMNMFormula()
        : base()
    { DefaultValue = string.Empty; }
    public string Dimension { get; set; }
    public string Server { get; set; }
    public string Subset { get; private set; }
    public string ElementName { get; private set; }
    public string Alias { get; private set; }
    public override void Evaluate()
    {
        var tm1Svr = GetServerForFormula();
        // When this flag is on, a failed dimension or subset lookup throws; when it is off, the
        // failure becomes a warning and evaluation stops.
        var isPAModeOn = tm1Svr.StoredConnection.GetMetadataProperty(TM1StoredConnection.PACalcMode, true);

        // Called only to confirm that the dimension exists; the result is discarded.
        try { tm1Svr.GetDimensionByName(Dimension); }
        catch (Exception ex)
        {
            //When PA mode turned on and the client Executes the cube view calculation,
            //a popup is generated with a message of "Dimension {0} not found __filler NRD__"
            if (isPAModeOn)
                ThrowExceptionForCheckMethod(ex);
            else
                AddWarningAndStopEvaluation(ex);

            return;
        }

        ISubset subset;
        // A blank subset or "all" means the whole dimension, so subset stays null and a null
        // subset name is passed to the index lookup.
        if (!string.IsNullOrWhiteSpace(Subset) && !Tm1FormulaUtils.TM1Equals(Subset, "all"))
        {
            try { subset = tm1Svr.GetSubsetInfo(Dimension, Subset, isPAModeOn); }
            catch (Exception ex)
            {
                if (isPAModeOn)
                    ThrowExceptionForCheckMethod(ex);
                else
                    AddWarningAndStopEvaluation(ex);

                return;
            }
        }
        else
            subset = null;

        Element atElement = null;
        var subsetName = subset?.Name;
        // An element name takes priority over an index; with neither, atElement stays null and the
        // final warning is issued.
        if (!string.IsNullOrEmpty(ElementName))
        {
            try { atElement = tm1Svr.GetElementByName(Dimension, ElementName); }
            catch (InvalidElementException ex)
            {
                AddWarningAndStopEvaluation(ex);
                return;
            }
            catch (Exception ex)
            {
                AddWarningAndStopEvaluation(ex);
                return;
            }
        }
        else if (Index > 0)
        {
            // The subset name, or null for the whole dimension, selects the list in which the
            // 1-based Index is counted.
            try { atElement = tm1Svr.GetElementByIndex(Dimension, subsetName, Index, isPAModeOn); }
            catch (InvalidElementException ex)
            {
                AddWarningAndStopEvaluation(ex);
                return;
            }
            catch (Exception ex)
            {
                AddWarningAndStopEvaluation(ex);
                return;
            }
        }

        //Check to see which attribute name to use - Attribute from subset overrides the specified attribute
        var validatedAlias = subset?.SelectedAlias;
        IAttributeDefinition subAttributeDef = null;
        IAttributeDefinition aliasAttributeDef = null;
        string attrName = null;
        // The subset's alias of Alias type is used first, and an Alias argument only after it.
        if (!string.IsNullOrWhiteSpace(validatedAlias) || !string.IsNullOrWhiteSpace(Alias))
        {
            try
            {
                subAttributeDef = string.IsNullOrWhiteSpace(validatedAlias) ? null : tm1Svr.GetElementAttributeDefinitions(Dimension, validatedAlias);
                aliasAttributeDef = string.IsNullOrWhiteSpace(Alias) ? null : tm1Svr.GetElementAttributeDefinitions(Dimension, Alias);

                // If neither definition has Alias type, a warning is added but evaluation goes on
                // and returns the plain element name.
                if (subAttributeDef?.Type == AttributeType.Alias)
                {
                    attrName = subAttributeDef.Name;
                }
                else if (aliasAttributeDef?.Type == AttributeType.Alias)
                {
                    attrName = aliasAttributeDef.Name;
                }
                else
                {
                    AddWarning("The specified alias parameter is invalid: must be an attribute of type Alias.");
                }
            }
            catch (InvalidAttributeException ex)
            {
                AddWarning(ex);
                attrName = null;
            }
        }

        if (atElement != null)
        {
            var name = atElement.Name;
            // The alias is applied only when the element carries a value for it; for example,
            // element 1001 with alias value "Sales" returns "Sales", and otherwise returns "1001".
            if (!string.IsNullOrEmpty(attrName) && atElement.AttributeValues.ContainsKey(attrName))
            {
                name = atElement.AttributeValues[attrName].ToString();
            }
            SetValue(name);
            return;
        }
        AddWarning("Failed to return a valid element.");
    }

    public override void ParseParameters(List<object> parameters)
    {
        const int maxParameterCount = 4;
        const int requiredParameterCount = 3;

        // The first argument is split before any checks, because the PA calc mode lookup below
        // needs the server.
        var serverItem = Tm1FormulaUtils.ParseServerItem(parameters[0]?.ToString());
        Server = serverItem.Server;
        Dimension = serverItem.Item;

        //Run basic Checks
        //Preformance of these checks can be improved by parsing before running plugin subdimension tests.
        CheckForExcelErrorAndThrowException("Server:Dimension", parameters[0]?.ToString());
        // usePlugin sets the strictness of the rest of parsing: true makes the count and
        // missing-argument checks throw, and false makes them warn and stop parsing.
        var usePlugin = PluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>().GetMetadataProperty(Server,
            TM1StoredConnection.PACalcMode, true);

        // The function name picks the mode, since this class serves both SUBNM and DIMNM.
        var dimMode = FunctionName.ToUpperInvariant() == "DIMNM";
        if (dimMode)
        {
            if (parameters.Count > 1) // Shift index value from 2nd parameter to 3rd parameter
            {
                // For example, DIMNM("srv:dim", 3) becomes ["srv:dim", "", 3], and the empty
                // subset later means the whole dimension; with a single argument nothing is
                // inserted.
                parameters.Insert(1, "");
            }

            // Subtracting one compares against the caller's original count, so DIMNM takes two or
            // three arguments while SUBNM takes three or four.
            CheckForTooManyParametersAndThrowException(maxParameterCount - 1, parameters.Count - 1);

            if (usePlugin)
                CheckForTooFewParametersAndThrowException(requiredParameterCount - 1, parameters.Count - 1);
            else
            {
                if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(requiredParameterCount - 1, parameters.Count - 1))
                    return;
            }
        }
        else
        {
            CheckForTooManyParametersAndThrowException(maxParameterCount, parameters.Count);

            if (usePlugin)
                CheckForTooFewParametersAndThrowException(requiredParameterCount, parameters.Count);
            else
            {
                if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(requiredParameterCount, parameters.Count))
                    return;
            }
        }

        if (usePlugin)
        {
            CheckForMissingParamAndThrowException(nameof(Dimension), Dimension);
            CheckForMissingParamAndThrowException(nameof(Server), Server);
        }
        else
        {
            if (CheckForMissingParamAndIssueWarningAndStopEvaluation(nameof(Dimension), Dimension))
                return;
            else if (CheckForMissingParamAndIssueWarningAndStopEvaluation(nameof(Server), Server))
                return;
        }

        Subset = parameters[1]?.ToString(); // Ignore Excel error as it has a dedicated error message.
        CheckForExcelErrorAndThrowException("Subset", Subset);

        // The alias is read only when all four slots are present; otherwise it is empty.
        Alias = (parameters.Count == maxParameterCount) ? parameters[3]?.ToString() : string.Empty;

        if (usePlugin)
            CheckForExcelErrorAndThrowException("Alias", Alias);
        else
        {
            if (CheckForExcelErrorAndIssueWarning("Alias", Alias))
                //Client and 2nd cal process treat this warning scenario differently so the 2nd has to know to re-set the alias to blank
                Alias = string.Empty;
        }

        if (dimMode)
        {
            // For DIMNM, an Excel error in the index always throws, whatever usePlugin is.
            CheckForExcelErrorAndThrowException("Element Index", parameters[2]?.ToString());
            if (CheckForMissingParamAndIssueWarningAndStopEvaluation("Element Index", parameters[2], true))
                return;

            CheckForMissingParamAndThrowException("Element Index", parameters[2]); //no setDefault() style defaults for DIMNM
        }
        else if (usePlugin)
        {
            CheckForExcelErrorAndThrowException("Element or Index", parameters[2]?.ToString());
            CheckForMissingParamAndThrowException("Element or Index", parameters[2]);
        }
        else
        {
            // Without the plugin, SUBNM turns an Excel error or a missing third argument into a
            // warning and stops parsing.
            if (CheckForExcelErrorAndIssueWarningAndStopEvaluation("Element or Index", parameters[2]?.ToString()))
                return;
            else if (CheckForMissingParamAndIssueWarningAndStopEvaluation("Element or Index", parameters[2]))
                return;
        }

        // For example, "2" becomes 2.0 with a warning, while "" or "abc" throws
        // InvalidParametersException; because this runs only for DIMNM, any string reaching the
        // next branch comes from SUBNM.
        if (dimMode && !(parameters[2] is double))
        {
            //Strings might be allowed in the d2k scenario which calls SUBNM_DIMNM() and needs to know that the index was calculated as 0.
            var strValue = parameters[2].ToString();
            if (string.IsNullOrWhiteSpace(strValue) || !double.TryParse(strValue, out _))
                throw new InvalidParametersException("Element Index", strValue);
            else
            {
                AddWarning($"Using a string value for the element index parameter may produce inconsistent results: {strValue}.");
                parameters[2] = double.Parse(strValue);
            }
        }

        // A string third argument is taken as an element name; for DIMNM this cannot happen,
        // because strings were converted above.
        if (parameters[2] is string)
        {
            //If its not a double presume its a string
            ElementName = parameters[2].ToString();
        }
        else
        {
            if (!CheckForInvalidIndexParamAndIssueWarningAndStopEvaluation("Element Index", parameters[2]))
                Index = Convert.ToInt32(parameters[2]);
        }
    }
}
