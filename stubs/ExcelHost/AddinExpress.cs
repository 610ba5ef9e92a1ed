// Stand-in for Add-in Express (AddinExpress.MSO): the add-in and XLL module bases, ribbon controls
// with their events, the Excel application events component and the worksheet function
// descriptors. Connect(app) plays Office loading a module; ClickRibbonControl, SelectRibbonItem and
// CallFunction play the user clicking the ribbon and Excel calculating a worksheet function.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinExpress.MSO
{
    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    public enum ADXOfficeHostApp { ohaExcel = 1 }
    public enum ADXRibbons { msrExcelWorkbook = 1 }
    public enum ADXRibbonXControlSize { Regular = 0, Large = 1 }
    public enum ADXRibbonControlPropertyType { Caption, Enabled, ScreenTip, SuperTip, Visible }
    public enum ADXExcelWorksheetFunction { Caller, SheetNm }

    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXRibbonLoaded_EventHandler(object sender, IRibbonUI ribbon);
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXRibbonOnActionSelected_EventHandler(object sender, IRibbonControl control, string selectedId, int selectedIndex);
    public delegate void ADXRibbonPropertyChanging_EventHandler(object sender, ADXRibbonPropertyChangingEventArgs e);
    public delegate void ADXHostActiveObject_EventHandler(object sender, object hostObj);
    public delegate void ADXExcelSheet_EventHandler(object sender, object sheet, object range);
    public delegate void ADXHostBeforeAction_EventHandler(object sender, ADXHostBeforeActionEventArgs e);

    public class ADXRibbonPropertyChangingEventArgs : EventArgs
    {
        public ADXRibbonPropertyChangingEventArgs(ADXRibbonControlPropertyType propertyType, object value)
        {
            PropertyType = propertyType;
            Value = value;
        }

        public ADXRibbonControlPropertyType PropertyType { get; }
        public object Value { get; set; }
    }

    public class ADXHostBeforeActionEventArgs : EventArgs
    {
        public ADXHostBeforeActionEventArgs(object hostObject) { HostObject = hostObject; }
        public object HostObject { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>Base of both modules: a component container that Office loads into the host.</summary>
    public abstract class ADXModuleBase : Component
    {
        public string AddinName { get; set; }
        public object HostApplication { get; protected set; }
        public virtual IContainer GetContainer() => null;

        protected IEnumerable<T> Components<T>() =>
            GetContainer()?.Components.OfType<T>() ?? Enumerable.Empty<T>();
    }

    public class ADXAddinModule : ADXModuleBase
    {
        public static ADXAddinModule CurrentInstance { get; private set; }

        public string Description { get; set; }
        public bool HandleShortcuts { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }

        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXRibbonLoaded_EventHandler OnRibbonLoaded;

        /// <summary>
        /// Registration does nothing in this stub, unlike Add-in Express, where ADXRegister writes
        /// the add-in's COM and Office registry entries and ADXUnregister removes them.
        /// </summary>
        public static void ADXRegister(Type t) { }
        public static void ADXUnregister(Type t) { }
        public virtual void UninstallControls() { }

        /// <summary>
        /// Office loading the add-in: the module is listed under its ProgId in COMAddIns, its
        /// Excel events are hooked to the application, then AddinInitialize and OnRibbonLoaded run.
        /// </summary>
        public void Connect(Excel.ApplicationClass app)
        {
            HostApplication = app;
            CurrentInstance = this;
            var progId = GetType().GetCustomAttribute<ProgIdAttribute>()?.Value ?? GetType().FullName;
            app.COMAddIns.Register(new COMAddIn { ProgId = progId, Description = Description, Connect = true, Object = this });
            foreach (var events in Components<ADXExcelAppEvents>()) events.Attach(app);
            AddinInitialize?.Invoke(this, EventArgs.Empty);
            OnRibbonLoaded?.Invoke(this, new RibbonUI());
        }

        /// <summary>The user clicking an enabled ribbon button (found by its Id).</summary>
        public void ClickRibbonControl(string id)
        {
            var button = Components<ADXRibbonButton>().First(b => b.Id == id);
            if (!button.Enabled) throw new InvalidOperationException("The ribbon button is disabled: " + id);
            button.RaiseClick();
        }

        /// <summary>The user picking an item of a ribbon drop-down (found by its Id).</summary>
        public void SelectRibbonItem(string dropDownId, int index)
        {
            var dropDown = Components<ADXRibbonDropDown>().First(d => d.Id == dropDownId);
            if (!dropDown.Enabled) throw new InvalidOperationException("The ribbon drop-down is disabled: " + dropDownId);
            dropDown.SelectedItemIndex = index;
            dropDown.RaiseAction(index);
        }

        /// <summary>The ribbon asking a control for its tooltip or super tip.</summary>
        public object GetRibbonProperty(string id, ADXRibbonControlPropertyType type) =>
            Components<ADXRibbonControl>().First(c => c.Id == id).RaisePropertyChanging(type);

        private class RibbonUI : IRibbonUI
        {
            /// <summary>
            /// Invalidate does nothing in this stub, unlike the Office ribbon, where it makes the
            /// ribbon call every control's callbacks again.
            /// </summary>
            public void Invalidate() { }
        }
    }

    public class ADXXLLModule : ADXModuleBase
    {
        private Excel.Range _caller;

        public static ADXXLLModule CurrentInstance { get; private set; }

        /// <summary>True while Excel's Insert Function dialog evaluates a formula.</summary>
        public bool IsInFunctionWizard { get; set; }

        /// <summary>
        /// Both do nothing in this stub, unlike Add-in Express, where they register and unregister
        /// the XLL module with Excel.
        /// </summary>
        public static void RegisterXLLInternal(Type t) { }
        public static void UnregisterXLLInternal(Type t) { }

        public void Connect(Excel.ApplicationClass app)
        {
            HostApplication = app;
            CurrentInstance = this;
        }

        /// <summary>
        /// Excel calculating =FunctionName(args) in the caller cell: the function is found through
        /// the module's descriptors and called with omitted arguments as Missing.
        /// </summary>
        public object CallFunction(Excel.Range caller, string functionName, params object[] args)
        {
            var descriptor = Components<ADXExcelFunctionDescriptor>()
                .First(d => string.Equals(d.FunctionName, functionName, StringComparison.OrdinalIgnoreCase));
            var method = GetType().GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .Select(t => t.GetMethod(descriptor.FunctionName, BindingFlags.Public | BindingFlags.Static))
                .First(m => m != null);
            // Omitted arguments arrive as Missing; they are passed as values, not as "use the default".
            var arguments = method.GetParameters().Select((p, i) =>
                (System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Constant(i < args.Length ? args[i] : Missing.Value, p.ParameterType));
            var call = System.Linq.Expressions.Expression.Lambda<Func<object>>(
                System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(method, arguments), typeof(object))).Compile();
            _caller = caller;
            try
            {
                return call();
            }
            finally
            {
                _caller = null;
            }
        }

        /// <summary>Caller gives the calling cell as a reference; SheetNm gives "[Book]Sheet" of a reference.</summary>
        public object CallWorksheetFunction(ADXExcelWorksheetFunction function, object[] args)
        {
            switch (function)
            {
                case ADXExcelWorksheetFunction.Caller:
                    return _caller == null ? null : new ADXExcelRef(_caller);
                case ADXExcelWorksheetFunction.SheetNm:
                    var sheet = ((ADXExcelRef)args[0]).Range.Worksheet;
                    return "[" + ((Excel.Workbook)sheet.Parent).Name + "]" + sheet.Name;
                default:
                    throw new NotSupportedException(function.ToString());
            }
        }
    }

    /// <summary>A reference handed to a worksheet function; indexes are zero-based.</summary>
    public class ADXExcelRef
    {
        internal readonly Excel.Range Range;

        public ADXExcelRef(Excel.Range range)
        {
            Range = range;
            RowFirst = range.Row - 1;
            ColumnFirst = range.Column - 1;
            RowLast = RowFirst + range.Rows.Count - 1;
            ColumnLast = ColumnFirst + range.Columns.Count - 1;
        }

        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }

        public object GetValue() => Range.Value2;
    }

    public class ADXExcelFunctionCategory : Component
    {
        public ADXExcelFunctionCategory(IContainer container) { container.Add(this); }
        public string CategoryName { get; set; }
        public List<ADXExcelFunctionDescriptor> FunctionDescriptors { get; } = new List<ADXExcelFunctionDescriptor>();
    }

    public class ADXExcelFunctionDescriptor : Component
    {
        public ADXExcelFunctionDescriptor(IContainer container) { container.Add(this); }
        public string Description { get; set; }
        public string FunctionName { get; set; }
        public bool IsVolatile { get; set; }
        public List<ADXExcelParameterDescriptor> ParameterDescriptors { get; } = new List<ADXExcelParameterDescriptor>();
    }

    public class ADXExcelParameterDescriptor : Component
    {
        public ADXExcelParameterDescriptor(IContainer container) { container.Add(this); }
        public bool AcceptAsArray { get; set; }
        public string Description { get; set; }
        public string ParameterName { get; set; }
    }

    /// <summary>Forwards the host application's events to the add-in's handlers.</summary>
    public class ADXExcelAppEvents : Component
    {
        public ADXExcelAppEvents(IContainer container) { container.Add(this); }

        public event ADXHostActiveObject_EventHandler SheetActivate;
        public event ADXExcelSheet_EventHandler SheetChange;
        public event ADXHostActiveObject_EventHandler WorkbookActivate;
        public event ADXHostBeforeAction_EventHandler WorkbookBeforeClose;

        internal void Attach(Excel.ApplicationClass app)
        {
            app.SheetActivate += sh => SheetActivate?.Invoke(this, sh);
            app.SheetChange += (sh, target) => SheetChange?.Invoke(this, sh, target);
            app.WorkbookActivate += wb => WorkbookActivate?.Invoke(this, wb);
            app.WorkbookBeforeClose += (Excel.Workbook wb, ref bool cancel) =>
            {
                var e = new ADXHostBeforeActionEventArgs(wb);
                WorkbookBeforeClose?.Invoke(this, e);
                cancel = e.Cancel;
            };
        }
    }

    public class ADXRibbonControlCollection : CollectionBase
    {
        public int Add(object control) => List.Add(control);
        public object this[int index] => List[index];
    }

    public abstract class ADXRibbonControl : Component
    {
        protected ADXRibbonControl(IContainer container) { container?.Add(this); }

        public string Id { get; set; }
        public string Caption { get; set; }
        public bool Enabled { get; set; } = true;
        public string KeyTip { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public System.Drawing.Color ImageTransparentColor { get; set; }
        public int Image { get; set; } = -1;
        public string ImageMso { get; set; }
        public System.Windows.Forms.ImageList ImageList { get; set; }
        public ADXRibbonXControlSize Size { get; set; }
        public ADXRibbonControlCollection Controls { get; } = new ADXRibbonControlCollection();

        public event ADXRibbonPropertyChanging_EventHandler PropertyChanging;

        internal object RaisePropertyChanging(ADXRibbonControlPropertyType type)
        {
            var e = new ADXRibbonPropertyChangingEventArgs(type, null);
            PropertyChanging?.Invoke(this, e);
            return e.Value;
        }

        internal IRibbonControl AsRibbonControl() => new RibbonControl(Id);

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
            /// <summary>
            /// Context and Tag are always null in this stub, unlike Office, where Context gives the
            /// window that holds the ribbon and Tag gives the control's tag.
            /// </summary>
            public object Context => null;
            public string Tag => null;
        }
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container) { }
        public string InsertAfterIdMso { get; set; }
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }
    }

    public class ADXRibbonBox : ADXRibbonControl
    {
        public ADXRibbonBox(IContainer container) : base(container) { }
    }

    public class ADXRibbonSeparator : ADXRibbonControl
    {
        public ADXRibbonSeparator(IContainer container) : base(container) { }
    }

    public class ADXRibbonMenu : ADXRibbonControl
    {
        public ADXRibbonMenu(IContainer container) : base(container) { }
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }

        public event ADXRibbonOnAction_EventHandler OnClick;

        internal void RaiseClick() => OnClick?.Invoke(this, AsRibbonControl(), false);
    }

    public class ADXRibbonItem : ADXRibbonControl
    {
        public ADXRibbonItem() : base(null) { }
    }

    public class ADXRibbonDropDown : ADXRibbonControl
    {
        public ADXRibbonDropDown(IContainer container) : base(container) { }

        public int SelectedItemIndex { get; set; }
        public bool ShowCaption { get; set; } = true;
        public string SizeString { get; set; }
        public ADXRibbonControlCollection Items { get; } = new ADXRibbonControlCollection();

        public event ADXRibbonOnActionSelected_EventHandler OnAction;

        /// <summary>Asks the ribbon to read the items again; the stand-in reads them live.</summary>
        public void Invalidate() { }

        internal void RaiseAction(int index) =>
            OnAction?.Invoke(this, AsRibbonControl(), (Items[index] as ADXRibbonItem)?.Id, index);
    }

    public class ADXContextMenu : Component
    {
        public ADXContextMenu(IContainer container) { container.Add(this); }
        public string CommandBarTag { get; set; }
        public ADXRibbonControlCollection Controls { get; } = new ADXRibbonControlCollection();
        public ADXOfficeHostApp SupportedApps { get; set; }
        public bool Temporary { get; set; }
        public int UpdateCounter { get; set; }
    }

    public class ADXCommandBarButton : Component
    {
        public ADXCommandBarButton(IContainer container) { container.Add(this); }
        public string Caption { get; set; }
        public string ControlTag { get; set; }
        public System.Drawing.Color ImageTransparentColor { get; set; }
        public bool Temporary { get; set; }
        public int UpdateCounter { get; set; }
        /// <summary>The Office command bar button behind this control, once the host has built it.</summary>
        public object ControlObj { get; set; } = new CommandBarButton();
    }
}
