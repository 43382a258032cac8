/*
 * Runs one import pass over a Veltatec configuration whose item folder holds a .cas item file, an
 * .ing ingredient file and a .var basket file, with a .bol document file beside them. The
 * assertions check the staged items, barcodes, promotions and documents. They also check that
 * suppliers named in the item file are created or aliased and mapped to every server slave.
 */
using Common.Enum;
using Common.Model.Imports;
using DbManager.DbOperatons;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class VeltatecImportTests : TestServer
    {
        /// <summary>
        /// Builds a 204-column item record in which only code, description, promo type and the two
        /// prices vary. UM KG, weight 01500 and the other fields stay fixed.
        /// </summary>
        private static string Item(string code, string description, string promo, string price, string listPrice) =>
            Fixed(204, (0, "A"), (1, code), (14, description), (64, "003"), (67, "CAT1"), (73, "00001"), (79, "000000"), (85, "000000"), (91, "1"), (92, "T"), (104, "10"),
                (122, listPrice), (132, price), (143, "A"), (146, "KG"), (148, "01500"), (163, promo), (170, "0000001200"), (180, "012"), (183, "024"), (186, "003"), (189, "005"), (192, "261201"), (198, "261231"));

        [Fact]
        public void VeltatecItemsBasketsAndDocumentsAreStagedAndSuppliersMappedToEverySlave()
        {
            // Slave 2 starts with no mapping for the existing supplier, and the pass is expected
            // to map both suppliers to both slaves.
            Store(new ServerSlave { ID = 1 }, new ServerSlave { ID = 2 });
            Store(new Suppliers { Society = "Fornitore Srl" });
            Store(new SuppliersServerMap { ServerSlaveID = 1, SuppliersID = 1 });
            // The document row whose VAT field is "XX" is expected to take this existing item's
            // VAT of 0.10.
            Store(new SuppliersReference { Reference = "V200", Items = new Items { Reference = "V200", VAT1 = new VAT { VatValue = 0.10 } } });
            var config = Config(CeDiType.Veltatec, autoImport: false);
            config.CeDiImportItemsFilePath = Path.Combine(Dir, "in");
            Directory.CreateDirectory(config.CeDiImportItemsFilePath);
            var cas = Path.Combine(config.CeDiImportItemsFilePath, "items.cas");
            // The file is written in Windows-1252, and the staged description is expected to be
            // Caffe without the accent. The E line adds two barcodes and the F lines add suppliers
            // or aliases. The short last line is the file's one error.
            System.IO.File.WriteAllLines(cas, new[]
            {
                Item("V100", "Caffé Arabica", "TP", "0000001990", "0000001500"),
                Fixed(15, (0, "E"), (1, "V100")) + "8001234567890 0000012345678",
                Item("V200", "Zucchero", "SQ", "0000002000", "0000005000"),
                Item("V300", "Sale", "RP", "0000000500", "0000000400"),
                Fixed(32, (0, "F"), (14, "F001")) + "Nuovo Srl",
                Fixed(32, (0, "F"), (14, "F002")) + "Fornitore Srl",
                "AV999 short"
            }, Encoding.GetEncoding("Windows-1252"));
            // The CALIBRO line is expected to set CaliberItem to 30mm, and the other line
            // Ingredients2.
            File(Path.Combine("in", "items.ing"), Fixed(15, (1, "V100")) + "CALIBRO: 30mm", Fixed(15, (1, "V100")) + "Zucchero, latte", "");
            // Each P line starts a basket named after its text. The F lines under it are expected
            // to be joined into Ingredients1 in seven-character groups, so 0170403156091502 gives
            // 0170403,1560915,02.
            var basket = File(Path.Combine("in", "basket.var"), "PBASKET1", "F 0170403156091502", "PBASKET2", "F 1234567", "F 7654321");
            // The CEDI1 file-name prefix becomes CediCode. The short C line and the second header
            // with date 26XX02 give two errors, and only rows under the first header are staged.
            // Their supplier F001 is expected to resolve to the new supplier, ID 2.
            config.CeDiImportDocumentsFilePath = File("CEDI1_doc.bol",
                Fixed(26, (0, "T"), (1, "261201"), (7, "01"), (9, "F001"), (13, "261201"), (19, "000777"), (25, "A")),
                Fixed(38, (0, "C"), (1, "V100"), (14, "12,500"), (20, "00012500"), (28, "22")),
                Fixed(38, (0, "C"), (1, "V200"), (14, "000006"), (20, "00002000"), (28, "XX")),
                "C short",
                Fixed(26, (0, "T"), (1, "261202"), (7, "01"), (9, "F001"), (13, "26XX02"), (19, "000778"), (25, "A")),
                Fixed(38, (0, "C"), (1, "V100"), (14, "000001"), (20, "00012500"), (28, "22")));
            Store(config);

            Start();
            Imported(cas, "PV_OLD", "DocImportedHeader", 1);
            Archived(basket, "PV_OLD");
            Imported(config.CeDiImportDocumentsFilePath, "BH_OLD", "DocImportedHeader", 2);

            // The ingredient file is archived with an extra _ing in its name.
            Assert.Single(Directory.GetFiles(Path.Combine(config.CeDiImportItemsFilePath, "PV_OLD"), "items.ing_ing_*.old"));
            Assert.False(System.IO.File.Exists(basket + ".error"));
            var items = Rows<ImportItemModel>();
            var coffee = items[0];
            Assert.Equal(("Caffe Arabica", 0.10, 1.99, 1.2, 6, 4, UMs.KG, 1.5, ItemsState.Hide, "30mm", "Zucchero, latte"),
                (coffee.Description, coffee.VatValue, coffee.Price, coffee.ListCost, coffee.SxP, coffee.CxS, coffee.UM, coffee.Weight, coffee.ItemState.Value, coffee.CaliberItem, coffee.Ingredients2));
            Assert.Equal(new[] { ("BASKET1", "0170403,1560915,02"), ("BASKET2", "1234567") },
                items.Where(i => i.ImportType == ImportType.CEDIIG).Select(i => (i.Reference, i.Ingredients1)));
            Assert.Equal(new[] { ("8001234567890", BarcodeType.EAN13), ("12345678", BarcodeType.EAN8) }, Rows<ImportBarcodeModel>().Select(b => (b.Barcode, b.BarcodeType)));
            // The TP promo takes the list price of 1.5. The SQ promo gets trigger quantity 2 and
            // the RP promo an extra point of 5.
            Assert.Equal(new[] { ("V100", "items_T", 1.5, (int?)null, (int?)null), ("V200", "items_T", 1.0, (int?)2, (int?)null), ("V300", "items_T", 0.0, (int?)null, (int?)5) },
                Rows<ImportPromoModel>().Select(p => (p.Reference, p.PromoCode, p.PricePromo, p.TriggerQuantity, p.ExtraPoint)));

            var suppliers = Rows<Suppliers>();
            // The existing Fornitore Srl takes alias F002 rather than being added twice, while
            // Nuovo Srl is created.
            Assert.Equal(new[] { ("Fornitore Srl", "F002"), ("Nuovo Srl", "F001") }, suppliers.Select(s => (s.Society, s.ImportsAlias)));
            Assert.Equal(new[] { (1, 1L), (1, 2L), (2, 1L), (2, 2L) },
                Rows<SuppliersServerMap>().Select(m => (m.ServerSlaveID, m.SuppliersID)).OrderBy(m => m));
            Assert.Equal(new[] { (2L, "000777", 1, 12.5, 12.5, 0.22, "CEDI1"), (2L, "000777", 2, 6.0, 2.0, 0.10, "CEDI1") },
                Rows<ImportDocumentModel>().Select(d => (d.SupplierId, d.DocumentNumber, d.RowNumber.Value, d.Quantity, d.Price, d.VatValue, d.CediCode)));
        }
    }
}
