/*
 * Runs a CDS import end to end by writing fixed-width item, promotion and document files, pointing
 * the items path at a folder, starting the server and checking the staged rows. Each helper builds
 * one line from a few varying parts, with all other fields fixed, so each expectation can be
 * traced to the parts a call changes.
 */
using Common.Enum;
using Common.Model.Imports;
using DbManager.DbOperatons;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class CdsImportTests : TestServer
    {
        /// <summary>
        /// The nine-digit amounts 000000250 and 000000120 come back as Price 2.5 and ListCost 1.2,
        /// and department 0007 comes back as 7.
        /// </summary>
        private static string Item(string code, string ean, string description, string type) =>
            Fixed(525, (5, code), (31, ean), (44, description), (94, "SHORT"), (109, "22"), (113, "CAT1"), (125, "0007"), (129, "KG"), (131, "00010"), (172, type), (225, "000000120"), (234, "000000250"));

        /// <summary>
        /// When cum is given, a second date is filled in, and the test expects an extra '_BUY'
        /// Prize row that ends on that date, 15 December 2026.
        /// </summary>
        private static string Promo(string item, string code, string e, string discount, string restricted = "", string cum = "", string prize = "", string points = "") =>
            Fixed(254, (0, "0"), (5, item), (18, code), (42, e), (44, "20261201"), (52, "20261231"), (60, discount), (85, restricted), (96, cum), (104, cum == "" ? "" : "20261215"), (112, prize), (148, "Sconto " + item), (212, points));

        private static string Doc(string row, string item, string quantity) =>
            Fixed(163, (0, "B"), (1, "000001"), (7, "20261201"), (15, "000000000456"), (27, row), (30, item), (43, "Biscotti"), (73, "PZ"), (75, "022"), (78, quantity), (94, "00000250000"), (112, "0006"), (120, "8003333333333"), (140, "LOT1"), (155, "20270601"));

        [Fact]
        public void CdsItemsPromotionsAndDocumentsAreStagedFromFilesAndFolders()
        {
            Store(new Items { Reference = "C100", Price = 2.0, VAT1 = new VAT { VatValue = 0.22 } });
            var config = Config(CeDiType.Cds, autoImport: false);
            config.CeDiImportItemsFilePath = Path.Combine(Dir, "pv");
            Directory.CreateDirectory(config.CeDiImportItemsFilePath);
            var items = File(Path.Combine("pv", "items.txt"),
                Item("C100", "8003333333333", "ACME Biscotti", "C"),
                Item("C100", "8004444444444", "ACME Biscotti", "C"),
                Item("C200", "80055555", "Mele", "P"),
                "TOO SHORT");
            config.CeDiImportPromoFilePath = File("promo.txt",
                Promo("C100", "0042", "", "000015000", cum: "20261201", prize: "000150000"),
                Promo("C100", "0043", "01", "000005000", restricted: "02"),
                Promo("C200", "0044", "12", "", points: "00000050"),
                Promo("NOITEM", "0045", "01", "000005000", restricted: "02", cum: "20261201", prize: "000150000"),
                "TOO SHORT");
            // Dropping the first character of the third line shifts every field one place left,
            // and only rows 001 and 002 are expected to be staged.
            config.CeDiImportDocumentsFilePath = File("docs.txt", Doc("001", "C100", "000012000"), Doc("002", "C200", "000001500"), Doc("003", "C100", "1").Substring(1));
            Store(config);

            Start();
            Imported(items, "PV_OLD", "ItemsImportedHeader", 1);
            Imported(config.CeDiImportPromoFilePath, "OF_OLD", "PromoImportedHeader", 2);
            Imported(config.CeDiImportDocumentsFilePath, "BH_OLD", "DocImportedHeader", 1);

            // There is one row per item code, although C100 appears twice. Type C gives PZ and
            // type P gives KG, even though both lines carry the same unit text, and Brand is the
            // first word of the description.
            Assert.Equal(new[] { ("C100", UMs.PZ, 7, 0.22, 2.5, 1.2, "ACME"), ("C200", UMs.KG, 7, 0.22, 2.5, 1.2, "Mele") },
                Rows<ImportItemModel>().Select(i => (i.Reference, i.UM, i.Department.Value, i.VatValue, i.Price, i.ListCost, i.Brand)));
            // Both C100 barcodes are kept; the 13-digit ones are EAN13 and the 8-digit one is
            // EAN8.
            Assert.Equal(new[] { ("C100", "8003333333333", BarcodeType.EAN13), ("C100", "8004444444444", BarcodeType.EAN13), ("C200", "80055555", BarcodeType.EAN8) },
                Rows<ImportBarcodeModel>().Select(b => (b.Reference, b.Barcode, b.BarcodeType)));
            // Codes lose their leading zeros, so 0042 becomes 42. Discount 000015000 becomes 15.0,
            // restricted 02 becomes TriggerQuantity 2, and points 00000050 become ExtraPoint 50.
            // The NOITEM line and the short line give no row.
            Assert.Equal(new[]
                {
                    ("42_BUY", PromoType.Prize, PromoCategory.Application, 15.0, new DateTime(2026, 12, 15), (int?)null, (int?)null),
                    ("42", PromoType.Promo, PromoCategory.Application, 15.0, new DateTime(2026, 12, 31), (int?)null, (int?)null),
                    ("43", PromoType.Promo, PromoCategory.Conditional, 1.0, new DateTime(2026, 12, 31), (int?)2, (int?)null),
                    ("44", PromoType.Promo, PromoCategory.FedelitatyCard, 0.0, new DateTime(2026, 12, 31), (int?)null, (int?)50)
                },
                Rows<ImportPromoModel>().Select(p => (p.PromoCode, p.PromoType, p.PromoCategory, p.PricePromo, p.ToDate, p.TriggerQuantity, p.ExtraPoint)));
            // Document 000000000456 becomes 456, rows 001 and 002 become 1 and 2, and quantities
            // 000012000 and 000001500 become 12.0 and 1.5.
            Assert.Equal(new[] { ("456", 1, "C100", 12.0, 2.5, 0.22, 2), ("456", 2, "C200", 1.5, 2.5, 0.22, 0) },
                Rows<ImportDocumentModel>().Select(d => (d.DocumentNumber, d.RowNumber.Value, d.Reference, d.Quantity, d.Price, d.VatValue, d.PxC)));
        }
    }
}
