/*
 * Imports fixed-width document files and runs the item and document importers for the configured
 * paths. importOblerexDocs reads a file line by line. A "T" header row sets the current date,
 * document number, document type and supplier, the supplier being found by alias. Each following
 * "C" row becomes an ImportDocumentModel that carries that header state. The rows are saved in one
 * call, an event records the file name and error count, the file is moved into a BH_OLD subfolder,
 * and row errors go to a ".error" file. checkVeltatec picks single-file or directory mode for
 * items and for documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Properties;
using DbManager.Interfaces;
using DbManager.DbOperatons;
using Common.Enum;
using Common.Model.Imports;
using System.Data.Entity;
using System.Security.Cryptography;
using System.Diagnostics.Eventing.Reader;

namespace Server.SF_CeDiManager
{
    public partial class CeDiManager
    {
        #region Oblerex
        /// <summary>
        /// Parses one file, saves its rows, reports the outcome and archives the file; every
        /// exception is logged and none reaches the caller.
        /// </summary>
        private void importOblerexDocs(string filePath)
        {
            try
            {
                var standaloneReso = false;
                List<string> allLines = File.ReadAllLines(filePath).ToList();
                List<string> errors = new List<string>();
                var items = new List<ImportDocumentModel>();
                var fi = new FileInfo(filePath);
                // The text before the first underscore of the file name, e.g. "X12_abc.txt" gives
                // "X12"; a name without an underscore is used whole.
                var cediCode = fi.Name.Split('_')[0];

                // Built from the original path, so the error file stays in the input folder after
                // the file itself is moved away.
                var errFilePath = filePath + ".error";

                // H
                string recordType = "";
                DateTime? dateDocument = null;
                string codAff = "";
                string docType = "";
                string docNumber = "";
                long? supplierId = null;
                int rowNumber = 0;

                foreach (var rc in allLines)
                {
                    // Blank or whitespace-only rows are skipped before any Substring call can
                    // throw on them.
                    if (string.IsNullOrEmpty(rc.Trim())) // weird rows
                        continue;
                    // Per-row catch: a malformed row adds one error line and the loop goes on with
                    // the next row.
                    try
                    {
                        recordType = rc.Substring(0, 1).Trim();
                        if (recordType.ToUpper() == ("T"))
                        {
                            // The previous header's supplier is dropped first, so the C rows of a
                            // rejected header are skipped.
                            supplierId = null;
                            // Header columns: 1-6 date as yyMMdd, 7-8 document type, 9-12 supplier
                            // alias, 13-18 a second date, 19-24 document number.
                            dateDocument = DateTime.ParseExact(rc.Substring(1, 6).Trim(), "yyMMdd", null);
                            docType = rc.Substring(7, 2).Trim();
                            codAff = rc.Substring(9, 4).Trim();
                            // The parsed value is discarded, but a malformed date still throws and
                            // so rejects the whole header.
                            DateTime.ParseExact(rc.Substring(13, 6).Trim(), "yyMMdd", null);
                            docNumber = rc.Substring(19, 6).Trim();
                            rc.Substring(25, 1).Trim();
                            // Type "03" makes every C row up to the next header negative.
                            if (docType == "03")
                                standaloneReso = true;
                            else
                                standaloneReso = false;

                            using (var dbOp = new DatabaseEntities(true, 180))
                            {
                                // Null when no supplier has this alias, which makes the C rows
                                // under this header skip.
                                supplierId = dbOp.Suppliers.Where(w => w.ImportsAlias == codAff).Select(s => (long?)s.ID)
                                    .FirstOrDefault();
                            }

                            // Row numbering restarts at 1 for each header and goes up by one per
                            // accepted C row.
                            rowNumber = 1;
                        }

                        else if (recordType.ToUpper() == ("C") && supplierId != null)
                        {
                            // C rows are taken only after a T header has set supplierId. Rows
                            // before any header, or after one whose supplier is unknown, are
                            // skipped without an error.
                            string itemCode = rc.Substring(1, 6).Trim();
                            rc.Substring(7, 7).Trim();
                            // Quantity field is columns 14-19; a comma separator is normalised to
                            // a dot.
                            var qtyS = rc.Substring(14, 6).Trim().Replace(",", ".");
                            int? qty = null;
                            double qtyDouble = 0;
                            // The decimal form expects two whole digits, a separator and three
                            // fraction digits: "12.500" gives 12 + 500/1000 = 12.5, and qty stays
                            // null.
                            if (qtyS.Contains('.'))
                            {
                                var qtyWhole = qtyS.Substring(0, 2).Trim().ToIntOrNull();
                                var qtyThousandths = qtyS.Substring(3, 3).Trim().ToIntOrNull();

                                qtyDouble += qtyWhole.GetValueOrDefault();
                                qtyDouble += qtyThousandths.GetValueOrDefault() / 1000.0;
                            }
                            else
                                qty = qtyS.ToIntOrNull();

                            var priceS = rc.Substring(20, 8).Trim();
                            var vat = rc.Substring(28, 2).Trim();
                            double vatValue = 0;
                            // A numeric rate becomes a fraction, e.g. "22" gives 0.22. Otherwise
                            // the item's VAT is looked up by supplier reference, falling back to
                            // 0.22.
                            if (int.TryParse(vat, out var vatPercent))
                                vatValue = Math.Round(vatPercent / 100.0, 2);
                            else
                                using (var dbOp = new DatabaseEntities(true, 180))
                                {
                                    vatValue = dbOp.SuppliersReference
                                        .Where(w => w.Reference == itemCode)
                                        .Select(s => (double?)s.Items.VAT1.VatValue)
                                        .FirstOrDefault() ?? 0.22;
                                }

                            var qtyType = rc.Substring(30, 2).Trim();
                            var alternativeCode = rc.Substring(32, 6).Trim();
                            if (standaloneReso)
                            {
                                // Negating a null qty leaves it null.
                                qtyDouble = -qtyDouble;
                                qty = -qty;
                            }
                            // Quantity uses the decimal value when it is non-zero, else the
                            // integer, else 0. Price is stored in thousandths, so "00012500" gives
                            // 12.5.
                            items.Add(new ImportDocumentModel
                            {
                                DateImport = DateTime.Now,
                                ImportState = ImportState.New,
                                ImportType = ImportType.DocumentoOblerexDiTransito,
                                ErrorCount = 0,
                                SupplierId = supplierId.Value,
                                DateDocument = dateDocument.Value,
                                DocumentNumber = docNumber,
                                Reference = itemCode,
                                VatValue = vatValue,
                                Quantity = (qtyDouble != 0 ? qtyDouble : (qty ?? 0)),
                                Price = Math.Round(priceS.ToInt() / 1000.0, 3),
                                RowNumber = rowNumber++,
                                CediCode = cediCode
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, 1000);
                        errors.Add(DateTime.Now.ToString("G") + " - " + rc + " - " + ex.Message + " ");
                    }
                }

                // Every parsed row is saved in one call, even when some rows failed. A failed save
                // adds one error line naming the file.
                if (!_dbItems.AddOrUpdateImportModel(items.ToArray()))
                    errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - " + DbResources.MessageErrorInsert +
                               ".");

                // When there are errors, the event body also carries the error file path.
                _iDbEvent.AddOrUpdateEvent(new EventModel()
                {
                    HeaderKey = DbResources.DocImportedHeader,
                    HeaderParams = new[] { fi.Name, errors.Count.ToString() },
                    BodyKey = errors.Count > 0 ? DbResources.DocImportedBody : DbResources.DocImportedHeader,
                    BodyParams = errors.Count > 0
                        ? new[] { fi.Name, errors.Count.ToString(), errFilePath }
                        : new[] { fi.Name, errors.Count.ToString() },
                    Priority = Priority.Low,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                // Creates the archive folder under the input folder; the call does nothing if the
                // folder already exists.
                Directory.CreateDirectory(fi.DirectoryName + "\\BH_OLD");
                var fileNameParts = new[]
                {
                    fi.DirectoryName, @"\BH_OLD\", fi.Name, "_", DateTime.Now.ToString("yyyyMMdd_HHmm"), ".old"
                };
                // The archived name adds a minute-resolution timestamp and ".old". If the move
                // throws, the outer catch logs it, the error lines are not written and the file
                // stays for the next pass.
                File.Move(filePath, string.Concat(fileNameParts));

                if (errors.Count > 0)
                    File.AppendAllLines(errFilePath, errors);
            }
            catch (Exception ex)
            {
                // Read, save and move failures end here and are only logged.
                Logger.Error(ex, 1000);
            }
        }
        #endregion

        /// <summary>
        /// Imports items first, then ".var" files, then documents. Each configured path may name
        /// one file or a directory to scan.
        /// </summary>
        private void checkVeltatec()
        {
            // Empty by default, so the ".var" loop does nothing when the items path is neither a
            // file nor a directory.
            string[] varFiles = new string[] { };

            if (File.Exists(_serverConfig.CeDiImportItemsFilePath))
            {
                var fi = new FileInfo(_serverConfig.CeDiImportItemsFilePath);
                // In single-file mode, ".var" files are taken from the same folder as the
                // configured items file.
                varFiles = Directory.GetFiles(fi.DirectoryName, "*.var");
                importVeltatecItems(_serverConfig.CeDiImportItemsFilePath);
            }
            else
            {
                if (Directory.Exists(_serverConfig.CeDiImportItemsFilePath))
                {
                    // In directory mode, every ".cas" file is imported as items and the ".var"
                    // files of that directory are collected.
                    var filesCas = Directory.GetFiles(_serverConfig.CeDiImportItemsFilePath, "*.cas");
                    varFiles = Directory.GetFiles(_serverConfig.CeDiImportItemsFilePath, "*.var");
                    foreach (var file in filesCas)
                        importVeltatecItems(file);
                }
            }

            // The ".var" files are processed only after the item import above has finished.
            foreach (var file in varFiles)
                importVeltatecItemsCesta(file);


            if (File.Exists(_serverConfig.CeDiImportDocumentsFilePath))
                importVeltatecDocs(_serverConfig.CeDiImportDocumentsFilePath);
            else
            {
                // In directory mode, only ".bol" files are imported as documents.
                if (Directory.Exists(_serverConfig.CeDiImportDocumentsFilePath))
                {
                    var files = Directory.GetFiles(_serverConfig.CeDiImportDocumentsFilePath, "*.bol");
                    foreach (var file in files)
                        importVeltatecDocs(file);
                }
            }
        }
    }
}
