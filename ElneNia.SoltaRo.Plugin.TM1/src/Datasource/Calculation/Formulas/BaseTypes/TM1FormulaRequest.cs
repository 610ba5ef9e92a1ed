/*
 * Validation and server-lookup helpers shared by TM1 formula requests. Each Check helper tries one
 * parameter test or connector lookup and, on failure, does one of three things: rethrows, records
 * a warning and stops evaluation, or records a plain warning. The throwException and
 * stopEvaluation flags choose between them. The dimension, element and attribute checks wrap any
 * other failure in their matching Invalid exception, so callers only ever see one exception type
 * per check. GetServerForFormula picks the TM1 provider according to which server interface the
 * concrete request implements.
 */
using System;
using System.Linq;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.API.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Metadata;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

public abstract class TM1FormulaRequest : FormulaRequest
{
    /// <summary>
    /// Matches on sheet name plus the area's top-left cell, so an area starting at B5 on Sheet1
    /// finds only a TM1RPTROW placed in B5 of Sheet1. Returns null when no such formula is
    /// registered.
    /// </summary>
    public TM1RPTROWFormula GetRptRowForArea(ReferredArea area)
    {
        return EvaluatorService.Formulas.GetFormulas<TM1RPTROWFormula>().FirstOrDefault(x =>
            x.Location.SheetName == area.SheetName && x.Location.RowNumber == area.StartRow &&
            x.Location.ColNumber == area.StartColumn);
    }

    protected void CheckForInvalidIndexParamAndThrowException(string name, object value)
    {
        CheckForInvalidIndexParam(name, value, true);
    }

    protected bool CheckForInvalidIndexParamAndIssueWarning(string name, object value)
    {
        return CheckForInvalidIndexParam(name, value, false);
    }
    
    protected bool CheckForInvalidIndexParamAndIssueWarningAndStopEvaluation(string name, object value)
    {
        return CheckForInvalidIndexParam(name, value, false, true);
    }
    
    /// <summary>
    /// Returns true when the value is invalid. Only a double whose Int32 conversion is positive
    /// passes: 3.0 returns false, while 0.0, -2.0 or any string returns true. Convert.ToInt32
    /// rounds to nearest, so 0.4 becomes 0 and fails while 0.6 becomes 1 and passes. A double
    /// outside Int32 range makes Convert.ToInt32 throw OverflowException, which is not caught here.
    /// </summary>
    protected bool CheckForInvalidIndexParam(string name, object value, bool throwException, bool stopEvaluation = false)
    {
        bool isInt = value is double;
        // Non-double values keep index 0, so the exception message reports "0" rather than the
        // original text.
        int index = value is double ? Convert.ToInt32(value) : 0;
        if (!isInt || index <= 0)
        {
            if (throwException)
            {
                ThrowExceptionForCheckMethod(new InvalidParametersException(name, index.ToString()));
            }

            // The warning branches differ only in whether evaluation is halted; both report the
            // value as invalid by returning true.
            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(new InvalidParametersException(name, index.ToString()));
                return true;
            }
            else
            {
                AddWarning(new InvalidParametersException(name, index.ToString()));
            }
            return true;
        }

        return false;
    }

    protected bool CheckDimensionExistsAndIssueWarningAndStopEvaluation(ITM1ProviderRw tm1Connector, string dimensionName)
    {
        return CheckDimensionExists(tm1Connector, dimensionName, false, true);
    }
    
    /// <summary>
    /// Success means only that GetDimensionByName did not throw; the returned dimension is
    /// discarded. Returns true when found, false after recording a warning, and throws only when
    /// throwException is set.
    /// </summary>
    protected bool CheckDimensionExists(ITM1ProviderRw tm1Connector, string dimensionName, bool throwException = false,
        bool stopEvaluation = false)
    {
        try
        {
            tm1Connector.GetDimensionByName(dimensionName);
        }
        catch (InvalidDimensionException ex)
        {
            if (throwException)
            {
                // A bare throw keeps the original stack trace of the connector's
                // InvalidDimensionException.
                throw;
            }

            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(ex);
            }
            else
            {
                AddWarning(ex);
            }

            return false;
        }
        catch (Exception ex)
        {
            // Any other failure is wrapped with the original as inner exception, so warnings and
            // callers always deal with InvalidDimensionException.
            var invalidDimensionException = new InvalidDimensionException(dimensionName, ex);
            
            if (throwException)
            {
                throw invalidDimensionException;
            }

            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(invalidDimensionException);
            }
            else
            {
                AddWarning(invalidDimensionException);
            }
            
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// These wrappers fix the flags to warn-and-stop and pass an empty subset name. Callers must
    /// check the bool before using the out value, which is null on failure.
    /// </summary>
    protected bool CheckElementExistsAndIssueWarningAndStopEvaluation(ITM1ProviderRw tm1Connector, string dimensionName, string elementName, out Element foundElement)
    {
        return CheckElementExists(tm1Connector, dimensionName, "", elementName, out foundElement, false, true);
    }
    
    protected bool CheckElementAttributeExistsAndIssueWarningAndStopEvaluation(ITM1ProviderRw tm1Connector, string dimensionName, string attributeName, out AttributeDefinition foundAttributeDefinition)
    {
        return CheckElementAttributeExists(tm1Connector, dimensionName, attributeName, out foundAttributeDefinition, false, true);
    }
    
    protected bool CheckElementExistsAndIssueWarningAndStopEvaluation(ITM1ProviderRw tm1Connector, string dimensionName, int elementIndex, out Element foundElement)
    {
        return CheckElementExists(tm1Connector, dimensionName, "", elementIndex, out foundElement, false, true);
    }
    
    /// <summary>
    /// Looks an element up by position. On success foundElement comes from the connector; on any
    /// caught failure it is null and false is returned.
    /// </summary>
    protected bool CheckElementExists(ITM1ProviderRw tm1Connector, string dimensionName, string subsetName, int elementIndex, out Element foundElement, bool throwException = false,
        bool stopEvaluation = false)
    {
        try
        {
            // The connection's PACalcMode metadata flag is read on every call and passed through,
            // so index lookup follows the current connection settings.
            bool isPaCalcMode = tm1Connector.StoredConnection.GetMetadataProperty(TM1StoredConnection.PACalcMode, true);
            foundElement = tm1Connector.GetElementByIndex(dimensionName, subsetName, elementIndex, isPaCalcMode);
        }
        catch (InvalidElementException ex)
        {
            if (throwException)
            {
                throw;
            }

            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(ex);
            }
            else
            {
                AddWarning(ex);
            }

            foundElement = null;
            return false;
        }
        catch (Exception ex)
        {
            // The wrapped exception carries the dimension and the numeric index, letting the
            // warning name the position that failed.
            var invalidElementException = new InvalidElementException(dimensionName, elementIndex, ex);
            
            if (throwException)
            {
                throw invalidElementException;
            }

            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(invalidElementException);
            }
            else
            {
                AddWarning(invalidElementException);
            }
            
            foundElement = null;
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Name-based counterpart of the index overload, with the same three-way failure handling. The
    /// lookup is by dimension and element name only.
    /// </summary>
    protected bool CheckElementExists(ITM1ProviderRw tm1Connector, string dimensionName, string subsetName, string elementName, out Element foundElement, bool throwException = false,
        bool stopEvaluation = false)
    {
        try
        {
            foundElement = tm1Connector.GetElementByName(dimensionName, elementName);
        }
        catch (InvalidElementException ex)
        {
            if (throwException)
            {
                throw;
            }

            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(ex);
            }
            else
            {
                AddWarning(ex);
            }

            foundElement = null;
            return false;
        }
        catch (Exception ex)
        {
            // Wraps non-element failures with the element name so the message matches the input
            // the formula was given.
            var invalidElementException = new InvalidElementException(dimensionName, elementName, ex);
            
            if (throwException)
            {
                throw invalidElementException;
            }

            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(invalidElementException);
            }
            else
            {
                AddWarning(invalidElementException);
            }
            
            foundElement = null;
            return false;
        }

        return true;
    }
    
    protected bool CheckElementAttributeExists(ITM1ProviderRw tm1Connector, string dimensionName, string attributeName, out AttributeDefinition foundAttribute, bool throwException = false, bool stopEvaluation = false)
    {
        try
        {
            // The as cast yields null when the connector returns something other than an
            // AttributeDefinition, and the method still returns true in that case.
            foundAttribute =
                tm1Connector.GetElementAttributeDefinitions(dimensionName, attributeName) as AttributeDefinition;
        }
        catch (InvalidAttributeException ex)
        {
            if (throwException)
            {
                throw;
            }

            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(ex);
            }
            else
            {
                AddWarning(ex);
            }

            foundAttribute = null;
            return false;
        }
        catch (Exception ex)
        {
            // Other failures become InvalidAttributeException carrying dimension and attribute
            // names, with the cause kept as inner exception.
            var exception = new InvalidAttributeException(dimensionName, attributeName, ex);

            if (throwException)
            {
                throw exception;
            }
            
            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(exception);
            }
            else
            {
                AddWarning(exception);
            }
         
            foundAttribute = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tries three interfaces in order. IHaveServer needs a server and throws
    /// MissingServerException when none is found. IHaveNotRequiredServer returns the provider
    /// lookup as-is, null included, only when its name is not blank; otherwise it falls through.
    /// IKnowAGuyWithAServer asks for a name with this request and throws if that name resolves to
    /// nothing. Returns null when no interface supplies a usable name.
    /// </summary>
    protected ITM1ProviderRw GetServerForFormula()
    {
        // The service provider is fetched before any interface check, so it is resolved even when
        // null is returned.
        var provider = PluginServiceProviderHost.GetPluginServiceProvider<TM1.Plugin.TM1ServiceProviderRw>();

        if (this is IHaveServer iHaveServer)
        {
            var server = iHaveServer.Server;
            var tm1Server = provider.GetTM1Provider(server);

            if (tm1Server == null)
            {
                throw new MissingServerException(server);
            }
            
            return tm1Server;
        }

        if (this is IHaveNotRequiredServer iHaveNotRequiredServer)
        {
            var server = iHaveNotRequiredServer.Server;
            if (!string.IsNullOrWhiteSpace(server))
            {
                return provider.GetTM1Provider(server);
            }
        }

        if (this is IKnowAGuyWithAServer iKnowAGuyWithAServer)
        {
            // Passes this request so the implementer can derive the server name from the formula
            // itself.
            var servername = iKnowAGuyWithAServer.GetServerName(this);
            if (!string.IsNullOrWhiteSpace(servername))
            {
                var tm1Server = provider.GetTM1Provider(servername);

                if (tm1Server == null)
                {
                    throw new MissingServerException(servername);
                }
            
                return tm1Server;
            }
        }

        return null;
    }
}
