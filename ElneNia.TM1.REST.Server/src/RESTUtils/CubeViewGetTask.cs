/*
 * Turns the JSON body of a fetched cube view into an IView with its name and the subsets on its
 * column, row and title axes. ParseResponse does the work once, records any exception in
 * ResponseParseException instead of throwing, and then marks parsing complete. Repeat calls do
 * nothing until ClearResponseParsedCache resets the flag and the value.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Client;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class CubeViewGetTask: RESTGetTaskBase, IResponseParseable<IView>, IHasResponseParseException
    {
        public IView ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            // Parsing runs only when the task validates and has not already been parsed.
            if (this.ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    dynamic responseObject = JObject.Parse(ResponseContent);

                    if (responseObject == null)
                    {
                        this.ParsedResponseValue = null;
                        return;
                    }

                    IView view = new View();

                    if (responseObject.Name != null)
                    {
                        view.Name = responseObject.Name;
                    }

                    // nameof gives the JSON keys "Columns", "Rows" and "Titles", so the keys read
                    // match the property names.
                    string[] axes = new string[]
                    {
                        nameof(view.Columns),
                        nameof(view.Rows),
                        nameof(view.Titles)
                    };

                    foreach(string axis in axes) 
                    {
                        // A missing or empty axis array is skipped, so that axis keeps no
                        // components.
                        if ((responseObject[axis] != null) && responseObject[axis].HasValues)
                        {
                            // Each entry becomes one component in order, so a Columns array of two
                            // subsets adds two components to view.Columns.
                            foreach (dynamic subset in responseObject[axis])
                            {
                                if (axis == nameof(view.Columns))
                                {
                                    SetAxis(view.Columns, subset);
                                }

                                if (axis == nameof(view.Rows))
                                {
                                    SetAxis(view.Rows, subset);
                                }

                                if (axis == nameof(view.Titles))
                                {
                                    SetAxis(view.Titles, subset);
                                }
                            }
                        }
                    }

                    this.ParsedResponseValue = view;
                }
                catch (Exception ex)
                {
                    // The error is kept for callers, and ParsedResponseValue stays as it was.
                    this.ResponseParseException = ex;
                }
            }
            else if (!this.ResponseParsingIsComplete)
            {
                // A 404 on a task that did not validate yields an empty View rather than null.
                if (this.ResponseMessage?.StatusCode == HttpStatusCode.NotFound)
                {
                    this.ParsedResponseValue = new View();
                    ClearResponseCache();
                }
            }

            // The task is flagged complete even after a caught exception or when no branch set a
            // value.
            this.ResponseParsingIsComplete = true;
        }

        /// <summary>
        /// If an entry lacks Subset, Hierarchy, Name or Expression, the dynamic access throws and
        /// ParseResponse records the exception.
        /// </summary>
        private static void SetAxis(IViewAxis viewAxis, dynamic subset)
        {
            List<IViewAxisComponent> axisComponents = viewAxis.AxisComponents;
            axisComponents.Add(new ViewAxisComponent()
            {
                DimensionName = subset.Subset.Hierarchy.Name.Value,
                SubsetName = subset.Subset.Name.Value,
                Expression = subset.Subset.Expression.Value
            });
        }

        public void ClearResponseParsedCache()
        {
            this.ResponseParsingIsComplete = false;
            this.ParsedResponseValue = null;
        }
    }
}
