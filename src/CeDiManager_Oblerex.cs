/*
 * Imports a fixed-width text file of central-warehouse data into staging tables for items,
 * barcodes and promotions, then archives the file and records an import event. The file is read
 * whole and walked line by line; the first character picks the record type: "A" lines build an
 * item and possibly a promotion, "E" lines carry barcodes for the item code on that line, and "F"
 * lines resolve a supplier. Several locals outlive a single line: the last "A" line's society name
 * is read by later "F" lines, and a "GC" case item is read by later "GC" lines, so line order
 * matters. Each line has its own try/catch, so one bad line is logged and skipped without stopping
 * the rest. All collected rows are saved only after the whole file is parsed.
 */
using Common.Enum;
using Common.FunctionsHelper;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Model.Imports;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Server.SF_CeDiManager
{
    public partial class CeDiManager : ServerFunction
    {
        private void importOblerexItems(string filePath)
        {
            try
            {
                // Caches external supplier code to database supplier ID for this file only, so
                // each distinct code hits the database at most once per import.
                var suppsDic = new Dictionary<string, long>();

                // The whole file is loaded into memory up front; a missing or unreadable file
                // throws here and is handled only by the outer catch, so nothing is archived.
                var lines = File.ReadAllLines(filePath).ToList();

                // Supplies the bare file name for promo codes, the archive name and the event, and
                // the folder that receives the archive subfolder.
                FileInfo f = new FileInfo(filePath);

                // Collects one text entry per failed line or failed save; a non-empty list is
                // appended to a ".error" file beside the input path after archiving.
                var errors = new List<string>();           // error log
                var listItems = new List<ImportItemModel>();           // ITEM
                var listBarcodes = new List<ImportBarcodeModel>();           // BARCODE
                var listPromos = new List<ImportPromoModel>();          // PROMOTION

                // These values are declared outside the loop, so each "A" line overwrites what the
                // previous "A" line left behind.
                var descrItem = "";
                var pvp = 0.0;
                var PxC = 1;
                var listCost = 0.0;

                // For case promo threshold is needed.
                var caseItem = "";
                // Both stay set across lines until another "GC"/"S" line replaces them; a "GC"/"O"
                // line seen before any "S" line gets an empty item and quantity 0.
                var caseQty = 0;

                // Set by each "A" line and read by any later "F" line as the supplier's society
                // name; an "F" line before any "A" line sees an empty string.
                var newSocietyL1 = "";


                foreach (var line in lines)
                {
                    try
                    {
                        // Empty lines are skipped before any Substring call, which would throw on
                        // them.
                        if (line.IsNullOrEmpties()) continue;

                        // Every non-empty line needs at least 14 characters for these two reads; a
                        // shorter line throws, is caught below and lands in the error list.
                        var lineType = line.Substring(0, 1);
                        // Characters 1 to 13 hold the item code shared by "A" and "E" lines; for
                        // "F" lines the same slice is read but not used.
                        var itemCode = line.Substring(1, 13).Trim();

                        if (lineType == "A") //Item
                        {
                            // Field positions are fixed; an "A" line needs to reach at least
                            // character 319 or a later Substring throws and the whole line is
                            // rejected as an error.
                            descrItem = line.Substring(14, 30).Trim().CleanForAscii(40);
                            var descrItemShort = line.Substring(44, 20).Trim().CleanForAscii(40);
                            var department = line.Substring(64, 3).ToInt();
                            var family = line.Substring(67, 20).Trim();
                            var subFamily = line.Substring(87, 5).ToInt();
                            var startDate = line.Substring(93, 6).Trim();
                            // The parsed value is discarded, but ParseExact throws on a
                            // non-"yyMMdd" value, so a malformed date here rejects the line.
                            if (startDate != "000000")
                                DateTime.ParseExact(startDate, "yyMMdd", null);
                            var endDate = line.Substring(99, 6).Trim();
                            if (endDate != "000000")
                                DateTime.ParseExact(endDate, "yyMMdd", null);
                            var isPromo = line.Substring(105, 1).Trim() == "1";
                            var itemFlagPro = line.Substring(106, 1).Trim();
                            var promoType = line.Substring(107, 1).Trim();
                            var listCostC = line.Substring(108, 10).Trim().ToDouble()/1000;
                            // When the two characters do not parse, the rate defaults to 22.
                            var pvpIva = line.Substring(118, 2).ToIntOrNull() ?? 22;
                            // The rate is turned into a fraction, so "10" gives 0.1; any result
                            // other than 0, 0.04, 0.1 or 0.22 is forced to 0.22, for example "05"
                            // gives 0.05 and then 0.22.
                            pvp = Math.Round(pvpIva/100.0, 2);
                            if (pvp != 0 && pvp != 0.04 && pvp != 0.1 && pvp != 0.22)
                                pvp = 0.22;
                            var category = line.Substring(120, 1).Trim();

                            // ItemModel
                            var promoCode = f.Name.Replace(".cas", "").Right(15) + "_" + itemFlagPro;
                            // Amounts are stored in thousandths; "0000001250" becomes 1.25 after
                            // the division and rounding to two decimals.
                            var listCostA = Math.Round(line.Substring(126, 10).Trim().ToDouble()/1000, 2);
                            var listCostP = Math.Round(line.Substring(136, 10).Trim().ToDouble()/1000, 2);
                            // Used as the item's Price and as Price on most promotions.
                            var pvpP = Math.Round(line.Substring(146, 10).Trim().ToDouble()/1000, 2);

                            var itemType = line.Substring(156, 1).Trim();
                            var vinculation = line.Substring(157, 1).Trim();
                            var umx = line.Substring(158, 2).Trim().ToEnumOrNull<UMs>();
                            // A unit code that does not map to the enum falls back to the enum's
                            // default value.
                            var um = line.Substring(160, 2).Trim().ToEnumOrNull<UMs>().GetValueOrDefault();
                            // Thousandths again, rounded to two decimals; stored as either weight
                            // or volume depending on the unit's attribute below.
                            var pesovol = Math.Round(line.Substring(162, 5).Trim().ToDouble()/1000.0, 2);
                            var tipopesovol = line.Substring(167, 2).Trim();
                            var generico = line.Substring(169, 4).Trim();
                            var codigoIVA = line.Substring(173, 2).Trim();
                            var reposicionPDV = line.Substring(175, 2).Trim();
                            var seccionReposicion = line.Substring(177, 2).Trim();
                            var agrupacionverti = line.Substring(179, 2).Trim();
                            var tipo = line.Substring(181, 3).Trim();

                            // Kept in the outer variable so it survives past this line, like PxC
                            // below.
                            listCost = Math.Round(line.Substring(184, 10).Trim().ToDouble()/1000, 2);
                            PxC = line.Substring(194, 3).ToInt();
                            var pesoNeto = line.Substring(197, 3).ToInt();
                            // Reused below as the quantity for "SQ" promotions and as Take for
                            // "32"/"21" promotions.
                            var volumenNeto = line.Substring(200, 3).ToInt();
                            // Reused below as ExtraPoint for "RP" promotions and as Buy for
                            // "32"/"21" promotions.
                            var ProductionBarCodeNumbers = line.Substring(203, 3).ToInt();
                            startDate = line.Substring(206, 6).Trim();
                            // Unlike the dates above, these are kept; "000000" means no date, and
                            // a promotion is created only when both dates are present.
                            DateTime? fromDate = startDate == "000000"
                                ? (DateTime?) null
                                : DateTime.ParseExact(startDate, "yyMMdd", null);
                            endDate = line.Substring(212, 6).Trim();
                            DateTime? toDate = endDate == "000000"
                                ? (DateTime?) null
                                : DateTime.ParseExact(endDate, "yyMMdd", null);
                            var stockOneTask = line.Substring(218, 6).Trim();
                            var diasBloqEspacio = line.Substring(224, 3).Trim();
                            var idtipoAl = line.Substring(227, 4).Trim();
                            var idTipoTarifaEspacio = line.Substring(231, 4).Trim();
                            newSocietyL1 = line.Substring(235, 40).Trim();
                            var chain = line.Substring(275, 10).Trim();
                            var whv = line.Substring(285, 1).Trim();
                            var shopGroup = line.Substring(287, 10).Trim();
                            var isOfficial = line.Substring(296, 1).Trim();
                            var substituteReference = line.Substring(297, 20).Trim();
                            var itemGroups = line.Substring(317, 2).Trim();

                            // UMs logic.
                            var eQuantity = um.GetUMsAttribute();
                            // The brand is simply the first space-separated word of the cleaned
                            // description; an empty description gives an empty brand.
                            var brand = descrItem.Trim().Split(' ')[0];

                            //Packing
                            var maxS = 1; var maxC = 1;
                            try
                            {
                                // Finds the largest divisor from 7 down to 1 that divides pesoNeto
                                // evenly: 12 gives SxP 6 and CxS 2, 7 gives 7 and 1, 11 gives 1
                                // and 11, and 0 gives 7 and 0 since 0 % 7 is 0.
                                for (int divisor = 7; divisor > 0; divisor--)
                                {
                                    if (pesoNeto % divisor == 0)
                                    {
                                        maxS = divisor;
                                        maxC = pesoNeto / divisor;
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex);
                            }

                            // Items are deduplicated by code within this file: a repeated "A" line
                            // adds no second item, but it can still add another promotion below.
                            if (listItems.All(a => a.Reference != itemCode))
                            {
                                // CeDiAutoImport decides whether every row built in this method
                                // starts as ValidationPending or Staging; the same choice is
                                // repeated for barcodes and promotions.
                                listItems.Add(new ImportItemModel
                                {
                                    DateImport = DateTime.Now,
                                    ImportType = ImportType.LogisticOblerexItem,
                                    ImportState   = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                    ErrorCount = 0,

                                    SupplierId = _serverConfig.CeDiSupplierId.GetValueOrDefault(),
                                    Reference = itemCode,
                                    Description = descrItem,
                                    DescriptionShort = descrItemShort,
                                    Price = pvpP,
                                    VatValue = pvp,
                                    Department = department,
                                    Category = family,
                                    ListCost = listCost,
                                    PxC = PxC,
                                    CxS = maxC,
                                    SxP = maxS,
                                    UM = um,
                                    Brand = brand,
                                    Weight = eQuantity.IsWeight ? pesovol : 0,
                                    Volume = eQuantity.IsVolume ? pesovol : 0,
                                    ItemState = vinculation != "A" ? ItemsState.NotAvailableByPurchases : ItemsState.NotAvailable
                                });
                            }

                            // Create new Promo Model.
                            if (isPromo && fromDate.HasValue && toDate.HasValue)
                            {
                                // A "%" or "€" promo type takes priority: when it creates a
                                // promotion, the section code below is ignored for this line.
                                var promoCreated = false;

                                if (!promoType.IsNullOrEmpties())
                                {
                                    if (promoType == "%" || promoType == "€")
                                    {
                                        listPromos.Add(new ImportPromoModel
                                        {
                                            ImportType = ImportType.LogisticOblerexPromo,
                                            DateImport = DateTime.Now,
                                            ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                            ErrorCount = 0,

                                            PromoType = PromoType.PromoPure,
                                            PromoCategory = PromoCategory.Price,

                                            Description = descrItem,
                                            FromDate = fromDate.Value,
                                            ToDate = toDate.Value,

                                            PricePromo = listCostP,

                                            PromoCode = promoCode,
                                            Reference = itemCode,
                                            Price = pvpP
                                        });
                                        promoCreated = true;
                                    }
                                }

                                // Section codes not listed in the switch produce no promotion.
                                if (!seccionReposicion.IsNullOrEmpties() && !promoCreated)
                                {
                                    switch (seccionReposicion)
                                    {
                                        // Same shape as the "%"/"€" case: a price promotion from
                                        // the promo cost with the item price as reference.
                                        case "PD": // Promocio descompte
                                            listPromos.Add(new ImportPromoModel
                                            {
                                                ImportType = ImportType.LogisticOblerexPromo,
                                                DateImport = DateTime.Now,
                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                                ErrorCount = 0,

                                                PromoType = PromoType.PromoPure,
                                                PromoCategory = PromoCategory.Price,

                                                Description = descrItem,
                                                FromDate = fromDate.Value,
                                                ToDate = toDate.Value,

                                                PricePromo = listCostP,

                                                PromoCode = promoCode,
                                                Reference = itemCode,
                                                Price = pvpP
                                            });
                                            break;
                                        // Own-category promotion with no prices; the count read
                                        // from characters 203 to 205 goes into ExtraPoint.
                                        case "RP":
                                            listPromos.Add(new ImportPromoModel
                                            {
                                                ImportType = ImportType.LogisticOblerexPromo,
                                                DateImport = DateTime.Now,
                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                                ErrorCount = 0,

                                                PromoType = PromoType.PromoPure,
                                                PromoCategory = PromoCategory.Own,

                                                Description = descrItem,
                                                FromDate = fromDate.Value,
                                                ToDate = toDate.Value,

                                                PromoCode = promoCode,
                                                Reference = itemCode,
                                                ExtraPoint = ProductionBarCodeNumbers,
                                            });
                                            break;
                                        // External promotion triggered by the item itself at
                                        // quantity 1, with the promo cost as the promotional
                                        // price.
                                        case "RR":
                                            listPromos.Add(new ImportPromoModel
                                            {
                                                ImportType = ImportType.LogisticOblerexPromo,
                                                DateImport = DateTime.Now,
                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                                ErrorCount = 0,

                                                PromoType = PromoType.PromoPure,
                                                PromoCategory = PromoCategory.External,

                                                Description = descrItem,
                                                FromDate = fromDate.Value,
                                                ToDate = toDate.Value,

                                                PromoCode = promoCode,
                                                Reference = itemCode,
                                                TriggerItem = itemCode,
                                                TriggerQuantity = 1,
                                                PricePromo = listCostP,
                                                Price = pvpP,
                                            });
                                            break;
                                        // Same as "RR" but needs two units of the item to trigger.
                                        case "TR":
                                            listPromos.Add(new ImportPromoModel
                                            {
                                                ImportType = ImportType.LogisticOblerexPromo,
                                                DateImport = DateTime.Now,
                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                                ErrorCount = 0,

                                                PromoType = PromoType.PromoPure,
                                                PromoCategory = PromoCategory.External,

                                                Description = descrItem,
                                                FromDate = fromDate.Value,
                                                ToDate = toDate.Value,

                                                PromoCode = promoCode,
                                                Reference = itemCode,
                                                TriggerItem = itemCode,
                                                TriggerQuantity = 2,

                                                PricePromo = listCostP,
                                                Price = pvpP,
                                            });
                                            break;
                                        // Trigger is volumenNeto minus one, raised to 1 when that
                                        // is 0. With volumenNeto 3, pvpP 2.00 and listCostP 5.00
                                        // the trigger is 2 and PricePromo is 2.00 - (3 * 2.00 -
                                        // 5.00) = 1.00.
                                        case "SQ":
                                            listPromos.Add(new ImportPromoModel
                                            {
                                                ImportType = ImportType.LogisticOblerexPromo,
                                                DateImport = DateTime.Now,
                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                                ErrorCount = 0,

                                                PromoType = PromoType.PromoPure,
                                                PromoCategory = PromoCategory.External,

                                                Description = descrItem,
                                                FromDate = fromDate.Value,
                                                ToDate = toDate.Value,

                                                PromoCode = promoCode,
                                                Reference = itemCode,
                                                TriggerItem = itemCode,
                                                TriggerQuantity = 
                                                    volumenNeto - 1 == 0 
                                                        ? 1 
                                                        : volumenNeto - 1,

                                                PricePromo = pvpP - (volumenNeto * pvpP - listCostP),
                                                Price = pvpP,
                                            });
                                            break;
                                        case "GC": // Combo
                                            // An "S" line only records the case item for later
                                            // lines; an "O" line then emits a promotion on its own
                                            // code triggered by that stored item, so the "S" line
                                            // must come first in the file.
                                            if (category == "S")
                                            {
                                                caseItem = itemCode;
                                                caseQty = 1;
                                            }
                                            else if (category == "O")
                                            {
                                                listPromos.Add(new ImportPromoModel
                                                {
                                                    ImportType = ImportType.LogisticOblerexPromo,
                                                    DateImport = DateTime.Now,
                                                    ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                                    ErrorCount = 0,

                                                    PromoType = PromoType.PromoPure,
                                                    PromoCategory = PromoCategory.External,

                                                    Description = descrItem,
                                                    FromDate = fromDate.Value,
                                                    ToDate = toDate.Value,

                                                    PromoCode = promoCode,
                                                    Reference = itemCode,
                                                    TriggerItem = caseItem,
                                                    TriggerQuantity = caseQty,
                                                    PricePromo = listCostP,
                                                    Price = pvpP,
                                                });
                                            }
                                            break;
                                        // Both codes share one buy/take promotion built from the
                                        // two counts read earlier on the line.
                                        case "32":
                                        case "21":
                                            listPromos.Add(new ImportPromoModel
                                            {
                                                ImportType = ImportType.LogisticOblerexPromo,
                                                DateImport = DateTime.Now,
                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                                ErrorCount = 0,

                                                PromoType = PromoType.PromoPure,
                                                PromoCategory = PromoCategory.Normal,

                                                Description = descrItem,
                                                FromDate = fromDate.Value,
                                                ToDate = toDate.Value,

                                                PromoCode = promoCode,
                                                Reference = itemCode,
                                                Take = volumenNeto,
                                                Buy = ProductionBarCodeNumbers,
                                            });
                                            break;
                                        // Identical in content to the "PD" case.
                                        case "TP":
                                            listPromos.Add(new ImportPromoModel
                                            {
                                                ImportType = ImportType.LogisticOblerexPromo,
                                                DateImport = DateTime.Now,
                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending : ImportState.Staging,
                                                ErrorCount = 0,

                                                PromoType = PromoType.PromoPure,
                                                PromoCategory = PromoCategory.Price,

                                                Description = descrItem,
                                                FromDate = fromDate.Value,
                                                ToDate = toDate.Value,

                                                PricePromo = listCostP,

                                                PromoCode = promoCode,
                                                Reference = itemCode,
                                                Price = pvpP
                                            });
                                            break;
                                    }
                                }
                            }

                            // Skips the remaining type checks; "A" lines are fully handled here.
                            continue;
                        }

                        if (lineType == "E") //EAN14
                        {
                            // Everything after the item code is treated as a run of barcodes, each
                            // read as 13 characters and then skipping one more.
                            var barcodes = line.Substring(14).Trim();

                            // Each pass takes 13 characters when at least 13 remain, or the whole
                            // rest when exactly 8 remain; any other length ends the loop, so a
                            // trailing run of, say, 10 characters is dropped.
                            while (barcodes.Length > 0)
                            {
                                var ean1 = "";
                                if (barcodes.Length >= 13)
                                    ean1 = barcodes.Substring(0, 13);
                                else if (barcodes.Length == 8)
                                    ean1 = barcodes;

                                if (ean1 != "")
                                {
                                    // With 14 or more characters left, the 13-character code and
                                    // the next character are skipped; otherwise only the code's
                                    // own length is removed. "0000012345678 0000000087654" yields
                                    // two codes and then an empty string.
                                    if (barcodes.Length >= 14)
                                        barcodes = barcodes.Substring(14); // When barcodes is empty just return "".
                                    else
                                        barcodes = barcodes.Substring(ean1.Length);
                                }
                                else
                                    barcodes = "";

                                // Leading zeros are stripped with RemoveCharLeft before the
                                // barcode type is chosen from the remaining length.
                                ean1 = ean1.RemoveCharLeft('0');

                                // An all-zero slot leaves nothing and is not stored.
                                if (!string.IsNullOrEmpty(ean1.Trim()))
                                {
                                    BarcodeType bcT;
                                    // Type is decided by the stripped length: 13 is EAN, 8 is ITF,
                                    // 7 starting with "2" is Weight, anything else is General.
                                    if (ean1.Length == 13) bcT = BarcodeType.EAN;
                                    else if (ean1.Length == 8) bcT = BarcodeType.ITF;
                                    else if (ean1.Length == 7 && ean1.StartsWith("2")) bcT = BarcodeType.Weight;
                                    else bcT = BarcodeType.General;

                                    // Each barcode is tied to the item code from this same "E"
                                    // line and to the configured supplier, with multiplier 1.
                                    listBarcodes.Add(new ImportBarcodeModel
                                    {
                                        SupplierId = _serverConfig.CeDiSupplierId.GetValueOrDefault(),

                                        Reference = itemCode,

                                        DateImport = DateTime.Now,
                                        ImportState = _serverConfig.CeDiAutoImport ? ImportState.ValidationPending: ImportState.Staging,
                                        ErrorCount = 0,

                                        Barcode = ean1,
                                        Multiplier = 1,
                                        BarcodeType = bcT
                                    });
                                }
                            }

                            continue;
                        }

                        // Resolves the supplier for the external code in characters 14 to 18,
                        // using the society name from the last "A" line.
                        if (lineType == "F") //Dades del proveidor
                        {
                            var suppExtId = line.Substring(14, 5).Trim();
                            var supplierCodeFromAux = line.Substring(19, 13).Trim();
                            var supp = newSocietyL1;

                            long suId = 0;
                            // On a cache hit nothing is queried or written for this line.
                            if (!suppsDic.TryGetValue(suppExtId, out suId))
                            {
                                var suppl = new SupplierModel { Society = supp, ImportAlias = suppExtId, UpdateBy = "CeDi", CreatedBy = "CeDi", CreationDate = DateTime.Now, UpdateDate = DateTime.Now };

                                using (var db = new DatabaseEntities(true, 180))
                                {
                                    // First match is by import alias; 0 from FirstOrDefault means
                                    // not found.
                                    suId = db.Suppliers
                                        .Where(w => w.ImportsAlias == suppExtId)
                                        .Select(s => s.ID)
                                        .FirstOrDefault();
                                    if (suId <= 0)
                                    {
                                        // Second try matches the stored society name; a hit loads
                                        // that supplier and gives it the external code as alias, a
                                        // miss leaves the new model built above.
                                        suId = db.Suppliers
                                            .Where(w => w.Society == supp)
                                            .Select(s => s.ID)
                                            .FirstOrDefault();

                                        if (suId > 0)
                                        {
                                            suppl = _dbSupp.GetSupplier(suId);
                                            suppl.ImportAlias = suppExtId;
                                        }
                                        // Either path saves the supplier, and the saved model's ID
                                        // is taken as the resolved ID.
                                        suppl = _dbSupp.AddOrUpdateSupplier(suppl);
                                        suId = suppl.ID;
                                    }
                                    // Added only after TryGetValue failed, so the key cannot
                                    // already exist here.
                                    suppsDic.Add(suppExtId, suId);
                                }
                            }
                            // Lines of any type other than "A", "E" or "F" fall through to the end
                            // of the loop without effect.
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing line, for example one too short for a Substring or with a bad
                        // date, is logged and recorded with a timestamp, the raw line and the
                        // message, and the loop moves on.
                        Logger.Error(e);
                        // LINE PROCESING ERROR LOG.
                        errors.Add(DateTime.Now.ToString("G") + " - " + line + " - " + e.Message + " ");
                    }
                }

                // The three saves run in order regardless of earlier failures; a false result adds
                // one error naming the file but does not stop archiving.
                if (!_dbItems.AddOrUpdateImportModel(listItems.ToArray()))
                    errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Item.");

                if (!_dbItems.AddOrUpdateImportModel(listBarcodes.ToArray()))
                    errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Barcode.");

                if (!_dbItems.AddOrUpdateImportModel(listPromos.ToArray()))
                    errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Promo.");


                // Creates the archive subfolder next to the input file if it does not exist yet.
                Directory.CreateDirectory(f.DirectoryName + "\\PV_OLD");
                // The archive name carries a minute-level timestamp; if the same file name is
                // archived twice in one minute, File.Move throws, the outer catch logs it, and no
                // event or error file is written.
                var archivePath = f.DirectoryName + "\\PV_OLD\\" + f.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old";
                File.Move(filePath, archivePath);
                // The error file sits at the original input path plus ".error", not in the archive
                // folder, and repeated imports of the same name append to it.
                var filePathError = filePath + ".error";

                // The event always names the file and the error count; the body switches to the
                // detailed key and adds the error file path only when errors occurred.
                _iDbEvent.AddOrUpdateEvent(new EventModel
                {
                    HeaderKey = "DocImportedHeader",
                    HeaderParams = (new[]
                        {
                            f.Name, "" + errors.Count
                        }),
                    BodyKey = errors.Count > 0 ? "DocImportedBody" : "DocImportedHeader",
                    BodyParams = errors.Count > 0 ? (new[]
                        {
                            f.Name, "" + errors.Count, filePathError
                        }) : (new[]
                        {
                            f.Name, "" + errors.Count
                        }),
                    Priority = Priority.Normal,
                    Checked = false,
                    Timestamp = DateTime.Now,
                });
                // Errors are written after the event is recorded, so the event can reference the
                // ".error" file path before that file gets its entries.
                if (errors.Count > 0)
                    File.AppendAllLines(filePathError, errors);

            }
            catch (Exception e)
            {
                // Catches failures outside the per-line handling, such as reading, saving, moving
                // or recording the event; they are only logged and the method returns normally.
                Logger.Error(e);
            }
        }
    }
}
