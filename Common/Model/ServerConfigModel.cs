using Common.Enum;

namespace Common.Model
{
    /// <summary>
    /// The store server's settings that the import reads: which layout the central warehouse
    /// uses, whether to import and accept, and where its files are dropped.
    /// </summary>
    public class ServerConfigModel
    {
        public CeDiType CeDiType { get; set; }
        public bool CeDiSync { get; set; }
        public bool CeDiAutoImport { get; set; }
        public bool AutoGenerationImportDocument { get; set; }
        public long? CeDiSupplierId { get; set; }
        public string CeDiImportItemsFilePath { get; set; }
        public string CeDiImportItemsVarFilePath { get; set; }
        public string CeDiImportDocumentsFilePath { get; set; }
        public string CeDiImportRifattFilePath { get; set; }
        public string CeDiImportBarcodeFilePath { get; set; }
        public string CeDiImportPromoFilePath { get; set; }
    }
}
