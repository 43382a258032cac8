/*
 * Reads a pipe-delimited import file line by line, turning lines that start with "I" into item and
 * barcode import records and lines that start with "P" into promotion import records. Each line's
 * records are written through _dbItems before the next line is read. A line that fails is added to
 * an error list and the loop moves on. Progress is logged at most once a minute, and the first
 * report also raises a start event. After the loop, item references with no promotion line in the
 * file go to DeletePromoFromItemCode, a summary event is raised, the file is moved to a PV_OLD
 * folder and any errors are appended to a ".error" file; checkOblerex chooses files from
 * configured paths and passes them to the Oblerex importers.
 */
using Common.Enum;
using Common.FunctionsHelper;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Model.Imports;
using DbManager.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Server.SF_CeDiManager
{
    public partial class CeDiManager : ServerFunction
    {
        #region ImportCustom_1
        /// <summary>
        /// Per-line faults are collected and do not stop the import. An exception outside the line
        /// loop, such as one from reading or moving the file, is only logged by the outer catch, so
        /// the file may stay where it is and no error file is written.
        /// </summary>
        private void importCustom_1_ItemsVar(string fileName)
        {
            try
            {
                // The whole file is loaded into memory before parsing, and its line count drives
                // both the loop and the progress percentage.
                List<string> lines = File.ReadAllLines(fileName).ToList();
                List<string> errors = new List<string>();
                List<string> items = new List<string>();
                List<string> promoItems = new List<string>();


                long maxProgres = lines.Count;
                // Captured once, so every promotion code built from this file carries the same
                // timestamp.
                DateTime dtImportLog = DateTime.Now;

                // Progress reports are throttled to one per minute; lastStatusUpdate stays null
                // until the first report, so the first line that reaches the report step always
                // logs.
                var timeSpanToStatusUpdate = new TimeSpan(0, 1, 0);
                DateTime? lastStatusUpdate = null;

                for (int i = 0; i < maxProgres; i++)
                {
                    var line = lines[i];
                    // New lists for each line, so every line's records are saved in their own
                    // database calls, and a failure affects only that line.
                    var importItemModels = new List<ImportItemModel>();
                    var importBarcodeModels = new List<ImportBarcodeModel>();
                    var importPromoModels = new List<ImportPromoModel>();

                    try
                    {
                        // A continue inside the try also skips the progress step at the bottom of
                        // the loop. The same holds for the rejected lines below.
                        if (line.IsNullOrEmpties()) continue;

                        // The separator count checks the field count before indexing: an item line
                        // needs 24 pipes, which gives 25 fields (indexes 0 to 24).
                        var countSeparators = line.Where(w => w == '|').Count();

                        var values = line.Split('|');

                        // The prefix check is case-sensitive. A line starting with any other
                        // character produces no records and no error.
                        if (line.StartsWith("I"))
                        {
                            // A line with the wrong field count is stored in the error list as its
                            // raw text.
                            if (countSeparators != 24)
                            {
                                //ELOG: ERROR IMPORT LIMIT 
                                errors.Add(line ?? "");
                                Common.Helper.Logger.Error(line ?? "", 1000);
                                continue;
                            }

                            // INICIALIZAR VARIABLES 
                            int n = 1;
                            // Counting starts at 1 because field 0 holds the record type letter,
                            // and n advances once per field up to barcodeData at index 24.
                            string reference = values[n++];
                            string description = values[n++].Trim();
                            string descriptionShort = values[n++].Trim();

                            string vat = values[n++];
                            string um = values[n++];
                            string department = values[n++];
                            string sellType = values[n++];
                            string cashOrder = values[n++];
                            string itemsState = values[n++];
                            string itemType = values[n++];
                            string groupCode = values[n++];
                            string cashCategory = values[n++];
                            string cashCategoryOrder = values[n++];
                            // The price field holds hundredths. For example, "1250" becomes 12.50
                            // in the item record.
                            string price = values[n++];
                            // Field 15 is read and discarded so that the fields after it keep
                            // their positions.
                            _ = values[n++];
                            string measure = values[n++];
                            string height = values[n++];
                            string length = values[n++];
                            string thickness = values[n++];
                            string unitsByBalance = values[n++];
                            string plu = values[n++];
                            string pluType = values[n++];
                            // VariablePricePlu is set to true only when this field is exactly "0".
                            string variablePricePlu = values[n++];
                            string barcodeData = values[n++];


                            var pVat = Math.Round(vat.Trim().Replace('.', ',').ToDouble() / 100, 2);
                            var pMeasure = Math.Round(measure.Trim().ToDoubleOrNull() ?? 0.0, 2);
                            // An unrecognised unit falls back to the enum's default value. Its
                            // attribute then decides whether the measure goes to Weight, Volume or
                            // neither.
                            var pMeasureUnitType = EnumHelper.ToEnumOrNull<UMs>(um) ?? default;
                            var pMUAttribute = EnumHelper.GetUMsAttribute(pMeasureUnitType);

                            // An input rate of 99, which gives 0.99 after dividing and rounding,
                            // is stored as zero VAT.
                            if (pVat == 0.99)
                            {
                                pVat = 0;
                            }


                            // CREAR CAMPOS IMPORTACIÓN  

                            //IMPORT ITEM ---

                            importItemModels.Add(new ImportItemModel()
                            {
                                DateImport = DateTime.Now,
                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ImportPending : ImportState.PreImportReady,
                                ErrorCount = 0,

                                SupplierId = _serverConfig.CeDiSupplierId ?? default,
                                Reference = reference,
                                DescriptionShort = descriptionShort,
                                Price = Math.Round(price.Trim().ToInt() / 100.0, 2),
                                Description = description,
                                VatValue = pVat,
                                Department = department.ToIntOrNull() ?? default,
                                ListCost = 0,
                                PxC = cashOrder.ToIntOrNull() ?? 1,
                                SxP = 1,
                                CxS = 1,
                                UM = pMeasureUnitType,

                                Brand = "",
                                Weight = pMUAttribute.IsWeight ? pMeasure : 0.0, // TIPO DE UNIDAD DE MEDIDA - SI ES PESO 
                                Volume = pMUAttribute.IsVolume ? pMeasure : 0.0, // TIPO DE UNIDAD DE MEDIDA - SI ES VOLUMEN 

                                Length = length.ToDoubleOrNull() ?? default,
                                Thickness = thickness.ToDoubleOrNull() ?? default,

                                ItemState = itemsState.ToIntOrNull().ToEnumOrNull<ItemsState>(),
                                Height = height.ToDoubleOrNull() ?? default,
                                ItemSellType = sellType.ToIntOrNull().ToEnumOrNull<StandardHelper.Enum.SellType>(),
                                ItemType = itemType.ToIntOrNull().ToEnumOrNull<ItemsType>(),
                                Balance = unitsByBalance.ToIntOrNull(),
                                Plu = plu.ToIntOrNull(),
                                PluType = pluType.ToIntOrNull().ToEnumOrNull<PluType>(),
                                VariablePricePlu = variablePricePlu == "0",
                                CategoryItem = groupCode,
                                CashCategory = cashCategory,
                                CashCategoryOrder = cashCategoryOrder.ToIntOrNull()

                            });

                            //IMPORT BARCODE ---

                            var barcode_values = barcodeData.Split('~');

                            // The barcode field lists entries separated by '~', each written as
                            // "code$multiplier". Every valid entry becomes a barcode record tied
                            // to the item's reference.
                            foreach (var item in barcode_values)
                            {
                                try
                                {
                                    var barcode_fields = item.Split('$');
                                    // An entry without exactly one '$' is skipped without an
                                    // error. This includes the empty entry left by a trailing '~'.
                                    if (barcode_fields.Length != 2)
                                    {
                                        continue;
                                    }

                                    var codeBarcode = barcode_fields[0].Trim();
                                    // The type is chosen by length only: 13 characters give EAN13,
                                    // 8 give EAN8, and anything else gives None. Check digits are
                                    // not checked.
                                    var barcodeType = codeBarcode.Length == 13 ? BarcodeType.EAN13 : codeBarcode.Length == 8 ? BarcodeType.EAN8 : BarcodeType.None;
                                    // A missing or non-numeric multiplier defaults to 1.
                                    var multiplier = barcode_fields[1].ToIntOrNull() ?? 1;

                                    importBarcodeModels.Add(new ImportBarcodeModel()
                                    {
                                        SupplierId = _serverConfig.CeDiSupplierId ?? default,
                                        Reference = reference,
                                        DateImport = DateTime.Now,
                                        ImportState = _serverConfig.CeDiAutoImport ? ImportState.ImportPending : ImportState.PreImportReady,
                                        ErrorCount = 0,
                                        Barcode = codeBarcode,
                                        Multiplier = multiplier,
                                        BarcodeType = barcodeType,
                                    });

                                }
                                catch (Exception ex)
                                {
                                    // The error is caught per entry, so one bad barcode does not
                                    // drop the item or the other barcodes on the line.
                                    Common.Helper.Logger.Error(ex, 1000);

                                    errors.Add(DateTime.Now.ToString("G") + " - "
                                        + line + " - "
                                        + ex.Message + " ");
                                }
                            }
                        }
                        else if (line.StartsWith("P"))
                        {
                            // A promotion line needs 12 pipes, which gives 13 fields.
                            if (countSeparators != 12)
                            {
                                errors.Add(line ?? "");
                                Common.Helper.Logger.Error(line ?? "", 1000);
                                continue;
                            }

                            // INICIALIZAR VARIABLES 
                            int n = 1;

                            // Field 0 is again the type letter, so reading starts at index 1.
                            var idArticle = values[n++];

                            var description = values[n++];
                            var idPromo = values[n++];
                            var dFrom = values[n++];
                            var dTo = values[n++];

                            var price = values[n++];
                            var promoType = values[n++];

                            var priceOffer = values[n++];
                            var quantityPurchase = values[n++];
                            var takeQuantity = values[n++];
                            var buyQuantity = values[n++];

                            var fidelity = values[n++];
                            // Every promotion from this file shares the import start time in its
                            // code, and the trailing space is part of the code.
                            var referencepromo = idPromo + "_" + dtImportLog.ToString("ddMMyy_HHmmss") + " ";


                            // Both dates must match "ddMMyy" exactly. If either one fails, the
                            // line is dropped without adding to the error list.
                            if (DateTime.TryParseExact(dFrom, "ddMMyy", null, System.Globalization.DateTimeStyles.None, out DateTime dtFrom) &&
                                DateTime.TryParseExact(dTo, "ddMMyy", null, System.Globalization.DateTimeStyles.None, out DateTime dtTo))
                            {
                                // For a "TP" promotion, both the normal price and the offer price
                                // must be whole numbers in hundredths. For example, 250 and 199
                                // become 2.50 and 1.99, and the purchase quantity becomes the
                                // trigger.
                                if (promoType == "TP" && int.TryParse(priceOffer, out int pricedOffer) && int.TryParse(price, out int pricesInt))
                                {
                                    importPromoModels.Add(new ImportPromoModel()
                                    {
                                        PromoCategory = PromoCategory.Special,
                                        PromoCode = referencepromo,
                                        PromoType = PromoType.Discount1,

                                        DateImport = DateTime.Now,
                                        ImportState = _serverConfig.CeDiAutoImport ? ImportState.ImportPending : ImportState.PreImportReady,
                                        ErrorCount = 0,
                                        Reference = idArticle,
                                        Description = description,
                                        PricePromo = Math.Round(pricedOffer / 100.0, 2),
                                        Price = Math.Round(pricesInt / 100.0, 2),
                                        FromDate = dtFrom,
                                        ToDate = dtTo,
                                        OnlyFidelity = fidelity == "1",
                                        TriggerQuantity = quantityPurchase.ToIntOrNull()

                                    });
                                }
                                else
                                {
                                    // For a "PP" promotion, the price, take and buy fields must
                                    // all be integers. Any other type code, or a field that does
                                    // not parse, produces no record and no error.
                                    if (promoType == "PP" && int.TryParse(price, out int pricesIntMulti) && int.TryParse(takeQuantity, out int take) && int.TryParse(buyQuantity, out int buy))
                                    {
                                        // A record is only created when take exceeds buy, as with
                                        // take 3 and buy 2.
                                        if (take > buy)
                                        {
                                            importPromoModels.Add(new ImportPromoModel()
                                            {
                                                PromoCategory = PromoCategory.Special,
                                                PromoCode = referencepromo,
                                                PromoType = PromoType.Discount1,

                                                DateImport = DateTime.Now,
                                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ImportPending : ImportState.PreImportReady,
                                                ErrorCount = 0,
                                                Reference = idArticle,
                                                Description = description,
                                                Price = Math.Round(pricesIntMulti / 100.0, 2),
                                                FromDate = dtFrom,
                                                ToDate = dtTo,
                                                OnlyFidelity = fidelity == "1",
                                                Take = take,
                                                Buy = buy
                                            });
                                        }
                                    }
                                }
                            }

                        }

                        // Import Items en la BD 
                        if (importItemModels.Any())
                        {
                            // When the write reports failure, the error entry names the file and
                            // not the line.
                            if (!_dbItems.AddOrUpdateImportModel(importItemModels.ToArray()))
                            {
                                errors.Add(DateTime.Now.ToString("G") + " - "
                                    + fileName + " - "
                                    + "Error insert.");
                            }
                        }

                        // Import Barcodes en la BD 
                        if (importBarcodeModels.Any())
                        {
                            if (!_dbItems.AddOrUpdateImportModel(importBarcodeModels.ToArray()))
                            {
                                errors.Add(DateTime.Now.ToString("G") + " - "
                                    + fileName + " - "
                                    + "Error insert.");
                            }
                        }

                        // Import Promo en la BD 
                        if (importPromoModels.Any())
                        {
                            if (!_dbItems.AddOrUpdateImportModel(importPromoModels.ToArray()))
                            {
                                errors.Add(DateTime.Now.ToString("G") + " - "
                                    + fileName + " - "
                                    + "Error insert.");
                            }
                        }

                        // A line is either an item or a promotion, so the references are
                        // collected over the whole file and compared after the loop.
                        items.AddRange(importItemModels.Select(s => s.Reference));
                        // These references feed the promotion cleanup after the loop. Only lines
                        // that got past parsing add to them.
                        promoItems.AddRange(importPromoModels.Select(s => s.Reference));
                    }
                    catch (Exception ex)
                    {
                        Common.Helper.Logger.Error(ex, 1000);
                        // Errors from a whole line are stored as the line text, a '$' and the
                        // exception message.
                        errors.Add(line + "$" + ex.Message + " ");
                    }

                    // Within one minute of the last report, the loop skips logging and moves on to
                    // the next line.
                    if (lastStatusUpdate != null && (DateTime.Now - lastStatusUpdate) <= timeSpanToStatusUpdate)
                        continue;

                    // The fraction uses the index of the line just handled. For example, index 50
                    // of 200 lines logs "25 %", so the last report is always below 100.
                    double percentage = Math.Round((double)i / maxProgres, 2);
                    Logger.Info(string.Format("Import of file: {0}{1}Percentage:{2} %", fileName, Environment.NewLine, percentage * 100), 3000);
                    // The start event is raised only once, at the first report, and carries the
                    // file name and its total line count.
                    if (lastStatusUpdate == null)
                    {
                        _iDbEvent.AddOrUpdateEvent(new EventModel()
                        {
                            HeaderKey = "StartVarItemsImportedHeader",
                            HeaderParams = new string[] { fileName },
                            BodyKey = "StartVarItemsImportedBody",
                            BodyParams = new string[] { fileName, maxProgres.ToString() },
                            Priority = Priority.Low,
                            Checked = false,
                            Timestamp = DateTime.Now,
                        });
                    }

                    // The clock restarts here, so the next report comes after at least one more
                    // minute of processing.
                    lastStatusUpdate = DateTime.Now;
                }

                // Runs after the loop, once the full set of item references from the file is
                // known. Items with a promotion line in this file keep their promotions.
                _dbItems.DeletePromoFromItemCode(items.Distinct().Except(promoItems));

                // The error file sits next to the source file, named as the full path with
                // ".error" added.
                FileInfo fi = new FileInfo(fileName);
                var errorFile = fileName + ".error";

                // With no errors, the body reuses the header key and omits the error file path.
                _iDbEvent.AddOrUpdateEvent(new EventModel()
                {
                    HeaderKey = "VarItemsImportedHeader",
                    HeaderParams = new string[] { fi.Name, errors.Count.ToString() },
                    BodyKey = errors.Count > 0 ? "VarItemsImportedBody" : "VarItemsImportedHeader",
                    BodyParams = errors.Count > 0 ? new string[] { fi.Name, errors.Count.ToString(), errorFile } : new string[] { fi.Name, errors.Count.ToString() },
                    Priority = Priority.Normal,
                    Checked = false,
                    Timestamp = DateTime.Now,
                });

                // The archive folder is created if it does not exist. The paths are built with
                // backslashes.
                Directory.CreateDirectory(fi.DirectoryName + @"\PV_OLD");
                // The archived name carries a timestamp to the minute. If a file with that name
                // already exists, the move throws, the outer catch handles it and the error list
                // is not written.
                File.Move(fileName, fi.DirectoryName + @"\PV_OLD\" + fi.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");

                // Errors are appended, so repeated imports of files with the same name add to the
                // same error file.
                if (errors.Count > 0)
                    File.AppendAllLines(errorFile, errors);

            }
            catch (Exception ex)
            {
                // Only logged; no event is raised for a failure at this level.
                Common.Helper.Logger.Error(ex, 1000);
            }
        }
        #endregion
        #region Check Oblerex
        /// <summary>
        /// Each configured path may point to a single file or to a folder. A single file is
        /// imported whatever its name, while a folder is filtered by file name.
        /// </summary>
        private void checkOblerex()
        {
            if (File.Exists(_serverConfig.CeDiImportItemsFilePath))
            {
                importOblerexItems(_serverConfig.CeDiImportItemsFilePath);
            }
            else if (Directory.Exists(_serverConfig.CeDiImportItemsFilePath))
            {
                // Only the top level of the folder is scanned; subfolders are not searched.
                foreach (var file in Directory.GetFiles(_serverConfig.CeDiImportItemsFilePath))
                {
                    FileInfo fi = new FileInfo(file);
                    // The prefix test ignores case. Files starting with "off." or "nor." go to the
                    // same item importer, and all other files are ignored.
                    if (fi.Name.ToLower().StartsWith("off."))
                    {
                        importOblerexItems(file);
                    }
                    else if (fi.Name.ToLower().StartsWith("nor."))
                    {
                        importOblerexItems(file);
                    }
                }
            }

            // The documents path is checked separately from the items path, so both imports run in
            // the same call.
            if (File.Exists(_serverConfig.CeDiImportDocumentsFilePath))
            {
                importOblerexDocs(_serverConfig.CeDiImportDocumentsFilePath);
            }
            else if (Directory.Exists(_serverConfig.CeDiImportDocumentsFilePath))
            {
                // In a folder, only files matching "*.bol" are passed to the document importer.
                foreach (var file in Directory.GetFiles(_serverConfig.CeDiImportDocumentsFilePath, "*.bol"))
                {
                    importOblerexDocs(file);
                }
            }
        }
        #endregion
    }
}
