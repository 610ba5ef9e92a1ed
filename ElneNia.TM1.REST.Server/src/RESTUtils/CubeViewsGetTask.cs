using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ElneNia.Toolkit;
using ElneNia.HttpRecorder;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// Gets the definition of a cube view on a TM1 Server.
    /// </summary>
    ///
    internal class CubeViewsGetTask
        : RESTGetTaskBase,
            IResponseParseable<List<IView>>,
            IHasResponseParseException
    {
        public List<IView> ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            // This condition should eventually prevent parsing methods from executing after a parse is successfully executed.
            if (this.ValidateTask() && !this.ResponseParsingIsComplete)
            {
                try
                {
                    dynamic jsonFromResponseString = JObject.Parse(this.ResponseContent);
                    List<IView> views = new List<IView>();

                    // Check that jsonResponseObject isn't null or empty.
                    if (jsonFromResponseString == null || jsonFromResponseString.value == null || jsonFromResponseString.Count <= 0)
                    {
                        // An empty object or one without a "value" array sets the result to null,
                        // which is different from the empty list given for a 404.
                        this.ParsedResponseValue = null;
                        return;
                    }

                    foreach (var value in jsonFromResponseString.value)
                    {
                        IView thisView = new View();

                        // Set name early if available.
                        if (value.Name != null)
                        {
                            thisView.Name = value.Name;
                        }

                        // Attempt to extract details about this view's axes.
                        List<string> axisNames = new List<string>() { "Columns", "Rows", "Titles" };

                        // Axes are read in a fixed order; an axis missing from the view, or one
                        // with no entries, leaves the matching view axis unchanged.
                        foreach (string axisName in axisNames)
                        {
                            dynamic thisAxisObject = value[axisName];

                            // Continue with populating axis only if it is available (i.e. not null).
                            if (thisAxisObject != null)
                            {
                                // Get the hierarchy and subset values if they exist
                                if (thisAxisObject.HasValues)
                                {
                                    foreach (var axisComponent in thisAxisObject)
                                    {
                                        // Each entry is routed by axis name, so the entries of one
                                        // axis keep the order they have in the reply.
                                        if (axisName == "Columns")
                                        {
                                            SetAxis(thisView.Columns, axisComponent);
                                        }
                                        if (axisName == "Rows")
                                        {
                                            SetAxis(thisView.Rows, axisComponent);
                                        }
                                        if (axisName == "Titles")
                                        {
                                            SetAxis(thisView.Titles, axisComponent);
                                        }
                                    }
                                }
                            }
                        }

                        // Add this view to the response.
                        views.Add(thisView);
                    }

                    this.ParsedResponseValue = views;
                }
                catch (Exception thrownException)
                {
                    // The exception is stored rather than rethrown; ParsedResponseValue keeps
                    // whatever it held before this call.
                    this.ResponseParseException = thrownException;
                }
            }
            else if (!this.ResponseParsingIsComplete)
            {
                // If this is not a "OK" response, but failing prematurely due to 404, return an empty List<IView> to the caller.
                if (this.ResponseMessage?.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 means the cube is missing, so the caller gets an empty list rather
                    // than null.
                    this.ParsedResponseValue = new List<IView>();
                    this.ClearResponseCache();
                }
            }

            // Runs on every path, including a caught exception or a non-404 failure, so a second
            // call does nothing until ClearResponseParsedCache resets the flag.
            this.ResponseParsingIsComplete = true; // Set this to true to prevent premature parsing.
        }

        /// <summary>
        /// Adds one component to the given axis from an entry shaped as { Subset: { Name,
        /// Expression, Hierarchy: { Name } } }. A missing Subset or Hierarchy throws, and
        /// ParseResponse records that as its parse exception.
        /// </summary>
        private static void SetAxis(IViewAxis viewAxis, dynamic subset)
        {
            var viewAxisComponents = viewAxis.AxisComponents;

            ViewAxisComponent thisViewAxisComponent = new ViewAxisComponent();

            // The hierarchy name is stored as the dimension name.
            thisViewAxisComponent.DimensionName = subset.Subset.Hierarchy.Name.Value;
            thisViewAxisComponent.SubsetName = subset.Subset.Name.Value;
            thisViewAxisComponent.Expression = subset.Subset.Expression.Value;

            // Add this viewAxisComponent to this axis's list of view axis components.
            viewAxisComponents.Add(thisViewAxisComponent);
        }

        /// <summary>
        /// Resets the state so that the next ParseResponse call parses again.
        /// </summary>
        public void ClearResponseParsedCache()
        {
            this.ResponseParsingIsComplete = false;
            this.ParsedResponseValue = null;
        }
    }
}
