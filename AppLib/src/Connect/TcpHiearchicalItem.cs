/*
 * A node in the saved tree of TCP connections: either a group or a host with address, port,
 * credentials and child items. Each node reaches its parent through Parent, which is kept out of
 * XML, and builds its path by walking up the parents. The Validate helpers check the required
 * fields. Name checks compare against every item returned by ConnectTcpProvider.GetAllItems().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Threading;
using Telerik.Windows.Controls.TreeView;

namespace AppLib.Connect
{
    [Serializable]
    public class TcpHiearchicalItem
    {
        /// <summary>
        /// Left out of XML so a child does not write its parent back into the document; it has to
        /// be set again after loading.
        /// </summary>
        [XmlIgnore]
        public TcpHiearchicalItem Parent { get; set; }

        /// <summary>
        /// Joins names from the root down with backslashes. For example, group "Site" holding
        /// "Srv1" gives "Site\Srv1". ConnectView looks tree items up by this path.
        /// </summary>
        public string Path
        {
            get
            {
                if (this.Parent != null)
                {
                    return Parent.Path + "\\" + this.Name;
                }
                return this.Name;
            }
        }

        public string Name { get; set; }
        public string Address { get; set; }
        public uint Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public bool IsSavePassword { get; set; }

        private List<TcpHiearchicalItem> _items;
        public List<TcpHiearchicalItem> Items { get { return _items; } }
        public TcpHiearchicalItemType Type { get; set; }
        public bool IsDefault { get; set; }

        /// <summary>
        /// The parameterless form creates a group and leaves Port at 0; XmlSerializer needs this
        /// constructor.
        /// </summary>
        public TcpHiearchicalItem()
        {
            this.Type = TcpHiearchicalItemType.Group;
            this._items = new List<TcpHiearchicalItem>();
        }

        public TcpHiearchicalItem(TcpHiearchicalItemType type)
        {
            this._items = new List<TcpHiearchicalItem>();
            this.Type = type;
            this.Port = LnApp.DefaultHostPort;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        internal bool Validate()
        {
            return ValidateName() && ValidateAddress() && ValidateUsername();
        }

        public bool ValidateName()
        {
            // Fails for an empty name, or when more than one item in the whole tree has this name.
            // The item itself counts once, so two items named "A" give a count of 2 and fail.
            return !string.IsNullOrEmpty(Name) && ConnectTcpProvider.GetAllItems().Where(c => c.Name == Name).Count() <= 1;
        }

        public bool ValidateAddress()
        {
            return !string.IsNullOrEmpty(Address);
        }

        public bool ValidateUsername()
        {
            return !string.IsNullOrEmpty(Username);
        }
    }
}
