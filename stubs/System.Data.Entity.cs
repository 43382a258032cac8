// Stand-in for Entity Framework 6 and Z.EntityFramework.Extensions, neither of which is usable
// here: the calls the imports make in System.Data.Entity, handed on to EF Core. SingleMerge and
// SingleInsert save at once, as the extensions do.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Linq;
using System.Linq.Expressions;

namespace System.Data.Entity
{
    public static class EntityExtensions
    {
        public static IQueryable<T> AsNoTracking<T>(this IQueryable<T> source) where T : class
        {
            return EntityFrameworkQueryableExtensions.AsNoTracking(source);
        }

        public static IQueryable<T> Include<T, TProperty>(this IQueryable<T> source, Expression<Func<T, TProperty>> path) where T : class
        {
            return EntityFrameworkQueryableExtensions.Include(source, path);
        }

        /// <summary>
        /// Inserts the entity, or updates the row with its key.
        /// </summary>
        public static void SingleMerge<T>(this DbSet<T> set, T entity) where T : class
        {
            var db = set.GetService<ICurrentDbContext>().Context;
            var key = db.Model.FindEntityType(typeof(T)).FindPrimaryKey();
            var stored = set.Find(key.Properties.Select(p => p.PropertyInfo.GetValue(entity)).ToArray());
            if (stored == null)
            {
                set.Add(entity);
            }
            else
            {
                db.Entry(stored).CurrentValues.SetValues(entity);
            }

            db.SaveChanges();
        }

        public static void SingleInsert<T>(this DbSet<T> set, T entity) where T : class
        {
            set.Add(entity);
            set.GetService<ICurrentDbContext>().Context.SaveChanges();
        }
    }
}
