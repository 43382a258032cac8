/*
 * Hands out the database operation objects. The first overload always makes new config, supplier
 * and event objects. The second creates an items object only when the caller's reference is still
 * null, so it is reused later.
 */
using DbManager.DbOperatons;
using DbManager.Interfaces;

namespace DbManager
{
    /// <summary>
    /// Hands the server functions the database operations they use.
    /// </summary>
    public static class DbManager
    {
        public static void Instance(out IDbServerConfig dbServerConfig, out IDbSuppliers dbSuppliers, out IDbEvents dbEvents)
        {
            dbServerConfig = new DbServerConfig();
            dbSuppliers = new DbSuppliers();
            dbEvents = new DbEvents();
        }

        public static void Instance(ref IDbItems dbItems)
        {
            if (dbItems == null)
            {
                dbItems = new DbItems();
            }
        }
    }
}
