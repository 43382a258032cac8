/*
 * Imports a supplier price list from the first sheet of an .xls workbook and runs the polling loop
 * that drives every import. The import turns each data row into an item import record and a
 * matching barcode import record, saves both batches through _dbItems, and posts a summary event.
 * It then moves the source file into a RIFATT_OLD subfolder and appends any row or save errors to
 * a ".error" file next to the original path. The loop obtains _dbItems, then every 8 seconds calls
 * the check method picked by the configured CeDiType, processes the import buffer and deletes old
 * imports.
 */
using Common.Enum;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Model.Imports;
using DbManager;
using DbManager.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

namespace Server.SF_CeDiManager
{
    public partial class CeDiManager : Common.FunctionsHelper.ServerFunction
    {
        private void importQuaredorRifatt(string fileName)
        {
            try
            {
                // Collects per-row failures and failed saves; its count picks the event body text
                // and decides whether an error file is written.
                List<string> errorLog = new List<string>();
                List<ImportRifattModel> importRifattModels = new List<ImportRifattModel>();
                List<ImportBarcodeModel> importBarcodeModels = new List<ImportBarcodeModel>();
                FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                NPOI.HSSF.UserModel.HSSFWorkbook wb = new NPOI.HSSF.UserModel.HSSFWorkbook(fs, true);
                NPOI.HSSF.UserModel.HSSFSheet sh = wb.GetSheetAt(0) as NPOI.HSSF.UserModel.HSSFSheet;
                NPOI.HSSF.UserModel.HSSFRow row;
                FileInfo fileInfo;
                string errorFile;
                string supplier;
                // Starts at 1 to skip the header row; LastRowNum is a zero-based index, so the
                // last row is included.
                for (int r = 1; r <= sh.LastRowNum; r++)
                {
                    // A bad row, such as a missing row, a wrong cell type or an unknown unit, is
                    // logged and skipped. A failure while building the barcode record still leaves
                    // the item record already added for that row.
                    try
                    {
                        row = sh.GetRow(r) as NPOI.HSSF.UserModel.HSSFRow;
                        // The brand is the first space-separated word of the column 3 description,
                        // so "ACME PASTA 500G" gives "ACME"; a word starting with "*" gives an
                        // empty brand.
                        supplier = row.GetCell(3).StringCellValue.Trim().Split(' ')[0];
                        if (supplier.StartsWith("*")) supplier = "";
                        // VAT is read from column 5 as an integer percent and divided by 100, so
                        // "22" becomes 0.22, while text that is blank or not a number becomes 0.
                        // Category is null when column 12 holds a formula error. The numeric
                        // column 9 is turned into text by string concatenation.
                        ImportRifattModel imR = new ImportRifattModel
                        {
                            DateImport = DateTime.Now,
                            ImportState = _serverConfig.CeDiAutoImport
                                                        ? ImportState.Ready
                                                        : ImportState.New,
                            ErrorCount = 0,

                            SupplierId = (long)_serverConfig.CeDiSupplierId,
                            Reference = row.GetCell(0).StringCellValue.Trim(),
                            Description = row.GetCell(3).StringCellValue.Trim(),
                            UM = EnumHelper.ToEnumValue<UMs>(row.GetCell(4).StringCellValue.Trim()),
                            VatValue = Math.Round(((row.GetCell(5) as NPOI.SS.UserModel.ICell)?.StringCellValue?.Trim().ToIntOrNull() ?? 0d) / 100d, 2),
                            PxC = row.GetCell(14).NumericCellValue.ToInt(),
                            SxP = 1,
                            CxS = 1,
                            MainCategory = "",
                            Category = row.GetCell(12).CellType == NPOI.SS.UserModel.CellType.Error ? null : row.GetCell(12).StringCellValue.Trim(),
                            Price = row.GetCell(18).NumericCellValue,
                            ListCost = row.GetCell(17).NumericCellValue,
                            Brand = supplier,
                            RifattReference = row.GetCell(2).StringCellValue.Trim(),
                            RifattSuppCode = row.GetCell(9).NumericCellValue + "",
                            RifattSuppName = row.GetCell(10).StringCellValue.Trim(),
                        };
                        // A rate of 0.99 or more comes from an input of "99" or above; for example
                        // "100" gives 1.0, which is reset to 0.
                        if (imR.VatValue >= 0.99)
                        {
                            imR.VatValue = 0;
                        }
                        importRifattModels.Add(imR);
                        // The barcode record reuses the item's Reference, UM and supplier, which
                        // links it to the item record.
                        ImportBarcodeModel imb = new ImportBarcodeModel
                        {
                            DateImport = DateTime.Now,
                            ImportState = _serverConfig.CeDiAutoImport
                                                      ? ImportState.Ready
                                                      : ImportState.New,
                            ErrorCount = 0,

                            SupplierId = (long)_serverConfig.CeDiSupplierId,
                            Reference = row.GetCell(0).StringCellValue.Trim(),
                            Barcode = row.GetCell(1).StringCellValue.Trim(),
                            Multiplier = 1,
                            UM = EnumHelper.ToEnumValue<UMs>(row.GetCell(4).StringCellValue.Trim()),
                        };
                        // The type is chosen only by length, with no check-digit test: 13 digits
                        // is EAN-13, 8 is EAN-8, and any other length, such as "12345", is Custom.
                        if (imb.Barcode.Length == 13)
                        {
                            imb.BarcodeType = BarcodeType.EANCode13;
                        }
                        else if (imb.Barcode.Length == 8)
                        {
                            imb.BarcodeType = BarcodeType.EANCode8;
                        }
                        else
                        {
                            imb.BarcodeType = BarcodeType.Custom;
                        }
                        importBarcodeModels.Add(imb);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                        Logger.Warning(string.Format("Row: {0} on error.", r));
                        errorLog.Add(string.Format("{0} - {1} - Row: {2} - {3} ", DateTime.Now.ToString("G"), fileName, r, e.Message));
                    }
                }

                // Both batches are saved even when empty. A failed save adds one line to the error
                // log but does not stop the archive move.
                if (!_dbItems.AddOrUpdateImportModel(importRifattModels.ToArray()))
                {
                    errorLog.Add(DateTime.Now.ToString("G") + " - " + fileName + " - Error insert Item.");
                }

                if (!_dbItems.AddOrUpdateImportModel(importBarcodeModels.ToArray()))
                {
                    errorLog.Add(DateTime.Now.ToString("G") + " - " + fileName + " - Error insert Barcodes.");
                }

                fileInfo = new FileInfo(fileName);
                errorFile = fileName + ".error";

                // When errors exist, the body switches to a different text key and adds the error
                // file path as a third parameter.
                _iDbEvent.AddOrUpdateEvent(new EventModel()
                {
                    HeaderKey = "RifattRefImportedHeader",
                    HeaderParams = new[] { fileInfo.Name, errorLog.Count.ToString() },
                    BodyKey = errorLog.Count > 0 ? "RifattRefImportedBody" : "RifattRefImportedHeader",
                    BodyParams = errorLog.Count > 0 ? new[] { fileInfo.Name, errorLog.Count.ToString(), errorFile } : new[] { fileInfo.Name, errorLog.Count.ToString() },
                    Priority = Priority.Low,
                    Checked = false,
                    Timestamp = DateTime.Now,
                });

                // CreateDirectory does nothing if the folder already exists, so this is safe to
                // repeat on every import.
                Directory.CreateDirectory(fileInfo.DirectoryName + "\\RIFATT_OLD");

                // The archive name is the original name plus a "_yyyyMMdd_HHmm" stamp and ".old".
                // The error file is not moved, so it stays at the original location.
                File.Move(fileName, fileInfo.DirectoryName + "\\RIFATT_OLD\\" + fileInfo.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");

                if (errorLog.Count > 0)
                {
                    // Lines are appended, so errors from earlier imports of the same file name
                    // build up in one file.
                    File.AppendAllLines(errorFile, errorLog);
                }
            }
            catch (Exception e)
            {
                // Covers failures opening the workbook, saving records or moving the file; the
                // error is only logged, and the file stays where it was if the move did not
                // happen.
                Logger.Error(e);
            }
        }

        /// <summary>
        /// The input is upper-cased before lookup, so only map keys stored in upper case can match;
        /// an unknown department gives 0.
        /// </summary>
        private int GetDepartment(string dep)
        {
            if (_quaredorDepMap.ContainsKey(dep.ToUpper()))
            {
                return _quaredorDepMap[dep.ToUpper()];
            }
            else
            {
                return 0;
            }
        }

        private void run()
        {
            // Fills _dbItems through the ref argument before the loop, because every import and
            // cleanup step below uses it.
            DbManager.DbManager.Instance(ref _dbItems);

            while (_continue)
            {
                try
                {
                    // Maintenance mode or disabled sync skips the whole cycle, buffer processing
                    // and cleanup included, but the 8-second wait still applies.
                    if (!Common.GlobalProperties.GlobalServerProperty.Instance().InMaintenance && _serverConfig.CeDiSync)
                    {
                        switch (_serverConfig.CeDiType)
                        {
                            case CeDiType.Quaredor:
                                checkQuaredor();

                                break;
                            case CeDiType.Cds:
                                checkCds();

                                break;
                            case CeDiType.Veltatec:
                                checkVeltatec();

                                break;
                            case CeDiType.Custom:
                                checkCustom_1();

                                break;
                            case CeDiType.Oblerex:
                                checkOblerex();

                                break;
                            case CeDiType.CustomDitron:
                                checkCustom_Ditron();

                                break;
                            case CeDiType.None:
                                // do nothing
                                break;
                            // An unhandled type only logs a warning, and the buffer processing and
                            // cleanup below still run in that cycle.
                            default:
                                Logger.Warning("CeDi Type not managed");
                                break;
                        }

                        // Runs after the type-specific check, so rows that check has just buffered
                        // are processed in the same cycle; this also runs for CeDiType.None.
                        processImportBuffer();
                        _dbItems.DeleteOldImport();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                finally
                {
                    // Sleeping in finally keeps the 8-second pause even after an exception, so a
                    // failure that keeps repeating does not turn into a busy loop.
                    Thread.Sleep(8000);
                }
            }
        }
    }
}
