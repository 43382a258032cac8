/*
 * Polls a set of configured file paths and runs the matching importer for each file that exists,
 * in a fixed order. The barcode importer reads fixed-column lines, classifies each barcode by its
 * trimmed length and builds one staging model per line. It then saves all of them in one batch,
 * raises an event with the error count, moves the file to EC_OLD and appends rejected lines to a
 * ".error" file. Per-line exceptions are logged and recorded, so one bad line does not stop the
 * file.
 */
using Common.Enum;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Model.Filter;
using Common.Model.Imports;
using DbManager.Interfaces;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using Common.FunctionsHelper;

namespace Server.SF_CeDiManager
{
    public partial class CeDiManager : ServerFunction
    {
        /// <summary>
        /// Checks run in this order. An exception that escapes one import reaches the single catch
        /// below and skips every check after it.
        /// </summary>
        void checkQuaredor()
        {
            try
            {
                if (File.Exists(_serverConfig.CeDiImportItemsFilePath))
                {
                    importQuaredorItems(_serverConfig.CeDiImportItemsFilePath);
                }

                if (File.Exists(_serverConfig.CeDiImportItemsVarFilePath))
                {
                    importQuaredorItemsVar(_serverConfig.CeDiImportItemsVarFilePath);
                }

                if (File.Exists(_serverConfig.CeDiImportDocumentsFilePath))
                {
                    importQuaredorDocuments(_serverConfig.CeDiImportDocumentsFilePath);
                }

                if (File.Exists(_serverConfig.CeDiImportRifattFilePath))
                {
                    importQuaredorRifatt(_serverConfig.CeDiImportRifattFilePath);
                }

                if (File.Exists(_serverConfig.CeDiImportBarcodeFilePath))
                {
                    importQuaredorBarcode(_serverConfig.CeDiImportBarcodeFilePath);
                }

                if (File.Exists(_serverConfig.CeDiImportPromoFilePath))
                {
                    importQuaredorPromo(_serverConfig.CeDiImportPromoFilePath);
                }

                return;
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void importQuaredorBarcode(string fileName)
        {
            try
            {
                var fileNameLines = File.ReadAllLines(fileName).ToList();

                var error = new List<string>();
                var importBarcodeLines = new List<ImportBarcodeModel>();
                foreach (var line in fileNameLines)
                {
                    try
                    {
                        if (line.IsNullOrEmpties()) 
                            continue;

                        // Zero-based offset 7, 13 characters. A line too short for this or for the
                        // Reference substring makes Substring throw, and the line goes to the
                        // error list.
                        var barcode = line.Substring(7, 13).Trim();
                        var barcodeType = BarcodeType.Undefined;
                        // The length is taken after Trim: a 13-character code becomes Ean,
                        // "12345678" padded with spaces becomes Plu, and any other length stays
                        // Undefined.
                        if (barcode.Length == 13)
                            barcodeType = BarcodeType.Ean;
                        else if (barcode.Length == 8)
                            barcodeType = BarcodeType.Plu;

                        // Every barcode gets Multiplier 1, and its state follows the
                        // CeDiAutoImport setting.
                        importBarcodeLines.Add(new ImportBarcodeModel()
                        {
                            SupplierId = _serverConfig.CeDiSupplierId ?? 0,
                            Reference = line.Substring(21, 8).Trim(),

                            DateImport = DateTime.Now,
                            ImportState = _serverConfig.CeDiAutoImport ? ImportState.ImportDone : ImportState.Undefined,
                            ErrorCount = 0,

                            Barcode = barcode,
                            Multiplier = 1,
                            BarcodeType = barcodeType
                        });
                    }
                    catch(Exception ex)
                    {
                        Logger.Error(ex);
                        error.Add(DateTime.Now.ToString("G") + " - " + line + " - " + ex.Message + " ");
                    }
                }

                // All lines are saved in one call. A failure adds a single file-level error, and
                // the file is still archived.
                if (!_dbItems.AddOrUpdateImportModel(importBarcodeLines.ToArray()))
                {
                    error.Add(DateTime.Now.ToString("G") + " - " + fileName + " - Error insert.");
                }

                var fileInfo = new FileInfo(fileName);

                var errorFileName = fileName + ".error";
                // With no errors, the body reuses the header key and omits the .error path.
                _iDbEvent.AddOrUpdateEvent(new EventModel()
                {
                    HeaderKey = "BarcodeImportedHeader",
                    HeaderParams = new[] { fileInfo.Name, error.Count.ToString() },
                    BodyKey = error.Count > 0 ? "BarcodeImportedBody" : "BarcodeImportedHeader",
                    BodyParams = error.Count > 0 ? new[] { fileInfo.Name, error.Count.ToString(), errorFileName } : new[] { fileInfo.Name, error.Count.ToString() },
                    Priority = Priority.Low,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                // Archived under EC_OLD with a minute-stamped name; File.Move throws if that name
                // already exists, and the outer catch logs it.
                Directory.CreateDirectory(fileInfo.DirectoryName + "\\EC_OLD");
                var archivePath = fileInfo.DirectoryName + "\\EC_OLD\\" + fileInfo.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old";
                File.Move(fileName, archivePath);
                if (error.Count > 0)
                    File.AppendAllLines(errorFileName, error);

                return;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
