/*
 * Scans three configured CEDI import locations and processes each one. A location may be a single
 * file or a directory, and in a directory every top-level .txt file is handled in turn. For item
 * files, each fixed-width line of at least 525 characters yields a barcode import record and, for
 * the first line with a given article code, an item import record; short lines and lines that
 * throw are collected as timestamped error text. Both batches are then saved through _dbItems, an
 * event reporting the error count is raised, the source is moved into a PV_OLD subfolder with a
 * timestamp suffix, and the collected errors are appended to a .error file at the original path.
 */
using Common.Enum;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Model.Imports;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using StandardHelper;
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
        #region CDS Methods

        /// <summary>
        /// Controllo e importazione di articoli, promozioni e documenti da CEDI.
        /// </summary>
        private void checkCds()
        {
            #region PV

            // The file check comes first, so a path naming an existing file is imported directly
            // and never treated as a directory; a path that is neither is skipped without any
            // error for this section.
            if (File.Exists(_serverConfig.CeDiImportItemsFilePath))
            {
                importCdsItems(_serverConfig.CeDiImportItemsFilePath);
            }
            else if (Directory.Exists(_serverConfig.CeDiImportItemsFilePath))
            {
                // Subfolders are not searched; each file is imported on its own, and because
                // importCdsItems catches its own exceptions, one failing file does not stop the
                // remaining ones.
                foreach (var path in Directory.GetFiles(_serverConfig.CeDiImportItemsFilePath, "*.txt"))
                {
                    importCdsItems(path);
                }
            }

            #endregion

            #region PR

            // Promotions follow the same file-or-directory rule as items, using their own
            // configured path, and run only after all item files for this pass.
            if (File.Exists(_serverConfig.CeDiImportPromoFilePath))
            {
                importCdsPromo(_serverConfig.CeDiImportPromoFilePath);
            }
            else if (Directory.Exists(_serverConfig.CeDiImportPromoFilePath))
            {
                foreach (var path in Directory.GetFiles(_serverConfig.CeDiImportPromoFilePath, "*.txt"))
                {
                    importCdsPromo(path);
                }
            }

            #endregion

            #region DOC

            // Documents are checked last, with the same rule and their own configured path.
            if (File.Exists(_serverConfig.CeDiImportDocumentsFilePath))
            {
                importCdsDocs(_serverConfig.CeDiImportDocumentsFilePath);
            }
            else if (Directory.Exists(_serverConfig.CeDiImportDocumentsFilePath))
            {
                foreach (var path in Directory.GetFiles(_serverConfig.CeDiImportDocumentsFilePath, "*.txt"))
                {
                    importCdsDocs(path);
                }
            }

            #endregion
        }

        /// <summary>
        /// Importazione articoli CEDI.
        /// </summary>
        /// <param name="filePath"></param>
        private void importCdsItems(string filePath)
        {
            // The outer catch covers reading, saving and moving; an exception here is only logged,
            // and if it happens before File.Move the source stays where it is.
            try
            {
                #region Variables

                var ls = File.ReadAllLines(filePath).ToList();
                var errors = new List<string>();
                var importBarcodeModels = new List<ImportBarcodeModel>();
                var importItemModels = new List<ImportItemModel>();

                #endregion

                #region Read Rows

                foreach (var linea in ls)
                {
                    // The per-line try keeps one malformed line from aborting the file: the
                    // exception is logged and the line is recorded in errors together with its
                    // message.
                    try
                    {
                        // Blank lines are skipped silently and are not counted as errors.
                        if (linea.IsNullOrEmpties()) { continue; }

                        // 525 is the minimum width because the last field read starts at offset
                        // 524 with length 1; any shorter line would make Substring throw, so it is
                        // recorded as an error instead.
                        if (linea.Length >= 525)
                        {
                            #region Lettura Linee

                            // Fields are fixed-width slices by zero-based start and length; for
                            // example the article code is characters 5 to 17 and the EAN
                            // characters 31 to 43, both trimmed.
                            string rec_tipo = linea.Substring(0, 1);
                            string rec_ditta = linea.Substring(1, 4);
                            string codiceArt = linea.Substring(5, 13).Trim();
                            string rec_ean_code = linea.Substring(31, 13).Trim();
                            string rec_desc = linea.Substring(44, 50).Trim().CleanForAscii();
                            string rec_desc_breve = linea.Substring(94, 15).Trim().CleanForAscii();
                            string rec_cod_aliquota_iva = linea.Substring(109, 2);
                            string rec_aliquota_acc_dep1 = linea.Substring(111, 2);
                            string rec_cod_categoria1 = linea.Substring(113, 4);
                            string rec_cod_categoria2 = linea.Substring(117, 4);
                            string rec_cod_categoria3 = linea.Substring(121, 4);
                            string rec_cod_reparto = linea.Substring(125, 4).Trim().RemoveCharLeft('0');
                            string rec_cod_unita_misura = linea.Substring(129, 2);
                            string rec_uc_pezzi_per_collo = linea.Substring(131, 5);
                            string rec_uc_qta_min_ordinabile = linea.Substring(136, 5);
                            string rec_logistica_collo_x_strato = linea.Substring(147, 3);
                            string rec_logistica_collo_x_bancale = linea.Substring(150, 3);
                            string rec_qta_riconsegna = linea.Substring(153, 5);
                            string rec_numero_ean_secondario = linea.Substring(158, 13);
                            string rec_xs_articolo = linea.Substring(171, 1);
                            string rec_tipo_articolo = linea.Substring(172, 1);
                            string rec_cod_imballaggio = linea.Substring(173, 2);
                            string rec_peso_lordo = linea.Substring(175, 3);
                            string rec_data_inizio_validita = linea.Substring(178, 6);
                            string rec_data_fine_validita = linea.Substring(184, 6);
                            string rec_stagionalita = linea.Substring(190, 3);
                            string rec_costo_medio = linea.Substring(193, 8);
                            string rec_costo_medio_al_netto = linea.Substring(201, 8);
                            string rec_costo_ultimo_acq = linea.Substring(209, 8);
                            string rec_costo_ultimo_acq_al_netto = linea.Substring(217, 8);
                            string rec_costo_base1 = linea.Substring(225, 9);
                            string rec_costo_base2 = linea.Substring(234, 9);
                            string rec_cod_provvigioni = linea.Substring(243, 4);
                            string rec_cod_reviti1 = linea.Substring(247, 4);
                            string rec_importo1 = linea.Substring(251, 4);
                            string rec_cod_reviti2 = linea.Substring(255, 4);
                            string rec_cod_contropartita = linea.Substring(261, 2);
                            string rec_cod_sconto_Reparto1 = linea.Substring(263, 4);
                            string rec_flag_pr_sconto = linea.Substring(267, 1);
                            string rec_prezzo_vendita1 = linea.Substring(268, 9);
                            string rec_ean_ult_aggiornamento = linea.Substring(277, 5);
                            string rec_altre_info = linea.Substring(283, 50);
                            string rec_frazionabilita = linea.Substring(333, 2);
                            string rec_frazionabilita_soglia = linea.Substring(335, 2);
                            string rec_xdata = linea.Substring(389, 1);
                            string rec_ssn = linea.Substring(390, 4);
                            string rec_cod_reviti3 = linea.Substring(499, 4);
                            string rec_cod_iva_acquisto = linea.Substring(503, 4);
                            string rec_prz_convenzionale = linea.Substring(507, 8);
                            string rec_prz_acquisto_Listino = linea.Substring(515, 8);
                            string rec_warning_flag_rec4 = linea.Substring(523, 1);
                            string rec_qta_rientrabile = linea.Substring(524, 1);

                            #endregion

                            #region Barcode

                            // The barcode type comes only from the trimmed length: 13 characters
                            // gives EAN13, 8 gives EAN8, and any other length, including an empty
                            // field, stays UNKNOWN; the characters themselves are not checked.
                            var barcodeType = BarcodeType.UNKNOWN;
                            if (rec_ean_code.Length == 13)
                            {
                                barcodeType = BarcodeType.EAN13;
                            }
                            else if (rec_ean_code.Length == 8)
                            {
                                barcodeType = BarcodeType.EAN8;
                            }

                            // A barcode record is added for every accepted line, even when its
                            // article code repeats, so several lines can attach several barcodes
                            // to one article. With CeDiAutoImport the record starts as Acepted,
                            // otherwise Waiting; a missing supplier id becomes 0.
                            importBarcodeModels.Add(new ImportBarcodeModel
                            {
                                SupplierId = _serverConfig.CeDiSupplierId ?? 0,
                                Reference = codiceArt,
                                DateImport = DateTime.Now,
                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.Acepted : ImportState.Waiting,
                                ErrorCount = 0,
                                Barcode = rec_ean_code,
                                Multiplier = 1,
                                BarcodeType = barcodeType
                            });
                            #endregion

                            #region Articoli

                            // The brand is the first space-separated word of the description, so
                            // 'ACME PASTA 500G' gives 'ACME'; an empty description gives an empty
                            // brand.
                            var brand = rec_desc.Trim().Split(' ')[0];

                            // Only the first line for an article code creates an item record;
                            // later lines with the same code contribute just their barcode, and
                            // their other fields are not compared with the first.
                            if (!importItemModels.Any(a => a.Reference == codiceArt))
                            {
                                // Costs are in hundredths: a base cost field of '000001250'
                                // becomes 12.5. Price comes from the second base cost and ListCost
                                // from the first. VAT is the two-character code divided by 100, so
                                // '22' gives 0.22. An unrecognised unit falls back to Pezzi, and
                                // SxP and CxS are fixed at 1.
                                var importModel = new ImportItemModel
                                {
                                    DateImport = DateTime.Now,
                                    ImportState = _serverConfig.CeDiAutoImport ? ImportState.Acepted : ImportState.Waiting,
                                    ErrorCount = 0,
                                    SupplierId = _serverConfig.CeDiSupplierId ?? 0,
                                    Reference = codiceArt,
                                    Description = rec_desc,
                                    DescriptionShort = rec_desc_breve,
                                    Price = Math.Round(rec_costo_base2.ToInt() / 100d, 2),
                                    VatValue = rec_cod_aliquota_iva.ToInt() / 100d,
                                    Department = rec_cod_reparto.ToIntOrNull(),
                                    Category = rec_cod_categoria1,
                                    ListCost = Math.Round(rec_costo_base1.ToInt() / 100d, 2),
                                    PxC = rec_uc_pezzi_per_collo.ToInt(),
                                    SxP = 1,
                                    CxS = 1,
                                    UM = rec_cod_unita_misura.Trim().ToEnumOrNull<UMs>() ?? UMs.Pezzi,
                                    Brand = brand
                                };

                                //Se un articolo è venduto a collo e l'UM è Kg si forzano i pezzi, se è venduto a peso si forza il Kg
                                if (rec_tipo_articolo == "C" && importModel.UM == UMs.Kilogrammi)
                                {
                                    importModel.UM = UMs.Pezzi;
                                }
                                else if (rec_tipo_articolo == "P")
                                {
                                    importModel.UM = UMs.Kilogrammi;
                                }

                                // Any article type other than C or P keeps the unit read from the
                                // file.
                                importItemModels.Add(importModel);
                            }

                            #endregion
                        }
                        else
                        {
                            // Short lines are recorded with a timestamp and the raw text but no
                            // exception message.
                            errors.Add(DateTime.Now.ToString("G") + " - " + linea);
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

                // Items are saved before barcodes. A failed save is added to errors as a
                // file-level entry but does not stop the other save or the move below; empty lists
                // are still passed to the save.
                if (!_dbItems.AddOrUpdateImportModel(importItemModels.ToArray()))
                {
                    errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Item.");
                }
                if (!_dbItems.AddOrUpdateImportModel(importBarcodeModels.ToArray()))
                {
                    errors.Add(DateTime.Now.ToString("G") + " - " + filePath + " - Error insert Barcode.");
                }

                #region Move Resource File

                // The error file sits beside the source, not in PV_OLD, and is appended to, so
                // errors from later imports of a file with the same name accumulate in it.
                var fileinfo = new FileInfo(filePath);
                var errorPath = filePath + ".error";

                // An event is raised for every file that gets this far, with the error count as a
                // parameter even when it is zero.
                _iDbEvent.AddOrUpdateEvent(new EventModel
                {
                    HeaderKey = "ItemsImportedHeader",
                    HeaderParams = new string[] { fileinfo.Name, errors.Count.ToString() },
                    BodyKey = "ItemsImportedBody",
                    BodyParams = new string[] { fileinfo.Name, errors.Count.ToString(), errorPath },
                    Priority = Common.Enum.Priority.Alta,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                Directory.CreateDirectory(fileinfo.DirectoryName + "\\" + "PV_OLD");
                // The archive name is the original name plus a yyyyMMdd_HHmm stamp and '.old'; if
                // a file of the same name is archived twice within one minute, File.Move throws,
                // the outer catch logs it, and the error file is not written.
                File.Move(filePath, fileinfo.DirectoryName + "\\" + "PV_OLD\\" + fileinfo.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                //Se il file contiene errori ...
                if (errors.Count > 0)
                {
                    //... scrive gli errori nel file .error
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
