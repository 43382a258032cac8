/*
 * Reads and saves suppliers by mapping between the Suppliers entity and SupplierModel, each call
 * on its own short-lived database context.
 */
using Common.Model;
using DbManager.Interfaces;
using System.Linq;

namespace DbManager.DbOperatons
{
    public class DbSuppliers : IDbSuppliers
    {
        public SupplierModel GetSupplier(long id)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                // The projection runs inside the query, so only the mapped columns are read; an
                // unknown id gives null rather than an exception.
                return db.Suppliers.Where(s => s.ID == id).Select(s => new SupplierModel
                {
                    ID = s.ID,
                    Society = s.Society,
                    ImportAlias = s.ImportsAlias,
                    CreatedBy = s.CreatedBy,
                    UpdateBy = s.UpdateBy,
                    CreationDate = s.CreationDate,
                    UpdateDate = s.UpdateDate
                }).FirstOrDefault();
            }
        }

        public SupplierModel AddOrUpdateSupplier(SupplierModel model)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                // Find looks up by key, so an ID of zero or one not stored leads to an insert; the
                // model's ID is never copied onto the entity, so the store assigns it.
                var supplier = db.Suppliers.Find(model.ID);
                if (supplier == null)
                {
                    supplier = new Suppliers();
                    db.Suppliers.Add(supplier);
                }

                supplier.Society = model.Society;
                supplier.ImportsAlias = model.ImportAlias;
                supplier.CreatedBy = model.CreatedBy;
                supplier.UpdateBy = model.UpdateBy;
                supplier.CreationDate = model.CreationDate;
                supplier.UpdateDate = model.UpdateDate;
                db.SaveChanges();

                // After SaveChanges the entity holds its stored ID, which is written back so the
                // caller of a new supplier learns it.
                model.ID = supplier.ID;
                return model;
            }
        }
    }
}
