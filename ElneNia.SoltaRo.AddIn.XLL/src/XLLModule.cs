/*
 * Provides Excel worksheet functions that report the state of journal entries by asking a separate
 * COM add-in loaded in the same Excel session. XLLModule builds a function category plus function
 * and parameter descriptors in its constructor, which Add-in Express uses to register the
 * functions, and the static methods of XLLContainer are the function bodies. Each call first
 * returns a blank or 0 while the Insert Function dialog is open. Otherwise it turns its arguments
 * into text, fetches a status object through GetEntryStatusFromCwAddIn, and maps it to text or to
 * a 0/1 flag, using WorkflowStage for the flags. No entry data is kept between calls, so every
 * recalculation looks the entry up again.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using Microsoft.Office.Core;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Excel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Reflection;
using ElneNia.Toolkit.Office.ADX;
using ElneNia.Toolkit.Office.Excel.Utils;
using ElneNia.SoltaRo.AddIn.Data.Cache;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.AddIn.XLL
{
	/// <summary>
	/// Visible to COM, so that COM registration of the assembly can run the ComRegisterFunction and
	/// ComUnregisterFunction methods below.
	/// </summary>
	[ComVisibleAttribute(true)]
	public class XLLModule : AddinExpress.MSO.ADXXLLModule
	{
		#region Add-in Express worksheet Functions

		/// <summary>
		/// One category, ten function descriptors and twenty-two parameter descriptors, all wired
		/// together in InitializeComponent; their numbers do not follow the order in which they are
		/// registered.
		/// </summary>
		private AddinExpress.MSO.ADXExcelFunctionCategory adxExcelFunctionCategory1;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor3;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor2;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor4;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor5;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor5;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor6;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor6;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor1;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor3;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor7;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor1;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor8;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor9;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor2;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor10;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor11;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor12;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor4;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor13;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor14;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor7;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor15;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor16;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor8;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor17;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor18;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor9;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor21;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor22;
		private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor10;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor19;
		private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor20;

		#endregion

		/// <summary>
		/// Created in InitializeComponent; each descriptor is constructed with this container,
		/// which then holds it.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public ArrayList Messages = new ArrayList();

		#region XLLModule Constructor
		public XLLModule()
		{
			// Enables visual styles for Windows Forms controls created afterwards in this process.
			System.Windows.Forms.Application.EnableVisualStyles();

			// Builds the category and descriptors that describe the worksheet functions; without
			// it no function metadata exists.
			InitializeComponent();
		}
		/// <summary>
		/// Each FunctionName is tied to the public static method of that name in XLLContainer.
		/// Parameter descriptors are added in the method's parameter order. IsVolatile makes every
		/// function recalculate on each worksheet recalculation, so each cell makes one call into
		/// the companion add-in per recalc.
		/// </summary>
		private void InitializeComponent()
		{
			#region Add-in Express Objects

			this.components = new System.ComponentModel.Container();
			this.adxExcelFunctionCategory1 = new AddinExpress.MSO.ADXExcelFunctionCategory(this.components);
			this.adxExcelFunctionDescriptor6 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor1 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor3 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor7 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelFunctionDescriptor3 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor2 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor4 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelFunctionDescriptor5 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor5 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor6 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelFunctionDescriptor1 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor8 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor9 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelFunctionDescriptor2 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor10 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor11 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor12 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelFunctionDescriptor4 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor13 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor14 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelFunctionDescriptor7 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor15 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor16 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelFunctionDescriptor8 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor17 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor18 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelFunctionDescriptor9 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor21 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor22 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelFunctionDescriptor10 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.adxExcelParameterDescriptor19 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.adxExcelParameterDescriptor20 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			// 
			// adxExcelFunctionCategory1
			// 
			this.adxExcelFunctionCategory1.CategoryName = "SoltaRo";
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor6);
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor3);
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor5);
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor1);
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor2);
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor4);
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor7);
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor8);
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor9);
			this.adxExcelFunctionCategory1.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor10);
			// 
			// adxExcelFunctionDescriptor6
			// 
			this.adxExcelFunctionDescriptor6.Description = "Returns the current summary info for a specified journal entry Id in SoltaRo";
			this.adxExcelFunctionDescriptor6.FunctionName = "CWGetEntryInfo";
			this.adxExcelFunctionDescriptor6.IsVolatile = true;
			this.adxExcelFunctionDescriptor6.ParameterDescriptors.Add(this.adxExcelParameterDescriptor1);
			this.adxExcelFunctionDescriptor6.ParameterDescriptors.Add(this.adxExcelParameterDescriptor3);
			this.adxExcelFunctionDescriptor6.ParameterDescriptors.Add(this.adxExcelParameterDescriptor7);
			// 
			// adxExcelParameterDescriptor1
			// 
			this.adxExcelParameterDescriptor1.AcceptAsArray = false;
			this.adxExcelParameterDescriptor1.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor1.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor3
			// 
			this.adxExcelParameterDescriptor3.AcceptAsArray = false;
			this.adxExcelParameterDescriptor3.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor3.ParameterName = "entryId";
			// 
			// adxExcelParameterDescriptor7
			// 
			this.adxExcelParameterDescriptor7.AcceptAsArray = false;
			this.adxExcelParameterDescriptor7.Description = "Format string to be used for any returned dates";
			this.adxExcelParameterDescriptor7.ParameterName = "dateFormat";
			// 
			// adxExcelFunctionDescriptor3
			// 
			this.adxExcelFunctionDescriptor3.Description = "Returns the current status for a specified journal entry Id in SoltaRo";
			this.adxExcelFunctionDescriptor3.FunctionName = "CWGetEntryStatus";
			this.adxExcelFunctionDescriptor3.IsVolatile = true;
			this.adxExcelFunctionDescriptor3.ParameterDescriptors.Add(this.adxExcelParameterDescriptor2);
			this.adxExcelFunctionDescriptor3.ParameterDescriptors.Add(this.adxExcelParameterDescriptor4);
			// 
			// adxExcelParameterDescriptor2
			// 
			this.adxExcelParameterDescriptor2.AcceptAsArray = false;
			this.adxExcelParameterDescriptor2.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor2.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor4
			// 
			this.adxExcelParameterDescriptor4.AcceptAsArray = false;
			this.adxExcelParameterDescriptor4.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor4.ParameterName = "entryId";
			// 
			// adxExcelFunctionDescriptor5
			// 
			this.adxExcelFunctionDescriptor5.Description = "Returns the current status Id for a specified journal entry Id in SoltaRo";
			this.adxExcelFunctionDescriptor5.FunctionName = "CWGetEntryStatusId";
			this.adxExcelFunctionDescriptor5.IsVolatile = true;
			this.adxExcelFunctionDescriptor5.ParameterDescriptors.Add(this.adxExcelParameterDescriptor5);
			this.adxExcelFunctionDescriptor5.ParameterDescriptors.Add(this.adxExcelParameterDescriptor6);
			// 
			// adxExcelParameterDescriptor5
			// 
			this.adxExcelParameterDescriptor5.AcceptAsArray = false;
			this.adxExcelParameterDescriptor5.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor5.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor6
			// 
			this.adxExcelParameterDescriptor6.AcceptAsArray = false;
			this.adxExcelParameterDescriptor6.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor6.ParameterName = "entryId";
			// 
			// adxExcelFunctionDescriptor1
			// 
			this.adxExcelFunctionDescriptor1.Description = "Returns the last user to update a specified journal entry Id in SoltaRo";
			this.adxExcelFunctionDescriptor1.FunctionName = "CWGetEntryLastAuthor";
			this.adxExcelFunctionDescriptor1.IsVolatile = true;
			this.adxExcelFunctionDescriptor1.ParameterDescriptors.Add(this.adxExcelParameterDescriptor8);
			this.adxExcelFunctionDescriptor1.ParameterDescriptors.Add(this.adxExcelParameterDescriptor9);
			// 
			// adxExcelParameterDescriptor8
			// 
			this.adxExcelParameterDescriptor8.AcceptAsArray = false;
			this.adxExcelParameterDescriptor8.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor8.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor9
			// 
			this.adxExcelParameterDescriptor9.AcceptAsArray = false;
			this.adxExcelParameterDescriptor9.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor9.ParameterName = "entryId";
			// 
			// adxExcelFunctionDescriptor2
			// 
			this.adxExcelFunctionDescriptor2.Description = "Returns the last time a specified journal entry Id was updated in SoltaRo";
			this.adxExcelFunctionDescriptor2.FunctionName = "CWGetEntryLastUpdated";
			this.adxExcelFunctionDescriptor2.IsVolatile = true;
			this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor10);
			this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor11);
			this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor12);
			// 
			// adxExcelParameterDescriptor10
			// 
			this.adxExcelParameterDescriptor10.AcceptAsArray = false;
			this.adxExcelParameterDescriptor10.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor10.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor11
			// 
			this.adxExcelParameterDescriptor11.AcceptAsArray = false;
			this.adxExcelParameterDescriptor11.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor11.ParameterName = "entryId";
			// 
			// adxExcelParameterDescriptor12
			// 
			this.adxExcelParameterDescriptor12.AcceptAsArray = false;
			this.adxExcelParameterDescriptor12.Description = "Format string to be used for any returned dates";
			this.adxExcelParameterDescriptor12.ParameterName = "dateFormat";
			// 
			// adxExcelFunctionDescriptor4
			// 
			this.adxExcelFunctionDescriptor4.Description = "Returns whether or not a specified journal entry Id has been saved in SoltaRo";
			this.adxExcelFunctionDescriptor4.FunctionName = "CWGetEntryIsSaved";
			this.adxExcelFunctionDescriptor4.IsVolatile = true;
			this.adxExcelFunctionDescriptor4.ParameterDescriptors.Add(this.adxExcelParameterDescriptor13);
			this.adxExcelFunctionDescriptor4.ParameterDescriptors.Add(this.adxExcelParameterDescriptor14);
			// 
			// adxExcelParameterDescriptor13
			// 
			this.adxExcelParameterDescriptor13.AcceptAsArray = false;
			this.adxExcelParameterDescriptor13.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor13.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor14
			// 
			this.adxExcelParameterDescriptor14.AcceptAsArray = false;
			this.adxExcelParameterDescriptor14.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor14.ParameterName = "entryId";
			// 
			// adxExcelFunctionDescriptor7
			// 
			this.adxExcelFunctionDescriptor7.Description = "Returns whether or not a specified journal entry Id has been approved in Control" +
    "WORQ";
			this.adxExcelFunctionDescriptor7.FunctionName = "CWGetEntryIsApproved";
			this.adxExcelFunctionDescriptor7.IsVolatile = true;
			this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor15);
			this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor16);
			// 
			// adxExcelParameterDescriptor15
			// 
			this.adxExcelParameterDescriptor15.AcceptAsArray = false;
			this.adxExcelParameterDescriptor15.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor15.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor16
			// 
			this.adxExcelParameterDescriptor16.AcceptAsArray = false;
			this.adxExcelParameterDescriptor16.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor16.ParameterName = "entryId";
			// 
			// adxExcelFunctionDescriptor8
			// 
			this.adxExcelFunctionDescriptor8.Description = "Returns whether or not a specified journal entry Id has been posted in ControlWOR" +
    "Q";
			this.adxExcelFunctionDescriptor8.FunctionName = "CWGetEntryIsPosted";
			this.adxExcelFunctionDescriptor8.IsVolatile = true;
			this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor17);
			this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor18);
			// 
			// adxExcelParameterDescriptor17
			// 
			this.adxExcelParameterDescriptor17.AcceptAsArray = false;
			this.adxExcelParameterDescriptor17.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor17.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor18
			// 
			this.adxExcelParameterDescriptor18.AcceptAsArray = false;
			this.adxExcelParameterDescriptor18.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor18.ParameterName = "entryId";
			// 
			// adxExcelFunctionDescriptor9
			// 
			this.adxExcelFunctionDescriptor9.Description = "Returns whether or not a specified journal entry Id has been reposted in ControlW" +
    "ORQ";
			this.adxExcelFunctionDescriptor9.FunctionName = "CWGetEntryIsReposted";
			this.adxExcelFunctionDescriptor9.IsVolatile = true;
			this.adxExcelFunctionDescriptor9.ParameterDescriptors.Add(this.adxExcelParameterDescriptor21);
			this.adxExcelFunctionDescriptor9.ParameterDescriptors.Add(this.adxExcelParameterDescriptor22);
			// 
			// adxExcelParameterDescriptor21
			// 
			this.adxExcelParameterDescriptor21.AcceptAsArray = false;
			this.adxExcelParameterDescriptor21.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor21.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor22
			// 
			this.adxExcelParameterDescriptor22.AcceptAsArray = false;
			this.adxExcelParameterDescriptor22.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor22.ParameterName = "entryId";
			// 
			// adxExcelFunctionDescriptor10
			// 
			this.adxExcelFunctionDescriptor10.Description = "Returns whether or not a specified journal entry Id exists in SoltaRo";
			this.adxExcelFunctionDescriptor10.FunctionName = "CWGetEntryExists";
			this.adxExcelFunctionDescriptor10.IsVolatile = true;
			this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelParameterDescriptor19);
			this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelParameterDescriptor20);
			// 
			// adxExcelParameterDescriptor19
			// 
			this.adxExcelParameterDescriptor19.AcceptAsArray = false;
			this.adxExcelParameterDescriptor19.Description = "Name of the cube the journal entry is associated with";
			this.adxExcelParameterDescriptor19.ParameterName = "cubeName";
			// 
			// adxExcelParameterDescriptor20
			// 
			this.adxExcelParameterDescriptor20.AcceptAsArray = false;
			this.adxExcelParameterDescriptor20.Description = "Id that uniquely identifies the journal entry in SoltaRo";
			this.adxExcelParameterDescriptor20.ParameterName = "entryId";
			// 
			// XLLModule
			// 
			this.AddinName = "SoltaRo XLL AddIn";
			#endregion
		}
		#endregion

		#region Add-In Express Automatic Code

		/// <summary>
		/// Recreates the container if it was never built, so callers never get null.
		/// </summary>
		public override System.ComponentModel.IContainer GetContainer()
		{
			if ( components == null )
				components = new System.ComponentModel.Container();
			return components;
		}
		
		#endregion

		/// <summary>
		/// Runs during COM registration to register this module as an XLL with Excel.
		/// </summary>
		[ComRegisterFunction]
		public static void RegisterXLL(Type t)
		{
			AddinExpress.MSO.ADXXLLModule.RegisterXLLInternal(t);
		}
		
		/// <summary>
		/// Counterpart of RegisterXLL, run when the assembly is unregistered from COM.
		/// </summary>
		[ComUnregisterFunction]
		public static void UnregisterXLL(Type t)
		{
			AddinExpress.MSO.ADXXLLModule.UnregisterXLLInternal(t);
		}

		/// <summary>
		/// Used by GetEntryStatusFromCwAddIn to reach Excel; if it is null there, the resulting
		/// exception is swallowed and the lookup yields null.
		/// </summary>
		public static XLLModule CurrentInstance
		{
			get
			{
				// Null when the running module is not an XLLModule.
				return ADXXLLModule.CurrentInstance as XLLModule;
			}
		}

		/// <summary>
		/// In the code shown, read only by GetEntryStatusFromCwAddIn to get the COMAddIns
		/// collection.
		/// </summary>
		public Microsoft.Office.Interop.Excel._Application ExcelApp
		{
			get
			{
				// Null when the host is not the Excel application.
				return this.HostApplication as Microsoft.Office.Interop.Excel._Application;
			}
		}

		/// <summary>
		/// Each function follows the same steps: a wizard check, argument conversion, one lookup,
		/// then mapping of the status to a result. A change to that mapping has to be made in each
		/// function separately.
		/// </summary>
		internal static class XLLContainer
		{
			internal static XLLModule Module
			{
				get
				{
					// Resolved on every call, so the static worksheet functions always use the
					// running module instance.
					return ADXXLLModule.CurrentInstance as XLLModule;
				}
			}
	
			public static string CWGetEntryInfo(object cubeName, object entryId, object dateFormat)
			{
				// While Excel's Insert Function dialog evaluates the formula, a blank is returned
				// without calling the companion add-in.
				if (Module.IsInFunctionWizard)
				{
					// Returns a blank so the dialog shows no value and triggers no COM call while
					// arguments are still being typed.
					return "";
				}
				else
				{
					// The cube argument is read as text and then passed through GetCubeNameOnly;
					// entryId is passed on as plain text.
					string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
					string forId = ADXUtils.GetFxnArgAsString(entryId);
					// An omitted dateFormat arrives as Missing. "g" is the .NET general short date
					// and time pattern, and its output depends on the culture.
					string forDateFormat = (dateFormat is Missing) ? "g" : ADXUtils.GetFxnArgAsString(dateFormat);
					// Each formula makes its own COM lookup, so three cells that reference one
					// entry cause three calls on every recalculation.
					IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					// IsDirty is checked first, so a stale entry shows "Refresh needed..." even
					// when its StatusId is known. A StatusId of 0 is treated the same as no entry.
					if (entryStatus != null && entryStatus.IsDirty)
					{
						return "Refresh needed...";
					}
					else if (entryStatus != null && entryStatus.StatusId != (int)JournalEntryStatus.Unsaved)
					{
						// Output looks like "<status> by <user> on <date>".
						return entryStatus.StatusDescr + " by " + entryStatus.LastUpdatedBy + " on " + entryStatus.LastUpdatedDate.ToString(forDateFormat);
					}
					else
						return "Entry not found";
				}
			}

			/// <summary>
			/// Same mapping as CWGetEntryInfo, but returns only the status description.
			/// </summary>
			public static string CWGetEntryStatus(object cubeName, object entryId)
			{
				if (Module.IsInFunctionWizard)
				{
					return "";
				}
				else
				{
					string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
					string forId = ADXUtils.GetFxnArgAsString(entryId);
					IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					if (entryStatus != null && entryStatus.IsDirty)
					{
						return "Refresh needed...";
					}
					else if (entryStatus != null && entryStatus.StatusId != (int)JournalEntryStatus.Unsaved)
						return entryStatus.StatusDescr;
					else
						return "Entry not found";

				}
			}

			/// <summary>
			/// Returns 0 alike for the wizard, a stale entry, a missing entry and a failed lookup,
			/// so 0 cannot tell them apart.
			/// </summary>
			public static int CWGetEntryStatusId(object cubeName, object entryId)
			{
				if (Module.IsInFunctionWizard)
				{
					return 0;
				}
				else
				{
                    string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
                    string forId = ADXUtils.GetFxnArgAsString(entryId);
                    IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					if (entryStatus != null && entryStatus.IsDirty)
					{
						return 0;
					}
					else if (entryStatus != null && entryStatus.StatusId != (int)JournalEntryStatus.Unsaved)
						return entryStatus.StatusId;
					else
						return 0;

				}
			}

			/// <summary>
			/// Same mapping as CWGetEntryStatus, but returns only the user who last updated the
			/// entry.
			/// </summary>
			public static string CWGetEntryLastAuthor(object cubeName, object entryId)
			{
				if (Module.IsInFunctionWizard)
				{
					return "";
				}
				else
				{ 
					string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
					string forId = ADXUtils.GetFxnArgAsString(entryId);
					IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					if (entryStatus != null && entryStatus.IsDirty)
					{
						return "Refresh needed...";
					}
					else if (entryStatus != null && entryStatus.StatusId != (int)JournalEntryStatus.Unsaved)
						return entryStatus.LastUpdatedBy;
					else
						return "Entry not found";

				}
			}
			
			/// <summary>
			/// If dateFormat is not a valid .NET format string, ToString throws, and nothing in
			/// this method catches it.
			/// </summary>
			public static string CWGetEntryLastUpdated(object cubeName, object entryId, object dateFormat)
			{
				if (Module.IsInFunctionWizard)
				{
					return "";
				}
				else
				{
                    string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
					string forId = ADXUtils.GetFxnArgAsString(entryId);
					string forDateFormat = (dateFormat is Missing) ? "g" : ADXUtils.GetFxnArgAsString(dateFormat);
					IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					if (entryStatus != null && entryStatus.IsDirty)
					{
						return "Refresh needed...";
					}
					else if (entryStatus != null && entryStatus.StatusId != (int)JournalEntryStatus.Unsaved)
						return entryStatus.LastUpdatedDate.ToString(forDateFormat);
					else
						return "Entry not found";

				}
			}
			
			/// <summary>
			/// Returns 1 or 0 instead of a boolean, so the result can be summed or compared in
			/// worksheet formulas.
			/// </summary>
			public static int CWGetEntryIsSaved(object cubeName, object entryId)
			{
				if (Module.IsInFunctionWizard)
				{
					return 0;
				}
				else
				{
					string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
					string forId = ADXUtils.GetFxnArgAsString(entryId);
					IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					// Unlike the text functions, the flags ignore IsDirty and answer from status
					// that may be stale.
					if (entryStatus != null)
					{
						// These flags rely on the server's statuses rising in workflow order: Unsaved,
						// Saved, Approved, Posted. Each test means "past the previous stage", read through
						// WorkflowStage. Reordering or inserting enum members changes every flag.
						if (WorkflowStage(entryStatus) > (int)JournalEntryStatus.Unsaved)
						{
							return 1;
						}
					}
					// Reached when the lookup failed or when the entry's stage is not past
					// Unsaved, for example a Deleted status that WorkflowStage maps to Unsaved.
					return 0;
				}
			}

			public static int CWGetEntryIsApproved(object cubeName, object entryId)
			{
				if (Module.IsInFunctionWizard)
				{
					return 0;
				}
				else
				{
					string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
					string forId = ADXUtils.GetFxnArgAsString(entryId);
					IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					if (entryStatus != null)
					{
						// Any stage after Saved counts, so a Posted entry also reports as
						// approved.
						if (WorkflowStage(entryStatus) > (int)JournalEntryStatus.Saved)
						{
							return 1;
						}
					}
					return 0;
				}
			}

			public static int CWGetEntryIsPosted(object cubeName, object entryId)
			{
				if (Module.IsInFunctionWizard)
				{
					return 0;
				}
				else
				{ 
					string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
					string forId = ADXUtils.GetFxnArgAsString(entryId);
					IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					if (entryStatus != null)
					{
						// A Posted entry that is then moved to Unposted keeps reporting 1,
						// provided Unposted sorts above Approved.
						if (WorkflowStage(entryStatus) > (int)JournalEntryStatus.Approved)
						{
							return 1;
						}
					}
					return 0;
				}
			}

			public static int CWGetEntryIsReposted(object cubeName, object entryId)
			{
				if (Module.IsInFunctionWizard)
				{
					return 0;
				}
				else
				{
					string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
					string forId = ADXUtils.GetFxnArgAsString(entryId);
					IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					if (entryStatus != null)
					{
						// Only an Unposted entry can pass this test, because WorkflowStage maps
						// every other status above Posted to Unsaved; it also requires Unposted to
						// sort above Posted.
						if (WorkflowStage(entryStatus) > (int)JournalEntryStatus.Posted)
						{
							return 1;
						}
					}
					return 0;
				}
			}

			/// <summary>
			/// A lookup failure and an unsaved entry both give 0, so 0 does not prove the entry is
			/// absent on the server.
			/// </summary>
			public static int CWGetEntryExists(object cubeName, object entryId)
			{
				if (Module.IsInFunctionWizard)
				{
					return 0;
				}
				else
				{
					string forCube = ParamUtilities.GetCubeNameOnly(ADXUtils.GetFxnArgAsString(cubeName));
					string forId = ADXUtils.GetFxnArgAsString(entryId);
					IEntryStatusInterface entryStatus = GetEntryStatusFromCwAddIn(forCube, forId);
					if (entryStatus != null) 
					{
						// This is the same test as CWGetEntryIsSaved, so exists and saved always
						// agree.
						if (WorkflowStage(entryStatus) > (int)JournalEntryStatus.Unsaved)
						{
							return 1;
						}
					}
					return 0;
				}
			}
		}

		/// <summary>
		/// The entry's stage for the flags: Unposted is the reposted stage, after Posted, as the add-in
		/// shows it; Deleted and Invalid are at no stage of the workflow.
		/// </summary>
		private static int WorkflowStage(Data.Cache.IEntryStatusInterface entryStatus) =>
			entryStatus.StatusId <= (int)JournalEntryStatus.Posted || entryStatus.StatusId == (int)JournalEntryStatus.Unposted ? entryStatus.StatusId : (int)JournalEntryStatus.Unsaved;

		/// <summary>
		/// Looks the entry up in the companion add-in (ProgID "ElneNia.SoltaRo.Addin") by
		/// calling its CwGetJournalStatus(cube, entryId) late-bound. Every failure is swallowed and
		/// yields null: add-in not installed or not loaded, no Object, method missing, or the call
		/// throwing. Callers then report "Entry not found" or 0.
		/// </summary>
		private static Data.Cache.IEntryStatusInterface GetEntryStatusFromCwAddIn(string cube, string entryId)
		{
			// Declared outside the try so that the outer finally can release whichever of the two
			// was obtained before a failure.
			Microsoft.Office.Core.COMAddIns comAddIns = null;
			Microsoft.Office.Core.COMAddIn addIn = null;
			try
			{
				comAddIns = CurrentInstance.ExcelApp.COMAddIns;
				object progId = "ElneNia.SoltaRo.Addin";
				// Item takes the ProgID by ref as an object; an unknown ProgID throws, and the
				// outer catch turns that into null.
				addIn = comAddIns.Item(ref progId);
				// If the add-in is registered but exposes no Object, the InvokeMember call below
				// fails on null and the result is again null.
				object addInInstance = addIn.Object;
				try
				{
					// The method is bound by name at run time, so renaming it or changing its two
					// parameters in the other add-in fails only here, silently, at run time.
					object result = addInInstance.GetType().InvokeMember("CwGetJournalStatus",
								 BindingFlags.InvokeMethod, null,
								 addInInstance, new object[] { cube, entryId });
					// A result of any other type also comes back as null.
					return result as IEntryStatusInterface;
				}
				finally
				{
					// The add-in object is released right after the call; the returned status
					// object is not released here.
					if (addInInstance != null)
						if (System.Runtime.InteropServices.Marshal.IsComObject(addInInstance)) System.Runtime.InteropServices.Marshal.ReleaseComObject(addInInstance);
				}
			}
			catch
			{
			}
			finally
			{
				// Released in finally so the references are freed on success and on failure. addIn
				// goes before comAddIns, the reverse of the order they were taken.
				if (addIn != null)
					if (System.Runtime.InteropServices.Marshal.IsComObject(addIn)) System.Runtime.InteropServices.Marshal.ReleaseComObject(addIn);
				if (comAddIns != null)
					if (System.Runtime.InteropServices.Marshal.IsComObject(comAddIns)) System.Runtime.InteropServices.Marshal.ReleaseComObject(comAddIns);
			}
			// Reached only after an exception, because a successful call returns from inside the
			// inner try once both finally blocks have run.
			return null;
		}
	}
}
