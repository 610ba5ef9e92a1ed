#pragma warning disable 1591
namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.AspNetCore.Components;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.Components;
using ElneNia.SoltaRo.WebApp.Services.Editing;
    public partial class DataCollectionDistributionView : Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.ComponentSection>(2);
                __builder2.AddComponentParameter(3, "Class", "job-options-editor");
                __builder2.AddComponentParameter(4, "Title", "Distribution Options");
                __builder2.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList>(6);
                    __builder3.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category>(8);
                        __builder4.AddComponentParameter(9, "Title", "General");
                        __builder4.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(11);
                            __builder5.AddComponentParameter(12, "Title", "File Name");
                            __builder5.AddComponentParameter(13, "AdditionalValueClass", "tinymce-container");
                            __builder5.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.OpenComponent<PillEditor>(15);
                                __builder6.AddComponentParameter(16, "SlimMode", 
                                                       true
                                );
                                __builder6.AddComponentParameter(17, "DistributionViewKey", 
                                                                  JobEditItem.PillCacheKey
                                );
                                __builder6.AddComponentParameter(18, "InitialValue", 
                                                             Job.OutputFileName
                                );
                                __builder6.AddComponentParameter(19, "Change", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, 
                                                                     (string data) => { Job.OutputFileName = data; }
                                ));
                                __builder6.CloseComponent();
                            }
                            ));
                            __builder5.CloseComponent();
                            if (_storedConnectionService.HasConnections<Plugin.Adaptive.Datasource.Connections.AdaptiveStoredConnection>())
                            {
                                __builder5.OpenComponent<WorkdayAdaptiveOptionsRow>(20);
                                __builder5.AddComponentParameter(21, "Job", 
                                        Job
                                );
                                __builder5.CloseComponent();
                            }
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(22, "\r\n\r\n            ");
                        __builder4.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category>(23);
                        __builder4.AddComponentParameter(24, "Title", "Contact Mapping");
                        __builder4.AddAttribute(25, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(26);
                            __builder5.AddAttribute(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.CheckboxWithLabel>(28);
                                __builder6.AddComponentParameter(29, "Value", 
                                          ContactMappingMetadata.EnableContactMapping
                                );
                                __builder6.AddComponentParameter(30, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>(this, 
                                                                                                __value => ContactMappingMetadata.EnableContactMapping = __value, ContactMappingMetadata.EnableContactMapping)));
                                __builder6.AddAttribute(31, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.AddContent(32, "Associate Contact with a mapping");
                                }
                                ));
                                __builder6.CloseComponent();
                            }
                            ));
                            __builder5.CloseComponent();
                             if (ContactMappingMetadata.EnableContactMapping)
                            {
                                __builder5.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(33);
                                __builder5.AddComponentParameter(34, "Title", "Contact Mapping");
                                __builder5.AddComponentParameter(35, "AdditionalValueClass", "tinymce-container");
                                __builder5.AddAttribute(36, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                    __Blazor.ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.DataCollectionDistributionView.TypeInference.CreateTelerikDropDownList_0<ContactMappingOption, string>(__builder6, 37, 38, 
                                  ContactMappingOptions
                                    , 39, 
                                                               nameof(ContactMappingOption.Id)
                                    , 40, 
                                                                                                          nameof(ContactMappingOption.Text)
                                    , 41, "200px", 42, 
                                                                 ContactMappingMetadata.ContactMappingField
                                    , 43, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, 
                                                                                                                             __value => ContactMappingMetadata.ContactMappingField = __value, ContactMappingMetadata.ContactMappingField)), 44, (System.Linq.Expressions.Expression<System.Func<string>>)(() => ContactMappingMetadata.ContactMappingField));
                                    __builder6.AddMarkupContent(45, "\r\n                        ");
                                    __builder6.OpenComponent<PillEditor>(46);
                                    __builder6.AddComponentParameter(47, "SlimMode", 
                                                       true
                                    );
                                    __builder6.AddComponentParameter(48, "DistributionViewKey", 
                                                                  JobEditItem.PillCacheKey
                                    );
                                    __builder6.AddComponentParameter(49, "InitialValue", 
                                                             ContactMappingMetadata.ContactMappingValue
                                    );
                                    __builder6.AddComponentParameter(50, "Change", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, 
                                                                     (string data) => { ContactMappingMetadata.ContactMappingValue = data; }
                                    ));
                                    __builder6.CloseComponent();
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(51, "\r\n        <div style=\"height:100px\"></div>");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(52, "\r\n\r\n    ");
                __builder2.OpenComponent<VariablesView>(53);
                __builder2.AddComponentParameter(54, "Job", 
        Job
                );
                __builder2.AddComponentParameter(55, "IsDataCollection", 
                                   false
                );
                __builder2.AddComponentParameter(56, "DistributionViewKey", 
                                                                       JobEditItem.PillCacheKey
                );
                __builder2.AddComponentParameter(57, "PillMode", 
                                                                                                 PillMode
                );
                __builder2.AddComponentParameter(58, "PillModeChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>(this, 
                                                                                                                                                      __value => PillMode = __value, PillMode)));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
       
    [Parameter] public JobModelRw Job { get; set; }
    [Parameter] public JobEditItem JobEditItem { get; set; }
    public JobContactMappingMetadata ContactMappingMetadata { get; set; }
    public bool PillMode { get; set; } = true;
    public List<ContactMappingOption> ContactMappingOptions { get; set; } = new List<ContactMappingOption>();

    protected override void OnInitialized()
    {
        try
        {
            Job.OutputFileType = JobStepOutputFileType.Excel;
            ContactMappingMetadata = Job.GetMetadata<JobContactMappingMetadata>();
            var contactModels = _contactService.GetContacts()
                                               .OrderBy(x => x.Name)
                                               .ToList();
            var contactFields = contactModels.SelectMany(x => x.GetCustomFieldNames()).Distinct().ToList();
            ContactMappingOptions = new List<ContactMappingOption> { new ContactMappingOption("NAME|NAME|Name", "Name") };

            var distributors = PluginFactoryService.GetEnabledPluginDistributionInfos(_distributorRepositoryService);
            foreach (var distributor in distributors)
            {
                foreach (var field in distributor.Fields)
                {
                    ContactMappingOptions.Add(new ContactMappingOption($"DISTRIBUTOR|{distributor.DistributionId}|{field.Id}", field.Display));
                }
            }

            foreach (string contactField in contactFields)
            {
                ContactMappingOptions.Add(new ContactMappingOption($"CUSTOM|CUSTOM|{contactField}", contactField));
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }

        base.OnInitialized();
    }

    [Inject] IContactService _contactService { get; set; }
    [Inject] IDistributorRepositoryService _distributorRepositoryService { get; set; }
    [Inject] IUserNotifyService _notificationService { get; set; }
    [Inject] IDatasourceRepositoryService _storedConnectionService { get; set; }

    public class ContactMappingOption
    {
        public ContactMappingOption(string id, string text)
        {
            Id = id;
            Text = text;
        }

        public string Id { get; set; }
        public string Text { get; set; }
    }
    }
}
#pragma warning restore 1591
