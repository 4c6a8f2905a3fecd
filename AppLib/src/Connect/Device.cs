using System.Security.Cryptography;

namespace AppLib.Connect
{
	/// <summary>
	/// types of connection
	/// </summary>
	public enum ConnectType
	{
		/// <summary>
		/// using USB
		/// </summary>
		Usb,
		/// <summary>
		/// usint TCP
		/// </summary>
		Tcp
	}

	/// <summary>
	/// the hiearchical item type in the treeview 
	/// </summary>
	public enum TcpHiearchicalItemType
	{
		/// <summary>
		/// represents a group of TCP instruments
		/// </summary>
		Group,
		/// <summary>
		/// rerpresents a single TCP instrument
		/// </summary>
		Device
	}
}
