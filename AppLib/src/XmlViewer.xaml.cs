/*
 * Shows an XmlDocument in a tree view. Setting the Document dependency property triggers a
 * callback that wraps the document in an XmlDataProvider and binds the tree's items to it.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Xml;

namespace AppLib
{
	public partial class XmlViewer : UserControl
	{
		public XmlViewer()
		{
			this.InitializeComponent();
		}

		public static readonly DependencyProperty DocumentProperty =
			DependencyProperty.Register(
			"Document",
			typeof(XmlDocument),
			typeof(XmlViewer),
			new PropertyMetadata(null,
				new PropertyChangedCallback(BindXMLDocument)));

		public XmlDocument Document
		{
			get
			{
				return (XmlDocument)GetValue(DocumentProperty);
			}
			set
			{
				SetValue(DocumentProperty, value);
			}
		}

		private static void BindXMLDocument(
			DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var me = d as XmlViewer;
			var doc = e.NewValue as XmlDocument;

			// A null document clears the tree's items rather than binding to an empty provider.
			if (doc == null)
			{
				me.xmlTree.ItemsSource = null;
				return;
			}

			var dataprovider = new XmlDataProvider();
			dataprovider.Document = doc;

			var itemsBinding = new Binding();
			itemsBinding.Source = dataprovider;
			// The XPath selects every child node of the document, so the tree's top level is the
			// document's child nodes, not only the root element.
			itemsBinding.XPath = "child::node()";
			me.xmlTree.SetBinding(TreeView.ItemsSourceProperty, itemsBinding);
		}
	}
}
