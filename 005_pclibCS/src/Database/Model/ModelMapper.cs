using System;
using pclibCS.Database.Cache;

namespace pclibCS.Database.Model
{
    // CONTRACT (to be implemented)
    public class ModelMapper
    {
        public void SetDatabaseCache(DbCache cache) { throw new NotImplementedException(); }
        public void ClearDatabaseCache() { throw new NotImplementedException(); }
    }
}
