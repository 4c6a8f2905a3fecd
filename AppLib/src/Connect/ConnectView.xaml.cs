/*
 * Code-behind for a WPF connection page that switches between a TCP panel and a USB panel and
 * collects passwords. It passes password edits out through events and lets the user reorganise a
 * tree of TCP hosts by drag and drop. Tree items and the tree's DataContext are reached by
 * reflection: items must expose an "_Item" property holding a TcpHiearchicalItem, and the
 * DataContext must have a public SetNewParent method. tmpValid carries the connect button's
 * enabled state from a switch to USB back to the next switch to TCP. _changingPassword mutes the
 * outgoing password events while SetPassword or SetUsbPassword writes a box.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using Telerik.Windows.DragDrop.Behaviors;
using AppLib.SharedStyles;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using System.Reflection;

namespace AppLib.Connect
{
    public partial class ConnectView : Page
    {
        private bool _IsBackButtonVisible;        
        /// <summary>
        /// Starts true, so switching to TCP before ever visiting USB leaves the connect button
        /// enabled.
        /// </summary>
        private bool tmpValid = true;

        public static readonly DependencyProperty IsUsbExpandedProperty = DependencyProperty.Register(
            "IsUsbExpanded", typeof(bool), typeof(ConnectView), new UIPropertyMetadata(false)
        );

        public bool IsUsbExpanded
        {
            get { return (bool)GetValue(IsUsbExpandedProperty); }
            // The panels are switched only in this CLR setter; a binding or a direct SetValue
            // changes the property without touching any panel.
            set
            {
                if (value)
                {
                    tcpGrid.Visibility = tcpGridList.Visibility = System.Windows.Visibility.Collapsed;
                    usbGridList.Visibility = usbGrid.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // In TCP mode the host list appears only while the advanced-options box is
                    // checked.
                    tcpGridList.Visibility = showAdvOptBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;  
                    tcpGrid.Visibility = System.Windows.Visibility.Visible;
                    usbGridList.Visibility = usbGrid.Visibility = System.Windows.Visibility.Collapsed;
                }
                SetValue(IsUsbExpandedProperty, value);
            }
        }

        private ViewType _Type = ViewType.TcpUsb;
        [Flags]
        public enum ViewType
        {
            None = 0x00,
            Tcp = 0x01,
            Usb = 0x02,
            TcpUsb = Tcp | Usb
        }

        public ViewType Type
        {
            get { return _Type; }
            set
            {
                _Type = value;
                // Flag test, e.g. TcpUsb is 3, and 3 & Tcp gives 1, so useTcp is true; Usb alone
                // is 2, and 2 & Tcp gives 0.
                bool useTcp = (value & ViewType.Tcp) > 0;
                bool useUsb = (value & ViewType.Usb) > 0;

                if (useTcp)
                {
                    // Assigning false again while already false re-runs the setter, so the TCP
                    // panel layout is applied even though the value does not change.
                    if (!IsUsbExpanded)
                    {
                        IsUsbExpanded = false;
                    }
                }

                // Unless both are TCP and USB are enabled, we hide the radio buttons
                stack.Visibility = (useTcp && useUsb) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public ConnectView()
        {
            InitializeComponent();

            // An empty group separator makes a port such as 7008 display as "7008" rather than
            // "7,008".
            radNumericPort.NumberFormatInfo = new NumberFormatInfo();
            radNumericPort.NumberFormatInfo.NumberGroupSeparator = "";

            // The final true also subscribes to drag events that tree items have already marked
            // handled, so these handlers still run.
            DragDropManager.AddDragInitializeHandler(treeView1, OnDragInitialize, true);
            DragDropManager.AddDragOverHandler(treeView1, OnDragOver, true);
            DragDropManager.AddDragDropCompletedHandler(treeView1, OnDragEnded, true);
            
            // Both password boxes share one pair of handlers, which together make a click into an
            // unfocused box select its whole content.
            passwordBox1.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(passwordBox1_PreviewMouseLeftButtonDown);            
            passwordBox1.GotFocus += new RoutedEventHandler(passwordBox1_GotFocus);
            passwordBox2.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(passwordBox1_PreviewMouseLeftButtonDown);
            passwordBox2.GotFocus += new RoutedEventHandler(passwordBox1_GotFocus);

            passwordBox2.IsVisibleChanged += new DependencyPropertyChangedEventHandler(passwordBox2_IsVisibleChanged);
            passwordBox1.IsVisibleChanged += new DependencyPropertyChangedEventHandler(passwordBox1_IsVisibleChanged);

            IsBackButtonVisible = false;

            // Reads the AssemblyTitleAttribute of the running application; indexing [0] requires
            // that the attribute is present.
            var title = System.Windows.Application.Current.GetType().Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false)[0] as System.Reflection.AssemblyTitleAttribute;

            // The list label depends on which application hosts the page: one title gets the
            // USB-detected text, all others get the TCP list text.
            if (title.Title == AppLib.SharedStrings.Resources.AppNameServiceTool)
            {
                this.serverlist.Content = AppLib.SharedStrings.Resources.ConnectViewUsbDetectedList;
                return;
            }

            this.serverlist.Content = AppLib.SharedStrings.Resources.ConnectViewConnectionTcpList;
        }

        /// <summary>
        /// The focus moves to a password box as soon as that box becomes visible.
        /// </summary>
        void passwordBox1_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                passwordBox1.Focus();
        }

        void passwordBox2_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                passwordBox2.Focus();
        }

        /// <summary>
        /// The first click only focuses the box and is marked handled, so the caret is not placed
        /// and the SelectAll done in GotFocus stays in effect.
        /// </summary>
        void passwordBox1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PasswordBox pb = sender as PasswordBox;
            if (!pb.IsFocused)
            {
                pb.Focus();
                e.Handled = true;
            }
        }

        void passwordBox1_GotFocus(object sender, RoutedEventArgs e)
        {
            PasswordBox pb = sender as PasswordBox;
            pb.SelectAll();
        }

        /// <summary>
        /// When USB is chosen, the connect button's current state is saved in tmpValid and the
        /// button is forced on. RadioButton_Checked_1 later restores the saved state.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if ((Type & ViewType.Usb) > 0)
            {
                IsUsbExpanded = true;
            }
            StackBtns.Visibility = Visibility.Collapsed;
            tmpValid = connectBtn.IsEnabled;
            connectBtn.IsEnabled = true;

        }

        /// <summary>
        /// Returning to TCP restores the connect button state saved by RadioButton_Checked. The
        /// button row follows the TCP list's visibility, which depends on the advanced-options box.
        /// </summary>
        private void RadioButton_Checked_1(object sender, RoutedEventArgs e)
        {
            if ((Type & ViewType.Tcp) > 0)
            {
                IsUsbExpanded = false;
            }
            StackBtns.Visibility = tcpGridList.Visibility;
            connectBtn.IsEnabled = tmpValid;
        }
       
        public bool IsBackButtonVisible
        {
            get { return _IsBackButtonVisible; }
            set { _IsBackButtonVisible = value; BackBtn.Visibility = _IsBackButtonVisible ? Visibility.Visible : Visibility.Collapsed; }
        }

        // Current Password
        private bool _changingPassword = false;
        public event Action<string> PasswordChanged;
        public event Action<string> UsbPasswordChanged;

        /// <summary>
        /// The flag is raised around the assignment so passwordBox2_PasswordChanged returns early
        /// and does not echo the value back through PasswordChanged.
        /// </summary>
        public void SetPassword(string pwd)
        {
            _changingPassword = true;
            passwordBox2.Password = pwd;
            _changingPassword = false;
        }

        /// <summary>
        /// Same muting as SetPassword, but for the USB box, whose edits are reported by
        /// UsbPasswordChanged.
        /// </summary>
        public void SetUsbPassword(string pwd)
        {
            _changingPassword = true;
            passwordBox1.Password = pwd;
            _changingPassword = false;
        }
        
        private void passwordBox2_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_changingPassword) { return; }
            if (PasswordChanged != null)
                PasswordChanged(passwordBox2.Password);
        }

        /// <summary>
        /// Scrolls the selected host into view when the grid loads, locating its tree item by the
        /// TcpHiearchicalItem.Path of the wrapped item.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (treeView1.SelectedItem != null)
            {
                // GetProperty returns null if the selected object has no "_Item" property, so the
                // next call would throw; selected objects must expose it.
                TcpHiearchicalItem selectItem = treeView1.SelectedItem.GetType().GetProperty("_Item").GetValue(treeView1.SelectedItem, null) as TcpHiearchicalItem;
                if (selectItem != null)
                {
                    RadTreeViewItem item = this.treeView1.GetItemByPath(selectItem.Path);
                    if (item != null)
                        item.BringIntoView();
                }
            }
        }

        private void passwordBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_changingPassword) { return; }
            if (UsbPasswordChanged != null)
                UsbPasswordChanged(passwordBox1.Password);
        }

        private void TextBox_Error(object sender, System.Windows.Controls.ValidationErrorEventArgs e)
        {
            var b = txtUserName.IsVisible;            
        }
              
        /// <summary>
        /// The drag visual shows the data bound to the pressed element. Using the press point as
        /// the offset keeps the pointer at the same spot on the visual.
        /// </summary>
        void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            e.DragVisual = new DragVisual()
            {
                Style = Application.Current.FindResource("DragVisualStyle") as Style,
                Content = (e.OriginalSource as FrameworkElement).DataContext,
                ContentTemplate = this.Resources["DragVisula"] as DataTemplate
            };

            e.DragVisualOffset = e.RelativeStartPoint;

            e.AllowedEffects = DragDropEffects.All;
        }
        
        void OnDragEnded(object sender, DragDropCompletedEventArgs e)
        {
            // Calls SetNewParent on the tree's DataContext with three arguments: the target's
            // data, or null when no target item exists; the dragged items; and the string "inside"
            // or null.
            TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            RadTreeView rv = sender as RadTreeView;
            object dataCtx = rv.DataContext;
            if (options.DropPosition == DropPosition.Inside)
            {                
                // Requires a public method named SetNewParent on the DataContext, otherwise
                // dynMethod is null and Invoke throws.
                System.Reflection.MethodInfo dynMethod = dataCtx.GetType().GetMethod("SetNewParent");
                dynMethod.Invoke(dataCtx, new object[] 
                { 
                    options.DropTargetItem!=null ? options.DropTargetItem.DataContext:null,
                    options.DraggedItems,
                    "inside"
                });
            }
            else
            {                
                dataCtx.GetType().GetMethod("SetNewParent").Invoke(dataCtx, new object[] 
                { 
                    options.DropTargetItem!=null ? options.DropTargetItem.DataContext:null,
                    options.DraggedItems,
                    null
                });
            }            
        }
        
        /// <summary>
        /// Blocks dropping inside any item whose type is not Group. Dropping before or after such
        /// an item is still allowed.
        /// </summary>
        void OnDragOver(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            if (options.DropTargetItem != null)
            {
                TcpHiearchicalItem target = options.DropTargetItem.DataContext.GetType().GetProperty("_Item").GetValue(options.DropTargetItem.DataContext, null) as TcpHiearchicalItem;
                if (target != null)
                {
                    if (target.Type != TcpHiearchicalItemType.Group)
                    {
                        if (options.DropPosition == DropPosition.Inside)
                        {
                            options.DropAction = DropAction.None;
                            options.UpdateDragVisual();
                        }
                    }
                }
            }
        }        

        /// <summary>
        /// The advanced rows appear only if the TCP radio (cbTcp) is checked, so checking the box
        /// while USB is active changes nothing.
        /// </summary>
        private void showAdvOptBox_Checked(object sender, RoutedEventArgs e)
        {
            if (cbTcp.IsChecked != null)
            {
                if (cbTcp.IsChecked.Value)
                {
                    this.tcpGridList.Visibility = Visibility.Visible;
                    this.StackBtns.Visibility = Visibility.Visible;
                    this.serverNameGrid.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// A selected tree item must have an "_Item" property. The server name field stays
        /// visible only when that item is a group; with nothing selected it is hidden.
        /// </summary>
        private void showAdvOptBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.tcpGridList.Visibility = Visibility.Collapsed;
            this.StackBtns.Visibility = Visibility.Collapsed;
            TcpHiearchicalItem selectItem = treeView1.SelectedItem == null ? null : treeView1.SelectedItem.GetType().GetProperty("_Item").GetValue(treeView1.SelectedItem, null) as TcpHiearchicalItem;
            if (selectItem != null && selectItem.Type == TcpHiearchicalItemType.Group)
                this.serverNameGrid.Visibility = Visibility.Visible;
            else
                this.serverNameGrid.Visibility = Visibility.Collapsed;
        }
    }
}
