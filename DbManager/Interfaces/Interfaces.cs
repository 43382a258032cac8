using Common.Enum;
using Common.Model;
using Common.Model.Filter;
using Common.Model.Imports;
using System.Collections.Generic;

namespace DbManager.Interfaces
{
    public interface IDbServerConfig
    {
        /// <summary>
        /// The stored configuration, or a new default one when none is stored.
        /// </summary>
        ServerConfigModel GetServerConfig();
    }

    public interface IDbEvents
    {
        void AddOrUpdateEvent(EventModel model);
    }

    public interface IDbSuppliers
    {
        SupplierModel GetSupplier(long id);

        /// <summary>
        /// Saves the supplier and returns it with its ID.
        /// </summary>
        SupplierModel AddOrUpdateSupplier(SupplierModel model);
    }

    public interface IDbItems
    {
        /// <summary>
        /// Stages the rows. False when the save failed.
        /// </summary>
        bool AddOrUpdateImportModel(ImportItemModel[] models);

        bool AddOrUpdateImportModel(ImportBarcodeModel[] models);

        bool AddOrUpdateImportModel(ImportPromoModel[] models);

        bool AddOrUpdateImportModel(ImportDocumentModel[] models);

        bool AddOrUpdateImportModel(ImportRifattModel[] models);

        /// <summary>
        /// Applies the accepted staged rows of one kind to the master tables.
        /// </summary>
        void ProcessImport(ImportType type);

        /// <summary>
        /// Removes the processed staged rows imported more than 30 days ago.
        /// </summary>
        void DeleteOldImport();

        void DeletePromoFromItemCode(IEnumerable<string> itemCodes);

        ItemModel GetItem(ItemsFilter filter);
    }
}
