/*
 * Converts a fixed-width catalogue file, read as Windows-1252, into import batches of items,
 * barcodes and promotions, plus supplier records. It also reads an optional companion file whose
 * path has ".ing" in place of ".cas". Each main line is dispatched on its first character: "A"
 * rows build an item and its promotions, "E" rows build barcode records, and "F" rows resolve or
 * create a supplier and map it to every slave server. Companion lines are grouped by item code
 * before parsing and then fill the item's caliber, category, origin and ingredient fields. Lines
 * are processed in file order, and a few values persist from one row to the next. After all lines,
 * the three batches are saved, both files are moved to a PV_OLD folder, an event is recorded and
 * per-line errors are appended to an ".error" file.
 */
namespace Server.SF_CeDiManager
{
    using Common.Enum;
    using Common.Helper;
    using Common.Helper.Extention;
    using Common.Model;
    using Common.Model.Imports;
    using DbManager.DbOperatons;
    using DbManager.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.IO;
    using System.Linq;
    using System.Text;

    public partial class CeDiManager
    {
        /// <summary>
        /// Parses the whole file in one pass and saves everything at the end, so nothing reaches
        /// the import tables until every line has been read. A line that fails to parse is logged
        /// and listed in the error file while the other lines still go through. Any failure outside
        /// the per-line handler, such as opening the file, saving or moving, is only logged: no
        /// event is recorded, and if it happens before the move the source file stays where it was.
        /// </summary>
        private void importVeltatecItems(string filePath)
        {
            try
            {
                // Records whether the companion file was found, so that it is moved to PV_OLD
                // together with the main file at the end.
                bool importExt = false;
                // Caches each external supplier code already resolved in this run with its
                // database ID, so later "F" rows with the same code skip the database lookups and
                // the slave-server mapping.
                Dictionary<string, long> idSuppliers = new Dictionary<string, long>();
                // Companion lines keyed by item code, kept in file order; that order decides which
                // untagged line becomes Ingredients1, 2 or 3.
                Dictionary<string, List<string>> desItems = new Dictionary<string, List<string>>();
                // The whole main file is loaded into memory before the database context is opened.
                var list = File.ReadAllLines(filePath, System.Text.Encoding.GetEncoding("Windows-1252")).ToList();
                // The full path is lower-cased before ".cas" is replaced, so "C:\Data\PV01.CAS"
                // gives "c:\data\pv01.ing". The replacement applies to every ".cas" in the path,
                // not only the extension.
                string fileExt = filePath.ToLower().Replace(".cas", ".ing");

                if (File.Exists(fileExt))
                {
                    importExt = true;

                    // The companion file is read with the same code page as the main file.
                    foreach (var line in File.ReadAllLines(fileExt, System.Text.Encoding.GetEncoding("Windows-1252")).ToList())
                    {
                        // A companion line shorter than 15 characters, such as a blank one, holds
                        // no value and is skipped. The item code spans 14 characters here, against
                        // 13 in the main file, and is trimmed.
                        if (line.Length < 15) continue;
                        // The first character is skipped, and columns 1 to 14 hold the item code
                        // used as the dictionary key. Main-file rows later look themselves up with
                        // their own 13-character trimmed code, so they match only when trimming
                        // gives the same text.
                        string itemCode = line.Substring(1, 14).Trim();
                        // Everything from column 15 to the end, trimmed, is one value line for
                        // that item.
                        string value = line.Substring(15).Trim();

                        List<string> values;

                        // The first line seen for a code creates its list, and later lines are
                        // appended in order, so duplicates are kept.
                        if (!desItems.TryGetValue(itemCode, out values))
                            desItems.Add(itemCode, values = new List<string>());

                        values.Add(value);
                    }
                }

                // The FileInfo supplies the file name for promo codes and the event, and the
                // directory for the PV_OLD move.
                var info = new System.IO.FileInfo(filePath);
                var errors = new List<string>();
                var importItem = new List<ImportItemModel>();
                var importBarcode = new List<ImportBarcodeModel>();
                var importPromo = new List<ImportPromoModel>();
                // These variables live outside the line loop. Each "A" row overwrites
                // itemDescription, iva, um and pxc before using them.
                string itemDescription = "";
                double iva = 0;
                UMs um = UMs.PZ;
                int pxc = 1;
                // barcodeIndicatedMainItem and parentMain are set only by a "GC" row with multibuy
                // type "S" and read by later "GC" rows of type "O". They are never reset, so an
                // "O" row links to the most recent "S" item anywhere earlier in the file. An "O"
                // row before any "S" row gets an empty trigger item and quantity 0.
                int barcodeIndicatedMainItem = 0;
                string parentMain = "";
                // Two-character promo type pairs (column 92 followed by column 93) that must not
                // produce the "%" or "€" discount. Instead they are copied into sepPosition and
                // handled by the switch further down with OnlyFidelity set.
                string[] fidelityPromoCodes = { "F%", "Fœ" };

                // One context stays open for the whole parse because "F" rows query and insert
                // through it while lines are being read.
                using (DatabaseEntities db = new DatabaseEntities(true, 180))
                {
                    // A single untracked snapshot of slave servers with their supplier maps,
                    // loaded before any line is read. Mappings inserted by "F" rows during this
                    // run are not reflected in it.
                    var lstSuppSlave = db.ServerSlave.Include(i => i.SuppliersServerMap).AsNoTracking().ToArray();

                    foreach (var line in list)
                    {
                        // A failure on one line is caught here, so it costs only that line:
                        // partial work for that row is dropped and the loop continues.
                        try
                        {
                            // Lines rejected by IsNullOrEmpties are skipped before any Substring
                            // call.
                            if (line.IsNullOrEmpties())
                                continue;

                            // Every line must be at least 14 characters long, because the item
                            // code below is cut from columns 1 to 13. Shorter lines throw and are
                            // recorded as errors, whatever their row type.
                            var rowType = line.Substring(0, 1);
                            // Codice articolo [1, 13]
                            string itemCode = line.Substring(1, 13).Trim();

                            // Row types other than "A", "E" and "F" are ignored without an error.
                            switch (rowType)
                            {
                                // An "A" row is read at fixed zero-based offsets, while the inline
                                // comments give 1-based positions. The last field read ends at
                                // column 204, so a shorter line throws before the item is added
                                // and the whole row is lost to the error list.
                                case "A":
                                    // Descrizione prodotto [15, 30]
                                    itemDescription = line.Substring(14, 30).Trim().CleanForAscii(40);

                                    // Descrizione breve [15, 20]
                                    var shortDescription = itemDescription.Left(20);
                                    // Codice reparto [65, 67]
                                    var department = line.Substring(64, 3).ToInt();
                                    // Codice categoria [68, 72]
                                    var category = line.Substring(67, 6).Trim(); // 5
                                                                                 // Codice classe [74, 78]
                                    var subCategory = line.Substring(73, 5).ToInt();

                                    // Columns 79 and 85 bound only the good-consumption voucher
                                    // below. "000000" means no date. Anything else must be exactly
                                    // six digits in yyMMdd form, so a blank field trims to "" and
                                    // makes ParseExact throw, which fails the row.
                                    DateTime? dateActivatePromo;
                                    DateTime? dateStopPromo;
                                    var dateActive = line.Substring(79, 6).Trim();

                                    if (dateActive == "000000")
                                        dateActivatePromo = null;
                                    else
                                        dateActivatePromo = DateTime.ParseExact(dateActive, "yyMMdd", null);

                                    //Data fine promo
                                    dateActive = line.Substring(85, 6).Trim();

                                    // As above, an all-zero end date leaves the voucher without an
                                    // end, and then no voucher is created.
                                    if (dateActive == "000000")
                                        dateStopPromo = null;
                                    else
                                        dateStopPromo = DateTime.ParseExact(dateActive, "yyMMdd", null);

                                    // Codice buon consumo prodotto [92, 2]
                                    bool goodConsumption = line.Substring(91, 1).Trim() == "1";
                                    // Tipo dato promozioni v.delta vers.2 02/05/2018 -> RR R%...
                                    // Codice Categoria della Prom1 (tedesco)
                                    var codeTypePromo = line.Substring(92, 1).Trim();
                                    // Codice Categoria della Prom2 (tedesco)
                                    var subCodeTypePromo = line.Substring(93, 1).Trim();
                                    // This pair is used for the fidelity check and, for fidelity
                                    // pairs, replaces sepPosition as the promotion selector.
                                    string fullCodeTypeProm_tedesco = codeTypePromo + subCodeTypePromo;

                                    double valuePromo = (line.Substring(94, 10).Trim().ToDouble() / 1000);
                                    // A VAT field that does not parse as an integer falls back to
                                    // 22. The percentage becomes a fraction rounded to two places,
                                    // so "10" gives 0.10.
                                    int vatPercent = line.Substring(104, 2).ToIntOrNull() ?? 22;
                                    iva = Math.Round(vatPercent / 100.0, 2);

                                    // Only 0, 4 %, 10 % and 22 % are kept. Any other rate, such as
                                    // "05" giving 0.05, is stored as 0.22.
                                    if (iva != 0 && iva != 0.04 && iva != 0.10 && iva != 0.22)
                                        iva = 0.22;

                                    // Read only by the "GC" case: "S" marks the main item and "O"
                                    // creates a promotion triggered by it.
                                    var multibuyType = line.Substring(106, 1).Trim();
                                    // The promo code is built from Right(15) of the file name,
                                    // with a lower-case ".cas" removed, plus "_" and the first
                                    // promo type character. With "PV0123.cas" and type "R" this
                                    // gives "PV0123_R". An upper-case ".CAS" is not removed, so it
                                    // stays in the name.
                                    string promoCode = ((info.Name.Replace(".cas", "").Right(15)) + "_" + codeTypePromo);
                                    double costPromo = Math.Round(line.Substring(112, 10).Trim().ToDouble() / 1000, 2);
                                    // Prezzo netto in euro [122, 10]/1000
                                    double listPrice = Math.Round(line.Substring(122, 10).Trim().ToDouble() / 1000, 2);
                                    // Prezzo pubblico in euro [132, 10]/1000
                                    double price = Math.Round(line.Substring(132, 10).Trim().ToDouble() / 1000, 2);
                                    var statusCode = line.Substring(142, 1).Trim();
                                    // Voce  EAN-Primario [143, 1]
                                    var statusEAN = line.Substring(143, 1).Trim();
                                    // Unità di misura -CARTONI [144, 2]
                                    var CartonPackageId = EnumHelper.ToEnumOrNull<UMs>(line.Substring(144, 2).Trim()).GetValueOrDefault();
                                    // Unità di misura [146, 2]
                                    um = EnumHelper.ToEnumOrNull<UMs>(line.Substring(146, 2).Trim()).GetValueOrDefault();
                                    // Peso in Kg [148, 5]
                                    double weight = Math.Round(line.Substring(148, 5).Trim().ToDouble() / 1000, 2);
                                    // UM peso da utilizzarsi per il prelievo merci fresche [153, 2]
                                    var weightUm = line.Substring(153, 2).Trim();
                                    //Numero pezzi per coll./UPDATA [155, 4]
                                    var nPieceXCol = line.Substring(155, 4).Trim();
                                    //Posizione Decimali [159, 2]
                                    var decimalPosition = line.Substring(159, 2).Trim();
                                    //Posizione del separatore delle Migliaia [161, 2]
                                    var thousandSep = line.Substring(161, 2).Trim();
                                    //Posizione Sep.
                                    var sepPosition = line.Substring(163, 2).Trim();
                                    //Confezione per riassortimento merce [165, 2]
                                    var nUmUpdate = line.Substring(165, 2).Trim();
                                    //Confezione del fornitore [167, 3]
                                    var nUpsUpdate = line.Substring(167, 3).Trim();
                                    //Peso Lordo Kg. [170, 10]
                                    double newPrice = Math.Round(line.Substring(170, 10).Trim().ToDouble() / 1000, 2); //71 Prezzo nuovo
                                    //Impilaggio pallet strati [180, 3]
                                    pxc = line.Substring(180, 3).ToInt();
                                    //Impilaggio pallet Colli [183, 3]
                                    int collisForPallet = line.Substring(183, 3).ToInt();
                                    //Quantità confezioni da ordinare/v.sotto.
                                    var nSubUm = line.Substring(186, 3).ToInt();
                                    //Condizione di ordine ARTICOLO CON % di SCONTO / v.sotto.
                                    var cscpCode = line.Substring(189, 3).ToInt();
                                    //Data validità prezzo Da [192, 6]
                                    DateTime? dateActiveNewPrice;
                                    // The price-validity dates at columns 192 and 198 bound every
                                    // promotion except the voucher. Both must be present for any
                                    // promotion to be created from this row.
                                    var dStatusNew = line.Substring(192, 6).Trim();

                                    // As with the promo dates, "000000" means absent and a blank
                                    // or malformed value throws.
                                    if (dStatusNew == "000000")
                                        dateActiveNewPrice = null;
                                    else
                                        dateActiveNewPrice = DateTime.ParseExact(dStatusNew, "yyMMdd", null);

                                    //Data validità prezzo A [198, 6]
                                    DateTime? dateExpirePrice;
                                    // The variable is reused for the end date, read from column
                                    // 198.
                                    dStatusNew = line.Substring(198, 6).Trim();

                                    if (dStatusNew == "000000")
                                        dateExpirePrice = null;
                                    else
                                        dateExpirePrice = DateTime.ParseExact(dStatusNew, "yyMMdd", null);

                                    // um came from ToEnumOrNull(...).GetValueOrDefault(), so an
                                    // unknown unit code yields the zero value of UMs. Its
                                    // attribute decides whether the weight is also stored as
                                    // Volume.
                                    var umAttribute = EnumHelper.GetUMsAttribute(um);

                                    // Brand is the first space-separated word of the cleaned
                                    // description, or "" when the description is empty.
                                    var brand = itemDescription.Trim().Split(' ')[0];

                                    // Layers per pallet (sxp) and cases per layer (cxs) come from
                                    // the pallet case count, using the largest divisor from 7 down
                                    // to 1. For example, 60 gives 6 layers of 10 and 13 gives 1
                                    // layer of 13. The loop always stops, since 1 divides any
                                    // value, and 0 gives 7 layers of 0.
                                    decimal sxp = 1m;
                                    decimal cxs = 1m;

                                    try
                                    {
                                        for (int s = 7; s > 0; s--)
                                        {
                                            if (collisForPallet % s == 0)
                                            {
                                                sxp = s;
                                                cxs = collisForPallet / s;
                                                break;
                                            }

                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // If anything goes wrong here, it is logged and both
                                        // values stay at 1.
                                        Logger.Error(ex);
                                    }

                                    // Only the first "A" row for an item code creates the item.
                                    // Later rows with the same code still go on to create
                                    // promotions.
                                    if (!importItem.Any(a => a.Reference == itemCode))
                                    {
                                        // Every record in this import uses the same ImportState
                                        // rule: InProcess when CeDiAutoImport is on, otherwise
                                        // Welcome. SupplierId comes from configuration (0 when
                                        // unset), not from "F" rows. ListCost takes the column-170
                                        // value. Status "A" at column 143 hides the item, and any
                                        // other value puts it on sale.
                                        var item = new ImportItemModel
                                        {
                                            DateImport = DateTime.Now,
                                            ImportType = ImportType.ImportItems,
                                            ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                            ErrorCount = 0,
                                            SupplierId = _serverConfig.CeDiSupplierId ?? 0,
                                            Reference = itemCode,
                                            Description = itemDescription,
                                            DescriptionShort = shortDescription,
                                            Price = price,
                                            VatValue = iva,
                                            Department = department,
                                            Category = category,
                                            ListCost = newPrice,
                                            PxC = pxc,
                                            CxS = Convert.ToInt32(cxs),
                                            SxP = Convert.ToInt32(sxp),
                                            UM = um,
                                            Brand = brand,
                                            Weight = weight,
                                            Volume = umAttribute.IsVolume ? weight : 0,
                                            ItemState = statusEAN != "A" ? Common.Enum.ItemsState.Sale : Common.Enum.ItemsState.Hide,
                                        };

                                        List<string> itemLines;

                                        // Tagged companion lines fill single fields, and a later
                                        // tagged line overwrites an earlier one. Both
                                        // "PROVENIENZA:" and "ORIGINE:" go to OriginItem.
                                        if (desItems.TryGetValue(itemCode, out itemLines))
                                        {
                                            for (int l = 0; l < itemLines.Count; l++)
                                            {
                                                if (itemLines[l].Contains("CALIBRO:"))
                                                    item.CaliberItem = itemLines[l].Replace("CALIBRO:", "").Trim();
                                                else if (itemLines[l].Contains("CATEGORIA:"))
                                                    item.CategoryItem = itemLines[l].Replace("CATEGORIA:", "").Trim();
                                                else if (itemLines[l].Contains("PROVENIENZA:"))
                                                    item.OriginItem = itemLines[l].Replace("PROVENIENZA:", "").Trim();
                                                else if (itemLines[l].Contains("ORIGINE:"))
                                                    item.OriginItem = itemLines[l].Replace("ORIGINE:", "").Trim();
                                                else if (l == 0)
                                                    item.Ingredients1 = itemLines[l];
                                                else if (l == 1)
                                                    item.Ingredients2 = itemLines[l];
                                                else if (l == 2)
                                                    item.Ingredients3 = itemLines[l];
                                            }
                                        }

                                        // Items are collected here and saved in one call after the
                                        // loop.
                                        importItem.Add(item);
                                    }

                                    // Promotions are created only when column 91 is "1" and both
                                    // price-validity dates are present. Any other row produces no
                                    // promotion at all, whatever its promo codes.
                                    if (goodConsumption && dateActiveNewPrice.HasValue && dateExpirePrice.HasValue)
                                    {
                                        //insert Buono
                                        if (dateActivatePromo.HasValue && dateStopPromo.HasValue)
                                            importPromo.Add(new ImportPromoModel()
                                            {
                                                PromoCategory = PromoCategory.GoodConsumption,
                                                ImportType = ImportType.ImportPromotions,
                                                PromoType = PromoType.OnlyPrice,
                                                DateImport = DateTime.Now,
                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                ErrorCount = 0,
                                                Description = itemDescription,
                                                FromDate = dateActivatePromo.Value,
                                                ToDate = dateStopPromo.Value,
                                                PricePromo = newPrice,
                                                PromoCode = (promoCode + "_buy").Left(20),
                                                Reference = itemCode,
                                                Price = newPrice
                                            });
                                        //insert sconto
                                        bool promoInsertato = false;
                                        //Controllo se la promo è nella lista delle promo da non inserire questo perchè F% viene messa in un articolo che non è l'articolo trigger
                                        if (!fidelityPromoCodes.Contains(fullCodeTypeProm_tedesco))
                                        {
                                            // A "%" or "€" second type character (decoded as
                                            // Windows-1252) creates one standard discount:
                                            // PricePromo is the net price and Price is the public
                                            // price. Setting promoInsertato then stops the
                                            // code-based switch from adding a second promotion for
                                            // the row.
                                            if (!subCodeTypePromo.IsNullOrEmpties() && (subCodeTypePromo == "%" || subCodeTypePromo == "€"))
                                            {
                                                importPromo.Add(new ImportPromoModel()
                                                {
                                                    PromoCategory = PromoCategory.GoodConsumption,
                                                    ImportType = ImportType.ImportPromotions,
                                                    PromoType = PromoType.Standard,
                                                    DateImport = DateTime.Now,
                                                    ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                    ErrorCount = 0,
                                                    Description = itemDescription,
                                                    FromDate = dateActiveNewPrice.Value,
                                                    ToDate = dateExpirePrice.Value,


                                                    PricePromo = listPrice,
                                                    PromoCode = promoCode.Left(20),

                                                    Reference = itemCode,
                                                    Price = price
                                                });

                                                // Set only when the discount above was added.
                                                promoInsertato = true;
                                            }
                                        }
                                        else
                                        {
                                            // For the fidelity pairs, sepPosition (columns 163 to
                                            // 164) is replaced by the pair, so the switch reaches
                                            // the "F%" or "Fœ" case. For every other pair it keeps
                                            // the text from those columns, and that text chooses
                                            // the promotion.
                                            sepPosition = fullCodeTypeProm_tedesco;
                                        }


                                        // Reached when no "%" or "€" discount was added, for
                                        // example the pair "R " with "RR" in columns 163 to 164.
                                        if (!sepPosition.IsNullOrEmpties() && !promoInsertato && sepPosition != null)
                                        {
                                            // Only a two-character selector is handled. A blank or
                                            // one-character value adds nothing.
                                            switch (sepPosition.Length)
                                            {
                                                case 2:
                                                    switch (sepPosition)
                                                    {
                                                        // In this switch the promo code is used in full,
                                                        // while the voucher and the "%" or "€" discount cut
                                                        // theirs to 20 characters. "RP" stores the
                                                        // three-digit column-189 value as extra points and
                                                        // sets no price.
                                                        case "RP":
                                                            importPromo.Add(new ImportPromoModel()
                                                            {
                                                                PromoCategory = PromoCategory.ExtraPoint,
                                                                ImportType = ImportType.ImportPromotions,
                                                                PromoType = PromoType.Standard,
                                                                DateImport = DateTime.Now,
                                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                ErrorCount = 0,
                                                                Description = itemDescription,
                                                                FromDate = dateActiveNewPrice.Value,
                                                                ToDate = dateExpirePrice.Value,
                                                                PromoCode = promoCode,
                                                                Reference = itemCode,
                                                                ExtraPoint = cscpCode
                                                            });
                                                            break;
                                                        // "RR" is a reduced price triggered by one unit of
                                                        // the item itself.
                                                        case "RR":
                                                            importPromo.Add(new ImportPromoModel()
                                                            {
                                                                PromoCategory = PromoCategory.PriceOfferReduce,
                                                                ImportType = ImportType.ImportPromotions,
                                                                PromoType = PromoType.Standard,
                                                                DateImport = DateTime.Now,
                                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                ErrorCount = 0,
                                                                Description = itemDescription,
                                                                FromDate = dateActiveNewPrice.Value,
                                                                ToDate = dateExpirePrice.Value,
                                                                PromoCode = promoCode,
                                                                Reference = itemCode,
                                                                TriggerItem = itemCode,
                                                                TriggerQuantity = 1,
                                                                PricePromo = listPrice,
                                                                Price = price
                                                            });
                                                            break;
                                                        // "TR" is the same reduced price, but it needs two
                                                        // units of the item as trigger.
                                                        case "TR":
                                                            importPromo.Add(new ImportPromoModel()
                                                            {
                                                                PromoCategory = PromoCategory.PriceOfferReduce,
                                                                ImportType = ImportType.ImportPromotions,
                                                                PromoType = PromoType.Standard,
                                                                DateImport = DateTime.Now,
                                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                ErrorCount = 0,
                                                                Description = itemDescription,
                                                                FromDate = dateActiveNewPrice.Value,
                                                                ToDate = dateExpirePrice.Value,
                                                                PromoCode = promoCode,
                                                                Reference = itemCode,
                                                                TriggerItem = itemCode,
                                                                TriggerQuantity = 2,
                                                                PricePromo = listPrice,
                                                                Price = price
                                                            });
                                                            break;
                                                        // "SQ" sets the last unit's price so that nSubUm
                                                        // units cost the net price in total. With price
                                                        // 2.00, nSubUm 3 and net 5.00: trigger quantity 2
                                                        // and PricePromo 2 - (6 - 5) = 1.00. An nSubUm of 1
                                                        // keeps the trigger quantity at 1.
                                                        case "SQ":
                                                            importPromo.Add(new ImportPromoModel()
                                                            {
                                                                PromoCategory = PromoCategory.PriceOfferReduce,
                                                                ImportType = ImportType.ImportPromotions,
                                                                PromoType = PromoType.Standard,
                                                                DateImport = DateTime.Now,
                                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                ErrorCount = 0,
                                                                Description = itemDescription,
                                                                FromDate = dateActiveNewPrice.Value,
                                                                ToDate = dateExpirePrice.Value,
                                                                PromoCode = promoCode,
                                                                Reference = itemCode,
                                                                TriggerItem = itemCode,
                                                                TriggerQuantity = nSubUm - 1 == 0 ? 1 : nSubUm - 1,
                                                                PricePromo = price - ((nSubUm * price) - listPrice),
                                                                Price = price
                                                            });
                                                            break;
                                                        // "GC" with "S" only records this item as the main
                                                        // item and creates nothing. With "O" it creates a
                                                        // promotion on this item triggered by the last
                                                        // recorded main item. Any other multibuy type adds
                                                        // nothing.
                                                        case "GC":
                                                            if (multibuyType == "S")
                                                            {
                                                                parentMain = itemCode;
                                                                barcodeIndicatedMainItem = 1;
                                                            }
                                                            else if (multibuyType == "O")
                                                            {
                                                                importPromo.Add(new ImportPromoModel()
                                                                {
                                                                    PromoCategory = PromoCategory.PriceOfferReduce,
                                                                    ImportType = ImportType.ImportPromotions,
                                                                    PromoType = PromoType.Standard,
                                                                    DateImport = DateTime.Now,
                                                                    ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                    ErrorCount = 0,
                                                                    Description = itemDescription,
                                                                    FromDate = dateActiveNewPrice.Value,
                                                                    ToDate = dateExpirePrice.Value,
                                                                    PromoCode = promoCode,
                                                                    Reference = itemCode,
                                                                    TriggerItem = parentMain,
                                                                    TriggerQuantity = barcodeIndicatedMainItem,
                                                                    PricePromo = listPrice,
                                                                    Price = price
                                                                });
                                                            }
                                                            break;
                                                        // "32" is buy three, pay two, and carries no price
                                                        // fields.
                                                        case "32":
                                                            importPromo.Add(new ImportPromoModel()
                                                            {
                                                                PromoCategory = PromoCategory.BuyXPayY_Absolute,
                                                                ImportType = ImportType.ImportPromotions,
                                                                PromoType = PromoType.Standard,
                                                                DateImport = DateTime.Now,
                                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                ErrorCount = 0,
                                                                Description = itemDescription,
                                                                FromDate = dateActiveNewPrice.Value,
                                                                ToDate = dateExpirePrice.Value,
                                                                PromoCode = promoCode,
                                                                Reference = itemCode,
                                                                Take = 3,
                                                                Buy = 2
                                                            });
                                                            break;
                                                        // "21" is buy two, pay one, also without prices.
                                                        case "21":
                                                            importPromo.Add(new ImportPromoModel()
                                                            {

                                                                PromoCategory = PromoCategory.BuyXPayY_Absolute,
                                                                ImportType = ImportType.ImportPromotions,
                                                                PromoType = PromoType.Standard,
                                                                DateImport = DateTime.Now,
                                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                ErrorCount = 0,
                                                                Description = itemDescription,
                                                                FromDate = dateActiveNewPrice.Value,
                                                                ToDate = dateExpirePrice.Value,
                                                                PromoCode = promoCode,
                                                                Reference = itemCode,
                                                                Take = 2,
                                                                Buy = 1
                                                            });
                                                            break;
                                                        // "TP" is a good-consumption promotion at the net
                                                        // price with the public price kept.
                                                        case "TP":
                                                            importPromo.Add(new ImportPromoModel()
                                                            {
                                                                PromoCategory = PromoCategory.GoodConsumption,
                                                                ImportType = ImportType.ImportPromotions,
                                                                PromoType = PromoType.Standard,
                                                                DateImport = DateTime.Now,
                                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                ErrorCount = 0,
                                                                Description = itemDescription,
                                                                FromDate = dateActiveNewPrice.Value,
                                                                ToDate = dateExpirePrice.Value,
                                                                PricePromo = listPrice,
                                                                PromoCode = promoCode,
                                                                Reference = itemCode,
                                                                Price = price
                                                            });
                                                            break;
                                                        // Reached through the overwrite above, or when
                                                        // columns 163 to 164 themselves hold "F%". It
                                                        // matches "TP" except that OnlyFidelity is set.
                                                        case "F%":
                                                            importPromo.Add(new ImportPromoModel()
                                                            {
                                                                PromoCategory = PromoCategory.GoodConsumption,
                                                                ImportType = ImportType.ImportPromotions,
                                                                PromoType = PromoType.Standard,
                                                                DateImport = DateTime.Now,
                                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                ErrorCount = 0,
                                                                Description = itemDescription,
                                                                FromDate = dateActiveNewPrice.Value,
                                                                ToDate = dateExpirePrice.Value,
                                                                PricePromo = listPrice,
                                                                PromoCode = promoCode,
                                                                Reference = itemCode,
                                                                Price = price,
                                                                OnlyFidelity = true
                                                            });
                                                            break;
                                                        // Same as "F%": the two fidelity pairs produce
                                                        // identical promotions.
                                                        case "Fœ":
                                                            importPromo.Add(new ImportPromoModel()
                                                            {
                                                                PromoCategory = PromoCategory.GoodConsumption,
                                                                ImportType = ImportType.ImportPromotions,
                                                                PromoType = PromoType.Standard,
                                                                DateImport = DateTime.Now,
                                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                                ErrorCount = 0,
                                                                Description = itemDescription,
                                                                FromDate = dateActiveNewPrice.Value,
                                                                ToDate = dateExpirePrice.Value,
                                                                PricePromo = listPrice,
                                                                PromoCode = promoCode,
                                                                Reference = itemCode,
                                                                Price = price,
                                                                OnlyFidelity = true
                                                            });
                                                            break;
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    break;

                                // An "E" row carries barcodes from column 15 onward. It uses the
                                // item code on its own line, so its barcodes are kept even when no
                                // "A" row with that code exists in the file. A line of 15
                                // characters or fewer adds nothing.
                                case "E":
                                    if (line.Length > 15)
                                    {
                                        var barcodes = line.Substring(15).Trim();

                                        // Codes are 13 characters long with one separator
                                        // character between them. Each pass cuts one code and
                                        // drops 14 characters, so the loop always ends. A final
                                        // piece shorter than 13 characters leaves currentCode
                                        // empty and is ignored.
                                        while (barcodes.Length > 0)
                                        {
                                            var currentCode = "";
                                            var barcodeType = BarcodeType.RetailUnit;

                                            if (barcodes.Length >= 13)
                                            {
                                                currentCode = barcodes.Substring(0, 13);
                                            }
                                            if (barcodes.Length > 13)
                                            {
                                                barcodes = barcodes.Substring(14);
                                            }
                                            else
                                            {
                                                barcodes = "";
                                            }

                                            // The type is chosen by the length left after
                                            // RemoveCharLeft('0'). "0000080012345" would become an
                                            // 8-character Barcode128wP code and a full
                                            // 13-character code a PackageInpack.
                                            currentCode = currentCode.RemoveCharLeft('0');

                                            if (!string.IsNullOrEmpty(currentCode.Trim()))
                                            {
                                                // Length 13 gives PackageInpack, length 8 gives
                                                // Barcode128wP, and length 7 starting with "2" gives
                                                // Barcode93ap. Every other length falls to
                                                // PackageEanList.
                                                if (currentCode.Length == 13)
                                                    barcodeType = BarcodeType.PackageInpack;
                                                else if (currentCode.Length == 8)
                                                    barcodeType = BarcodeType.Barcode128wP;
                                                else if (currentCode.Length == 7 && currentCode.StartsWith("2"))
                                                    barcodeType = BarcodeType.Barcode93ap;
                                                else
                                                    barcodeType = BarcodeType.PackageEanList;

                                                // A PackageEanList code is kept only when it starts
                                                // with "2". Any other code of an unrecognised length
                                                // is dropped without an error.
                                                if (barcodeType != BarcodeType.PackageEanList || currentCode.StartsWith("2")) //2 codici aziendale
                                                {
                                                    // Every barcode is stored with multiplier 1 and the
                                                    // configured supplier.
                                                    importBarcode.Add(new ImportBarcodeModel()
                                                    {
                                                        SupplierId = _serverConfig.CeDiSupplierId ?? 0,
                                                        Reference = itemCode,
                                                        DateImport = DateTime.Now,
                                                        ImportState = _serverConfig.CeDiAutoImport ? ImportState.InProcess : ImportState.Welcome,
                                                        ErrorCount = 0,
                                                        Barcode = currentCode,
                                                        Multiplier = 1,
                                                        BarcodeType = barcodeType,
                                                    });
                                                }
                                            }

                                        }
                                    }
                                    break;

                                // An "F" row gives the external supplier code in columns 14 to 17
                                // and the company name from column 32 onward.
                                case "F":
                                    string suppExtId = line.Substring(14, 4).Trim();
                                    line.Substring(18, 14).Trim();
                                    string supp = line.Substring(32).Trim();
                                    long suppID = 0;

                                    // A supplier is resolved in this order: the run cache, then a
                                    // database row with the same import alias, then one with the
                                    // same company name (which gains this alias), and otherwise a
                                    // new supplier built from the row. The resolved ID is kept
                                    // only in the cache and never assigned to items or barcodes.
                                    if (!idSuppliers.TryGetValue(suppExtId, out suppID))
                                    {
                                        SupplierModel newSupp = new SupplierModel()
                                        {
                                            Society = supp,
                                            ImportAlias = suppExtId,
                                            UpdateBy = "CeDi",
                                            CreatedBy = "CeDi",
                                            CreationDate = System.DateTime.Now,
                                            UpdateDate = System.DateTime.Now,
                                        };

                                        // FirstOrDefault on an ID gives 0 when no supplier has
                                        // this alias, which sends the code on to the name lookup.
                                        suppID = db.Suppliers.Where(w => w.ImportsAlias == suppExtId).Select(s => s.ID).FirstOrDefault();

                                        if (suppID == 0)
                                        {
                                            suppID = db.Suppliers.Where(w => w.Society == supp).Select(s => s.ID).FirstOrDefault();

                                            // An existing supplier found by name is loaded and
                                            // given the alias, so AddOrUpdateSupplier updates it.
                                            // Otherwise the new supplier built above is saved.
                                            if (suppID > 0)
                                            {
                                                newSupp = _dbSupp.GetSupplier(suppID);
                                                newSupp.ImportAlias = suppExtId;
                                            }

                                            newSupp = _dbSupp.AddOrUpdateSupplier(newSupp);
                                            // The saved model's ID replaces the 0 or the
                                            // name-match ID.
                                            suppID = newSupp.ID;
                                        }

                                        // Every slave server in the snapshot lacking a map row for
                                        // this supplier gets one through SingleInsert.
                                        foreach (var ss in lstSuppSlave)
                                        {
                                            var suppSlave = ss.SuppliersServerMap.Any(w => w.SuppliersID == suppID && w.ServerSlaveID == ss.ID);

                                            if (!suppSlave)
                                            {
                                                var sssNew = new SuppliersServerMap()
                                                {
                                                    ServerSlaveID = ss.ID,
                                                    SuppliersID = suppID
                                                };

                                                db.SuppliersServerMap.SingleInsert(sssNew);
                                            }
                                        }

                                        // The cache entry is added only after everything above has
                                        // run. If the row throws first, a later "F" row with the
                                        // same code retries the whole resolution.
                                        idSuppliers.Add(suppExtId, suppID);
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                            // Each error entry holds the general date-time, the raw line and the
                            // exception message, and becomes one line of the ".error" file.
                            errors.Add(DateTime.Now.ToString("G") + " - " + line + " - " + ex.Message + " ");
                        }

                    }

                    // The three batches are saved one after another, and empty ones are passed
                    // too. A failed save adds one error line but does not stop the next save or
                    // the file move.
                    if (!_dbItems.AddOrUpdateImportModel(importItem.ToArray()))
                        errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Item.");

                    if (!_dbItems.AddOrUpdateImportModel(importBarcode.ToArray()))
                        errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Barcode.");

                    if (!_dbItems.AddOrUpdateImportModel(importPromo.ToArray()))
                        errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Promo.");

                    // CreateDirectory does nothing when PV_OLD already exists. The file is renamed
                    // with a suffix down to the minute, and File.Move throws if that name exists
                    // already, which ends the method in the outer catch before the event is
                    // recorded.
                    Directory.CreateDirectory(info.DirectoryName + "\\PV_OLD");
                    File.Move(filePath, info.DirectoryName + "\\PV_OLD\\" + info.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");
                    // The error log sits beside the original path, for example "PV01.cas.error".
                    // Entries are appended, so it grows across imports.
                    string errorLogs = filePath + ".error";
                    // The header always carries the file name and error count. With errors, the
                    // body switches to "DocImportedBody" and also receives the error log path.
                    _iDbEvent.AddOrUpdateEvent(new EventModel()
                    {
                        HeaderKey = "DocImportedHeader",
                        HeaderParams = new string[] { info.Name, errors.Count.ToString() },
                        BodyKey = errors.Count > 0 ? "DocImportedBody" : "DocImportedHeader",
                        BodyParams = errors.Count > 0 ? new string[] { info.Name, errors.Count.ToString(), errorLogs } : new string[] { info.Name, errors.Count.ToString() },
                        Priority = Priority.Medium,
                        Checked = false,
                        Timestamp = DateTime.Now,
                    });
                    // The companion file is moved only if it existed at the start, and its new
                    // name is marked with "_ing_".
                    if (importExt)
                    {
                        var infoExt = new System.IO.FileInfo(fileExt);
                        File.Move(fileExt, infoExt.DirectoryName + "\\PV_OLD\\" + infoExt.Name + "_ing_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");
                    }

                    // The error log is written only when at least one error was collected.
                    if (errors.Count > 0)
                    {
                        File.AppendAllLines(errorLogs, errors);
                    }
                }
            }
            catch (Exception ex)
            {
                // Outer failures are only logged. No event or error file is written for them.
                Logger.Error(ex);
            }
        }
    }
}
