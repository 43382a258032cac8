/*
 * Checks the Ditron import, whose items path is the test folder itself. A departments file, an
 * offers file and an items file of '!' fields are each expected to be archived under PV_OLD.
 * Departments are written straight to their table, while items, barcodes and the offer are staged.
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
    public class DitronImportTests : TestServer
    {
        /// <summary>
        /// A line of count '!' fields, each empty but the given ones.
        /// </summary>
        private static string Fields(int count, params (int At, string Text)[] fields)
        {
            // Unset entries stay null and are joined as empty text, so a line always has count - 1
            // separators.
            var values = new string[count];
            foreach (var (at, text) in fields)
            {
                values[at] = text;
            }

            return string.Join("!", values.Select(v => v ?? ""));
        }

        [Fact]
        public void DitronFolderWritesDepartmentsAndStagesItemsWithTheirOffers()
        {
            // Department 5 already exists with both flags false, so the R!5 line is expected to
            // rename it and keep those flags.
            Store(new Departments { DepartmentId = 5, Department = "Old", EnabledTicket = false, EnabledTicketDiscount = false });
            var config = Config(CeDiType.CustomDitron, autoImport: false);
            config.CeDiImportItemsFilePath = Dir;
            // A department ID new to the store, such as 10, is expected to get both flags set to
            // true, and the non-numeric ABC line is still stored as Testo.
            var departments = File("reparti.txt", "R!5!Nuovo nome", "", "R!10!Frutta", "R!ABC!Testo", "R!7");
            // The day, month and two-digit year fields give 1 to 31 December 2026, and 150 gives
            // PricePromo 1.5.
            var offers = File("OFFERTE_01.TXT",
                Fields(36, (1, "10"), (2, "1"), (3, "Promo pasta"), (6, "01"), (7, "12"), (8, "26"), (11, "31"), (12, "12"), (13, "26"), (23, "1"), (28, "25"), (30, "1"), (31, "150")), "");
            var items = File("Articoli_01.txt",
                Fields(73, (0, "I"), (1, "8001234567890"), (3, "PASTA"), (4, "250"), (5, "22"), (8, "10"), (56, "KG"), (57, "12"), (59, "Pasta lunga")),
                Fields(73, (0, "I"), (1, "12345678"), (3, "*OLIO"), (4, "899"), (5, "99"), (58, "REF2"), (59, "Olio")),
                "I!short!line");
            Store(config);

            Start();
            Imported(departments, "PV_OLD", "VarItemsImportedHeader", 1);
            Imported(items, "PV_OLD", "VarItemsImportedHeader", 1);
            Archived(offers, "PV_OLD");

            var stored = Rows<Departments>().OrderBy(d => d.Department).Select(d => (d.Department, d.EnabledTicket, d.EnabledTicketDiscount, d.DepartmentId)).ToArray();
            Assert.Equal(new[] { ("Frutta", true, true, 10), ("Nuovo nome", false, false, 5) }, stored.Take(2));
            Assert.Equal(("Testo", true), (stored[2].Department, stored[2].EnabledTicket));
            // Field 59 supplies the description, yet *Olio keeps the star from field 3. REF2 from
            // field 58 replaces the barcode as the reference, VAT 99 gives 0.0, and a missing unit
            // gives PZ.
            Assert.Equal(new[] { ("8001234567890", "Pasta lunga", 2.5, 0.22, 10, UMs.KG), ("REF2", "*Olio", 8.99, 0.0, 0, UMs.PZ) },
                Rows<ImportItemModel>().Select(i => (i.Reference, i.Description, i.Price, i.VatValue, i.Department.Value, i.UM)));
            Assert.Equal(new[] { ("8001234567890", BarcodeType.EAN13), ("REF2", BarcodeType.EAN8) }, Rows<ImportBarcodeModel>().Select(b => (b.Reference, b.BarcodeType)));
            var promo = Rows<ImportPromoModel>().Single();
            Assert.Equal(("8001234567890", 1.5, new DateTime(2026, 12, 1), new DateTime(2026, 12, 31)), (promo.Reference, promo.PricePromo, promo.FromDate, promo.ToDate));
        }
    }
}
