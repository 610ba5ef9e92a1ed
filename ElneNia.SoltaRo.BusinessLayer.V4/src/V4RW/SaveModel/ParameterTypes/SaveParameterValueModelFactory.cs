using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.ParameterTypes
{
    /// <summary>
    /// Turns legacy parameter types and string values into typed value models.
    /// </summary>
    public static class SaveParameterValueModelFactory
    {
        /// <summary>
        /// Instantiates an appropriate ISaveParameterValueModel based on the input
        /// some of the initializations are done in string or other formats and the value isn't just
        /// passed to the constructor verbatim (e.g. AIParameterModel, a special format is used for the value)
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static ISaveParameterValueModel CreateInstance(string name, ParameterType type, string value)
        {
            // A default (unset) type is handled as a list, so legacy parameters without a type
            // become lists.
            if (type == default(ParameterType) || type == ParameterType.List)
            {
                return new SaveListValueModel(value ?? string.Empty);
            }


            if (type == ParameterType.Variable)
            {
                return new SaveVariableValueModel(value);
            }

            if (type == ParameterType.Subset)
            {
                return new SaveSubsetValueModel(value);
            }

            if (type == ParameterType.MDX)
            {
                return new SaveMDXValueModel(value);
            }

            if (type == ParameterType.PADimension)
            {
                return new SavePADimensionValueModel(value);
            }

            // Both AI types share one model, which parses the value together with the parameter
            // name.
            if (type == ParameterType.AIDimension || type == ParameterType.AIAttribute)
            {
                SaveAIValueModel model = new SaveAIValueModel(name, value);

                //Upgrade step - if the model is left default, that means it wasn't present earlier so we're going to
                // assume token and just report
                if(model.DisplayType == default(DisplayTypeEnum) && model.BurstType == default(BurstTypeEnum))
                {
                    return new SaveNoneValueModel();
                }else
                {
                    return model;
                }
                 
            }

            //don't know what this is...
            return new SaveNoneValueModel();
        }
    }
}
