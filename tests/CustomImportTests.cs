/*
 * Checks the pipe-separated custom import, whose single file mixes item lines (I) and promotion
 * lines (P), with the barcodes packed into the last item field. After start, the file is expected
 * to be archived under a timestamped name. Good lines should be staged as Pending, bad lines
 * copied to a .error file, and one completion event raised.
 */
using Common.Enum;
using Common.Model;
using Common.Model.Imports;
using DbManager.DbOperatons;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class CustomImportTests : TestServer
    {
        [Fact]
        public void ConfigMessageTurnsOnTheCustomImportThatStagesRecordsAndArchivesTheFile()
        {
            // Of the three stored promotions, only A400's is expected to be gone afterwards.
            Store(new Promotions { Reference = "A100", PromoCode = "OLD" }, new Promotions { Reference = "A400", PromoCode = "OLD" }, new Promotions { Reference = "Z9", PromoCode = "KEEP" });
            // A300 has too few fields and A400 carries a NUL character, so neither is expected
            // among the staged items.
            var path = File("var.txt",
                "I|A100|Pasta Rigata 500g|PASTA 500|22|PZ|3|0|6|0|0|G1|C1|2|1250|x|0.5|10|20|5|0|0|0|1|8001234567890$1~12345678$6",
                "I|A200|Olio Extra|OLIO|4|LT|5|0|12|0|0|G2|C2|1|899|x|0.75|30|8|8|0|0|0|0|8009876543210$1",
                "P|A100|Promo pasta|PR1|011226|311226|1250|TP|999|2|0|0|1",
                "P|A200|Tre per due|PR2|011226|311226|899|PP|0|0|3|2|0",
                "I|A300|short line|only|few",
                "I|A400|Bad\0text|BAD|22|PZ|3|0|6|0|0|G1|C1|2|100|x|0|0|0|0|0|0|0|1|");
            var config = Config(CeDiType.Custom, autoImport: false);
            config.CeDiImportItemsVarFilePath = path;

            Start();
            var archived = Archived(path, "PV_OLD", config);

            // The archived name is the file name, eight digits, an underscore, four digits and
            // .old.
            Assert.Matches(@"^var\.txt_\d{8}_\d{4}\.old$", Path.GetFileName(archived));
            var items = Rows<ImportItemModel>();
            Assert.Equal(new[] { "A100", "A200" }, items.Select(i => i.Reference));
            Assert.All(items, i => Assert.Equal(ImportState.Pending, i.ImportState));
            // Amount 1250 gives 12.5, and VAT field 22 gives 0.22.
            Assert.Equal((12.5, 0.22, 3, 6, UMs.PZ, 0.0), (items[0].Price, items[0].VatValue, items[0].Department.Value, items[0].PxC, items[0].UM, items[0].Volume));
            Assert.Equal((8.99, 0.04, UMs.LT, 0.75, true), (items[1].Price, items[1].VatValue, items[1].UM, items[1].Volume, items[1].VariablePricePlu));
            // Barcodes are split on ~, each written as code$multiplier, so 12345678$6 gives
            // multiplier 6 and type EAN8.
            Assert.Equal(new[] { ("A100", "8001234567890", 1, BarcodeType.EAN13), ("A100", "12345678", 6, BarcodeType.EAN8), ("A200", "8009876543210", 1, BarcodeType.EAN13) },
                Rows<ImportBarcodeModel>().Select(b => (b.Reference, b.Barcode, b.Multiplier, b.BarcodeType)));
            var promos = Rows<ImportPromoModel>();
            // In PR1, 999 gives PricePromo 9.99, while the item amount 1250 gives Price 12.5.
            Assert.Equal(("A100", 9.99, 12.5, true, 2), (promos[0].Reference, promos[0].PricePromo, promos[0].Price.Value, promos[0].OnlyFidelity, promos[0].TriggerQuantity.Value));
            Assert.Equal(("A200", 3, 2), (promos[1].Reference, promos[1].Take, promos[1].Buy));
            Assert.Equal(new[] { "A100", "Z9" }, Rows<Promotions>().Select(p => p.Reference));

            var done = Rows<EventModel>().Single(e => e.HeaderKey == "VarItemsImportedHeader");
            // The event's parameters are the file name and the count of staged items, which is 2.
            Assert.Equal(new[] { "var.txt", "2" }, done.HeaderParams);
            Assert.Equal("VarItemsImportedBody", done.BodyKey);
            var errors = System.IO.File.ReadAllLines(path + ".error");
            Assert.Equal("I|A300|short line|only|few", errors[0]);
            // The error file holds the rejected line as it was read, followed by a line ending
            // with the path and ' - Error insert.'.
            Assert.EndsWith(path + " - Error insert.", errors[1]);
        }
    }
}
