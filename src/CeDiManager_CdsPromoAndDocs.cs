/*
 * Imports two fixed-width text files into staging models: a promotions file of lines of at least
 * 254 characters, and a delivery-note file of lines of exactly 163 characters. Each method reads
 * the whole file, slices every line into fields by column, turns valid lines into import models
 * and saves them all in one batch through _dbItems. Then it raises a low-priority event through
 * _iDbEvent with the error count, moves the source file into an archive subfolder and appends any
 * rejected lines to a ".error" file next to it. A line that fails is logged and recorded without
 * stopping the rest of the file.
 */
using Common.Enum;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Model.Filter;
using Common.Model.Imports;
using DbManager.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Server.SF_CeDiManager
{
    public partial class CeDiManager
    {
        private void importCdsPromo(string filePath)
        {
            try
            {
                // The whole file is loaded at once, so every line is parsed before anything is
                // saved.
                var fileLines = File.ReadAllLines(filePath).ToList();

                // Collects timestamped copies of rejected lines; the count feeds the event and the
                // lines go to the .error file at the end.
                var error = new List<string>();
                // Models from all lines build up here and are saved in one call after the loop.
                var importModels = new List<ImportPromoModel>();
                foreach (var line in fileLines)
                {
                    // A rejected line keeps none of its records.
                    var lineStart = importModels.Count;
                    // The per-line try lets one bad line fail on its own while the loop goes on
                    // with the next.
                    try
                    {
                        // Lines that the helper treats as empty are skipped and are not counted as
                        // errors.
                        if (line.IsNullOrEmpties()) continue;

                        // Sconti e prezzi lunghezza 254
                        if (line.Length >= 254)
                        {
                            // Substring offsets are zero-based, while the trailing comments give
                            // one-based start columns; for example, field 02 at column 6 is
                            // Substring(5, 13).
                            var a = line.Substring(0, 1).Trim();                                                        //  01   1  1 CHECK:P=PROVA, D=DEFINITIVO
                            var b = line.Substring(5, 13).Trim();                                                       //  02   6 13 CHECK:CODICE ARTICOLO
                            var c = line.Substring(18, 4).Trim().RemoveCharLeft('0');                                   //  03  19  4 CHECK:CODICE NUMERICO
                            var d = line.Substring(22, 20).Trim().CleanForAscii(40);                                    //  04  23 20         DESCRIZIONE SCONTO/PREZZO
                            var e = line.Substring(42, 2).Trim().RemoveCharLeft('0');                                   //  05  43  2 CHECK:TRB (VUOTO, 3, 4)
                            var f = line.Substring(44, 8).Trim();                                                       //  06  45  8 CHECK:DECORRENZA (YYYYMMDD)
                            var g = line.Substring(52, 8).Trim();                                                       //  07  53  8 CHECK:EOVALIDITA (YYYYMMDD)
                            var h = line.Substring(60, 9).Trim().RemoveCharLeft('0');                                   //  08  61  9 CHECK:RICARICO (3 DECIMALI)
                            var i = line.Substring(83, 2).Trim().RemoveCharLeft('0');                                   //  09  84  2 CHECK:TIPORIC (0 O 1)
                            var l = line.Substring(85, 2).Trim().RemoveCharLeft('0');                                   //  10  86  2 CHECK:RISTRETTA [2:ARTICOLI SCONTO]
                            var q = line.Substring(96, 8).Trim();                                                       //  11  97  8 CHECK:CIMFFER (>0) C.U.M. OFFERTA (YYYYMMDD)
                            var r = line.Substring(104, 8).Trim();                                                      //  12 105  8 CHECK:CFMFFER (>0) C.U.M. OFFERTA (YYYYMMDD)
                            var s = line.Substring(112, 9).Trim().RemoveCharLeft('0');                                  //  13 113  9 CHECK:TASSOPR (>0) PERC.PREMIO (4 DECIMALI)
                            var t = line.Substring(212, 8).Trim().RemoveCharLeft('0');                                  //  14 213  8 CHECK:PUNTI: PUNTI AGGIUNTIVI X FIDELITY
                            var u = line.Substring(148, 50).Trim().RemoveCharLeft('0');                                 //  15 149 50         NOTE
                            var v = line.Substring(121, 13).Trim().RemoveCharLeft('0');                                 //  16 122 13         NOTE 2

                            // Dopo gli spazi il carattere di CR+LF

                            var dateStart = DateTime.ParseExact(f, "yyyyMMdd", null);
                            // A malformed or blank validity date makes ParseExact throw, which
                            // sends the whole line to the catch and the error list.
                            var dateEnd = DateTime.ParseExact(g, "yyyyMMdd", null);
                            // Three implied decimals, so 12500 gives 12.5.
                            var percScont = h.ToInt() / 1000.0;
                            var tipricarico = i.ToInt();
                            var ristretta = l.ToInt();
                            // A null from either offer date prevents the Prize record below.
                            var cfmffer = r.ToDateTimeExactOrNull("yyyyMMdd");
                            var cimffer = q.ToDateTimeExactOrNull("yyyyMMdd");
                            // Kept nullable so that a missing premium can be told apart from a
                            // zero premium.
                            var premio = s.ToIntOrNull();
                            // A missing premium counts as 0, which fails the greater-than-zero
                            // check for the Prize record. Four implied decimals, so 150000
                            // gives 15.0.
                            var percPremio = ((premio ?? 0) / 10000.0);
                            // Used only by the fidelity-card record.
                            var extrapoints = t.ToIntOrNull();
                            // The NOTE field, not the description field d, becomes the Description
                            // of every record this line produces.
                            var description = u;
                            var description2 = v;

                            // Only lines whose first character is "0" produce models; lines with
                            // any other value reach the continue below without adding records or
                            // errors.
                            if (a == "0")
                            {
                                // Crea Prezzi a promo                             

                                if (cimffer != null && cfmffer != null && (premio != null && percPremio > 0))
                                {
                                    // The Prize record runs over the offer dates rather than the
                                    // validity dates, and its code gets a suffix: c "123" gives
                                    // PromoCode "123_BUY", separate from a plain "123" record.
                                    importModels.Add(new ImportPromoModel()
                                    {
                                        PromoCategory = Common.Enum.PromoCategory.Application,
                                        ImportType = ImportType.ECR,
                                        PromoType = PromoType.Prize,
                                        DateImport = DateTime.Now,
                                        ImportState = (_serverConfig.CeDiAutoImport ? ImportState.ImportDone : ImportState.Undefined),
                                        ErrorCount = 0,
                                        Description = description,
                                        FromDate = cimffer.Value,
                                        ToDate = cfmffer.Value,
                                        PricePromo = percPremio,
                                        PromoCode = c + "_BUY",
                                        Reference = b,
                                    });
                                }

                                // The e values tested here and below ("", "3", "4", "1", "12") are
                                // all different, so a line gives at most one of these three
                                // records plus, possibly, the Prize record.
                                if (e == "" || e == "3" || e == "4") // ARTICOLI SCONTO/UGUAGLIANZE
                                {
                                    importModels.Add(new ImportPromoModel()
                                    {
                                        PromoCategory = Common.Enum.PromoCategory.Application,
                                        ImportType = ImportType.ECR,
                                        PromoType = PromoType.Promo,
                                        DateImport = DateTime.Now,
                                        ImportState = (_serverConfig.CeDiAutoImport ? ImportState.ImportDone : ImportState.Undefined),
                                        ErrorCount = 0,
                                        Description = description,
                                        FromDate = dateStart,
                                        ToDate = dateEnd,
                                        PricePromo = percScont,
                                        PromoCode = c,
                                        Reference = b,
                                    });
                                }

                                // PROMOZIONI ARTICOLO
                                if (e == "1")
                                {
                                    // PROMOZIONE A CONDIZIONI
                                    var conditionalPromo = new ImportPromoModel()
                                    {
                                        PromoCategory = Common.Enum.PromoCategory.Conditional,
                                        ImportType = ImportType.ECR,
                                        PromoType = PromoType.Promo,
                                        DateImport = DateTime.Now,
                                        ImportState = (_serverConfig.CeDiAutoImport ? ImportState.ImportDone : ImportState.Undefined),
                                        ErrorCount = 0,
                                        Description = description,
                                        FromDate = dateStart,
                                        ToDate = dateEnd,
                                        PricePromo = percScont,
                                        PromoCode = c,
                                        Reference = b,
                                        TriggerQuantity = ristretta,
                                        TriggerItem = b,
                                        TriggerItemDescr = description
                                    };
                                    
                                    // Both sides are set from b in the initializer above.
                                    if (conditionalPromo.Reference == conditionalPromo.TriggerItem)
                                    {
                                        // Quando il valore di uscita è identico al trigger imposto l'importo al prezzo ridotto significativo
                                        var priceRow = _dbItems.GetItem(new ItemsFilter() { ItemCode = b, WithPricingInfo = true }).PriceTable.FirstOrDefault();
                                        // Rewrites PricePromo from the item's first price row:
                                        // price 2.0, TriggerQuantity 2 and PricePromo 5.0 give 2.0
                                        // - (2.0 * 3 - 5.0) = 1.0. Any exception from the item
                                        // lookup sends the line to the catch, which removes its
                                        // records.
                                        conditionalPromo.PricePromo = priceRow.Price - ((priceRow.Price * (conditionalPromo.TriggerQuantity.Value + 1) - conditionalPromo.PricePromo));
                                    }

                                    // Added only after the price adjustment, so an exception in
                                    // the lookup leaves nothing half-built in the list.
                                    importModels.Add(conditionalPromo);
                                }

                                // FIDELITY CARD
                                if (e == "12")
                                {
                                    // The fidelity record sets no PricePromo and carries
                                    // ExtraPoint instead.
                                    importModels.Add(new ImportPromoModel()
                                    {
                                        PromoCategory = Common.Enum.PromoCategory.FedelitatyCard,
                                        ImportType = ImportType.ECR,
                                        PromoType = PromoType.Promo,
                                        DateImport = DateTime.Now,
                                        ImportState = (_serverConfig.CeDiAutoImport ? ImportState.ImportDone : ImportState.Undefined),
                                        ErrorCount = 0,
                                        Description = description,
                                        FromDate = dateStart,
                                        ToDate = dateEnd,
                                        PromoCode = c,
                                        Reference = b,
                                        ExtraPoint = extrapoints,
                                    });
                                }
                            }
                            // Skips the error entry below, so only lines shorter than 254
                            // characters reach it.
                            continue;
                        }

                        // Records the raw line with a "G" (general date/time) timestamp and no
                        // exception text.
                        error.Add(DateTime.Now.ToString("G") + " - " + line + "");
                    }
                    catch (Exception ex)
                    {
                        // For example, if lineStart is 4 and a Prize record raised Count to 5
                        // before a throw, RemoveRange(4, 1) drops that record.
                        importModels.RemoveRange(lineStart, importModels.Count - lineStart);
                        Logger.Error(ex);
                        error.Add(DateTime.Now.ToString("G") + " - " + line + " - " + ex.Message + " ");
                    }
                }

                // One batch save for the whole file. If it fails, a single file-level error is
                // added, and the file is still archived below.
                if (!_dbItems.AddOrUpdateImportModel(importModels.ToArray()))
                {
                    error.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Promo.");
                }

                var fileInfo = new FileInfo(filePath);

                var errorFileName = filePath + ".error";
                // The event is raised whether or not there were errors; its body parameters
                // include the path of the .error file.
                _iDbEvent.AddOrUpdateEvent(new EventModel()
                {
                    HeaderKey = "PromoImportedHeader",
                    HeaderParams = new[] { fileInfo.Name, error.Count.ToString() },
                    BodyKey = "PromoImportedBody",
                    BodyParams = new[] { fileInfo.Name, error.Count.ToString(), errorFileName },
                    Priority = Priority.Low,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                // CreateDirectory does nothing if OF_OLD already exists.
                Directory.CreateDirectory(fileInfo.DirectoryName + "\\OF_OLD");
                // The archive name carries the time to the minute, so two imports of the same file
                // name in the same minute would aim at the same archive path.
                var archivePath = fileInfo.DirectoryName + "\\OF_OLD\\" + fileInfo.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old";
                // File.Move throws IOException if the archive path already exists; the outer catch
                // then logs it, and the .error write below is skipped.
                File.Move(filePath, archivePath);

                // AppendAllLines creates the .error file if needed and otherwise appends, so
                // errors from successive imports build up in one file.
                if (error.Count > 0)
                    File.AppendAllLines(errorFileName, error);

                return;
            }
            catch (Exception ex)
            {
                // If the failure happens before File.Move, the source file stays at filePath.
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Unlike the promo import, each line adds at most one model at the very end of its try, so
        /// a failing line leaves no partial records.
        /// </summary>
        private void importCdsDocs(string filePath)
        {
            try
            {
                var fileLines = File.ReadAllLines(filePath).ToList();

                var error = new List<string>();
                var importModels = new List<ImportDocumentModel>();
                foreach (var line in fileLines)
                {
                    try
                    {
                        if (line.IsNullOrEmpties()) continue;

                        // Only lines of exactly 163 characters are parsed; any other length goes
                        // to the error list.
                        if (line.Length == 163)
                        {
                            // Offsets are zero-based; for example, field 02 at column 2 is
                            // Substring(1, 6).
                            var a = line.Substring(0, 1).Trim();                                                        //  01   1  1 CHECK:B=BOLLA
                            var b = line.Substring(1, 6).Trim().RemoveCharLeft('0');                                    //  02   2  6 CHECK:NUMERICO PROGRESSO
                            var c = line.Substring(7, 8).Trim();                                                       //  03   8  8 CHECK:DATA BOLLA
                            var d = line.Substring(15, 12).Trim().RemoveCharLeft('0');                                  //  04  16 12 CHECK:NUMERO BOLLA
                            var e = line.Substring(27, 3).Trim().RemoveCharLeft('0');                                   //  05  28  3 CHECK:RIGA
                            var f = line.Substring(30, 13).Trim();                                                      //  06  31 13 CHECK:CODICE/EAN ARTICOLO
                            var g = line.Substring(43, 30).Trim();                                                      //  07  44 30         DESCRIZIONE ARTICOLO
                            var h = line.Substring(73, 2).Trim();                                                       //  08  74  2 CHECK:UNITA DI MISURA (34)
                            var i = line.Substring(75, 3).Trim().RemoveCharLeft('0');                                   //  09  76  3 CHECK:% IVA
                            var l = line.Substring(78, 9).Trim().RemoveCharLeft('0');                                   //  10  79  9 CHECK:PESO/QTA NETTO (3 DEC)
                            var m = line.Substring(94, 11).Trim().RemoveCharLeft('0');                                  //  11  95 11 CHECK:PREZZO (5 DEC.)
                            var n = line.Substring(112, 4).Trim().RemoveCharLeft('0');                                  //  12 113  4 CHECK:NUM.PZ/CONF
                            var o = line.Substring(120, 20).Trim().RemoveCharLeft('0');                                 //  13 121 20         BARCODE
                            var p = line.Substring(140, 15).Trim();                                                     //  14 141 15         NUMERO LOTTO
                            var q = line.Substring(155, 8).Trim();                                                      //  15 156  8 CHECK:SCADENZA (YYYYMD)

                            // Dopo gli spazi il carattere di CR+LF

                            var packCount = n.ToInt();
                            // Three implied decimals, so "12500" gives 12.5.
                            var wgt = l.ToInt() / 1000.0;
                            // Quantity per pack; for example, 12.0 split over 4 packs gives 3.0
                            // before ToInt.
                            var pxc = (wgt / packCount).ToInt();

                            // A blank VAT field is read as 0 percent.
                            if (i.IsNullOrEmpties()) i = "0";

                            if (i.StartsWith("E"))
                            {
                                // VAT values starting with "E" are also stored as 0 percent.
                                i = "0";
                            }

                            // ParseExact needs both dates in full yyyyMMdd form; a blank or
                            // malformed date throws and rejects the line.
                            var dateDoc = DateTime.ParseExact(c, "yyyyMMdd", null);
                            var exp = DateTime.ParseExact(q, "yyyyMMdd", null);

                            // Only lines starting with "B" produce a model; other lines of the
                            // right length add neither a model nor an error.
                            if (a == "B")
                            {
                                // Bolle e fatture
                                importModels.Add(new ImportDocumentModel()
                                {
                                    DateImport = DateTime.Now,
                                    ImportState = ImportState.Undefined,
                                    ImportType = ImportType.BH,
                                    ErrorCount = 0,
                                    SupplierId = _serverConfig.CeDiSupplierId ?? 0,

                                    DateDocument = dateDoc,
                                    DocumentNumber = d,
                                    Reference = f,
                                    Description = g,
                                    UM = h.Trim().ToEnumValue<UMs>(),
                                    VatValue = i.ToInt() / 100.0,
                                    Quantity = wgt,
                                    Price = Math.Round(m.ToInt() / 100000.0, 3),
                                    Expiration = exp,
                                    Lot = p,
                                    RowNumber = e.ToIntOrNull(),
                                    Barcode = o,
                                    PxC = pxc
                                });
                            }
                        }
                        else
                        {
                            error.Add(DateTime.Now.ToString("G") + " - " + line + "");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                        error.Add(DateTime.Now.ToString("G") + " - " + line + " - " + ex.Message + " ");
                    }
                }

                // As with promos, a failed batch save adds one file-level error, and archiving
                // goes ahead.
                if (!_dbItems.AddOrUpdateImportModel(importModels.ToArray()))
                {
                    error.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Barcode.");
                }

                var fileInfo = new FileInfo(filePath);

                var errorFileName = filePath + ".error";
                // Always raised, with the number of rejected lines and the .error file path.
                _iDbEvent.AddOrUpdateEvent(new EventModel()
                {
                    HeaderKey = "DocImportedHeader",
                    HeaderParams = new[] { fileInfo.Name, error.Count.ToString() },
                    BodyKey = "DocImportedBody",
                    BodyParams = new[] { fileInfo.Name, error.Count.ToString(), errorFileName },
                    Priority = Priority.Low,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                // Delivery notes are archived under BH_OLD with the same minute-stamped naming as
                // the promo file.
                Directory.CreateDirectory(fileInfo.DirectoryName + "\\BH_OLD");
                var archivePath = fileInfo.DirectoryName + "\\BH_OLD\\" + fileInfo.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old";
                File.Move(filePath, archivePath);
                // Appends rejected lines after the move; a throw in File.Move skips this step.
                if (error.Count > 0)
                    File.AppendAllLines(errorFileName, error);

                return;
            }
            catch (Exception ex)
            {
                // Logs failures outside the per-line handling, such as reading the file, saving,
                // raising the event or moving the file.
                Logger.Error(ex);
            }
        }
    }
}
