/*
 * Holds the help text shown by the web app's dialogs, sidebars and settings views, mostly in
 * groups of three strings per view ending in Title, Help and Link. Every member before the last
 * three is a const string, whose value the C# compiler copies into each place that reads it, so a
 * changed value reaches a caller only after that caller is rebuilt. The three JobReportsTree
 * members at the end are static properties instead: they start out null, can be set at run time,
 * and hold one value for the whole process.
 */
using System;

namespace ElneNia.SoltaRo.WebApp.UI;

/// <summary>
/// A static class cannot be instantiated or subclassed, so members are reached as
/// HelpConstants.Name, and apart from the three properties at the end nothing in it can change at
/// run time.
/// </summary>
public static class HelpConstants
{
    /// <summary>
    /// Parameter editor group; unlike most Title members this title is two sentences of guidance
    /// rather than a short heading, and it states the rule that a parameter must be defined before
    /// a job can use it.
    /// </summary>
    public const string EditParametersViewDialogTitle = "SoltaRo Parameters provide the capabilities needed to support dynamic reporting requirements. A parameter must first be defined before it can be used in a job.";
    public const string EditParametersViewDialogHelp = "After selecting a parameter type from the dropdown list the user is prompted to enter any relevant information. The parameter definition can be tested here before closing the sidebar.";
    public const string EditParametersViewDialogLink = "";

    /// <summary>
    /// Number format editor group; the help names both ways of setting a format, picking one from a
    /// list or typing it by hand.
    /// </summary>
    public const string NumberFormatEditorViewTitle = "Configure a Numeric Format.";
    public const string NumberFormatEditorViewHelp = "A numeric format can be selected or manually entered.";
    public const string NumberFormatEditorViewLink = "";

    /// <summary>
    /// The contact, global variable, parameter and cell value help texts each name the same
    /// insertion targets: the File Name field and the email To, CC, BCC, subject and message
    /// fields.
    /// </summary>
    public const string VariableContactEditorViewTitle = "Configure a Contact variable.";
    public const string VariableContactEditorViewHelp = "A contact can be selected, and inserted into the File Name field.  It can also be inserted into an email address (To, CC, BCC), subject, or message fields for email distribution.";
    public const string VariableContactEditorViewLink = "";

    /// <summary>
    /// Global variable group; the help limits insertion to global variables that have already been
    /// defined for use.
    /// </summary>
    public const string VariableGlobalVariableEditorViewTitle = "Configure a global variable.";
    public const string VariableGlobalVariableEditorViewHelp = "A global variable, that has been defined for use, can be inserted into the File Name field.  It can also be inserted into an email address (To, CC, BCC), subject, or message field for email distribution.";
    public const string VariableGlobalVariableEditorViewLink = "";

    /// <summary>
    /// Parameter variable group; in line with the parameter editor title above, only parameters
    /// defined for the job are offered for insertion.
    /// </summary>
    public const string VariableParameterEditorViewTitle = "Configure a Parameter variable.";
    public const string VariableParameterEditorViewHelp = "A parameter, that has been defined for use in the job, can be inserted into the File Name field.  It can also be inserted into an email address (To, CC, BCC), subject, or message field for email distribution.";
    public const string VariableParameterEditorViewLink = "";

    /// <summary>
    /// Timestamp group; the help says a format may be typed or picked from a predefined list, after
    /// which the resulting timestamp is displayed.
    /// </summary>
    public const string VariableTimeStampEditorViewTitle = "Configure a Timestamp variable.";
    public const string VariableTimeStampEditorViewHelp = "Enter a timestamp format manually or select one from the predefined list. The resulting timestamp will then be displayed.";
    public const string VariableTimeStampEditorViewLink = "";

    /// <summary>
    /// Chart, screenshot and image groups share one help pattern: pick report and worksheet first,
    /// then locate the item, then set the Image Scale option as a percentage, since body and
    /// attachment renderings may need different sizes.
    /// </summary>
    public const string VariableExcelChartEditorViewTitle = "Configure a Chart variable.";
    public const string VariableExcelChartEditorViewHelp = "To insert a chart, first select the report and worksheet. The chart is then identified by either selecting its name or a range that contains its name.  Charts that are captured during job calculation may need different scaling in the message body vs. the attached file. After reviewing job output, these charts can be scaled up or down in size using the Image Scale option. This setting is adjusted by percentage.";
    public const string VariableExcelChartEditorViewLink = "";

    /// <summary>
    /// Screenshot differs from chart and image in one point: it is located by a range only, never
    /// by name.
    /// </summary>
    public const string VariableExcelScreenShotEditorViewTitle = "Configure a Screenshot variable.";
    public const string VariableExcelScreenShotEditorViewHelp = "To insert a screenshot, first select the report and worksheet. The image is then identified by selecting a range.  Screenshots that are captured during job calculation may need different scaling in the message body vs. the attached file. After reviewing job output, these screenshots can be scaled up or down in size using the Image Scale option. This setting is adjusted by percentage.";
    public const string VariableExcelScreenShotEditorViewLink = "";

    /// <summary>
    /// Image group; like the chart group, the image is located either by its name or by a range
    /// that contains its name.
    /// </summary>
    public const string VariableExcelImageEditorViewTitle = "Configure an Image variable.";
    public const string VariableExcelImageEditorViewHelp = "To insert an image, first select the report and worksheet. The image is then identified by either selecting its name or a range that contains its name.  Images that are captured during job calculation may need different scaling in the message body vs. the attached file. After reviewing job output, these images can be scaled up or down in size using the Image Scale option. This setting is adjusted by percentage.";
    public const string VariableExcelImageEditorViewLink = "";

    /// <summary>
    /// Cell value group; the help quotes two option labels, 'Export as an HTML table' and 'Include
    /// cell formatting', so renaming either option leaves this text naming a label the user cannot
    /// find.
    /// </summary>
    public const string VariableExcelValueEditorViewTitle = "Configure a Cell Value variable.";
    public const string VariableExcelValueEditorViewHelp = "To insert a cell value, first select the report and worksheet. The cell value is then identified by selecting a range or manually entering one. It can be inserted into the File Name field.  It can also be inserted into an email address (To, CC, BCC), subject, or message field for email distribution. An Excel table including all formatting can be embedded in the body of an email by selecting 'Export as an HTML table'. SoltaRo also supports retaining font text color and bold style from the Excel cell with the 'Include cell formatting' option.";
    public const string VariableExcelValueEditorViewLink = "";

    /// <summary>
    /// Output options group; the help covers manual collation by cell value, a generated table of
    /// contents at the start of the PDF, and footer page numbers that keep counting across combined
    /// reports.
    /// </summary>
    public const string OutputOptionsViewTitle = "Set options related to the output files that are being generated.";
    public const string OutputOptionsViewHelp = "Manual collation allows you to sort report pages based on cell values. Select Include Table of Conents to add a generated table of contents page at the beginning of the PDF document. Include Page Numbers add page numbers in the footer of the PDF. This is useful when combining multiple reports together so that Excel based page numbering doesn't restart.";
    public const string OutputOptionsViewLink = "";

    /// <summary>
    /// Distribution options group; additional files may be of any type, and the zip option
    /// compresses and archives files before they are sent.
    /// </summary>
    public const string DistributionOptionsViewTitle = "Set options for the distribution of files.";
    public const string DistributionOptionsViewHelp = "Additional Files are external files (of any type) to be include as part of the distribution. The Zip Files option is used to compress and archive files before sending, useful for sending a large file or many files. ";
    public const string DistributionOptionsViewLink = "";

    /// <summary>
    /// Options group for one planning datasource; its help covers only overriding the Start Date
    /// mode set in a workbook.
    /// </summary>
    public const string WorkdayAdaptiveOptionsViewTitle = "Set options for Workday Adapative Planning.";
    public const string WorkdayAdaptiveOptionsViewHelp = "Override the Start Date mode specified in a workbook from the available options.";
    public const string WorkdayAdaptiveOptionsViewLink = "";

    /// <summary>
    /// Datasource connection groups start here; every help text from this group through the OleDb
    /// group ends with the same sentence about testing the connection before leaving the sidebar.
    /// </summary>
    public const string PigmentConnectionTitle = "Set properties for an Pigment Datasource.";
    public const string PigmentConnectionHelp = "Enter the connection information for an Pigment instance here.  The connection can be tested before exiting the sidebar.";
    public const string PigmentConnectionLink = "";

    /// <summary>
    /// Each connection group pairs a title naming the datasource kind with help asking for that
    /// instance's connection information.
    /// </summary>
    public const string AnaplanConnectionTitle = "Set properties for an Anaplan Datasource.";
    public const string AnaplanConnectionHelp = "Enter the connection information for an Anaplan instance here.  The connection can be tested before exiting the sidebar.";
    public const string AnaplanConnectionLink = "";

    /// <summary>
    /// Self-hosted and cloud variants of the same planning product get separate groups, and the
    /// self-hosted help calls the instance local.
    /// </summary>
    public const string PaOnPremConnectionTitle = "Set properties for a Self Hosted IBM Planning Analytics Datasource.";
    public const string PaOnPremConnectionHelp = "Enter the connection information for a local IBM Planning Analytics instance here.  The connection can be tested before exiting the sidebar.";
    public const string PaOnPremConnectionLink = "";

    public const string PaCloudConnectionTitle = "Set properties for an IBM Planning Analytics Cloud Datasource.";
    public const string PaCloudConnectionHelp = "Enter the connection information for an IBM Planning Analytics Cloud instance here.  The connection can be tested before exiting the sidebar.";
    public const string PaCloudConnectionLink = "";
    /// <summary>
    /// Follows the cloud group with no blank line between them, yet it is a separate group with its
    /// own three members.
    /// </summary>
    public const string WorkdayConnectionTitle = "Set properties for a Workday Adaptive Planning Datasource.";
    public const string WorkdayConnectionHelp = "Enter the connection information for a Workday Adaptive Planning instance here.  The connection can be tested before exiting the sidebar.";
    public const string WorkdayConnectionLink = "";

    public const string OracleConnectionTitle = "Set properties for an Oracle Smart View Datasource.";
    public const string OracleConnectionHelp = "Enter the connection information for an  Oracle Smart View instance here.  The connection can be tested before exiting the sidebar.";
    public const string OracleConnectionLink = "";

    /// <summary>
    /// The ODBC and OleDb groups cover generic database connections rather than a named planning
    /// product and ask only for connection information.
    /// </summary>
    public const string SqlOdbcConnectionTitle = "Set properties for an ODBC Datasource.";
    public const string SqlOdbcConnectionHelp = "Enter the information for an ODBC connection here.  The connection can be tested before exiting the sidebar.";
    public const string SqlOdbcConnectionLink = "";

    public const string SqlOleDbConnectionTitle = "Set properties for an OleDb Datasource.";
    public const string SqlOleDbConnectionHelp = "Enter the information for an OleDb connection here.  The connection can be tested before exiting the sidebar.";
    public const string SqlOleDbConnectionLink = "";

    /// <summary>
    /// Report source groups start here; the network source gives a friendly name to a local folder,
    /// a UNC path or a mapped drive folder.
    /// </summary>
    public const string NetworkReportsViewTitle = "Configure a Network report source location.";
    public const string NetworkReportsViewHelp = "Give a friendly name to a report source folder specified by a local folder, unc path, or a mapped drive folder. The network path can be tested before exiting the sidebar.";
    public const string NetworkReportsViewLink = "";

    /// <summary>
    /// Google Drive report source group; the source folder is identified by its email account and
    /// carries Base Folder, Application Name and Service settings.
    /// </summary>
    public const string GoogleDriveReportsViewTitle = "Configure a Google Drive report source location.";
    public const string GoogleDriveReportsViewHelp = "Give a friendly name to a Google workspace source folder, identifed by the email account. Set a Base Folder, Application Name, and Service here. The connection can be tested before exiting the sidebar.";
    public const string GoogleDriveReportsViewLink = "";

    /// <summary>
    /// Distributor groups start here; the email help lists SMTP server details, message size and
    /// frequency limits, and defaults for CC, BCC, priority, subject and message.
    /// </summary>
    public const string EmailSettingsViewTitle = "Set properties for an Email distributor.";
    public const string EmailSettingsViewHelp = "Enter information for the SMTP Server. Set message size and frequency limits, as well as email defaults such as CC, BCC, Priority, Subject, and Message. The connection can be tested before exiting the sidebar.";
    public const string EmailSettingsViewLink = "";

    /// <summary>
    /// Google Drive distributor group; asks for Service Account information and an application
    /// name, matching the Google Drive report source settings above.
    /// </summary>
    public const string GoogleDriveSettingsViewTitle = "Set properties for a Google Drive distributor.";
    public const string GoogleDriveSettingsViewHelp = "Enter Service Account information and an application name. The connection can be tested before exiting the sidebar.";
    public const string GoogleDriveSettingsViewLink = "";

    /// <summary>
    /// SharePoint distributor group; the credentials entered are for either Modern or Basic
    /// authentication.
    /// </summary>
    public const string SharePointSettingsViewTitle = "Set properties for a SharePoint distributor.";
    public const string SharePointSettingsViewHelp = "Enter credentials for Modern or Basic Authentication. The connection can be tested before exiting the sidebar.";
    public const string SharePointSettingsViewLink = "";
    public const string SlackSettingsViewTitle = "Set properties for a Slack distributor. The connection can be tested before exiting the sidebar.";
    public const string SlackSettingsViewHelp = "Enter an access token.";
    public const string SlackSettingsViewLink = "";

    /// <summary>
    /// Teams distributor group; asks for Bot and Tenant information.
    /// </summary>
    public const string TeamsSettingsViewTitle = "Set properties for a Teams distributor.";
    public const string TeamsSettingsViewHelp = "Enter Bot and Tenant information. The connection can be tested before exiting the sidebar.";
    public const string TeamsSettingsViewLink = "";

    /// <summary>
    /// Worksheet report option dialogs start here; each sets a per-worksheet value from literal
    /// text or from a cell read after calculation. The output order dialog takes an integer or a
    /// cell value, and its help points most users to group and collation in the Parameters sidebar
    /// instead.
    /// </summary>
    public const string ReportsOptionsOutputOrderDialogViewTitle = "Manually sort the order of this worksheet using a specified integer value or from a cell on this worksheet.";
    public const string ReportsOptionsOutputOrderDialogViewHelp = "The Manual Output Order feature is an advanced feature designed to provide full control over the order of worksheets. Most ordering requirements are met by using the group & collation feature in the Parameters sidebar. This option can be used to provide custom sort sequences which can be determined using formulas and lookups in Excel.";
    public const string ReportsOptionsOutputOrderDialogViewLink = "";

    /// <summary>
    /// PDF bookmarks form three tiers: root from Distribution Options, then the report name by
    /// default, then the worksheet name. This option replaces only the second tier, so two
    /// worksheets both given the parent name Sales end up as siblings under one Sales node.
    /// </summary>
    public const string ReportsOptionsParentBookmarkNameDialogTitle = "Specify a parent bookmark name for this worksheet based on literal text including parameter values, or from a calculated cell on this worksheet.";
    public const string ReportsOptionsParentBookmarkNameDialogHelp = "When a report is exported to PDF, SoltaRo will automatically create a 3 tier bookmark tree. The root node is specified in Distribution Options, the second tier by default is the name of the Report that the worksheet came from and the third tier is the name of the worksheet. This option allows you to specify a custom value for the second tier. Siblings with the same parent name will be grouped together in the PDF bookmark tree.";
    public const string ReportsOptionsParentBookmarkNameDialogLink = "";

    /// <summary>
    /// Rename dialog; the help says renaming is needed when parameters replicate worksheets, and a
    /// cell reference is read after its formula has calculated.
    /// </summary>
    public const string ReportsOptionsNameViewDialogTitle = "Dynamically rename worksheets based on literal text including parameter values or from a calculated cell on the worksheet.";
    public const string ReportsOptionsNameViewDialogHelp = "Worksheets can be renamed by SoltaRo, which is necessary when parameters are used to replicate worksheets. Literal text can be used to name the worksheet using text combined with the parameter values for the worksheet. A cell reference may be used to rename the worksheet based on an Excel cell formula post calculation.";
    public const string ReportsOptionsNameViewDialogLink = "";

    /// <summary>
    /// A cell formula returning TRUE deletes the worksheet and FALSE keeps it, and a provider
    /// report that returns no data removes it automatically. A test such as SUMSQ of a range equal
    /// to zero is TRUE only when every numeric cell there is zero or blank.
    /// </summary>
    public const string ReportsOptionsSuppressionDialogTitle = "Dynamically delete worksheets automatically if they contain a supported planning report or based on a calculated cell in the worksheet.";
    public const string ReportsOptionsSuppressionDialogHelp = "Worksheets can be removed post-calculation based on a cell formula or automatically if the worksheet contains a provider report which does not return any data. The cell's formula must return TRUE to delete the worksheet or FALSE to retain it. Typically this formula contains a SUMSQ of a range to determine if there is data on the worksheet, however it can be any condition. For example, if the data does not exceed a certain threshold then the worksheet can be removed.";
    public const string ReportsOptionsSuppressionDialogLink = "";

    /// <summary>
    /// Tab color dialog; the cell must yield a color name such as Red or a hex code such as
    /// #333333.
    /// </summary>
    public const string ReportsOptionsTabColorDialogTitle = "Dynamically set the worksheet tab color based on a calculated cell from this worksheet.";
    public const string ReportsOptionsTabColorDialogHelp = "The worksheet tab color can be specified based on a cell formula. The formula must return a named color (e.g. Red, Blue) or hex code (e.g. #333333). The supported color names are listed in the documentation.";
    public const string ReportsOptionsTabColorDialogLink = "";

    /// <summary>
    /// With several exception cells at least one must be TRUE for the report to be sent, so cells
    /// giving FALSE and TRUE send it while FALSE and FALSE hold it back.
    /// </summary>
    public const string ReportsOptionsExceptionCellDialogTitle = "Dynamically determine whether or not to send reports based on calculated cell from this worksheet.";
    public const string ReportsOptionsExceptionCellDialogHelp = "An exception cell can be used to dynamically determine if a report should be sent or not. If one or more Exception Cells are specified, then at least one must evaluate to a TRUE in order for the report to be sent.";
    public const string ReportsOptionsExceptionCellDialogLink = "";

    /// <summary>
    /// The license groups have no Link member of their own; LicenseViewLink below is the only link
    /// member named for them.
    /// </summary>
    public const string MissingLicenseViewTitle = "There is no valid license for this product. Please activate a license key to continue.";
    public const string MissingLicenseViewHelp = "If you don't have a license key, click the help button to obtain a license key.";

    /// <summary>
    /// Valid-license group; the help points to the Release button for deactivating the product.
    /// </summary>
    public const string ValidLicenseViewTitle = "A valid license has been activated for this product.";
    public const string ValidLicenseViewHelp = "Select the Release button to deactivate this product.";
    public const string LicenseViewLink = "https://vendor.example";

    /// <summary>
    /// Fix report dialog; reports load through a Report Provider defined in Settings, and this tool
    /// reloads a report from a different provider once its own has been deleted.
    /// </summary>
    public const string FixReportDialogTitle = "";
    public const string FixReportDialogHelp = "Reports are loaded using a Report Provider which is defined in Settings. If a Report Provider is deleted then reports which use that provider may no longer be available. Use this tool to load the report from a different provider.";
    public const string FixReportDialogLink = "";

    public const string FileSettingsViewTitle = "";
    public const string FileSettingsViewHelp = "";
    public const string FileSettingsViewLink = "";
    public const string CloudConnectorViewTitle = "";
    public const string CloudConnectorViewHelp = "";
    public const string CloudConnectorViewLink = "";
    public const string ApiViewTitle = "";
    public const string ApiViewHelp = "";
    public const string ApiViewLink = "";

    public const string BuiltInReportsViewLink = "Configure a SoltaRo Drive report source location.";
    public const string BuiltInReportsViewTitle = "Give a friendly name to a report source folder located within the SoltaRo Application. Connectivity can be tested before exiting the sidebar.";
    public const string BuiltInReportsViewHelp = "";

    /// <summary>
    /// Authentication settings group; the help covers either native sign-in or an external
    /// authentication provider.
    /// </summary>
    public const string AuthenticationSettingsViewTitle = "Set properties for SoltaRo Authentication.";

    public const string AuthenticationSettingsViewLink = "";
    public const string AuthenticationSettingsViewHelp = "Enter required information for either native or an external authentication provider.";

    /// <summary>
    /// Schedule filter dialog; each row holds either one month/day/year date or two such dates
    /// joined by a hyphen to form a range.
    /// </summary>
    public const string ScheduleFilterDaysDialogTitle = "Filter days allow for whitelisting/blacklisting specific days for scheduled jobs.";
    public const string ScheduleFilterDaysDialogHelp = "Enter one date (mm/dd/yyyy) or date range (mm/dd/yyy-mm/dd/yyyy) per row. Example dates include: 01/01/2024, 01/02/2024-01/03/2024";
    public const string ScheduleFilterDaysDialogLink = "";

    /// <summary>
    /// Unlike every member above, a settable auto-property: null until something assigns it, and
    /// because it is static one value is shared by every user and request the process serves.
    /// </summary>
    public static string JobReportsTreeText { get; set; }

    /// <summary>
    /// Video and link companions to the tree text with the same static lifetime; reads see the
    /// latest assignment at run time rather than a value fixed at build time.
    /// </summary>
    public static string JobReportsTreeVideo { get; set; }
    public static string JobReportsTreeLink { get; set; }
}
