/*
 * Stores operator events: each call opens its own context, adds the event as a new row and saves
 * it right away.
 */
using Common.Model;
using DbManager.Interfaces;

namespace DbManager.DbOperatons
{
    public class DbEvents : IDbEvents
    {
        public void AddOrUpdateEvent(EventModel model)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                db.Events.Add(model);
                db.SaveChanges();
            }
        }
    }
}
