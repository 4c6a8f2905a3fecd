using System;
using System.Collections.Generic;
using pclibCS.Database.Model;

namespace serverModelLib
{
    public interface IEntityRepository<T>
    {
        /// <summary>Every entity of the table; done(null) when it cannot be read.</summary>
        void GetAll(Action<IList<T>> done);

        /// <summary>Hands back a changed entity: the change is kept in the database cache until saved or undone.</summary>
        void Update(T entity);
    }

    /// <summary>The entities of one host table, read and changed through the database cache's mapper.</summary>
    public class EntityRepository<T> : IEntityRepository<T> where T : class, new()
    {
        readonly ModelMapper _mapper;

        public EntityRepository(ModelMapper mapper)
        {
            _mapper = mapper;
        }

        public void GetAll(Action<IList<T>> done)
        {
            _mapper.ReadAll<T>(done);
        }

        public void Update(T entity)
        {
            _mapper.Change(entity);
        }
    }
}
