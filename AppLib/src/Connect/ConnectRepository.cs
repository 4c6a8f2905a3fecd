/*
 * Persists a Connect settings object to one XML file fixed at construction, through Serializer.
 * The device operations and the file-name overloads of the base class throw
 * NotImplementedException. The file-based LoadFromFile and SaveToFile without arguments are the
 * only working path. Dispose writes the settings back.
 */
using System;
using AppLib.Cfg;

namespace AppLib.Connect
{
    public class ConnectRepository : RepositoryBase     
    {
        public const string DUMMY_PASSWORD = "hrdloprdlo";
        public Connect _connect;
        private bool IsValid = false;
        private string _fileName;

        public ConnectRepository(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            // The repository starts with Tcp, unlike the Usb default of a bare Connect. This value
            // is kept until LoadFromFile replaces it.
            _connect = new Connect{Type = ConnectType.Tcp};
            _fileName = fileName;     // store file name for save and restore
        }

        public override void LoadFromDevice(EventHandler<RepositoryResultEventArgs> doneAction)
        {
            throw new NotImplementedException();
        }

        public override void SaveToDevice(EventHandler<RepositoryResultEventArgs> doneAction)
        {
            throw new NotImplementedException();
        }

        public bool SaveToFile()
        {
            return Serializer.Serialize(typeof(Connect), _fileName, _connect);
        }

        /// <summary>
        /// Saves only after LoadFromFile has been called, because IsValid is never set anywhere
        /// else.
        /// </summary>
        public override void Dispose()
        {
            if (IsValid)
            {
                SaveToFile();
            }
        }

        public bool LoadFromFile()
        {
            // Set before deserializing, so Dispose will save even when loading returned false.
            IsValid = true;
            return Serializer.Deserialize<AppLib.Connect.Connect>(_fileName, ref _connect);
        }

        public override bool SaveToFile(string fileName)
        {
            throw new NotImplementedException();
        }

        public override bool LoadFromFile(string fileName)
        {
            throw new NotImplementedException();
        }
    }
}
