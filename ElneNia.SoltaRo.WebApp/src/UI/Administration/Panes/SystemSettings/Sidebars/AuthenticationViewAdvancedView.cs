/*
 * Renders and saves the advanced authentication settings: a provider drop-down followed by fields
 * for that provider, all built directly with RenderTreeBuilder. OnInitializedAsync loads the
 * current provider type and a settings object for each of the four providers into fields. The
 * input controls write edits straight back into those objects through lambdas, so switching
 * providers in the drop-down keeps every provider's unsaved edits in memory. Which categories
 * appear depends on SelectedAuthType. PerformSave, which nothing in this class calls, validates
 * the settings, asks twice for an admin email and for restart confirmation, then stores the type
 * and the chosen provider's settings and restarts.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Native;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Google;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Microsoft;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.CustomOidc;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.Automation;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.Services.Bootstrap;
using PropertyList = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList;
using Category = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category;
using Row = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars
{
    public class AuthenticationViewAdvancedView : ComponentBase
    {
        [Inject]
        private IAuditService _auditService { get; set; }
        [Inject]
        private IBootstrapperSettingsService _bootstrapperSettingsService { get; set; }
        [Inject]
        private NavigationManager _navigationManager { get; set; }
        [Inject]
        private IAuthenticationRepositoryService _authenticationRepositoryService { get; set; }
        [Inject]
        private IUserNotifyService _notificationService { get; set; }
        /// <summary>
        /// Replaced in OnInitializedAsync by a list built from the enum, so any value the parent
        /// supplies is overwritten on first initialization.
        /// </summary>
        [Parameter]
        public List<AppAuthItem> AuthTypes { get; set; }
        /// <summary>
        /// Bound two-way to the provider drop-down; every render reads it to decide which
        /// categories and rows to emit.
        /// </summary>
        public AuthenticationType SelectedAuthType { get; set; }
        /// <summary>
        /// These four objects are loaded once at initialization and edited in place by the
        /// controls; PerformSave persists only the one matching SelectedAuthType.
        /// </summary>
        NativeAuthenticationSettings _nativeProviderSettings;
        GoogleAuthenticationSettings _googleProviderSettings;
        MicrosoftAuthenticationSettings _microsoftProviderSettings;
        CustomOidcAuthenticationSettings _customOidcProviderSettings;
        /// <summary>
        /// Adapts the custom OIDC scope list to a single newline-separated string for the text
        /// area, e.g. ["openid","profile"] becomes "openid\nprofile" and back; a null value is
        /// stored as an empty list.
        /// </summary>
        public string Scopes
        {
            get => string.Join("\n", _customOidcProviderSettings.Scopes);
            set => _customOidcProviderSettings.Scopes = value?.Split("\n").ToList() ?? new List<string>();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The whole settings body sits in one PropertyList, with the restart warning as static
            // markup after it.
            builder.OpenComponent<PropertyList>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildSettingsCategories);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "<div class=\"idp-title-text\"><i class=\"fa far fa-triangle-exclamation\"></i> Saving changes will require a restart.</div>");
        }

        private void BuildSettingsCategories(RenderTreeBuilder builder)
        {
            // The provider category is always shown; the categories added after it depend on the
            // selected type, and their sequence numbers are spaced by ten because AddCategory also
            // uses sequence+1 and sequence+2.
            AddCategory(builder, 0, "Provider Settings", BuildProviderSettings);

            if (SelectedAuthType == AuthenticationType.Native)
            {
                AddCategory(builder, 10, "Lockout Settings", BuildLockoutSettings);
                AddCategory(builder, 20, "Password Complexity Settings", BuildPasswordSettings);
            }
            else if (SelectedAuthType == AuthenticationType.CustomOidc)
            {
                // Custom OIDC gets its own nested PropertyList holding a single "Oidc" category,
                // rather than a category in the outer list.
                builder.OpenComponent<PropertyList>(30);
                builder.AddAttribute(31, "ChildContent", (RenderFragment)(inner => AddCategory(inner, 0, "Oidc", BuildOidcSettings)));
                builder.CloseComponent();
            }
        }

        private void BuildProviderSettings(RenderTreeBuilder builder)
        {
            // The drop-down lists AuthTypes, using AuthEnum as the value and AuthDisplayName as
            // the text.
            AddRow(builder, 0, "Provider", dropDown =>
            {
                dropDown.OpenComponent<TelerikDropDownList<AppAuthItem, AuthenticationType>>(0);
                dropDown.AddAttribute(1, "Data", AuthTypes);
                dropDown.AddAttribute(2, "ValueField", "AuthEnum");
                dropDown.AddAttribute(3, "TextField", "AuthDisplayName");
                dropDown.AddAttribute(4, "Width", "100%");
                dropDown.AddAttribute(5, "Value", SelectedAuthType);
                // Creating the callback on this component re-renders it after the change, so
                // picking a provider immediately swaps the rows and categories shown below.
                dropDown.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<AuthenticationType>(this, value => SelectedAuthType = value));
                dropDown.AddAttribute(7, "ValueExpression", (Expression<Func<AuthenticationType>>)(() => SelectedAuthType));
                dropDown.CloseComponent();
            });

            // Only Google, Microsoft and custom OIDC get client fields; Native shows just the
            // drop-down here.
            if (IsOidc(SelectedAuthType))
            {
                // When SSL is off, a warning row is shown but the fields are still rendered;
                // PerformSave is what rejects saving in that state.
                if (!_bootstrapperSettingsService.Settings.UseSSL)
                {
                    AddRow(builder, 10, null, error => error.AddMarkupContent(0, "<div class=\"idp-ssl-error\"><i class=\"fa far fa-triangle-exclamation\"></i> HTTPS/SSL must be configured in the Configuration section before enabling Microsoft Entra ID authentication</div>"));
                }

                if (SelectedAuthType == AuthenticationType.Google)
                {
                    // The three providers share one row layout and differ only in the tenant
                    // label, which is marked optional for all but Microsoft.
                    AddClientSettings(builder, 20, _googleProviderSettings, "Tenant Id (Optional)");
                }
                else if (SelectedAuthType == AuthenticationType.Microsoft)
                {
                    AddClientSettings(builder, 30, _microsoftProviderSettings, "Tenant Id");
                }
                else if (SelectedAuthType == AuthenticationType.CustomOidc)
                {
                    AddClientSettings(builder, 40, _customOidcProviderSettings, "Tenant Id (Optional)");
                }
            }
        }

        /// <summary>
        /// Adds the client id, secret and tenant rows bound to the given settings object, so
        /// whichever provider object is passed is edited in place.
        /// </summary>
        private void AddClientSettings(RenderTreeBuilder builder, int sequence, BaseOidcAuthenticationSettings settings, string tenantTitle)
        {
            // The region gives the inner rows their own sequence-number scope, so the fixed
            // numbers 0, 10 and 20 can be reused for each provider without clashing with the
            // surrounding rows.
            builder.OpenRegion(sequence);
            AddRow(builder, 0, "Client Id", TextBoxContent(settings.ClientId, value => settings.ClientId = value, () => settings.ClientId, "100%"));
            AddRow(builder, 10, "Client Secret", secret =>
            {
                secret.OpenComponent<MaskedTextField>(0);
                // The secret can be edited but never revealed in clear text.
                secret.AddAttribute(1, "AllowUnmasking", false);
                secret.AddAttribute(2, "Value", settings.ClientSecret);
                secret.AddAttribute(3, "ValueChanged", EventCallback.Factory.Create<string>(this, value => settings.ClientSecret = value));
                secret.CloseComponent();
            });
            AddRow(builder, 20, tenantTitle, TextBoxContent(settings.TenantId, value => settings.TenantId = value, () => settings.TenantId, "100%"));
            builder.CloseRegion();
        }

        private void BuildLockoutSettings(RenderTreeBuilder builder)
        {
            // Bounded to 1..255 by NumericContent's fixed minimum and the maximum passed here.
            AddRow(builder, 0, "Failed login attempts", NumericContent(_nativeProviderSettings.MaxFailedLoginAttempts, value => _nativeProviderSettings.MaxFailedLoginAttempts = value, () => _nativeProviderSettings.MaxFailedLoginAttempts, 255));
            AddRow(builder, 10, "Lockout time", content =>
            {
                // Passing null leaves lockout minutes with only the lower bound of 1; the fragment
                // is invoked directly so the "Minutes" label can be appended in the same row.
                NumericContent(_nativeProviderSettings.DefaultLockoutMinutes, value => _nativeProviderSettings.DefaultLockoutMinutes = value, () => _nativeProviderSettings.DefaultLockoutMinutes, null)(content);
                content.AddMarkupContent(10, "<span class=\"textbox-label\">Minutes</span>");
            });
        }

        /// <summary>
        /// Rows with a null title get no Title attribute, so the checkbox label carries the text.
        /// </summary>
        private void BuildPasswordSettings(RenderTreeBuilder builder)
        {
            AddRow(builder, 0, null, CheckboxContent(_nativeProviderSettings.RequireDigit, value => _nativeProviderSettings.RequireDigit = value, "Require number(s)"));
            AddRow(builder, 10, null, CheckboxContent(_nativeProviderSettings.RequireNonAlphanumeric, value => _nativeProviderSettings.RequireNonAlphanumeric = value, "Require symbol(s)"));
            AddRow(builder, 20, null, CheckboxContent(_nativeProviderSettings.RequireLowercase, value => _nativeProviderSettings.RequireLowercase = value, "Require lowercase letter(s)"));
            AddRow(builder, 30, null, CheckboxContent(_nativeProviderSettings.RequireUppercase, value => _nativeProviderSettings.RequireUppercase = value, "Require uppercase letter(s)"));
            AddRow(builder, 40, "Minimum length", NumericContent(_nativeProviderSettings.RequiredLength, value => _nativeProviderSettings.RequiredLength = value, () => _nativeProviderSettings.RequiredLength, 255));
            AddRow(builder, 50, "Minimum unique characters", NumericContent(_nativeProviderSettings.RequiredUniqueChars, value => _nativeProviderSettings.RequiredUniqueChars = value, () => _nativeProviderSettings.RequiredUniqueChars, 255));
        }

        /// <summary>
        /// Claim-name and authority fields bound directly to the custom OIDC settings object.
        /// </summary>
        private void BuildOidcSettings(RenderTreeBuilder builder)
        {
            AddRow(builder, 0, "Authority", TextBoxContent(_customOidcProviderSettings.Authority, value => _customOidcProviderSettings.Authority = value, () => _customOidcProviderSettings.Authority, placeholder: "Issuer Url"));
            AddRow(builder, 10, "User ID Claim Name", TextBoxContent(_customOidcProviderSettings.UidClaim, value => _customOidcProviderSettings.UidClaim = value, () => _customOidcProviderSettings.UidClaim));
            AddRow(builder, 20, "Email Claim Name", TextBoxContent(_customOidcProviderSettings.EmailClaim, value => _customOidcProviderSettings.EmailClaim = value, () => _customOidcProviderSettings.EmailClaim));
            AddRow(builder, 30, "Role Claim Name", TextBoxContent(_customOidcProviderSettings.RoleClaim, value => _customOidcProviderSettings.RoleClaim = value, () => _customOidcProviderSettings.RoleClaim));
            AddRow(builder, 40, "Scopes", scopes =>
            {
                scopes.OpenComponent<TelerikTextArea>(0);
                scopes.AddAttribute(1, "Rows", (int?)6);
                scopes.AddAttribute(2, "ResizeMode", (TextAreaResizeMode?)TextAreaResizeMode.None);
                scopes.AddAttribute(3, "Class", "idp-scopes");
                scopes.AddAttribute(4, "Placeholder", "One scope per row...");
                // Binds through the Scopes property so the text area edits a newline-joined string
                // while the settings keep a list.
                scopes.AddAttribute(5, "Value", Scopes);
                scopes.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Scopes = value));
                scopes.AddAttribute(7, "ValueExpression", (Expression<Func<string>>)(() => Scopes));
                scopes.CloseComponent();
            });
        }

        /// <summary>
        /// Uses sequence, sequence+1 and sequence+2, so callers must space their sequence values at
        /// least three apart.
        /// </summary>
        private static void AddCategory(RenderTreeBuilder builder, int sequence, string title, RenderFragment content)
        {
            builder.OpenComponent<Category>(sequence);
            builder.AddAttribute(sequence + 1, "Title", title);
            builder.AddAttribute(sequence + 2, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// Same three-number layout as AddCategory; when the title is null, sequence+1 is simply
        /// unused.
        /// </summary>
        private static void AddRow(RenderTreeBuilder builder, int sequence, string title, RenderFragment content)
        {
            builder.OpenComponent<Row>(sequence);
            if (title != null)
            {
                builder.AddAttribute(sequence + 1, "Title", title);
            }
            builder.AddAttribute(sequence + 2, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// Returns a fragment rather than rendering at once, so it can be passed to AddRow as row
        /// content; the value is captured when the fragment is built, and ValueChanged writes
        /// through setValue.
        /// </summary>
        private RenderFragment TextBoxContent(string value, Action<string> setValue, Expression<Func<string>> valueExpression, string width = null, string placeholder = null) => builder =>
        {
            builder.OpenComponent<TelerikTextBox>(0);
            if (width != null)
            {
                builder.AddAttribute(1, "Width", width);
            }
            if (placeholder != null)
            {
                builder.AddAttribute(2, "Placeholder", placeholder);
            }
            builder.AddAttribute(3, "Value", value);
            builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddAttribute(5, "ValueExpression", valueExpression);
            builder.CloseComponent();
        };

        private RenderFragment NumericContent(int value, Action<int> setValue, Expression<Func<int>> valueExpression, int? max) => builder =>
        {
            // Every numeric field has a minimum of 1; Max is added only when a value is given.
            builder.OpenComponent<TelerikNumericTextBox<int>>(0);
            builder.AddAttribute(1, "Width", "75px");
            builder.AddAttribute(2, "Min", 1);
            if (max.HasValue)
            {
                builder.AddAttribute(3, "Max", max.Value);
            }
            builder.AddAttribute(4, "Value", value);
            builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
            builder.AddAttribute(6, "ValueExpression", valueExpression);
            builder.CloseComponent();
        };

        private RenderFragment CheckboxContent(bool value, Action<bool> setValue, string label) => builder =>
        {
            builder.OpenComponent<CheckboxWithLabel>(0);
            builder.AddAttribute(1, "Value", value);
            builder.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
            // The label becomes the checkbox's child content as plain text.
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
            builder.CloseComponent();
        };

        protected override async Task OnInitializedAsync()
        {
            // One item per enum value except NotConfigured, so that value can never be picked in
            // the drop-down.
            AuthTypes = Enum.GetValues<AuthenticationType>()
                .Where(x => x != AuthenticationType.NotConfigured)
                .Select(x => new AppAuthItem { AuthEnum = x })
                .ToList();

            // Reads the stored type and all four settings objects up front so switching providers
            // needs no further loads.
            SelectedAuthType = _authenticationRepositoryService.GetAuthenticationType();
            _nativeProviderSettings = _authenticationRepositoryService.GetAuthenticationProviderSettings<NativeAuthenticationSettings>(AuthenticationType.Native);
            _googleProviderSettings = _authenticationRepositoryService.GetAuthenticationProviderSettings<GoogleAuthenticationSettings>(AuthenticationType.Google);
            _microsoftProviderSettings = _authenticationRepositoryService.GetAuthenticationProviderSettings<MicrosoftAuthenticationSettings>(AuthenticationType.Microsoft);
            _customOidcProviderSettings = _authenticationRepositoryService.GetAuthenticationProviderSettings<CustomOidcAuthenticationSettings>(AuthenticationType.CustomOidc);
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Steps run in a fixed order, and nothing is written until every check and prompt has
        /// passed, so any thrown exception leaves the stored settings as they were.
        /// </summary>
        public async Task PerformSave()
        {
            // Validation applies to the three OIDC-style providers only; an exception from
            // Validate stops the save before any prompt is shown.
            if (IsOidc(SelectedAuthType))
            {
                if (!_bootstrapperSettingsService.Settings.UseSSL)
                {
                    throw new Exception("HTTPS/SSL must be configured in the Configuration section before enabling Microsoft Entra ID authentication");
                }

                if (SelectedAuthType == AuthenticationType.Google)
                {
                    _googleProviderSettings.Validate();
                }
                else if (SelectedAuthType == AuthenticationType.Microsoft)
                {
                    _microsoftProviderSettings.Validate();
                }
                else if (SelectedAuthType == AuthenticationType.CustomOidc)
                {
                    _customOidcProviderSettings.Validate();
                }
            }

            // An empty or dismissed prompt throws OperationCanceledException, which separates
            // cancellation from the plain Exception thrown on a mismatch.
            var adminEmail1 = await _notificationService.ShowPrompt("Administrator Account", "Enter the email address of the admin account for first login.");
            if (String.IsNullOrEmpty(adminEmail1))
            {
                throw new OperationCanceledException();
            }

            var adminEmail2 = await _notificationService.ShowPrompt("Administrator Account", "Please re-enter the email address of the admin account.");
            if (String.IsNullOrEmpty(adminEmail2))
            {
                throw new OperationCanceledException();
            }

            // The comparison ignores case, e.g. "Admin@x" and "admin@X" match, and the first entry
            // is the one stored.
            if (adminEmail1.ToLower() != adminEmail2.ToLower())
            {
                throw new Exception("Email address doesn't match");
            }

            // Declining the restart also cancels the save, since the settings are only written
            // after confirmation.
            var dialog = _notificationService.GetConfirmDialog("Authentication Changes", "Authentication changes require and restart. Would you like to restart SoltaRo now?");
            bool confirm = await dialog.GetReturnValueAsync<bool>();
            // Waits one second after the answer before closing the dialog.
            await Task.Delay(1000);
            dialog.Close();
            if (!confirm)
                throw new OperationCanceledException();

            // Stores the type together with the admin email before the provider settings are
            // written.
            _authenticationRepositoryService.SetAuthenticationType(SelectedAuthType, adminEmail1);

            // Only the selected provider's settings are persisted; edits made to the other
            // providers in this session are not saved.
            if (SelectedAuthType == AuthenticationType.Native)
            {
                _authenticationRepositoryService.SetAuthenticationProviderSettings(SelectedAuthType, _nativeProviderSettings);
            }
            else if (SelectedAuthType == AuthenticationType.Google)
            {
                _authenticationRepositoryService.SetAuthenticationProviderSettings(SelectedAuthType, _googleProviderSettings);
            }
            else if (SelectedAuthType == AuthenticationType.Microsoft)
            {
                _authenticationRepositoryService.SetAuthenticationProviderSettings(SelectedAuthType, _microsoftProviderSettings);
            }
            else if (SelectedAuthType == AuthenticationType.CustomOidc)
            {
                _authenticationRepositoryService.SetAuthenticationProviderSettings(SelectedAuthType, _customOidcProviderSettings);
            }

            // The restart comes last, after both the type and the settings have been written.
            OnPremWebAppStartup.Restart(_navigationManager, true, _auditService);
        }

        /// <summary>
        /// Treats Microsoft, Google and custom OIDC as OIDC providers; Native is the only type
        /// shown here that is excluded.
        /// </summary>
        private bool IsOidc(AuthenticationType selectedAuthType)
        {
            return selectedAuthType == AuthenticationType.Microsoft || selectedAuthType == AuthenticationType.Google || selectedAuthType == AuthenticationType.CustomOidc;
        }
    }
}
