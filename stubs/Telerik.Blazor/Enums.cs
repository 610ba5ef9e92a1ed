// Stand-in for Telerik UI for Blazor: the enums and theme constants the callers pass to the components.
namespace Telerik.Blazor
{
    public enum ButtonType { Submit, Button, Reset }
    public enum SortMode { Single, Multiple }
    public enum GridSelectionMode { None, Single, Multiple }
    public enum GridFilterMode { None, FilterRow, FilterMenu }
    public enum GridFilterEditorType { TextBox, DatePicker, DateTimePicker }
    public enum TreeListSelectionMode { None, Single, Multiple }
    public enum TreeListFilterMode { None, FilterRow, FilterMenu }
    public enum TreeListEditMode { None, Inline, Incell, Popup }
    public enum TreeViewSelectionMode { None, Single, Multiple }
    public enum FilterMenuType { Menu, CheckBoxList }
    public enum StringFilterOperator { StartsWith, Contains, EndsWith, IsEqualTo }
    public enum BreadcrumbCollapseMode { Auto, Wrap, None }
    public enum AnimationType { None, Fade, PushDown, PushUp, SlideDown, ZoomIn }
    public enum SplitterOrientation { Horizontal, Vertical }
    public enum TabPosition { Top, Bottom, Left, Right }
    public enum TextAreaResizeMode { None, Both, Horizontal, Vertical, Auto }
    public enum RadioGroupLayout { Vertical, Horizontal }
    public enum ButtonGroupSelectionMode { Single, Multiple }
    public enum MultiSelectTagMode { Multiple, Single }
    public enum ColumnTextAlign { Left, Center, Right }

    /// <summary>Class-name constants the callers pass as FillMode, Size and Rounded.</summary>
    public static class ThemeConstants
    {
        public static class FillMode
        {
            public const string Solid = "solid";
            public const string Flat = "flat";
            public const string Outline = "outline";
            public const string Link = "link";
        }

        public static class Button
        {
            public static class FillMode
            {
                public const string Solid = "solid";
                public const string Flat = "flat";
                public const string Outline = "outline";
                public const string Link = "link";
            }

            public static class Size
            {
                public const string Small = "sm";
                public const string Medium = "md";
                public const string Large = "lg";
            }
        }

        public static class ComboBox
        {
            public static class FillMode
            {
                public const string Solid = "solid";
                public const string Flat = "flat";
                public const string Outline = "outline";
            }
        }
    }
}

namespace Telerik.Blazor.Components
{
    public enum NotificationHorizontalPosition { Left, Center, Right }
    public enum NotificationVerticalPosition { Top, Bottom }
    public enum TreeViewDropPosition { Over, Before, After }
    public enum TreeListRowDropPosition { Over, Before, After }
}
