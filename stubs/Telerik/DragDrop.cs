// Stand-in for the Telerik UI for WPF drag-and-drop manager (not served): routed events and argument types AppLib uses.
using System.Windows;

namespace Telerik.Windows.DragDrop
{
    public class DragVisual : System.Windows.Controls.ContentControl { }

    public class DragInitializeEventArgs : RoutedEventArgs
    {
        public DragInitializeEventArgs(RoutedEvent e, object source) : base(e, source) { }
        public object DragVisual { get; set; }
        public Point DragVisualOffset { get; set; }
        public Point RelativeStartPoint { get; set; }
        public DragDropEffects AllowedEffects { get; set; }
    }

    public class DragEventArgs : RoutedEventArgs
    {
        public DragEventArgs(RoutedEvent e, object source, object data) : base(e, source) { Data = data; }
        public object Data { get; private set; }
    }

    public class DragDropCompletedEventArgs : RoutedEventArgs
    {
        public DragDropCompletedEventArgs(RoutedEvent e, object source, object data) : base(e, source) { Data = data; }
        public object Data { get; private set; }
    }

    public delegate void DragInitializeEventHandler(object sender, DragInitializeEventArgs e);
    public delegate void DragEventHandler(object sender, DragEventArgs e);
    public delegate void DragDropCompletedEventHandler(object sender, DragDropCompletedEventArgs e);

    /// <summary>
    /// Nothing in this stub raises these events from mouse input, unlike Telerik, whose manager
    /// starts drags itself; here handlers run only when code raises the events itself.
    /// </summary>
    public static class DragDropManager
    {
        public static readonly RoutedEvent DragInitializeEvent = EventManager.RegisterRoutedEvent("DragInitialize", RoutingStrategy.Bubble, typeof(DragInitializeEventHandler), typeof(DragDropManager));
        public static readonly RoutedEvent DragOverEvent = EventManager.RegisterRoutedEvent("DragOver", RoutingStrategy.Bubble, typeof(DragEventHandler), typeof(DragDropManager));
        public static readonly RoutedEvent DragDropCompletedEvent = EventManager.RegisterRoutedEvent("DragDropCompleted", RoutingStrategy.Bubble, typeof(DragDropCompletedEventHandler), typeof(DragDropManager));

        public static void AddDragInitializeHandler(DependencyObject target, DragInitializeEventHandler handler, bool handledEventsToo)
        {
            ((UIElement)target).AddHandler(DragInitializeEvent, handler, handledEventsToo);
        }

        public static void AddDragOverHandler(DependencyObject target, DragEventHandler handler, bool handledEventsToo)
        {
            ((UIElement)target).AddHandler(DragOverEvent, handler, handledEventsToo);
        }

        public static void AddDragDropCompletedHandler(DependencyObject target, DragDropCompletedEventHandler handler, bool handledEventsToo)
        {
            ((UIElement)target).AddHandler(DragDropCompletedEvent, handler, handledEventsToo);
        }
    }

    public static class DragDropPayloadManager
    {
        /// <summary>The payload is a WPF data object; returns the entry stored under format, or null.</summary>
        public static object GetDataFromObject(object data, string format)
        {
            var obj = data as IDataObject;
            return obj != null && obj.GetDataPresent(format) ? obj.GetData(format) : null;
        }
    }
}
