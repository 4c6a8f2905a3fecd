using System;
using pclibCS.Database.Model;

namespace pclibCS.Database.Cache
{
    // CONTRACT (to be implemented)
    public class DbCache
    {
        public static DbCache GetInstance() { throw new NotImplementedException(); }
        public void ClearInstance() { throw new NotImplementedException(); }
        public bool IsConnected { get; set; }
        public event Action<bool> HasErrorsChanged;
        public void SetDbMapper(ModelMapper mapper) { throw new NotImplementedException(); }
        public void Save(Action<bool> done) { throw new NotImplementedException(); }
        public bool IsSaving { get { throw new NotImplementedException(); } }
        public bool CanSave() { throw new NotImplementedException(); }
        public bool DbDirty() { throw new NotImplementedException(); }
        public bool DbAllChangesAreOk() { throw new NotImplementedException(); }
        public void UndoAll(Action doneAll, Action<object, bool> doneOne) { throw new NotImplementedException(); }
        public bool CanUndoAll() { throw new NotImplementedException(); }
        public void UndoTables(object row, bool isLast) { throw new NotImplementedException(); }
    }
}
