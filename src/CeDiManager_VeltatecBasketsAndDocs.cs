/*
 * Parses two CEDI text formats. importVeltatecItemsCesta reads basket files in which a P line
 * names a basket code and the next F line lists its members in 7-character slots; each basket
 * becomes one item import record whose Ingredients1 holds the member codes joined by commas.
 * importVeltatecDocs reads document files in which a T header sets the date, document number and
 * supplier, looked up by alias in the database, and each following C line becomes one numbered
 * document row for that header. Both save through _dbItems, move the source into an archive
 * subfolder with a timestamp suffix and append per-line errors to a .error file at the original
 * path; only the document import raises an event.
 */
using Common.Enum;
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
    /// <summary>
    /// Metodi comuni al modulo.
    /// </summary>
    public partial class CeDiManager
    {
        #region CEDI Methods VELTATEC

        /// <summary>
        /// Importazione articoli da CEDI.
        /// </summary>
        /// <param name="filePath"></param>
        private void importVeltatecItemsCesta(string filePath)
        {
            // The outer catch covers reading, saving and moving; an exception here is only logged,
            // and the source stays in place if it happens before the move.
            try
            {
                #region Variables

                var ls = File.ReadAllLines(filePath).ToList();
                var errors = new List<string>();
                // Keyed by basket code; a code that appears in several P/F pairs gets all their
                // members appended to one list, in file order.
                var baskets = new Dictionary<string, List<string>>();
                var importModels = new List<ImportItemModel>();
                // Holds the basket opened by the last P line. It is cleared after its F line, so
                // an F line with no P before it is ignored and each further F line needs its own
                // P.
                string codCesta = "";

                #endregion Variables

                #region Read Rows Header

                foreach (var linea in ls)
                {
                    try
                    {
                        if (linea.IsNullOrEmpties()) { continue; }

                        #region Row 00

                        // Lines starting with anything other than P or F are ignored without being
                        // counted as errors.
                        var rowType = linea.Substring(0, 1);

                        if (rowType == "P")
                        {
                            #region Imported Sheets
                            //P        H0TJESO
                            //F 01704031560915025005200115100265

                            codCesta = linea.Substring(1).Trim();
                            #endregion
                        }
                        else if (rowType == "F" && !string.IsNullOrEmpty(codCesta))
                        {
                            //F 01704031560915025005200115100265

                            var row = linea.Substring(1).Trim();

                            // The sample F line above gives the slots '0170403', '1560915',
                            // '0250052', '0011510' and the shorter tail '0265', which is kept as
                            // is; each slot is trimmed.
                            while (!string.IsNullOrEmpty(row))
                            {
                                var rankingRelated = row.Substring(0, Math.Min(7, row.Length)).Trim();

                                #region Next

                                // Advancing past the slot, or clearing the row when 7 or fewer
                                // characters remain, is what ends the loop; Math.Min above keeps
                                // the short tail from throwing.
                                if (row.Length > 7)
                                {
                                    row = row.Substring(7);
                                }
                                else
                                {
                                    row = "";
                                }

                                #endregion

                                if (!baskets.ContainsKey(codCesta))
                                {
                                    baskets.Add(codCesta, new List<string>());
                                }

                                baskets[codCesta].Add(rankingRelated);
                            }

                            codCesta = "";
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);

                        //Trace
                        errors.Add(DateTime.Now.ToString("G") + " - " + linea + " - " + ex.Message + " ");
                    }
                }

                #endregion

                #region Insert Import

                // Each record carries only the import type, reference, members and supplier; other
                // fields keep their defaults, and a file with no baskets produces an empty array.
                foreach (var basket in baskets)
                {
                    importModels.Add(new ImportItemModel
                    {
                        ImportType = ImportType.CEDIIG,
                        Reference = basket.Key,
                        Ingredients1 = basket.Value.ToStringable(','),
                        SupplierId = _serverConfig.CeDiSupplierId ?? 0
                    });
                }

                // A failed save becomes a file-level error entry; the file is still archived
                // afterwards.
                if (!_dbItems.AddOrUpdateImportModel(importModels.ToArray()))
                {
                    errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Item.");
                }

                #endregion

                #region Move Resource File

                var fileinfo = new FileInfo(filePath);

                // Basket files are archived to PV_OLD, the same folder as item files, and no event
                // is raised for them.
                Directory.CreateDirectory(fileinfo.DirectoryName + "\\" + "PV_OLD");
                File.Move(filePath, fileinfo.DirectoryName + "\\" + "PV_OLD\\" + fileinfo.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");

                if (errors.Count > 0)
                {
                    File.AppendAllLines(filePath + ".error", errors);
                }

                #endregion
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Importazione documenti CEDI.
        /// </summary>
        /// <param name="filePath"></param>
        private void importVeltatecDocs(string filePath)
        {
            // The outer catch covers reading, saving, the event and the move; an exception here is
            // only logged.
            try
            {

                #region Variables

                // Set by each header: true when the document kind is '03', which makes every
                // detail quantity under that header negative.
                var causaleAddebito = false;

                var ls = File.ReadAllLines(filePath).ToList();

                var errors = new List<string>();

                var importModels = new List<ImportDocumentModel>();

                //Fornitore
                var fileinfo = new FileInfo(filePath);

                // The CEDI code is the file name up to its first underscore, so 'ABC_001.txt'
                // gives 'ABC'; a name without an underscore yields the whole name including its
                // extension.
                var cedicode = fileinfo.Name.Split('_')[0];
                var errorPath = filePath + ".error";


                var rowType = "";
                // dataDoc, noDoc, idFornitore and rowNumber carry the current header's values into
                // the detail lines that follow it.
                DateTime? dataDoc = null;
                string codAff = "";
                string noDoc = "";
                long? idFornitore = null;
                int rowNumber = 0;
                #endregion

                #region Read Rows Content
                foreach (var linea in ls)
                {
                    try
                    {
                        if (linea.IsNullOrEmpties()) { continue; }

                        // Row types are compared in upper case, so lowercase t and c lines are
                        // accepted too.
                        rowType = linea.Substring(0, 1).Trim();

                        //Linea di Intestazione.
                        if (rowType.ToUpper() == "T")
                        {
                            // The header layout is: 1-6 date (yyMMdd), 7-8 document kind, 9-12
                            // supplier alias, 13-18 second date, 19-24 document number, 25 a
                            // one-character code. A bad date throws and the whole line becomes an
                            // error.
                            // The previous header's supplier is dropped first, so the detail
                            // lines of a rejected header are skipped.
                            idFornitore = null;
                            dataDoc = DateTime.ParseExact(linea.Substring(1, 6).Trim(), "yyMMdd", null);

                            var ctDoc = linea.Substring(7, 2).Trim();
                            codAff = linea.Substring(9, 4).Trim();
                            var dtDoc1 = DateTime.ParseExact(linea.Substring(13, 6).Trim(), "yyMMdd", null);
                            noDoc = linea.Substring(19, 6).Trim();
                            var causale = linea.Substring(25, 1).Trim();

                            // Any other kind clears the flag, so a debit header does not affect
                            // the documents after it.
                            if (ctDoc == "03")
                            {
                                causaleAddebito = true;
                            }
                            else
                            {
                                causaleAddebito = false;
                            }

                            #region Fornitore

                            // No supplier with a matching ImportsAlias leaves idFornitore null, so
                            // that header's detail lines are skipped without being recorded as
                            // errors.
                            using (var dbEnt = new DatabaseEntities(true, 180))
                            {
                                idFornitore = dbEnt.Suppliers.Where(w => w.ImportsAlias == codAff).Select(s => (long?)s.ID).FirstOrDefault();
                            }

                            #endregion

                            // Row numbering restarts at 1 for each header.
                            rowNumber = 1;
                        }
                        //Linea Dettaglio.
                        else if (rowType.ToUpper() == "C" && idFornitore != null)
                        {
                            // Detail layout by zero-based start: item code 1–6, tags 7–13,
                            // quantity 14–19, price 20–27, VAT 28–29, cost-change reason 30–31,
                            // order number 32–37; a line shorter than 38 characters throws and
                            // becomes an error.
                            var itemCode = linea.Substring(1, 6).Trim();

                            var tags = linea.Substring(7, 7).Trim();

                            var quantity = linea.Substring(14, 6).Trim().Replace(",", ".");
                            int? intQuantity = null;
                            var decimalQuantity = 0d;

                            // The decimal parse expects two integer digits, the separator at index
                            // 2 and three decimals, so '12.500' becomes 12.5 and '01,250' becomes
                            // 1.25; a quantity shorter than six characters throws on the second
                            // Substring.
                            if (quantity.Contains('.'))
                            {
                                decimalQuantity += quantity.Substring(0, 2).Trim().ToIntOrNull() ?? 0;
                                decimalQuantity += (quantity.Substring(3, 3).Trim().ToIntOrNull() ?? 0) / 1000d;
                            }
                            else
                            {
                                // A quantity without a separator is read as an integer; a
                                // non-numeric value gives null, which ends up as 0 below.
                                intQuantity = quantity.ToIntOrNull();
                            }


                            var price = linea.Substring(20, 8).Trim();
                            var sVat = linea.Substring(28, 2).Trim();

                            double vat = 0;
                            // A numeric VAT is a percentage, so '22' gives 0.22. Otherwise the VAT
                            // of the item linked to a supplier reference equal to the item code is
                            // used, falling back to 0.22 when none is found.
                            if (int.TryParse(sVat, out int iVat))
                            {
                                vat = Math.Round(iVat / 100d, 2);
                            }
                            else
                            {
                                //Ricerca Iva.
                                using (var dbEnt = new DatabaseEntities(true, 180))
                                {
                                    vat = dbEnt.SuppliersReference.Where(w => w.Reference == itemCode).Select(s => (double?)s.Items.VAT1.VatValue).FirstOrDefault() ?? 0.22;
                                }
                            }

                            var causaleVariazioneCosto = linea.Substring(30, 2).Trim();

                            var noOrdini = linea.Substring(32, 6).Trim();

                            // Negating a null intQuantity leaves it null.
                            if (causaleAddebito)
                            {
                                decimalQuantity = -decimalQuantity;
                                intQuantity = -intQuantity;
                            }

                            // Quantity prefers the decimal reading; when it is 0, either because
                            // there was no separator or the value was zero, the integer reading is
                            // used, defaulting to 0. Price is in thousandths, so '00012500' gives
                            // 12.5. dataDoc always has a value here because idFornitore is only
                            // set after the header date has parsed.
                            importModels.Add(new ImportDocumentModel
                            {
                                DateImport = DateTime.Now,
                                ImportState = ImportState.Waiting,
                                ImportType = ImportType.NERPIG,
                                ErrorCount = 0,
                                SupplierId = idFornitore.Value,
                                DateDocument = dataDoc.Value,
                                DocumentNumber = noDoc,
                                Reference = itemCode,
                                VatValue = vat,
                                Quantity = decimalQuantity != 0 ? decimalQuantity : intQuantity ?? 0,
                                Price = Math.Round(price.ToInt() / 1000d, 3),
                                RowNumber = rowNumber++,
                                CediCode = cedicode
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);

                        //Trace
                        errors.Add(DateTime.Now.ToString("G") + " - " + linea + " - " + ex.Message + " ");
                    }
                }
                #endregion

                #region Insert Import

                // A failed save is added to errors before the event is built, so it is included in
                // the reported count.
                if (!_dbItems.AddOrUpdateImportModel(importModels.ToArray()))
                {
                    errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Barcode.");
                }
                // With errors the body uses DocImportedBody and includes the error file path;
                // without errors the body reuses the header key and parameters.
                _iDbEvent.AddOrUpdateEvent(new EventModel
                {
                    HeaderKey = "DocImportedHeader",
                    HeaderParams = new string[] { fileinfo.Name, errors.Count.ToString() },
                    BodyKey = errors.Count > 0 ? "DocImportedBody" : "DocImportedHeader",
                    BodyParams = errors.Count > 0 ? new string[] { fileinfo.Name, errors.Count.ToString(), errorPath } : new string[] { fileinfo.Name, errors.Count.ToString() },
                    Priority = Common.Enum.Priority.Alta,
                    Checked = false,
                    Timestamp = DateTime.Now
                });
                #endregion

                #region Move Resource File

                // Document files are archived to BH_OLD, apart from the item and basket files,
                // with the same yyyyMMdd_HHmm and '.old' naming.
                Directory.CreateDirectory(fileinfo.DirectoryName + "\\" + "BH_OLD");
                File.Move(filePath, fileinfo.DirectoryName + "\\" + "BH_OLD\\" + fileinfo.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");

                // Errors are appended, so the .error file keeps entries from earlier imports of a
                // file with the same name.
                if (errors.Count > 0)
                {
                    File.AppendAllLines(errorPath, errors);
                }

                #endregion
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        #endregion
    }
}
