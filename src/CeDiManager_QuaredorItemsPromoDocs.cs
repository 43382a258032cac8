/*
 * Four private imports on the partial CeDiManager class each turn one supplier file into import
 * models and store them through _dbItems.AddOrUpdateImportModel. Three read fixed-width text lines
 * by character offset (items, promotions, documents), and one reads the first sheet of an .xls
 * workbook through NPOI HSSF (items plus barcodes). Every import runs in the same order: parse,
 * store the batch, record an event through _iDbEvent with the error count, move the source into an
 * archive folder under a timestamped .old name, then append the collected error lines to a sibling
 * .error file. Parse failures are logged and collected, and an outer catch logs anything else and
 * swallows it.
 */
using DbManager;
using DbManager.Interfaces;
using Common.Enum;
using Common.FunctionsHelper;
using Common.Helper;
using Common.Helper.Extention;
using NPOI.HSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Server.SF_CeDiManager
{
    public partial class CeDiManager : ServerFunction
    {
        /// <summary>
        /// Reads fixed-width item lines; each accepted line becomes one ImportItemModel whose state
        /// is Autocomplete or Pending, depending on CeDiAutoImport.
        /// </summary>
        private void importQuaredorItemsVar(string fileName)
        {
            try
            {
                // The whole file is read at once, so a missing or locked file goes straight to the
                // outer catch: no event is raised and the file is not moved.
                var lines = File.ReadAllLines(fileName).ToList();

                var errors = new List<string>();
                var quaredorItems = new List<Common.Model.Imports.ImportItemModel>();

                foreach (var line in lines)
                {
                    // The per-line try lets one malformed line become an error entry while the
                    // remaining lines are still imported.
                    try
                    {
                        // Lines matched by IsNullOrEmpties are skipped without counting as errors.
                        if (line.IsNullOrEmpties())
                            continue;

                        // The brand is the first space-separated word of the 34-character
                        // description at column 73, and a brand starting with "*" is blanked. A
                        // line shorter than 107 characters throws here and is recorded as an
                        // error.
                        var brand = line.Substring(73, 34).Trim().Split(' ')[0];
                        if (brand.StartsWith("*"))
                            brand = "";

                        // The 5-character VAT field is divided by 10000, e.g. "02100" gives 2100 /
                        // 10000 = 0.21. A result of exactly 0.99 is stored as 0 further down.
                        var vat = Math.Round(line.Substring(117, 5).Trim().ToDouble() / 10000d, 2);

                        // Reading two characters at column 230 means any line shorter than 232
                        // characters fails here and is rejected as a whole.
                        var um = line.Substring(230, 2).Trim().ToEnumValue<UMs>();

                        // One numeric field at column 61 feeds either Weight or Volume, and the
                        // unit's attribute decides which one gets it; the other is set to 0.
                        var weightVolume = Math.Round(line.Substring(61, 5).Trim().ToDouble(), 2);
                        var attr = um.GetUMsAttribute();

                        // Price is in hundredths, e.g. "0001250" gives 12.50. SupplierId falls
                        // back to 0 when CeDiSupplierId is null. Department is parsed without
                        // trimming and may be null.
                        quaredorItems.Add(new Common.Model.Imports.ImportItemModel()
                        {
                            DateImport = DateTime.Now,
                            ImportState = _serverConfig.CeDiAutoImport ? ImportState.Autocomplete : ImportState.Pending,
                            ErrorCount = 0,
                            SupplierId = _serverConfig.CeDiSupplierId ?? 0,
                            Reference = line.Substring(7, 7).Trim(),
                            DescriptionShort = line.Substring(47, 12).Trim(),
                            Price = Math.Round(line.Substring(66, 7).Trim().ToInt() / 100d, 2),
                            Description = line.Substring(73, 34).Trim(),
                            VatValue = vat == 0.99 ? 0 : vat,
                            Department = line.Substring(172, 3).ToIntOrNull(),
                            ListCost = Math.Round(line.Substring(126, 7).Trim().ToDouble() / 100d, 2),
                            PxC = line.Substring(179, 3).Trim().ToInt(),
                            SxP = 1,
                            CxS = 1,
                            UM = um,
                            Brand = brand,
                            Weight = attr.IsWeight ? weightVolume : 0,
                            Volume = attr.IsVolume ? weightVolume : 0,
                        });
                    }
                    catch (Exception ex)
                    {
                        // Each error entry holds the time, the raw line and the exception message,
                        // so the .error file shows exactly which input line failed.
                        Common.Helper.Logger.Error(ex);
                        errors.Add($"{DateTime.Now.ToString("G")} - {line} - {ex.Message} ");
                    }
                }

                // The batch is stored in one call even when it is empty; a false result adds a
                // single error entry for the whole file.
                if (!_dbItems.AddOrUpdateImportModel(quaredorItems.ToArray()))
                    errors.Add($"{DateTime.Now.ToString("G")} - {fileName} - Error insert.");

                // The error file sits next to the input with ".error" appended, e.g. "items.txt"
                // gives "items.txt.error".
                FileInfo file = new FileInfo(fileName);
                // With no errors the event body reuses the header key and two parameters; with
                // errors it uses the body key and adds this error file path as a third parameter.
                string fileErrorName = fileName + ".error";
                //insert Event
                _iDbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                {
                    HeaderKey = "VarItemsImportedHeader",
                    HeaderParams = new string[] { file.Name, errors.Count.ToString() },
                    BodyKey = errors.Count > 0 ? "VarItemsImportedBody" : "VarItemsImportedHeader",
                    BodyParams = errors.Count > 0 ? new string[] { file.Name, errors.Count.ToString(), fileErrorName } : new string[] { file.Name, errors.Count.ToString() },
                    Priority = Priority.Low,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                // The archive folder is created if absent. File.Move throws if the timestamped
                // target already exists, e.g. the same file name imported twice in one minute; the
                // outer catch then logs it and the .error file is not written.
                Directory.CreateDirectory($@"{file.DirectoryName}\PV_OLD");
                File.Move(fileName
                    , $@"{file.DirectoryName}\PV_OLD\{ file.Name}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}.old"
                    );

                // Errors are written after the move, so the .error file stays in the source
                // folder. AppendAllLines adds to any .error file left by an earlier run.
                if (errors.Count > 0)
                    File.AppendAllLines(fileErrorName, errors);
            }
            catch (Exception ex)
            {
                // Failures reaching this catch are only logged, and the source file stays where it
                // was unless the move already succeeded.
                Common.Helper.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Each promotion line yields two ImportPromoModel records for the same reference: a Price
        /// promotion and a Maturity promotion, each with its own date range and prices.
        /// </summary>
        private void importQuaredorPromo(string fileName)
        {
            try
            {
                var lines = File.ReadAllLines(fileName).ToList();

                var errors = new List<string>();
                var quaredorPromos = new List<Common.Model.Imports.ImportPromoModel>();

                foreach (var line in lines)
                {
                    try
                    {
                        // Besides empty lines, every line starting with "1" is skipped and is not
                        // treated as an error.
                        if (line.IsNullOrEmpties() || line.StartsWith("1")) continue;
                        // Dates are two-digit day, month and year at columns 45, 48 and 51, with
                        // one character between fields, e.g. "15", "03", "24" gives 15 March 2024.
                        // An impossible date throws, and the line is rejected before anything is
                        // added.
                        var fromDate = new DateTime(2000 + line.Substring(51, 2).ToInt(), line.Substring(48, 2).ToInt(), line.Substring(45, 2).ToInt());
                        var toDate = new DateTime(2000 + line.Substring(59, 2).ToInt(), line.Substring(56, 2).ToInt(), line.Substring(53, 2).ToInt());

                        //Nuevo PRECIO
                        var promoCode = $"{PromoType.Price}_{fromDate.ToString("ddMMyy")}_{toDate.ToString("ddMMyy")}";
                        // PricePromo and Price are 7-character hundredths fields at columns 98 and
                        // 105. The promo code joins the enum name and both dates, e.g.
                        // "Price_150324_310324".
                        quaredorPromos.Add(new Common.Model.Imports.ImportPromoModel()
                        {
                            DateImport = DateTime.Now,
                            ImportState = _serverConfig.CeDiAutoImport ? ImportState.Autocomplete : ImportState.Pending,
                            ErrorCount = 0,
                            SupplierId = _serverConfig.CeDiSupplierId ?? 0,
                            Reference = line.Substring(82, 7).Trim(),
                            Description = line.Substring(10, 34).Trim(),
                            PricePromo = Math.Round(line.Substring(98, 7).Trim().ToInt() / 100d, 2),
                            Price = Math.Round(line.Substring(105, 7).Trim().ToInt() / 100d, 2),
                            FromDate = fromDate,
                            ToDate = toDate,
                            PromoCode = promoCode,
                            PromoType = PromoType.Price,
                            PromoCategory = PromoCategory.Shop
                        });


                        // The date variables are reused for the second range at columns 61 to 75.
                        // If this range throws, the Price record above is already in the list
                        // while the line is also counted as an error.
                        fromDate = new DateTime(2000 + line.Substring(67, 2).ToInt(), line.Substring(64, 2).ToInt(), line.Substring(61, 2).ToInt());
                        toDate = new DateTime(2000 + line.Substring(75, 2).ToInt(), line.Substring(72, 2).ToInt(), line.Substring(69, 2).ToInt());
                        //Caducidad
                        promoCode = $"{PromoType.Maturity}_{fromDate.ToString("ddMMyy")}_{toDate.ToString("ddMMyy")}";
                        // The Maturity record reads its prices at columns 112 and 119, so a
                        // promotion line needs at least 126 characters.
                        quaredorPromos.Add(new Common.Model.Imports.ImportPromoModel()
                        {
                            DateImport = DateTime.Now,
                            ImportState = _serverConfig.CeDiAutoImport ? ImportState.Autocomplete : ImportState.Pending,
                            ErrorCount = 0,
                            SupplierId = _serverConfig.CeDiSupplierId ?? 0,
                            Reference = line.Substring(82, 7).Trim(),
                            Description = line.Substring(10, 34).Trim(),
                            PricePromo = Math.Round(line.Substring(112, 7).Trim().ToInt() / 100d, 2),
                            Price = Math.Round(line.Substring(119, 7).Trim().ToInt() / 100d, 2),
                            FromDate = fromDate,
                            ToDate = toDate,
                            PromoCode = promoCode,
                            PromoType = PromoType.Maturity,
                            PromoCategory = PromoCategory.Shop
                        });

                    }
                    catch (Exception ex)
                    {
                        Common.Helper.Logger.Error(ex);
                        errors.Add($"{DateTime.Now.ToString("G")} - {line} - {ex.Message} ");
                    }
                }

                // Both promotion types from every line go to the store in a single call.
                if (!_dbItems.AddOrUpdateImportModel(quaredorPromos.ToArray()))
                    errors.Add($"{DateTime.Now.ToString("G")} - {fileName} - Error insert.");

                FileInfo file = new FileInfo(fileName);
                string fileErrorName = fileName + ".error";
                //insert Event
                _iDbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                {
                    HeaderKey = "PromoImportedHeader",
                    HeaderParams = new string[] { file.Name, errors.Count.ToString() },
                    BodyKey = errors.Count > 0 ? "PromoImportedBody" : "PromoImportedHeader",
                    BodyParams = errors.Count > 0 ? new string[] { file.Name, errors.Count.ToString(), fileErrorName } : new string[] { file.Name, errors.Count.ToString() },
                    Priority = Priority.Low,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                // Promotion files are archived into OF_OLD using the same minute-based naming as
                // the other imports.
                Directory.CreateDirectory($@"{file.DirectoryName}\OF_OLD");
                File.Move(fileName
                    , $@"{file.DirectoryName}\OF_OLD\{ file.Name}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}.old"
                    );

                if (errors.Count > 0)
                    File.AppendAllLines(fileErrorName, errors);
            }
            catch (Exception ex)
            {
                Common.Helper.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Reads fixed-width document lines; each line becomes one ImportDocumentModel, always
        /// Pending whatever CeDiAutoImport is set to.
        /// </summary>
        private void importQuaredorDocuments(string fileName)
        {
            try
            {
                var lines = File.ReadAllLines(fileName).ToList();

                var errors = new List<string>();
                var quaredorDocuments = new List<Common.Model.Imports.ImportDocumentModel>();

                foreach (var line in lines)
                {
                    try
                    {
                        if (line.IsNullOrEmpties())
                            continue;

                        // The fields reach column 138, so shorter lines throw and are recorded as
                        // errors.
                        quaredorDocuments.Add(new Common.Model.Imports.ImportDocumentModel()
                        {
                            DateImport = DateTime.Now,
                            ImportState = ImportState.Pending,
                            ErrorCount = 0,
                            SupplierId = _serverConfig.CeDiSupplierId ?? 0,
                            DocumentNumber = line.Substring(8, 6).Trim().ToInt().ToString(),
                            DateDocument = new DateTime(line.Substring(26, 2).ToInt() + 2000, line.Substring(28, 2).ToInt(), line.Substring(30, 2).ToInt()),
                            Reference = line.Substring(50, 8).Trim(),
                            Description = line.Substring(73, 34).Trim(),
                            PxC = line.Substring(110, 4).Trim().ToInt(),
                            Quantity = Math.Round(line.Substring(114, 8).Trim().ToDouble() / 100d, 2),
                            Price = Math.Round(line.Substring(124, 5).Trim().ToInt() / 100d, 2),
                            VatValue = line.Substring(136, 2).ToDouble() / 100d
                        });
                    }
                    catch (Exception ex)
                    {
                        Common.Helper.Logger.Error(ex);
                        errors.Add($"{DateTime.Now.ToString("G")} - {line} - {ex.Message} ");
                    }
                }

                if (!_dbItems.AddOrUpdateImportModel(quaredorDocuments.ToArray()))
                    errors.Add($"{DateTime.Now.ToString("G")} - {fileName} - Error insert.");

                FileInfo file = new FileInfo(fileName);
                string fileErrorName = fileName + ".error";
                //insert Event
                _iDbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                {
                    HeaderKey = "DocImportedHeader",
                    HeaderParams = new string[] { file.Name, errors.Count.ToString() },
                    BodyKey = errors.Count > 0 ? "DocImportedBody" : "DocImportedHeader",
                    BodyParams = errors.Count > 0 ? new string[] { file.Name, errors.Count.ToString(), fileErrorName } : new string[] { file.Name, errors.Count.ToString() },
                    Priority = Priority.Low,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                // Document files are archived into BH_OLD.
                Directory.CreateDirectory($@"{file.DirectoryName}\BH_OLD");
                File.Move(fileName
                    , $@"{file.DirectoryName}\BH_OLD\{ file.Name}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}.old"
                    );

                if (errors.Count > 0)
                    File.AppendAllLines(fileErrorName, errors);
            }
            catch (Exception ex)
            {
                Common.Helper.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Reads item rows from the first sheet of an .xls workbook and builds an item and a
        /// barcode record for each row, sharing the same reference and unit.
        /// </summary>
        private void importQuaredorItems(string fileName)
        {
            try
            {
                var errors = new List<string>();
                var quaredorItems = new List<Common.Model.Imports.ImportItemModel>();
                var quaredorEAN = new List<Common.Model.Imports.ImportBarcodeModel>();

                // This try wraps the whole sheet loop, so the first failing row ends the loop:
                // rows before it are kept and stored, and rows after it are dropped. The error
                // entry names the file, not the row.
                try
                {
                    var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    var workbook = new HSSFWorkbook(stream, true);
                    var sheet = workbook.GetSheetAt(0) as HSSFSheet;

                    // Row 0 is skipped as the heading row. LastRowNum is zero-based and inclusive,
                    // so the last data row is read.
                    for (var i = 1; i <= sheet.LastRowNum; i++)
                    {
                        // A missing row gives null, and the next line's exception ends the loop.
                        var row = sheet.GetRow(i) as HSSFRow;
                        // As in the text import, the brand is the first word of the description in
                        // cell 2, and a brand starting with "*" is blanked.
                        var brand = row.GetCell(2).StringCellValue.Trim().Split(' ')[0];
                        if (brand.StartsWith("*"))
                            brand = "";
                        var mainCategory = row.GetCell(9).StringCellValue.Trim();

                        // Unlike the text imports, SupplierId uses .Value, so a null
                        // CeDiSupplierId throws on the first row and no rows are imported. VAT
                        // here is a whole percentage, e.g. "21" gives 0.21.
                        var item = new Common.Model.Imports.ImportItemModel()
                        {
                            DateImport = DateTime.Now,
                            ImportState = _serverConfig.CeDiAutoImport ? ImportState.Autocomplete : ImportState.Pending,
                            ErrorCount = 0,
                            SupplierId = _serverConfig.CeDiSupplierId.Value,
                            Reference = row.GetCell(0).StringCellValue.Trim(),
                            Description = row.GetCell(2).StringCellValue.Trim(),
                            UM = row.GetCell(3).StringCellValue.Trim().ToEnumValue<UMs>(),
                            VatValue = Math.Round(row.GetCell(4).StringCellValue.Trim().ToInt() / 100d, 2),
                            PxC = row.GetCell(7).NumericCellValue.ToInt(),
                            SxP = 1,
                            CxS = 1,
                            MainCategory = mainCategory,
                            Category = row.GetCell(10).StringCellValue.Trim(),
                            Price = row.GetCell(14).NumericCellValue,
                            ListCost = row.GetCell(13).NumericCellValue,
                            Brand = brand,
                            Department = GetDepartment(mainCategory)
                        };

                        // Any VAT of 0.99 or more is stored as 0, a wider rule than the exact 0.99
                        // check in the text item import.
                        if (item.VatValue >= 0.99) item.VatValue = 0;
                        quaredorItems.Add(item);

                        var barcode = new Common.Model.Imports.ImportBarcodeModel()
                        {
                            DateImport = DateTime.Now,
                            ImportState = _serverConfig.CeDiAutoImport ? ImportState.Autocomplete : ImportState.Pending,
                            ErrorCount = 0,
                            SupplierId = _serverConfig.CeDiSupplierId.Value,
                            Reference = row.GetCell(0).StringCellValue.Trim(),
                            Barcode = row.GetCell(1).StringCellValue.Trim(),
                            Multiplier = 1,
                            UM = row.GetCell(3).StringCellValue.Trim().ToEnumValue<UMs>()
                        };
                        // The barcode type comes only from length: 13 characters gives EAN13, 8
                        // gives EAN8, and anything else, including empty, is Internal.
                        if (barcode.Barcode.Length == 13)
                            barcode.BarcodeType = BarcodeType.EAN13;
                        else if (barcode.Barcode.Length == 8)
                            barcode.BarcodeType = BarcodeType.EAN8;
                        else
                            barcode.BarcodeType = BarcodeType.Internal;

                        quaredorEAN.Add(barcode);
                    }
                }
                catch (Exception ex)
                {
                    Common.Helper.Logger.Error(ex);
                    errors.Add($"{DateTime.Now.ToString("G")} - {fileName} - {ex.Message} ");
                }
                
                // Items and barcodes are stored in separate calls, items first. Each failure adds
                // its own error entry, so one can succeed while the other fails.
                if (!_dbItems.AddOrUpdateImportModel(quaredorItems.ToArray()))
                    errors.Add($"{DateTime.Now.ToString("G")} - {fileName} - Error insert Item.");
                if (!_dbItems.AddOrUpdateImportModel(quaredorEAN.ToArray()))
                    errors.Add($"{DateTime.Now.ToString("G")} - {fileName} - Error insert Barcodes.");

                FileInfo file = new FileInfo(fileName);
                string fileErrorName = fileName + ".error";
                //insert Event
                _iDbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                {
                    HeaderKey = "ItemsImportedHeader",
                    HeaderParams = new string[] { file.Name, errors.Count.ToString() },
                    BodyKey = errors.Count > 0 ? "ItemsImportedBody" : "ItemsImportedHeader",
                    BodyParams = errors.Count > 0 ? new string[] { file.Name, errors.Count.ToString(), fileErrorName } : new string[] { file.Name, errors.Count.ToString() },
                    Priority = Priority.Low,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                // Workbook files are archived into ITEMS_OLD with the same timestamped .old name.
                Directory.CreateDirectory($@"{file.DirectoryName}\ITEMS_OLD");
                File.Move(fileName
                    , $@"{file.DirectoryName}\ITEMS_OLD\{ file.Name}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}.old"
                    );

                if (errors.Count > 0)
                    File.AppendAllLines(fileErrorName, errors);
            }
            catch (Exception ex)
            {
                Common.Helper.Logger.Error(ex);
            }
        }
    }
}
