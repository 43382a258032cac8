/*
 * Database operations on items and staged import rows. The imports store batches of staged rows
 * first, and ProcessImport later applies them one kind at a time in ID order, merging each row
 * into the item, barcode, supplier reference, promotion or document row it matches. Every row is
 * saved separately, so if one throws the run stops but the rows before it stay applied. Other
 * methods delete old staged rows, delete promotions by item code, and read the price of one item.
 */
using Common.Enum;
using Common.Helper;
using Common.Model;
using Common.Model.Filter;
using Common.Model.Imports;
using DbManager.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DbManager.DbOperatons
{
    public class DbItems : IDbItems
    {
        public bool AddOrUpdateImportModel(ImportItemModel[] models) => add(models);

        public bool AddOrUpdateImportModel(ImportBarcodeModel[] models) => add(models);

        public bool AddOrUpdateImportModel(ImportPromoModel[] models) => add(models);

        public bool AddOrUpdateImportModel(ImportDocumentModel[] models) => add(models);

        public bool AddOrUpdateImportModel(ImportRifattModel[] models) => add(models);

        /// <summary>
        /// The whole batch is inserted with one SaveChanges, so either all rows are stored or none
        /// are. Rows are always added as new, even if an identical row is already staged. Any
        /// exception is logged and returned as false.
        /// </summary>
        private bool add<T>(T[] models) where T : ImportModel
        {
            try
            {
                using (var db = new DatabaseEntities(true, 180))
                {
                    db.Set<T>().AddRange(models);
                    db.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Applies each accepted staged row of the kind (for documents, each waiting one) and
        /// marks it Processed. A row that can't be applied yet counts an error and stays.
        /// </summary>
        public void ProcessImport(ImportType type)
        {
            // Kinds without a case here, such as ECR or BH, do nothing.
            switch (type)
            {
                case ImportType.Items:
                    // applyItem always returns an item, so an item row can only fail by throwing,
                    // and that ends the whole run.
                    process<ImportItemModel>(ImportState.ToBeProcessed, (db, row) => applyItem(db, row, row.VatValue) != null);
                    break;
                case ImportType.ItemBarcodes:
                    process<ImportBarcodeModel>(ImportState.ToBeProcessed, applyBarcode);
                    break;
                case ImportType.ItemSuppliers:
                    process<ImportRifattModel>(ImportState.ToBeProcessed, applyRifatt);
                    break;
                case ImportType.ItemPromo:
                    process<ImportPromoModel>(ImportState.ToBeProcessed, applyPromo);
                    break;
                case ImportType.Documents:
                    process<ImportDocumentModel>(ImportState.Pending, applyDocument);
                    break;
            }
        }

        private static void process<T>(ImportState state, Func<DatabaseEntities, T, bool> apply) where T : ImportModel
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                // The rows are loaded into a list before the loop, so the saves inside it do not
                // overlap with the open query. They are taken in ascending ID order, so a later
                // row for the same item overwrites an earlier one.
                foreach (var row in db.Set<T>().Where(r => r.ImportState == state).OrderBy(r => EF.Property<long>(r, "ID")).ToList())
                {
                    if (apply(db, row))
                    {
                        row.ImportState = ImportState.Processed;
                    }
                    else
                    {
                        // The state is kept, so the next run picks the row up again. For example,
                        // a barcode staged before its item stays here until the item exists, and
                        // then it becomes Processed.
                        row.ErrorCount++;
                    }

                    // Saving after each row puts new items and suppliers in the database before
                    // the next row's queries, which only see saved data.
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Creates or updates the item of the row's Reference with the fields of the same name
        /// and the VAT row of vatValue, and gives the row's supplier a reference to it.
        /// </summary>
        private static Items applyItem(DatabaseEntities db, ImportModel row, double vatValue)
        {
            // Matched on Reference alone, so the same code sent by two suppliers updates a single
            // item.
            var item = merge<Items>(db, i => i.Reference == row.Reference, row);
            // The double is compared exactly: 22 finds a VAT row of 22 but not one of 22.0001.
            // When nothing matches, a new VAT row is saved along with the item.
            item.VAT1 = db.VAT.FirstOrDefault(v => v.VatValue == vatValue) ?? new VAT { VatValue = vatValue };
            addSupplierReference(db, row.SupplierId, item, row.Reference);
            return item;
        }

        private static void addSupplierReference(DatabaseEntities db, long supplierId, Items item, string reference)
        {
            // The link is added only when this supplier, item and reference are not already
            // stored, so applying the row again adds no duplicate. Setting the Items navigation
            // lets EF fill in ItemsID for an item that has not been saved yet.
            if (!db.SuppliersReference.Any(r => r.SuppliersID == supplierId && r.ItemsID == item.ID && r.Reference == reference))
            {
                db.SuppliersReference.Add(new SuppliersReference { SuppliersID = supplierId, Items = item, Reference = reference });
            }
        }

        private static bool applyBarcode(DatabaseEntities db, ImportBarcodeModel row)
        {
            // The item has to exist already, because a barcode row never creates one.
            var item = db.Items.FirstOrDefault(i => i.Reference == row.Reference);
            if (item == null)
            {
                return false;
            }

            if (!db.ItemsBarcodes.Any(b => b.ItemsID == item.ID && b.Barcode == row.Barcode))
            {
                db.ItemsBarcodes.Add(new ItemsBarcodes { ItemsID = item.ID, Barcode = row.Barcode, Multiplier = row.Multiplier, BarcodeType = row.BarcodeType });
            }

            return true;
        }

        /// <summary>
        /// An item row whose item the supplier of RifattSuppCode also knows as RifattReference.
        /// </summary>
        private static bool applyRifatt(DatabaseEntities db, ImportRifattModel row)
        {
            var item = applyItem(db, row, row.VatValue);

            // The supplier is looked up by alias. A new one is saved immediately so it has an ID
            // before the reference is added.
            var supplier = db.Suppliers.FirstOrDefault(s => s.ImportsAlias == row.RifattSuppCode);
            if (supplier == null)
            {
                supplier = new Suppliers { ImportsAlias = row.RifattSuppCode, Society = row.RifattSuppName, CreationDate = DateTime.Now, UpdateDate = DateTime.Now };
                db.Suppliers.Add(supplier);
                db.SaveChanges();
            }

            addSupplierReference(db, supplier.ID, item, row.RifattReference);
            return true;
        }

        private static bool applyPromo(DatabaseEntities db, ImportPromoModel row)
        {
            // Matched on code and item together. The row's fields overwrite the promotion's fields
            // of the same name.
            merge<Promotions>(db, p => p.PromoCode == row.PromoCode && p.Reference == row.Reference, row);
            return true;
        }

        private static bool applyDocument(DatabaseEntities db, ImportDocumentModel row)
        {
            merge<DocumentRows>(db, d => d.SupplierId == row.SupplierId && d.DocumentNumber == row.DocumentNumber && d.RowNumber == row.RowNumber && d.Reference == row.Reference, row);
            return true;
        }

        /// <summary>
        /// The entity that matches, or a new one, with the staged row's fields of the same name.
        /// </summary>
        private static T merge<T>(DatabaseEntities db, Expression<Func<T, bool>> match, ImportModel row) where T : class, new()
        {
            // When several entities match, only the first one the database returns is updated.
            var entity = db.Set<T>().FirstOrDefault(match);
            if (entity == null)
            {
                entity = new T();
                db.Set<T>().Add(entity);
            }

            // Copies every property of the row whose name matches a property of the entity.
            // Properties of the entity with no counterpart in the row keep their values.
            db.Entry(entity).CurrentValues.SetValues(row);
            return entity;
        }

        public void DeleteOldImport()
        {
            // The limit is 30 days before the current local time. A Processed row imported 31 days
            // ago is removed, and one imported 29 days ago stays.
            var limit = DateTime.Now.AddDays(-30);
            using (var db = new DatabaseEntities(true, 180))
            {
                deleteOld<ImportItemModel>(db, limit);
                deleteOld<ImportBarcodeModel>(db, limit);
                deleteOld<ImportPromoModel>(db, limit);
                deleteOld<ImportDocumentModel>(db, limit);
                deleteOld<ImportRifattModel>(db, limit);
                // A single save covers all five kinds, so all the deletions are stored together.
                db.SaveChanges();
            }
        }

        private static void deleteOld<T>(DatabaseEntities db, DateTime limit) where T : ImportModel
        {
            // Only Processed rows are removed. Pending or accepted rows stay however old they are,
            // including rows that keep failing.
            db.Set<T>().RemoveRange(db.Set<T>().Where(r => r.ImportState == ImportState.Processed && r.DateImport < limit));
        }

        public void DeletePromoFromItemCode(IEnumerable<string> itemCodes)
        {
            // The codes are copied into a list so that Contains can be translated into the query.
            var codes = itemCodes.ToList();
            using (var db = new DatabaseEntities(true, 180))
            {
                // Removes every promotion on those items, whatever its code.
                db.Promotions.RemoveRange(db.Promotions.Where(p => codes.Contains(p.Reference)));
                db.SaveChanges();
            }
        }

        /// <summary>
        /// The item of filter.ItemCode, or null. With WithPricingInfo, its price is in PriceTable.
        /// </summary>
        public ItemModel GetItem(ItemsFilter filter)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                // Read without tracking, because nothing is saved here.
                var item = db.Items.AsNoTracking().FirstOrDefault(i => i.Reference == filter.ItemCode);
                if (item == null)
                {
                    return null;
                }

                var model = new ItemModel();
                if (filter.WithPricingInfo)
                {
                    // The table holds a single entry: the item's current Price.
                    model.PriceTable.Add(new ItemPriceModel { Price = item.Price });
                }

                return model;
            }
        }
    }
}
