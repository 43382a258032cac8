/*
 * Entity classes mapped by the database context for departments, suppliers, VAT rates, items with
 * their supplier codes and barcodes, promotions, goods-in document rows, and the map of suppliers
 * to slave servers. Items reach their rate through VAT1, and supplier codes reach an item through
 * Items, while promotions and document rows name items by Reference rather than by key. The import
 * tests store these rows directly and read them back to check what an import applied.
 */
using Common.Enum;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DbManager.DbOperatons
{
    public class Departments
    {
        /// <summary>
        /// The database does not generate this key, so each department is saved with the ID it has
        /// in its source, such as 5 and 10 in the Ditron test.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int DepartmentId { get; set; }
        public string Department { get; set; }
        public bool EnabledTicket { get; set; }
        public bool EnabledTicketDiscount { get; set; }
    }

    public class Suppliers
    {
        public long ID { get; set; }
        public string Society { get; set; }
        public string ImportsAlias { get; set; }
        public string CreatedBy { get; set; }
        public string UpdateBy { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    /// <summary>
    /// A VAT rate; VatValue is a fraction, 0.22 for 22%.
    /// </summary>
    public class VAT
    {
        public int ID { get; set; }
        public double VatValue { get; set; }
    }

    public class Items
    {
        public long ID { get; set; }
        public string Reference { get; set; }
        public string Description { get; set; }
        public string DescriptionShort { get; set; }
        public double Price { get; set; }
        public double ListCost { get; set; }
        public int VAT { get; set; }
        /// <summary>
        /// VAT1 is the rate row, and the fraction is read as VAT1.VatValue; the processing test
        /// expects two items at 0.22 to share a single VAT row.
        /// </summary>
        public VAT VAT1 { get; set; }
        /// <summary>
        /// Nullable, so an item may have no department.
        /// </summary>
        public int? Department { get; set; }
        public string Category { get; set; }
        public UMs UM { get; set; }
        public string Brand { get; set; }
    }

    /// <summary>
    /// The code under which a supplier knows an item.
    /// </summary>
    public class SuppliersReference
    {
        public long ID { get; set; }
        /// <summary>
        /// An item can have several rows here, one for each supplier that knows it; in the rifatt
        /// test each item ends up with two.
        /// </summary>
        public long SuppliersID { get; set; }
        public long ItemsID { get; set; }
        public Items Items { get; set; }
        public string Reference { get; set; }
    }

    public class ItemsBarcodes
    {
        public long ID { get; set; }
        public long ItemsID { get; set; }
        public string Barcode { get; set; }
        /// <summary>
        /// How many units one scan counts for; for example, the second barcode of A100 in the
        /// custom import test has a multiplier of 6.
        /// </summary>
        public int Multiplier { get; set; }
        public BarcodeType BarcodeType { get; set; }
    }

    /// <summary>
    /// A promotion of the item whose code is Reference.
    /// </summary>
    public class Promotions
    {
        public long ID { get; set; }
        public string PromoCode { get; set; }
        public string Reference { get; set; }
        public string Description { get; set; }
        public PromoType PromoType { get; set; }
        public PromoCategory PromoCategory { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public double PricePromo { get; set; }
        /// <summary>
        /// Unlike PricePromo, this price may be null.
        /// </summary>
        public double? Price { get; set; }
        /// <summary>
        /// In the custom import test, the A200 offer carries Take 3 and Buy 2.
        /// </summary>
        public int Take { get; set; }
        public int Buy { get; set; }
        public string TriggerItem { get; set; }
        public string TriggerItemDescr { get; set; }
        public int? TriggerQuantity { get; set; }
        public bool OnlyFidelity { get; set; }
        public int? ExtraPoint { get; set; }
    }

    /// <summary>
    /// A row of a goods-in document of a supplier.
    /// </summary>
    public class DocumentRows
    {
        public long ID { get; set; }
        public long SupplierId { get; set; }
        public string DocumentNumber { get; set; }
        public int? RowNumber { get; set; }
        public DateTime DateDocument { get; set; }
        public string Reference { get; set; }
        public string Description { get; set; }
        public double Quantity { get; set; }
        public double Price { get; set; }
        public double VatValue { get; set; }
    }

    public class ServerSlave
    {
        public int ID { get; set; }
        public ICollection<SuppliersServerMap> SuppliersServerMap { get; set; }
    }

    /// <summary>
    /// Which suppliers a slave server of the store gets.
    /// </summary>
    public class SuppliersServerMap
    {
        /// <summary>
        /// There is no ID of its own, because each row only pairs one slave server with one
        /// supplier.
        /// </summary>
        public int ServerSlaveID { get; set; }
        public long SuppliersID { get; set; }
    }
}
