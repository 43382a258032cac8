/*
 * Imports '!'-delimited Ditron text exports into the server's import buffer and department table,
 * and pushes buffered imports on into the live data. On startup the class gets its database
 * interfaces and server configuration, builds a fixed department-name map, then calls run.
 * IncomingMsg swaps in a new configuration whenever one arrives, and the import methods read
 * _serverConfig each time they run. checkCustom_Ditron drives one pass: departments from
 * reparti.txt first, then each items file with its matching offers file, each line becoming item,
 * barcode and promotion buffer rows. A fully processed file is moved into a PV_OLD subfolder, its
 * per-line errors are written to a .error file beside it, and a summary event is recorded.
 */
using Common.Core;
using Common.Enum;
using Common.FunctionsHelper;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Model.Imports;
using DbManager;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using StandardHelper;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Server.SF_CeDiManager
{
    public partial class CeDiManager : ServerFunction
    {
        /// <summary>
        /// Set by OnStartup and cleared by Stop; being volatile, a write on one thread is seen at
        /// once by any other thread that reads it.
        /// </summary>
        private volatile bool _continue = false;
        private IDbServerConfig _dbServerConfig;
        private IDbItems _dbItems;
        private IDbSuppliers _dbSupp;
        private IDbEvents _iDbEvent;
        /// <summary>
        /// Current configuration, replaced wholesale by IncomingMsg; paths, supplier id and the
        /// auto-import switch are read from it on every import call.
        /// </summary>
        private ServerConfigModel _serverConfig;

        /// <summary>
        /// Filled once by initDepMap from OnStartup, so it must be built before anything reads it.
        /// </summary>
        private Dictionary<string, int> _quaredorDepMap; //usato solo per Quaredor

        public CeDiManager() : base(Functions.SF_CeDiManager, MsgType.SF_ServerConfig)
        {

        }

        protected override void OnStartup()
        {
            _continue = true;
            // The three out parameters are filled by the database manager; _dbItems is not among
            // them.
            DbManager.DbManager.Instance(out _dbServerConfig, out _dbSupp, out _iDbEvent);
            _serverConfig = _dbServerConfig.GetServerConfig();

            // Runs before run() so the map exists for any import that uses it.
            initDepMap();

            run();
        }

        protected override void IncomingMsg(MsgModels msg)
        {
            // Only a message of the ServerConfig subtype that carries a readable model replaces
            // the configuration; any other message is ignored.
            if (msg.CheckTypes(Common.Enum.MsgSubType.Model_ServerConfig)
                && msg.TryGetModel(out ServerConfigModel model, false))
            {
                _serverConfig = model;
            }
        }

        public override void Stop()
        {
            _continue = false;
        }

        protected override void dispose()
        {

        }

        private void initDepMap()
        {
            // A new dictionary per call; Add throws on a repeated key, so each name may appear
            // only once, while two names ("SERVIZIO" and "PROS.SERV.") share the value 96.
            _quaredorDepMap = new Dictionary<string, int>();
            _quaredorDepMap.Add("UNKNOWN", 0);
            _quaredorDepMap.Add("FOOD", 1);
            _quaredorDepMap.Add("NOFOOD", 2);
            _quaredorDepMap.Add("FRESCHI", 3);
            _quaredorDepMap.Add("MACELLERIA", 4);
            _quaredorDepMap.Add("ORTOFRUTTA", 5);
            _quaredorDepMap.Add("PROD_FORNO", 6);
            _quaredorDepMap.Add("BORSE/SACC", 7);
            _quaredorDepMap.Add("SURGELATI", 8);
            _quaredorDepMap.Add("SALUMERIA", 9);
            _quaredorDepMap.Add("TAKE-AWAY", 18);
            _quaredorDepMap.Add("ACCESSORI", 93);
            _quaredorDepMap.Add("SERVIZIO", 96);
            _quaredorDepMap.Add("PROS.SERV.", 96);
            _quaredorDepMap.Add("FUORIASS", 99);
        }

        #region ProcessImportBuffer
        /// <summary>
        /// Moves buffered import rows into live data in a fixed order: items, barcodes, item
        /// suppliers, promotions, then documents only when AutoGenerationImportDocument is on.
        /// </summary>
        private void processImportBuffer()
        {
            // One try covers all the steps, so an exception in any step skips the steps after it
            // for this call; it is only logged.
            try
            {
                _dbItems.ProcessImport(ImportType.Items);
                _dbItems.ProcessImport(ImportType.ItemBarcodes);
                _dbItems.ProcessImport(ImportType.ItemSuppliers);
                _dbItems.ProcessImport(ImportType.ItemPromo);

                if (_serverConfig.AutoGenerationImportDocument)
                {
                    _dbItems.ProcessImport(ImportType.Documents);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
        #endregion

        #region CustomDitron

        /// <summary>
        /// One Ditron pass. Departments are imported before items, and CeDiImportItemsFilePath may
        /// name either a single items file or a folder.
        /// </summary>
        private void checkCustom_Ditron()
        {
            try
            {
                //* importo reparti da file Ditron
                var fileNameDep = Path.Combine(_serverConfig.CeDiImportItemsFilePath, "reparti.txt");
                // reparti.txt is looked up inside the configured path, so it is only found when
                // that path is a folder; a file path never yields departments.
                if (File.Exists(fileNameDep))
                {
                    importDitronDepartments(fileNameDep);
                }

                if (File.Exists(_serverConfig.CeDiImportItemsFilePath))
                {
                    importDitronItems(_serverConfig.CeDiImportItemsFilePath);
                }
                else if (Directory.Exists(_serverConfig.CeDiImportItemsFilePath))
                {
                    // Every file matching Articoli*.txt is imported in turn; each one is moved to
                    // PV_OLD once done, so the next pass will not read it again.
                    foreach (var importedFile in Directory.GetFiles(_serverConfig.CeDiImportItemsFilePath, "Articoli*.txt"))
                    {
                        importDitronItems(importedFile);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Reads one items file and its matching offers file, writes buffer rows line by line, then
        /// records an event, archives both files and writes any errors.
        /// </summary>
        private void importDitronItems(string fileName)
        {
            try
            {
                var delimiter_Vars = new string[] { "!" };
                var itemOffers = new Dictionary<string, string[]>();
                // The whole file is loaded into memory first; its line count drives the progress
                // percentage.
                var lines = File.ReadAllLines(fileName).ToList();
                var fileVar = new FileInfo(fileName);
                FileInfo fileOffers = null;
                // The offers file name is built from the upper-cased items name, so
                // "Articoli01.txt" is looked for as "OFFERTE01.TXT" in the same folder.
                var fileNameOffers = Path.Combine(fileVar.DirectoryName, fileVar.Name.ToUpper().Replace("ARTICOLI", "OFFERTE"));
                if (File.Exists(fileNameOffers))
                {
                    fileOffers = new FileInfo(fileNameOffers);
                    var offLines = File.ReadAllLines(fileNameOffers).ToList();
                    foreach (var offerLine in offLines)
                    {
                        var vars = offerLine.Split(delimiter_Vars, StringSplitOptions.None);
                        // A line with fewer than three fields, such as a blank one, is skipped.
                        if (vars.Length > 2)
                        {
                            if (vars[2] == "1")
                            {
                                // Only offers whose field 2 is "1" are kept, keyed by trimmed
                                // field 1. A repeated key throws and aborts the whole file before
                                // any item line is read.
                                itemOffers.Add(vars[1].Trim(), vars);
                            }
                        }
                    }
                }
                else
                {
                    // A null name tells the archiving step further down that there is no offers
                    // file to move.
                    fileNameOffers = null;
                }

                var errors = new List<string>();
                var closedItemRefs = new List<string>();
                var length = lines.Count;
                var tsOneMinute = new TimeSpan(0, 1, 0);
                DateTime? lastProgressLog = null;
                // Each line gets its own lists and its own database calls, so a failure on one
                // line does not stop the lines after it.
                for (int ixLine = 0; ixLine < length; ixLine++)
                {
                    var line_Var = lines[ixLine];
                    var importItems = new List<ImportItemModel>();
                    var importBarcodes = new List<ImportBarcodeModel>();
                    var importPromotions = new List<ImportPromoModel>();

                    try
                    {
                        // Se la riga è vuota non la uso.
                        if (line_Var.IsNullOrEmpties())
                        {
                            // A skipped blank line also skips the progress check at the end of the
                            // loop body.
                            continue;
                        }

                        // Righe dell'articolo:
                        var lineArr = line_Var.Split(delimiter_Vars, StringSplitOptions.None);

                        #region Articolo
                        // Only lines starting with "I" produce rows; any other non-blank line is
                        // split and then ignores its fields. Index reads run up to field 72, so a
                        // shorter line throws and is recorded as an error by the catch below.
                        if (line_Var.StartsWith("I"))
                        {
                            var codePrincipale = lineArr[1].Trim();
                            var codeOttico = lineArr[2].Trim();

                            var descShort = lineArr[3].Trim();
                            var pricetx = lineArr[4].Trim();
                            var vatCodeTx = lineArr[5].Trim();
                            var dep = lineArr[8].Trim();
                            var brandTx = lineArr[18].Trim();
                            var daysExpired = lineArr[28].Trim();
                            var alertDaysExpired = lineArr[29].Trim();
                            var squaringAlertDaysExpired = lineArr[30].Trim();
                            var clickAndCollectAvailability = lineArr[32].Trim();
                            var mainBarcodeAutomatic = lineArr[33].Trim();
                            var fastCode = lineArr[34].Trim();
                            var umTx = lineArr[56].Trim();
                            var idxCode = lineArr[57].Trim(); // quello del riferimento codice articolo fornitore
                            // The reference is field 58 when it is not blank, otherwise the main
                            // code from field 1.
                            var primaryReference = string.IsNullOrEmpty(lineArr[58].Trim()) ? codePrincipale : lineArr[58].Trim(); //quella riga del riferimento articolo fornitore
                            // A short description that begins with "*" also gets a "*" added in
                            // front of the long description.
                            var descLongTextTx = descShort.StartsWith("*") ? "*" + lineArr[59].Trim() : lineArr[59].Trim();
                            var depOtt = lineArr[72].Trim();

                            // The VAT code is read as a percentage with ',' as the decimal mark,
                            // e.g. "22" gives 0.22 after dividing by 100.
                            var vatValue = Math.Round(vatCodeTx.Trim().Replace('.', ',').ToDouble() / 100, 2);

                            // An unknown or blank unit text gives the enum's default value.
                            var um = umTx.ToEnumOrNull<UMs>().GetValueOrDefault();
                            EnumHelper.GetUMsAttribute(um);

                            // A code of "99" divides to 0.99, and that case is stored as zero VAT.
                            if (vatValue == 0.99)
                            {
                                vatValue = 0;
                            }

                            // Department comes from field 8, and an empty or non-numeric value
                            // gives 0. Rows wait as Pending unless CeDiAutoImport is on.
                            importItems.Add(new ImportItemModel()
                            {
                                DateImport = DateTime.Now,
                                ImportState = _serverConfig.CeDiAutoImport ? ImportState.ToBeProcessed : ImportState.Pending,
                                ErrorCount = 0,

                                SupplierId = _serverConfig.CeDiSupplierId.GetValueOrDefault(),
                                Reference = primaryReference,
                                DescriptionShort = descShort,
                                Price = Math.Round(pricetx.Trim().ToInt() / 100.0, 2),
                                Description = descLongTextTx,
                                VatValue = vatValue,
                                Department = dep.ToIntOrNull().GetValueOrDefault(),
                                ListCost = 0,
                                PxC = 1,
                                CxS = 1,
                                SxP = 1,
                                UM = um,
                                Brand = "",
                                Weight = 0,
                                Volume = 0,
                                Length = 0,
                                Thickness = 0,
                                ItemState = ItemsState.Active,
                                Height = 0,
                                ItemSellType = StandardHelper.Enum.SellType.Discrete,
                                ItemType = ItemsType.Generic,
                                Balance = null,
                                Plu = null,
                                PluType = null,
                                VariablePricePlu = false,
                                CategoryItem = null,
                            });

                            #region Promo
                            // The offer is looked up with the trimmed department field, in the
                            // dictionary built from the offers file.
                            if (!dep.IsNullOrEmpties() || brandTx.IsNullOrEmpties())
                            {
                                if (itemOffers.TryGetValue(dep.Trim(), out var offerItem))
                                {
                                    var description = offerItem[3];
                                    // The promo code comes from the hash of the offer's
                                    // description, so offers with the same description text share
                                    // one code.
                                    var promoCode = description.GetHashCode();
                                    var fromYear = offerItem[8].ToIntOrNull() + 2000;
                                    var fromMonth = offerItem[7].ToIntOrNull();
                                    var fromDay = offerItem[6].ToIntOrNull();

                                    // Day, month and two-digit year come from fields 6, 7 and 8,
                                    // e.g. "15", "03", "24" gives 15 March 2024; a missing part
                                    // becomes 1, and an impossible date throws and fails the whole
                                    // line.
                                    var fromDate = new DateTime((fromYear.GetValueOrDefault(1)), (fromMonth.GetValueOrDefault(1)), (fromDay.GetValueOrDefault(1)));
                                    var toYear = offerItem[13].ToIntOrNull() + 2000;
                                    var toMonth = offerItem[12].ToIntOrNull();
                                    var toDay = offerItem[11].ToIntOrNull();

                                    var toDate = new DateTime((toYear.GetValueOrDefault(1)), (toMonth.GetValueOrDefault(1)), (toDay.GetValueOrDefault(1)));
                                    var patternType = offerItem[28].Trim();

                                    double? newPrice = default;
                                    var promoCategory = PromoCategory.STD;
                                    var take = 0;
                                    var buy = 0;

                                    int flag23 = 0;
                                    int flag30 = 0;
                                    int amountCents = 0;
                                    // Field 28 picks how the offer is read; only cases 11, 25 and
                                    // 26 can set a price.
                                    switch (patternType)
                                    {
                                        case "5":
                                            take = offerItem[23].ToInt();
                                            buy = offerItem[31].ToInt();
                                            break;

                                        case "11":
                                            flag23 = offerItem[23].ToInt();
                                            flag30 = offerItem[30].ToInt();
                                            amountCents = offerItem[31].ToInt();
                                            offerItem[35].ToInt();
                                            // The amount from field 31, in cents, is used only
                                            // when fields 23 and 30 are both 1; e.g. "150" gives
                                            // -1.50 here.
                                            if (flag23 == 1 && flag30 == 1)
                                            {
                                                newPrice = -Math.Round(amountCents / 100.0, 2);
                                            }
                                            break;

                                        case "25":
                                            flag23 = offerItem[23].ToInt();
                                            flag30 = offerItem[30].ToInt();
                                            amountCents = offerItem[31].ToInt();
                                            offerItem[35].ToInt();
                                            // Same rule as case 11, but the amount stays positive:
                                            // "150" gives 1.50.
                                            if (flag23 == 1 && flag30 == 1)
                                            {
                                                newPrice = Math.Round(amountCents / 100.0, 2);
                                            }
                                            break;

                                        case "26":
                                            flag23 = offerItem[23].ToInt();
                                            flag30 = offerItem[30].ToInt();
                                            amountCents = offerItem[31].ToInt();
                                            offerItem[35].ToInt();
                                            if (flag23 == 1 && flag30 == 1)
                                            {
                                                newPrice = Math.Round(amountCents / 100.0, 2);
                                            }
                                            break;
                                    }

                                    // Without a price no promotion row is written, even for an
                                    // offer that was found.
                                    if (newPrice.HasValue)
                                    {
                                        importPromotions.Add(new ImportPromoModel()
                                        {
                                            PromoCategory = promoCategory,
                                            ImportType = ImportType.ItemPromo,
                                            PromoType = PromoType.Unit,
                                            DateImport = DateTime.Now,
                                            ImportState = _serverConfig.CeDiAutoImport ? ImportState.ToBeProcessed : ImportState.Pending,
                                            ErrorCount = 0,

                                            Description = description,
                                            FromDate = fromDate,
                                            ToDate = toDate,
                                            PricePromo = (double)newPrice,
                                            PromoCode = promoCode.ToString(),
                                            Reference = primaryReference,
                                            Take = take,
                                            Buy = buy,
                                        });
                                    }
                                }
                            }
                            #endregion;

                            #region Barcode
                            // A barcode failure is logged and recorded here but does not discard
                            // the item or promotion rows already built for this line.
                            try
                            {
                                if (!string.IsNullOrEmpty(codePrincipale))
                                {
                                    BarcodeType type;
                                    // The barcode type is chosen by length only: 13 characters
                                    // gives EAN13, 8 gives EAN8, any other length gives
                                    // NotDefined.
                                    if (codePrincipale.Length == 13)
                                    {
                                        type = BarcodeType.EAN13;
                                    }
                                    else if (codePrincipale.Length == 8)
                                    {
                                        type = BarcodeType.EAN8;
                                    }
                                    else
                                    {
                                        type = BarcodeType.NotDefined;
                                    }

                                    importBarcodes.Add(new ImportBarcodeModel()
                                    {
                                        SupplierId = _serverConfig.CeDiSupplierId.GetValueOrDefault(),
                                        Reference = string.IsNullOrEmpty(primaryReference) ? codePrincipale : (primaryReference),

                                        DateImport = DateTime.Now,
                                        ImportState = _serverConfig.CeDiAutoImport ? ImportState.ToBeProcessed : ImportState.Pending,
                                        ErrorCount = 0,

                                        Barcode = codePrincipale,
                                        Multiplier = 1,
                                        BarcodeType = type,
                                    });
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e);
                                errors.Add(DateTime.Now.ToString("G") + " - " + line_Var + " - " + e.Message + " ");
                            }
                            #endregion
                        }
                        #endregion

                        #region Call Vars
                        // The three kinds are written separately; a false result only adds an
                        // error naming the file, and the kinds after it are still written.
                        if (importItems.Any())
                        {
                            if (!_dbItems.AddOrUpdateImportModel(importItems.ToArray()))
                            {
                                errors.Add(DateTime.Now.ToString("G") + " - " + fileName + " - Error insert.");
                            }
                        }
                        if (importBarcodes.Any())
                        {
                            if (!_dbItems.AddOrUpdateImportModel(importBarcodes.ToArray()))
                            {
                                errors.Add(DateTime.Now.ToString("G") + " - " + fileName + " - Error insert.");
                            }
                        }
                        if (importPromotions.Any())
                        {
                            if (!_dbItems.AddOrUpdateImportModel(importPromotions.ToArray()))
                            {
                                errors.Add(DateTime.Now.ToString("G") + " - " + fileName + " - Error insert Promo.");
                            }
                        }
                        #endregion
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                        // Errors from this catch keep the raw line, with '$' before the message.
                        errors.Add(line_Var + "$" + e.Message + " ");
                    }

                    //* progress control
                    if (lastProgressLog != null
                        && (DateTime.Now - lastProgressLog)?.TotalMilliseconds <= tsOneMinute.TotalMilliseconds)
                    {
                        continue;
                    }
                    else
                    {
                        var percentage = Math.Round(ixLine / (double)length, 2);
                        Logger.Info($"Import of file: {fileName}{Environment.NewLine}Percentage:{percentage * 100} %");

                        // Only the first progress log also records a start event with the file
                        // name and line count.
                        if (lastProgressLog == null)
                        {
                            _iDbEvent.AddOrUpdateEvent(new EventModel()
                            {
                                HeaderKey = nameof(EventMager.StartVarItemsImportedHeader),
                                HeaderParams = new[] { fileName },
                                BodyKey = nameof(EventMager.StartVarItemsImportedBody),
                                BodyParams = new[] { fileName, length.ToString() },

                                Priority = Priority.Normal,
                                Checked = false,
                                Timestamp = DateTime.Now
                            });
                        }

                        lastProgressLog = DateTime.Now;
                    }
                }

                // Delete removed Promo from
                _dbItems.DeletePromoFromItemCode(closedItemRefs.Distinct());

                // The error file sits beside the original items path, so it stays where the items
                // file was.
                string fileNameError = fileName + ".error";
                _iDbEvent.AddOrUpdateEvent(new EventModel()
                {
                    HeaderKey = nameof(EventMager.VarItemsImportedHeader),
                    HeaderParams = new[] { fileVar.Name, errors.Count.ToString() },
                    BodyKey = errors.Count > 0 ? nameof(EventMager.VarItemsImportedBody) : nameof(EventMager.VarItemsImportedHeader),
                    BodyParams = errors.Count > 0 ? new[] { fileVar.Name, errors.Count.ToString(), fileNameError } : new[] { fileVar.Name, errors.Count.ToString() },

                    Priority = Priority.High,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                // The timestamp only goes to the minute; if a file of the same name is already in
                // PV_OLD, Move throws, the outer catch logs it and the error file is not written.
                Directory.CreateDirectory(fileVar.DirectoryName + @"\PV_OLD");
                File.Move(fileName, fileVar.DirectoryName + @"\PV_OLD\" + fileVar.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");

                if (fileNameOffers != null)
                {
                    // The offers file is in the same folder as the items file, so the PV_OLD
                    // folder created just above holds it as well.
                    File.Move(fileNameOffers, fileOffers.DirectoryName + @"\PV_OLD\" + fileOffers.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");
                }

                if (errors.Count > 0)
                {
                    // AppendAllLines adds to an existing error file rather than replacing it.
                    File.AppendAllLines(fileNameError, errors);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Turns text into a number from 0 to 9999: the first four MD5 bytes of its UTF-8 form are
        /// read as an int, made non-negative, then reduced modulo 10000.
        /// </summary>
        private int Hash4(string s)
        {
            using (var md5 = MD5.Create())
            {
                int i = BitConverter.ToInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0);
                // Int32.MinValue is mapped to 0 because Math.Abs throws an OverflowException on
                // it.
                i = Math.Abs(i == Int32.MinValue ? 0 : i);
                return i % 10000;
            }
        }

        /// <summary>
        /// Merges one department per line into the Departments table, then records an event and
        /// archives the file.
        /// </summary>
        private void importDitronDepartments(string fileName)
        {
            try
            {
                var content = File.ReadAllLines(fileName).ToList();
                var departments = new Dictionary<int, string[]>();
                var delimiter_Vars = new string[] { "!" };
                var fileDep = new FileInfo(fileName);
                foreach (var department in content)
                {
                    var vars = department.Split(delimiter_Vars, StringSplitOptions.None);
                    // A line without a '!', such as a blank one, has no field 1 and is skipped.
                    if (vars.Length > 1)
                    {
                        // A numeric field 1 is the department id as it stands; any other text gets
                        // an id from Hash4.
                        if (int.TryParse(vars[1].Trim(), out int val))
                        {
                            // Add throws on a repeated id, whether from two equal numbers or two
                            // texts with the same hash, and the outer catch then stops the whole
                            // file before anything is saved or moved.
                            departments.Add(val, vars);
                        }
                        else
                        {
                            departments.Add(Math.Abs(Hash4(vars[1].Trim())), vars);
                        }
                    }
                }

                var errors = new List<string>();
                var closedItemRefs = new List<string>();

                foreach (var row in departments)
                {
                    try
                    {
                        if (row.Value.Any())
                        {
                            // Each department gets its own context, so one failed row does not
                            // undo the rows already merged.
                            using (var db = new DatabaseEntities(true, 600))
                            {
                                var dep = db.Departments.AsNoTracking().Where(w => w.DepartmentId == row.Key).FirstOrDefault();
                                if (dep == null)
                                {
                                    // A new department starts with both ticket flags on; an
                                    // existing one keeps its flags and only gets its name changed.
                                    dep = new Departments()
                                    {
                                        DepartmentId = row.Key,
                                        EnabledTicket = true,
                                        EnabledTicketDiscount = true,
                                    };
                                }

                                // The name is field 2; a line with only two fields throws here and
                                // is recorded as an error for that row.
                                dep.Department = row.Value[2];
                                db.Departments.SingleMerge(dep);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.Error(exc);
                        // The row is formatted as a key/value pair with '$' before the message.
                        errors.Add($"{row}${exc.Message} ");
                        continue;
                    }
                }

                // Delete removed Promo from
                _dbItems.DeletePromoFromItemCode(closedItemRefs.Distinct());

                string fileNameError = fileName + ".error";
                _iDbEvent.AddOrUpdateEvent(new EventModel()
                {
                    HeaderKey = nameof(EventMager.VarItemsImportedHeader),
                    HeaderParams = new[] { fileDep.Name, errors.Count.ToString() },
                    BodyKey = errors.Count > 0 ? nameof(EventMager.VarItemsImportedBody) : nameof(EventMager.VarItemsImportedHeader),
                    BodyParams = errors.Count > 0 ? new[] { fileDep.Name, errors.Count.ToString(), fileNameError } : new[] { fileDep.Name, errors.Count.ToString() },

                    Priority = Priority.High,
                    Checked = false,
                    Timestamp = DateTime.Now
                });

                Directory.CreateDirectory(fileDep.DirectoryName + @"\PV_OLD");
                // Archived like the items file: moved into PV_OLD with a minute-level timestamp,
                // and the error file stays at the original path.
                File.Move(fileName, fileDep.DirectoryName + @"\PV_OLD\" + fileDep.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".old");

                if (errors.Count > 0)
                {
                    File.AppendAllLines(fileNameError, errors);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
        #endregion

        #region Custom
        /// <summary>
        /// Variant import: runs only when CeDiImportItemsVarFilePath names an existing file; a
        /// folder path is not looked into.
        /// </summary>
        private void checkCustom_1()
        {
            try
            {
                if (File.Exists(_serverConfig.CeDiImportItemsVarFilePath))
                {
                    importCustom_1_ItemsVar(_serverConfig.CeDiImportItemsVarFilePath);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
        #endregion
    }
}
