/*
 * Staged rows that the imports write from the central warehouse's files. A shared base holds the
 * supplier, item reference, import date, state and error count, and there is one subclass per kind
 * of file. DbItems first stores these rows unchanged. Later, when it applies them, it copies the
 * fields of items, promotions and document rows onto the entity that has properties of the same
 * name, so renaming a property here stops that field from being carried over. Barcode fields are
 * copied one by one instead.
 */
using Common.Enum;
using StandardHelper.Enum;
using System;

namespace Common.Model.Imports
{
    /// <summary>
    /// A row staged from a file of the central warehouse, for the supplier's item Reference.
    /// ProcessImport applies it once it is accepted.
    /// </summary>
    public abstract class ImportModel
    {
        /// <summary>
        /// When the row is applied, this supplier gets a SuppliersReference to the item. Document
        /// rows are also matched on it.
        /// </summary>
        public long SupplierId { get; set; }
        /// <summary>
        /// Items, barcodes and promotions are matched on this item code when the row is applied,
        /// whichever supplier sent it.
        /// </summary>
        public string Reference { get; set; }
        /// <summary>
        /// DeleteOldImport removes Processed rows whose import date is more than 30 days before the
        /// current time.
        /// </summary>
        public DateTime DateImport { get; set; }
        /// <summary>
        /// ProcessImport applies rows that are ToBeProcessed, and applies document rows while they
        /// are still Pending. A row that is applied becomes Processed.
        /// </summary>
        public ImportState ImportState { get; set; }
        /// <summary>
        /// Goes up by one each time ProcessImport cannot apply the row, and the state is left as it
        /// was so the row is tried again. For example, a barcode whose item does not exist yet goes
        /// from 0 to 1 on the first run.
        /// </summary>
        public int ErrorCount { get; set; }
        public ImportType ImportType { get; set; }
    }

    public class ImportItemModel : ImportModel
    {
        public string Description { get; set; }
        public string DescriptionShort { get; set; }
        public double Price { get; set; }
        public double ListCost { get; set; }
        /// <summary>
        /// applyItem links the item to the VAT row with exactly this value, and creates that VAT
        /// row if there is none.
        /// </summary>
        public double VatValue { get; set; }
        public int? Department { get; set; }
        public string Category { get; set; }
        public string MainCategory { get; set; }
        public int PxC { get; set; }
        public int SxP { get; set; }
        public int CxS { get; set; }
        public UMs UM { get; set; }
        public string Brand { get; set; }
        public double Weight { get; set; }
        public double Volume { get; set; }
        public double Length { get; set; }
        public double Thickness { get; set; }
        public double Height { get; set; }
        public ItemsState? ItemState { get; set; }
        public SellType? ItemSellType { get; set; }
        public ItemsType? ItemType { get; set; }
        public int? Balance { get; set; }
        public int? Plu { get; set; }
        public PluType? PluType { get; set; }
        public bool VariablePricePlu { get; set; }
        public string CategoryItem { get; set; }
        public string CashCategory { get; set; }
        public int? CashCategoryOrder { get; set; }
        public string CaliberItem { get; set; }
        public string OriginItem { get; set; }
        public string Ingredients1 { get; set; }
        public string Ingredients2 { get; set; }
        public string Ingredients3 { get; set; }
    }

    public class ImportBarcodeModel : ImportModel
    {
        /// <summary>
        /// Added to the item only if the item has no barcode with this text yet. When it already
        /// exists, the stored multiplier and type stay as they are.
        /// </summary>
        public string Barcode { get; set; }
        public int Multiplier { get; set; }
        public BarcodeType BarcodeType { get; set; }
        public UMs UM { get; set; }
    }

    public class ImportPromoModel : ImportModel
    {
        public string Description { get; set; }
        /// <summary>
        /// Together with Reference, this picks the promotion to update. A different code for the
        /// same item creates a separate promotion.
        /// </summary>
        public string PromoCode { get; set; }
        public PromoType PromoType { get; set; }
        public PromoCategory PromoCategory { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public double PricePromo { get; set; }
        public double? Price { get; set; }
        public int Take { get; set; }
        public int Buy { get; set; }
        public string TriggerItem { get; set; }
        public string TriggerItemDescr { get; set; }
        public int? TriggerQuantity { get; set; }
        public bool OnlyFidelity { get; set; }
        public int? ExtraPoint { get; set; }
    }

    public class ImportDocumentModel : ImportModel
    {
        /// <summary>
        /// Together with SupplierId, RowNumber and Reference, this picks the stored document row to
        /// update.
        /// </summary>
        public string DocumentNumber { get; set; }
        public DateTime DateDocument { get; set; }
        public string Description { get; set; }
        public UMs? UM { get; set; }
        public double VatValue { get; set; }
        public double Quantity { get; set; }
        public double Price { get; set; }
        public int PxC { get; set; }
        public int? RowNumber { get; set; }
        public DateTime? Expiration { get; set; }
        public string Lot { get; set; }
        public string Barcode { get; set; }
        public string CediCode { get; set; }
    }

    public class ImportRifattModel : ImportModel
    {
        public string Description { get; set; }
        public UMs UM { get; set; }
        public double VatValue { get; set; }
        public int PxC { get; set; }
        public int SxP { get; set; }
        public int CxS { get; set; }
        public string MainCategory { get; set; }
        public string Category { get; set; }
        public double Price { get; set; }
        public double ListCost { get; set; }
        public string Brand { get; set; }
        /// <summary>
        /// The code under which the second supplier knows the item. It is stored as that supplier's
        /// SuppliersReference.
        /// </summary>
        public string RifattReference { get; set; }
        /// <summary>
        /// Compared with Suppliers.ImportsAlias. When no supplier matches, one named RifattSuppName
        /// is created with this alias.
        /// </summary>
        public string RifattSuppCode { get; set; }
        public string RifattSuppName { get; set; }
    }
}
