/*
 * Loads the server configuration row with the lowest ID without change tracking, and returns a new
 * default ServerConfigModel when no row is stored.
 */
using Common.Model;
using DbManager.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace DbManager.DbOperatons
{
    public class DbServerConfig : IDbServerConfig
    {
        public ServerConfigModel GetServerConfig()
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                return db.ServerConfig.AsNoTracking().OrderBy(c => EF.Property<long>(c, "ID")).FirstOrDefault() ?? new ServerConfigModel();
            }
        }
    }
}
