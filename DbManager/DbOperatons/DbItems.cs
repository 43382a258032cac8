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

namespace DbManager.DbOperatons
{
    public class DbItems : IDbItems
    {
        public bool AddOrUpdateImportModel(ImportItemModel[] models) => add(models);

        public bool AddOrUpdateImportModel(ImportBarcodeModel[] models) => add(models);

        public bool AddOrUpdateImportModel(ImportPromoModel[] models) => add(models);

        public bool AddOrUpdateImportModel(ImportDocumentModel[] models) => add(models);

        public bool AddOrUpdateImportModel(ImportRifattModel[] models) => add(models);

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

        public void ProcessImport(ImportType type)
        {
            throw new NotImplementedException();
        }

        public void DeleteOldImport()
        {
            throw new NotImplementedException();
        }

        public void DeletePromoFromItemCode(IEnumerable<string> itemCodes)
        {
            var codes = itemCodes.ToList();
            using (var db = new DatabaseEntities(true, 180))
            {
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
                var item = db.Items.AsNoTracking().FirstOrDefault(i => i.Reference == filter.ItemCode);
                if (item == null)
                {
                    return null;
                }

                var model = new ItemModel();
                if (filter.WithPricingInfo)
                {
                    model.PriceTable.Add(new ItemPriceModel { Price = item.Price });
                }

                return model;
            }
        }
    }
}
