/*
 * Runs one import pass over a Quaredor configuration in which all six inputs are present, then
 * checks the staged rows. Each input mixes valid records with one malformed record, so every file
 * is expected to be archived with an error count of one and an error file beside it. Automatic
 * import is off, so rows are only staged, and the assertions read them back in insertion order.
 */
using Common.Enum;
using Common.Model.Imports;
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    public class QuaredorImportTests : TestServer
    {
        [Fact]
        public void OnePassImportsAllSixFilesOfTheQuaredorLayout()
        {
            var config = Config(CeDiType.Quaredor, autoImport: false);
            // Row zero of each sheet is this header, and the data rows follow it.
            string[] header = { "CODE", "EAN", "DESCR", "UM", "IVA", "", "", "PXC", "", "REPARTO", "CAT", "", "", "COSTO", "PREZZO" };
            // The trailing row holding a single number is the record expected to count as this
            // file's one error.
            config.CeDiImportItemsFilePath = Xls("items.xls", header,
                new object[] { "I100", "8001111111111", "*NOBRAND Pasta", "PZ", "22", "", "", 6.0, "", "freschi", "CAT1", "", "", 1.2, 2.5 },
                new object[] { "I200", "12345678", "ACME Olio", "LT", "4", "", "", 12.0, "", "UNMAPPED", "CAT2", "", "", 3.0, 4.5 },
                new object[] { 1.0 });
            // Lines are 232 columns wide. The first is expected to give price 1.5 from "0000150",
            // VAT 0.22 from "02200" and, with UM KG, Weight 1.5 from "1,500". The second, with LT,
            // gives Volume 0.75 from "0,750". BADLINE supplies the error.
            config.CeDiImportItemsVarFilePath = File("var.txt",
                Fixed(232, (7, "Q100"), (47, "PASTA"), (61, "1,500"), (66, "0000150"), (73, "ACME Pasta 500g"), (117, "02200"), (126, "0000090"), (172, "003"), (179, "012"), (230, "KG")),
                Fixed(232, (7, "Q200"), (47, "OLIO"), (61, "0,750"), (66, "0000899"), (73, "*BIO Olio"), (117, "00400"), (126, "0000500"), (172, "005"), (179, "006"), (230, "LT")),
                "BADLINE");
            // Document number "000123" is expected to be staged as "123", date "261201" as 1
            // December 2026, quantity "00000250" as 2.5 and price "00150" as 1.5.
            config.CeDiImportDocumentsFilePath = File("docs.txt",
                Fixed(138, (8, "000123"), (26, "261201"), (50, "Q100"), (73, "Pasta"), (110, "0006"), (114, "00000250"), (124, "00150"), (136, "22")),
                Fixed(138, (8, "000123"), (26, "261201"), (50, "Q200"), (73, "Olio"), (110, "0012"), (114, "00000100"), (124, "00899"), (136, "04")),
                "ZZZ");
            // R200 has a seven-digit barcode and VAT code "99", and the assertions expect barcode
            // type Undefined and VAT 0.0 for it.
            config.CeDiImportRifattFilePath = Xls("rifatt.xls", header,
                new object[] { "R100", "8001234567890", "SUPREF1", "ACME Olio", "PZ", "22", "", "", "", 12345.0, "Supplier Srl", "", "CAT", "", 6.0, "", "", 3.5, 5.0 },
                new object[] { "R200", "1234567", "SUPREF2", "*X Sale", "KG", "99", "", "", "", 12345.0, "Supplier Srl", "", "CAT", "", 1.0, "", "", 0.5, 0.9 },
                new object[] { 1.0 });
            // SHORT does not fill the 29-column layout and is the error. The thirteen- and
            // eight-digit codes are expected as EAN13 and EAN8.
            config.CeDiImportBarcodeFilePath = File("ean.txt", Fixed(29, (7, "8002222222222"), (21, "Q100")), Fixed(29, (7, "12345678"), (21, "Q200")), "SHORT");
            // Each full line is expected to yield a price promo dated by columns 45 to 59 and a
            // maturity promo dated by columns 61 to 75. The pasta line thus gives
            // Price_011226_311226 at 1.2 from "0000120" and Maturity_010127_150127 at 1.0 from
            // "0000100". The Q300 line has no price fields and yields no row.
            config.CeDiImportPromoFilePath = File("promo.txt",
                "1 header",
                Fixed(126, (10, "Promo pasta"), (45, "01"), (48, "12"), (51, "26"), (53, "31"), (56, "12"), (59, "26"), (61, "01"), (64, "01"), (67, "27"), (69, "15"), (72, "01"), (75, "27"), (82, "Q100"), (98, "0000120"), (105, "0000150"), (112, "0000100"), (119, "0000150")),
                Fixed(126, (10, "Promo olio"), (45, "01"), (48, "12"), (51, "26"), (53, "31"), (56, "12"), (59, "26"), (61, "01"), (64, "01"), (67, "27"), (69, "15"), (72, "01"), (75, "27"), (82, "Q200"), (98, "0000700"), (105, "0000899"), (112, "0000600"), (119, "0000899")),
                Fixed(126, (45, "01"), (48, "13"), (51, "26"), (82, "Q300")));
            // Stored before Start so the manager picks it up when it starts.
            Store(config);

            Start();
            // Each call waits for its file to move into the named archive folder, then checks the
            // event recorded under the header key for one error.
            Imported(config.CeDiImportItemsFilePath, "ITEMS_OLD", "ItemsImportedHeader", 1);
            Imported(config.CeDiImportItemsVarFilePath, "PV_OLD", "VarItemsImportedHeader", 1);
            Imported(config.CeDiImportDocumentsFilePath, "BH_OLD", "DocImportedHeader", 1);
            Imported(config.CeDiImportRifattFilePath, "RIFATT_OLD", "RifattRefImportedHeader", 1);
            Imported(config.CeDiImportBarcodeFilePath, "EC_OLD", "BarcodeImportedHeader", 1);
            Imported(config.CeDiImportPromoFilePath, "OF_OLD", "PromoImportedHeader", 1);

            var items = Rows<ImportItemModel>();
            // Sheet items come first. The starred description is expected to leave the brand
            // empty, otherwise the first word becomes the brand. The unmapped REPARTO gives
            // department 0.
            Assert.Equal(new[] { ("I100", 3, 0.22, "", 2.5), ("I200", 0, 0.04, "ACME", 4.5) },
                items.Take(2).Select(i => (i.Reference, i.Department.Value, i.VatValue, i.Brand, i.Price)));
            Assert.Equal(new[] { ("Q100", 1.5, 0.22, 1.5, 0.0, "ACME"), ("Q200", 8.99, 0.04, 0.0, 0.75, "") },
                items.Skip(2).Select(i => (i.Reference, i.Price, i.VatValue, i.Weight, i.Volume, i.Brand)));
            // With automatic import off, no staged item is expected to leave Pending.
            Assert.All(items, i => Assert.Equal(ImportState.Pending, i.ImportState));

            Assert.Equal(new[] { ("Q100", "123", new DateTime(2026, 12, 1), 2.5, 1.5, 0.22), ("Q200", "123", new DateTime(2026, 12, 1), 1.0, 8.99, 0.04) },
                Rows<ImportDocumentModel>().Select(d => (d.Reference, d.DocumentNumber, d.DateDocument, d.Quantity, d.Price, d.VatValue)));
            Assert.Equal(new[] { ("R100", "SUPREF1", "12345", "Supplier Srl", "ACME", 5.0, 0.22), ("R200", "SUPREF2", "12345", "Supplier Srl", "", 0.9, 0.0) },
                Rows<ImportRifattModel>().Select(r => (r.Reference, r.RifattReference, r.RifattSuppCode, r.RifattSuppName, r.Brand, r.Price, r.VatValue)));
            // Barcode rows follow the order the files are read: items sheet, rifatt sheet, then
            // the barcode file.
            Assert.Equal(new[] { ("I100", BarcodeType.EAN13), ("I200", BarcodeType.EAN8), ("R100", BarcodeType.EAN13), ("R200", BarcodeType.Undefined), ("Q100", BarcodeType.EAN13), ("Q200", BarcodeType.EAN8) },
                Rows<ImportBarcodeModel>().Select(b => (b.Reference, b.BarcodeType)));
            Assert.Equal(new[] { ("Q100", PromoType.Price, "Price_011226_311226", 1.2), ("Q100", PromoType.Maturity, "Maturity_010127_150127", 1.0), ("Q200", PromoType.Price, "Price_011226_311226", 7.0), ("Q200", PromoType.Maturity, "Maturity_010127_150127", 6.0) },
                Rows<ImportPromoModel>().Select(p => (p.Reference, p.PromoType, p.PromoCode, p.PricePromo)));
        }
    }
}
