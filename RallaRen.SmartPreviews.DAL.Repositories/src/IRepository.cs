/*
 * Generic contract for types deriving from BaseEntity: fetch by id, delete by entity or id, save,
 * list, and count.
 */
using System.Collections.Generic;
using RallaRen.Library.Entities;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    public interface IRepository<T> where T: BaseEntity
    {
        T GetSingle(int id);
        void Delete(T entity);
        void Delete(int id);
        void Save(T entity);
        List<T> GetAll();
        long Count();
    }
}
