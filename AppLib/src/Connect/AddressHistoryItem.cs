/*
 * Bindable wrapper around one address string that raises PropertyChanged whenever Address is
 * assigned, even when the value is the same.
 */
using System;
using System.ComponentModel;

namespace AppLib.Connect
{
    public class AddressHistoryItem : INotifyPropertyChanged
    {
        private string _Address;
        public string Address
        {
            get
            {
                return _Address;
            }
            set
            {
                _Address = value;
                NotifyPropertyChanged("Address");
            }
        }

        public AddressHistoryItem()
        {
            _Address = "";
        }

        /// <summary>
        /// Both constructors write the field directly, so construction raises no notification.
        /// </summary>
        public AddressHistoryItem(string address)
        {
            _Address = address;
        }

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
