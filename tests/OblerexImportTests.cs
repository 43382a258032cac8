/*
 * Checks the Oblerex import, made of an items file with A, E and F records and a documents file
 * with T headers and C rows, each file in its own folder. Items are expected to find their
 * supplier by society or alias, or to create it. Document rows take the supplier of their header.
 */
using Common.Enum;
using Common.Model.Imports;
using DbManager.DbOperatons;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class OblerexImportTests : TestServer
    {
        /// <summary>
        /// O100 and O200 differ only in these arguments. O100 is expected as Price with 1.5 and Buy
        /// 0, and O200 as Normal with 0.0 and Buy 2.
        /// </summary>
        private static string Item(string code, string promoType, string section, string society) =>
            Fixed(319, (0, "A"), (1, code), (14, "ACME Pasta"), (44, "PASTA"), (64, "004"), (67, "FAMILY"), (87, "00001"), (93, "000000"), (99, "000000"), (105, "1"), (106, "P"), (107, promoType),
                (118, "10"), (136, "0000001500"), (146, "0000001990"), (157, "A"), (160, "KG"), (162, "01500"), (177, section), (184, "0000001100"), (194, "012"), (197, "012"),
                (200, "003"), (203, "002"), (206, "261201"), (212, "261231"), (235, society));

        /// <summary>
        /// Quantities are expected to be negated, so 000004 gives -4.0 and 02,500 gives -2.5.
        /// </summary>
        private static string Row(string item, string quantity, string vat) =>
            Fixed(38, (0, "C"), (1, item), (14, quantity), (20, "00002000"), (28, vat));

        [Fact]
        public void OblerexItemsFindOrCreateTheirSuppliersAndDocumentsAreStaged()
        {
            // Doc Soc is the third stored supplier, which is why the document rows expect
            // SupplierId 3.
            Store(new Suppliers { Society = "Alias Soc", ImportsAlias = "S0001" }, new Suppliers { Society = "Oblerex Soc" }, new Suppliers { Society = "Doc Soc", ImportsAlias = "D001" });
            // O200 is known through a supplier code with VAT 0.04, and the row with VAT text XX is
            // expected to fall back to that rate.
            Store(new SuppliersReference { Reference = "O200", Items = new Items { Reference = "O200", VAT1 = new VAT { VatValue = 0.04 } } });
            var config = Config(CeDiType.Oblerex, autoImport: false);
            config.CeDiImportItemsFilePath = Path.Combine(Dir, "items");
            config.CeDiImportDocumentsFilePath = Path.Combine(Dir, "docs");
            Directory.CreateDirectory(config.CeDiImportItemsFilePath);
            Directory.CreateDirectory(config.CeDiImportDocumentsFilePath);
            var items = File(Path.Combine("items", "off.items"),
                Item("O100", "%", "", "Oblerex Soc"),
                Fixed(14, (0, "E"), (1, "O100")) + "8001234567890 0000012345678",
                Fixed(32, (0, "F"), (14, "S0001")),
                Fixed(32, (0, "F"), (14, "S0002")),
                Item("O200", "", "32", "Nuova Soc"),
                Fixed(32, (0, "F"), (14, "S0003")),
                "AO999 short");
            // The second header's date 26XX02 and the third header's unknown supplier X999 keep
            // their rows out, leaving two rows whose CediCode CEDI2 comes from the file name.
            var docs = File(Path.Combine("docs", "CEDI2_x.bol"),
                Fixed(26, (0, "T"), (1, "261201"), (7, "03"), (9, "D001"), (13, "261201"), (19, "000888")),
                Row("O100", "000004", "22"),
                Row("O200", "02,500", "XX"),
                "C short",
                Fixed(26, (0, "T"), (1, "261202"), (7, "01"), (9, "D001"), (13, "26XX02"), (19, "000889")),
                Row("O100", "000005", "22"),
                Fixed(26, (0, "T"), (1, "261203"), (7, "01"), (9, "X999"), (13, "261203"), (19, "000890")),
                Row("O100", "000006", "22"));
            Store(config);

            Start();
            Imported(items, "PV_OLD", "DocImportedHeader", 1);
            Imported(docs, "BH_OLD", "DocImportedHeader", 2);

            Assert.Equal(new[] { ("Alias Soc", "S0001"), ("Oblerex Soc", "S0002"), ("Doc Soc", "D001"), ("Nuova Soc", "S0003") }, Rows<Suppliers>().Select(s => (s.Society, s.ImportsAlias)));
            Assert.Equal(new[] { ("O100", 1.99, 0.10, 6, 2, 1.5, ItemsState.NotAvailable, ImportType.LogisticOblerexItem), ("O200", 1.99, 0.10, 6, 2, 1.5, ItemsState.NotAvailable, ImportType.LogisticOblerexItem) },
                Rows<ImportItemModel>().Select(i => (i.Reference, i.Price, i.VatValue, i.SxP, i.CxS, i.Weight, i.ItemState.Value, i.ImportType)));
            Assert.Equal(new[] { ("8001234567890", BarcodeType.EAN13), ("12345678", BarcodeType.EAN8) }, Rows<ImportBarcodeModel>().Select(b => (b.Barcode, b.BarcodeType)));
            // PromoCode is the file name with _P appended.
            Assert.Equal(new[] { ("O100", PromoCategory.Price, 1.5, "off.items_P", 0), ("O200", PromoCategory.Normal, 0.0, "off.items_P", 2) },
                Rows<ImportPromoModel>().Select(p => (p.Reference, p.PromoCategory, p.PricePromo, p.PromoCode, p.Buy)));
            Assert.Equal(new[] { (3L, "O100", -4.0, 0.22, "CEDI2"), (3L, "O200", -2.5, 0.04, "CEDI2") },
                Rows<ImportDocumentModel>().Select(d => (d.SupplierId, d.Reference, d.Quantity, d.VatValue, d.CediCode)));
        }
    }
}
