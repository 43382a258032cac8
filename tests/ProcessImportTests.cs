/*
 * Checks what happens to staged rows after staging. While automatic import is off, rows wait. Once
 * it is on, they are applied to items, barcodes, promotions, supplier codes and document rows. On
 * every pass, processed rows older than 30 days are purged. Configuration is stored before Start,
 * or sent to the running server with Send.
 */
using Common.Enum;
using Common.Model.Imports;
using DbManager.DbOperatons;
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    public class ProcessImportTests : TestServer
    {
        [Fact]
        public void AcceptedRowsBecomeItemsBarcodesAndPromotionsWhileWaitingOnesStayUntouched()
        {
            // A staged barcode for a reference that no item has, so the test can check that a
            // failure leaves it ToBeProcessed with an error count.
            Store(new ImportBarcodeModel { Reference = "NOPE", Barcode = "8000000000000", ImportState = ImportState.ToBeProcessed, DateImport = DateTime.Now });
            var config = Config(CeDiType.Custom, autoImport: false);
            config.CeDiImportItemsVarFilePath = File("waiting.txt", "I|W100|Waiting|W|22|PZ|3|0|6|0|0|G1|C1|2|100|x|0|0|0|0|0|0|0|1|8001111111111$1");
            Store(config);

            Start();
            Archived(config.CeDiImportItemsVarFilePath, "PV_OLD");
            // With automatic import off there is no state change to wait for, so a fixed pause
            // gives the server time before the test checks that nothing was applied.
            Thread.Sleep(9000);
            Assert.Equal(ImportState.Pending, Rows<ImportItemModel>().Single().ImportState);
            Assert.Empty(Rows<Items>());
            var orphan = Rows<ImportBarcodeModel>().First();
            Assert.Equal((ImportState.ToBeProcessed, true), (orphan.ImportState, orphan.ErrorCount > 0));

            // Turning automatic import on and sending the changed configuration lets the running
            // server apply the rows staged next.
            config.CeDiAutoImport = true;
            config.CeDiImportItemsVarFilePath = File("var.txt",
                "I|A100|Pasta Rigata|PASTA|22|PZ|3|0|6|0|0|G1|C1|2|1250|x|0|0|0|0|0|0|0|1|8001234567890$1~12345678$6",
                "I|A200|Olio|OLIO|22|LT|5|0|12|0|0|G2|C2|1|899|x|0|0|0|0|0|0|0|0|8009876543210$1",
                "P|A100|Promo pasta|PR1|011226|311226|1250|TP|999|2|0|0|1");
            Send(config);
            Archived(config.CeDiImportItemsVarFilePath, "PV_OLD");
            Wait(() => Rows<ImportPromoModel>().All(p => p.ImportState == ImportState.Processed));

            // W100 was staged before the switch and is expected to stay Pending, while the new
            // rows become Processed.
            Assert.Equal(new[] { ("W100", ImportState.Pending), ("A100", ImportState.Processed), ("A200", ImportState.Processed) }, Rows<ImportItemModel>().Select(i => (i.Reference, i.ImportState)));
            using (var db = new DatabaseEntities(true, 180))
            {
                Assert.Equal(new[] { ("A100", "Pasta Rigata", 12.5, 0.22, 3, UMs.PZ), ("A200", "Olio", 8.99, 0.22, 5, UMs.LT) },
                    db.Items.OrderBy(i => i.ID).Select(i => ValueTuple.Create(i.Reference, i.Description, i.Price, i.VAT1.VatValue, i.Department.Value, i.UM)).ToArray());
                // Both items carry VAT 0.22 and only one VAT row is expected, so equal rates share
                // a row.
                Assert.Single(db.VAT);
                // Each applied item gets a supplier code under supplier 7 that equals its own
                // reference.
                Assert.Equal(new[] { (7L, "A100", "A100"), (7L, "A200", "A200") },
                    db.SuppliersReference.OrderBy(r => r.ID).Select(r => ValueTuple.Create(r.SuppliersID, r.Reference, r.Items.Reference)).ToArray());
                Assert.Equal(new[] { "8001234567890", "12345678", "8009876543210" }, db.ItemsBarcodes.OrderBy(b => b.ID).Select(b => b.Barcode).ToArray());
                var promo = db.Promotions.Single();
                Assert.Equal(("A100", 9.99, true), (promo.Reference, promo.PricePromo, promo.OnlyFidelity));
            }
        }

        [Fact]
        public void RifattRowsBecomeItemsKnownToBothSuppliersAndStagedDocumentsBecomeDocumentRows()
        {
            string[] header = { "CODE" };
            var config = Config(CeDiType.Quaredor);
            config.AutoGenerationImportDocument = true;
            // Supplier code 12345.0 is read from the sheet as a number and is expected as alias
            // 12345 on a new supplier, Supplier Srl. For R100, the final value 5.0 becomes the
            // item's Price.
            config.CeDiImportRifattFilePath = Xls("rifatt.xls", header,
                new object[] { "R100", "8001234567890", "SUPREF1", "ACME Olio", "PZ", "0", "", "", "", 12345.0, "Supplier Srl", "", "CAT", "", 6.0, "", "", 3.5, 5.0 },
                new object[] { "R200", "8001234567891", "SUPREF2", "ACME Sale", "KG", "0", "", "", "", 12345.0, "Supplier Srl", "", "CAT", "", 1.0, "", "", 0.5, 0.9 });
            // Quantity 00000250 and price 00150 are expected as 2.5 and 1.5, and document 000123
            // as 123.
            config.CeDiImportDocumentsFilePath = File("docs.txt",
                Fixed(138, (8, "000123"), (26, "261201"), (50, "R100"), (73, "Olio"), (110, "0006"), (114, "00000250"), (124, "00150"), (136, "22")),
                Fixed(138, (8, "000123"), (26, "261201"), (50, "R200"), (73, "Sale"), (110, "0006"), (114, "00000100"), (124, "00090"), (136, "22")));
            Store(config);

            Start();
            Archived(config.CeDiImportRifattFilePath, "RIFATT_OLD");
            Wait(() => Rows<ImportDocumentModel>().All(d => d.ImportState == ImportState.Processed));

            Assert.All(Rows<ImportRifattModel>(), r => Assert.Equal(ImportState.Processed, r.ImportState));
            var supplier = Rows<Suppliers>().Single();
            Assert.Equal(("12345", "Supplier Srl"), (supplier.ImportsAlias, supplier.Society));
            using (var db = new DatabaseEntities(true, 180))
            {
                Assert.Equal(new[] { ("R100", 5.0), ("R200", 0.9) }, db.Items.OrderBy(i => i.ID).Select(i => ValueTuple.Create(i.Reference, i.Price)).ToArray());
                // Each item ends with two supplier codes: its own reference under supplier 7, and
                // the sheet's SUPREF code under the new supplier.
                Assert.Equal(new[] { (7L, "R100", "R100"), (supplier.ID, "SUPREF1", "R100"), (7L, "R200", "R200"), (supplier.ID, "SUPREF2", "R200") },
                    db.SuppliersReference.OrderBy(r => r.Items.Reference).ThenBy(r => r.Reference).Select(r => ValueTuple.Create(r.SuppliersID, r.Reference, r.Items.Reference)).ToArray());
            }

            Assert.Equal(new[] { (7L, "123", "R100", 2.5, 1.5), (7L, "123", "R200", 1.0, 0.9) },
                Rows<DocumentRows>().Select(d => (d.SupplierId, d.DocumentNumber, d.Reference, d.Quantity, d.Price)));
        }

        [Fact]
        public void EveryPassPurgesProcessedRowsImportedMoreThanThirtyDaysAgo()
        {
            // OLD is processed and 31 days old, NEW is processed but 29 days old, and WAIT is 31
            // days old but Pending, so only OLD qualifies for the purge.
            Store(
                new ImportItemModel { Reference = "OLD", ImportState = ImportState.Processed, DateImport = DateTime.Now.AddDays(-31) },
                new ImportItemModel { Reference = "NEW", ImportState = ImportState.Processed, DateImport = DateTime.Now.AddDays(-29) },
                new ImportItemModel { Reference = "WAIT", ImportState = ImportState.Pending, DateImport = DateTime.Now.AddDays(-31) });
            Store(new ImportDocumentModel { Reference = "OLD", ImportState = ImportState.Processed, DateImport = DateTime.Now.AddDays(-40) });
            // With CeDiType None, passes still run, so the purge does not depend on an import kind
            // being set.
            Store(Config(CeDiType.None));

            Start();
            // The disappearance of the 40-day-old document row shows that a purge pass has run.
            Wait(() => !Rows<ImportDocumentModel>().Any());

            Assert.Equal(new[] { "NEW", "WAIT" }, Rows<ImportItemModel>().Select(i => i.Reference));
        }
    }
}
