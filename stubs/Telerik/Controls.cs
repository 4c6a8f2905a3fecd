// Stand-in for the Telerik UI for WPF controls (not served): plain WPF subclasses with the members AppLib uses.
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadComboBox : ComboBox { }

    public class RadNumericUpDown : Control
    {
        /// <summary>
        /// In this stub it is a plain property on a template-less control with no value, so setting
        /// it changes nothing shown, unlike Telerik, where it formats the displayed number.
        /// </summary>
        public NumberFormatInfo NumberFormatInfo { get; set; }
    }

    public class RadTreeViewItem : TreeViewItem
    {
        protected override DependencyObject GetContainerForItemOverride() { return new RadTreeViewItem(); }
    }

    public class RadTreeView : System.Windows.Controls.TreeView
    {
        /// <summary>
        /// Only stored in this stub; unlike Telerik, setting it turns on no dragging.
        /// </summary>
        public bool IsDragDropEnabled { get; set; }

        protected override DependencyObject GetContainerForItemOverride() { return new RadTreeViewItem(); }

        /// <summary>Follows a backslash-separated path of item texts (item's ToString) from the root.</summary>
        public RadTreeViewItem GetItemByPath(string path)
        {
            ItemsControl parent = this;
            RadTreeViewItem found = null;
            foreach (var part in path.Split('\\'))
            {
                var item = parent.Items.Cast<object>().FirstOrDefault(i => i != null && i.ToString() == part);
                found = item == null ? null : parent.ItemContainerGenerator.ContainerFromItem(item) as RadTreeViewItem;
                if (found == null)
                    return null;
                parent = found;
            }
            return found;
        }
    }

    public enum DropPosition { Before, Inside, After }
}

namespace Telerik.Windows.Controls.TreeView
{
    using Telerik.Windows.DragDrop;
    using Telerik.Windows.DragDrop.Behaviors;

    public class TreeViewDragDropOptions
    {
        public const string Key = "TreeViewDragDropOptions";
        public DropPosition DropPosition { get; set; }
        public RadTreeViewItem DropTargetItem { get; set; }
        public System.Collections.IEnumerable DraggedItems { get; set; }
        public DropAction DropAction { get; set; }
        public DragVisual DragVisual { get; set; }

        /// <summary>Shows on the drag visual whether the current drop is allowed.</summary>
        public void UpdateDragVisual()
        {
            if (DragVisual != null)
                DragVisual.IsEnabled = DropAction != DropAction.None;
        }
    }
}

namespace Telerik.Windows.DragDrop.Behaviors
{
    public enum DropAction { None, Move, Copy }
}
