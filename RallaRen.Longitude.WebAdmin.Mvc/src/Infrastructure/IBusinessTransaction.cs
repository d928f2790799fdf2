/*
 * Contract for a business transaction that callers begin with Start and undo with Rollback.
 */
namespace RallaRen.Longitude.WebAdmin.Mvc.Infrastructure
{
    public interface IBusinessTransaction
    {
        void Start();
        void Rollback();
    }
}
