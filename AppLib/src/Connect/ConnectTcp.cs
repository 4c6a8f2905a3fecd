/*
 * Serializable TCP connection settings: an address history and a tree of items that can hold child
 * items, with a selected item name. After XML loading, SetParents must rebuild the Parent links
 * before RemoveInvalid runs, because removal goes through Parent. ConnectTcpProvider exposes one
 * static instance and flattens its tree into a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace AppLib.Connect
{
    [Serializable]
    public  class ConnectTcp

    {
        public int DeviceNameCounter;
        public int GroupNameCounter;
        public bool AdvancedSettings;
        public List<AddressHistoryItem> AddressHistory { get; set; }
        public List<TcpHiearchicalItem> Items { get; set; }
        public string SelectedItemName { get; set; }
    

        public ConnectTcp()
        {
            AddressHistory = new List<AddressHistoryItem>();
            Items = new List<TcpHiearchicalItem>();

            SelectedItemName = null;
            AdvancedSettings = false;
        }

        /// <summary>
        /// Appends idx and recurses with idx+1 until the name is free. For example, with "Device 1"
        /// and "Device 2" taken, ("Device", 1) returns "Device 3". Only the given collection is
        /// checked, not the whole tree.
        /// </summary>
        public string GetUniqueName(IEnumerable<TcpHiearchicalItem> coll, string name, int idx)
        {
            var ret = name + " " + idx;

            if (coll.Any(x => x.Name == ret))
            {
                idx++;
                ret = GetUniqueName(coll, name, idx);
            }
            return ret;
        }

        #region Remove invalid items
        //when loading from xml all parents are null.
        //this function trying to restore all items parent property, that as it should be.
        internal static void SetParents(List<TcpHiearchicalItem> items, TcpHiearchicalItem parent)
        {
            foreach (var item in items)
            {
                item.Parent = parent;
                SetParents(item.Items, item);
            }
        }

        //removes all invalid items (by their format)
        internal void RemoveInvalid()
        {
            // Invalid items are collected first and removed afterwards, because removing from a
            // list during its foreach would throw.
            var itemsToRemove = new List<TcpHiearchicalItem>();
            ValidateItems(this.Items, itemsToRemove);

            if (itemsToRemove.Count > 0)
            {
                foreach (var item in itemsToRemove)
                {
                    // A null Parent marks a top-level item. If an invalid item's parent is also
                    // removed, the child's removal affects only the detached subtree.
                    if (item.Parent == null)
                        this.Items.Remove(item);
                    else
                        item.Parent.Items.Remove(item);
                }
            }
        }

        private void ValidateItems(List<TcpHiearchicalItem> items, List<TcpHiearchicalItem> itemsToRemove)
        {
            foreach (var item in items)
            {
                // Children are checked even when their parent is invalid.
                if (!item.Validate())
                    itemsToRemove.Add(item);

                if (item.Items.Count > 0)
                    ValidateItems(item.Items, itemsToRemove);
            }
        }
        #endregion Remove invalid items
    }


    //will give us a flatten representation of the hirearchical ConnectTcp file, for the All-device group in ConnectPageTcp
    public class ConnectTcpProvider
    {
        /// <summary>
        /// Must be assigned before GetAllItems, which dereferences it.
        /// </summary>
        private static ConnectTcp mInstance;
        public static ConnectTcp Instance
        {
            set { mInstance = value; }
            get { return mInstance; }
        }

        /// <summary>
        /// Each GetAllItems call replaces this list, so an earlier result is not changed by later
        /// calls.
        /// </summary>
        private static List<TcpHiearchicalItem> list;
        private ConnectTcpProvider()
        {
        }

        public static List<TcpHiearchicalItem> GetAllItems()
        {
            list = new List<TcpHiearchicalItem>();
            AllItems(Instance.Items);
            return list;
        }

        /// <summary>
        /// Items are added in pre-order. Only Group items are descended into, so children under any
        /// other type are left out.
        /// </summary>
        private static void AllItems(List<TcpHiearchicalItem> items)
        {
            foreach (var item in items)
            {
                list.Add(item);
                if (item.Type == TcpHiearchicalItemType.Group)
                {
                    AllItems(item.Items);
                }
            }
        }
    }
}
