using System;

namespace Common.Enum
{
    public enum Functions
    {
        SF_CeDiManager
    }

    public enum MsgType
    {
        SF_ServerConfig
    }

    public enum MsgSubType
    {
        Model_ServerConfig
    }

    /// <summary>
    /// Layout of the files that the central warehouse drops. The number is the one stored in
    /// ServerConfig.
    /// </summary>
    public enum CeDiType
    {
        None = 0,
        Quaredor = 1,
        Cds = 2,
        Veltatec = 3,
        Custom = 4,
        Oblerex = 5,
        CustomDitron = 6
    }

    public enum ImportType
    {
        Items,
        ItemBarcodes,
        ItemSuppliers,
        ItemPromo,
        Documents,
        ECR,
        BH,
        LogisticOblerexItem,
        LogisticOblerexPromo,
        DocumentoOblerexDiTransito,
        CEDIIG,
        NERPIG,
        ImportItems,
        ImportPromotions
    }

    /// <summary>
    /// The importers name the same state differently: each group below is one state.
    /// </summary>
    public enum ImportState
    {
        // Staged, waiting for acceptance.
        Pending = 0,
        New = Pending,
        Waiting = Pending,
        PreImportReady = Pending,
        Undefined = Pending,
        Staging = Pending,
        Welcome = Pending,

        // Accepted: ProcessImport applies it.
        ToBeProcessed = 1,
        Ready = ToBeProcessed,
        Acepted = ToBeProcessed,
        ImportPending = ToBeProcessed,
        ImportDone = ToBeProcessed,
        ValidationPending = ToBeProcessed,
        Autocomplete = ToBeProcessed,
        InProcess = ToBeProcessed,

        // Applied by ProcessImport.
        Processed = 2
    }

    /// <summary>
    /// Barcode kinds by the length rule of the importers: 13 characters, 8 characters, 7
    /// starting with 2, anything else.
    /// </summary>
    public enum BarcodeType
    {
        Undefined = 0,
        None = Undefined,
        NotDefined = Undefined,
        UNKNOWN = Undefined,
        Custom = Undefined,
        Internal = Undefined,
        General = Undefined,
        PackageEanList = Undefined,
        RetailUnit = Undefined,

        EAN13 = 1,
        EANCode13 = EAN13,
        Ean = EAN13,
        EAN = EAN13,
        PackageInpack = EAN13,

        EAN8 = 2,
        EANCode8 = EAN8,
        Plu = EAN8,
        ITF = EAN8,
        Barcode128wP = EAN8,

        Weight = 3,
        Barcode93ap = Weight
    }

    public enum Priority
    {
        Low = 0,
        Normal = 1,
        Medium = Normal,
        High = 2,
        Alta = High
    }

    /// <summary>
    /// Units of measure by the two-letter code of the files.
    /// </summary>
    public enum UMs
    {
        [UMs]
        PZ = 0,
        Pezzi = PZ,
        [UMs(IsWeight = true)]
        KG = 1,
        Kilogrammi = KG,
        [UMs(IsWeight = true)]
        GR = 2,
        [UMs(IsVolume = true)]
        LT = 3,
        [UMs(IsVolume = true)]
        ML = 4
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class UMsAttribute : Attribute
    {
        public bool IsWeight { get; set; }
        public bool IsVolume { get; set; }
    }

    public enum PromoCategory
    {
        STD,
        Special,
        Application,
        Conditional,
        FedelitatyCard,
        Price,
        Own,
        External,
        Normal,
        Shop,
        GoodConsumption,
        ExtraPoint,
        PriceOfferReduce,
        BuyXPayY_Absolute
    }

    public enum PromoType
    {
        Unit,
        Discount1,
        Prize,
        Promo,
        PromoPure,
        Price,
        Maturity,
        OnlyPrice,
        Standard
    }

    public enum ItemsState
    {
        Active,
        NotAvailable,
        NotAvailableByPurchases,
        Sale,
        Hide
    }

    public enum ItemsType
    {
        Generic
    }

    /// <summary>
    /// PLU kind of a scale item, as the number of the file.
    /// </summary>
    public enum PluType
    {
    }
}
