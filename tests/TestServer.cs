using Common.Enum;
using Common.GlobalProperties;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;
using NPOI.HSSF.UserModel;
using Server.SF_CeDiManager;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets an empty database and folder, and a CeDiManager started as the server
    /// starts it.
    /// </summary>
    public abstract class TestServer : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "cedi_" + Guid.NewGuid().ToString("N"));
        private CeDiManager _manager;

        protected TestServer()
        {
            Directory.CreateDirectory(Dir);
            using (var db = new DatabaseEntities(true, 180))
            {
                var tables = db.Model.GetEntityTypes().Select(t => "\"" + t.GetTableName() + "\"");
                db.Database.ExecuteSqlRaw("TRUNCATE " + string.Join(",", tables) + " RESTART IDENTITY");
            }
        }

        protected static ServerConfigModel Config(CeDiType type, bool autoImport = true) => new ServerConfigModel
        {
            CeDiType = type,
            CeDiSync = true,
            CeDiAutoImport = autoImport,
            CeDiSupplierId = 7
        };

        protected static void Store<T>(params T[] rows) where T : class
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                db.AddRange(rows);
                db.SaveChanges();
            }
        }

        protected static T[] Rows<T>() where T : class
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                var rows = db.Set<T>().AsNoTracking();
                return (db.Model.FindEntityType(typeof(T)).FindProperty("ID") == null ? rows : rows.OrderBy(r => EF.Property<long>(r, "ID"))).ToArray();
            }
        }

        protected void Start()
        {
            _manager = new CeDiManager();
            _manager.Start();
        }

        protected void Stop() => _manager.Stop();

        protected void Send(ServerConfigModel config)
        {
            _manager.HandleMsg(new MsgModels { Type = MsgType.SF_ServerConfig, SubType = MsgSubType.Model_ServerConfig, Model = config });
        }

        protected string File(string name, params string[] lines)
        {
            var path = Path.Combine(Dir, name);
            System.IO.File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// A fixed-width line: each text at its zero-based column, spaces between.
        /// </summary>
        protected static string Fixed(int length, params (int At, string Text)[] fields)
        {
            var line = new string(' ', length).ToCharArray();
            foreach (var (at, text) in fields)
            {
                text.CopyTo(0, line, at, text.Length);
            }

            return new string(line);
        }

        /// <summary>
        /// An .xls workbook whose first sheet holds the rows: strings as text cells, doubles as
        /// numeric cells.
        /// </summary>
        protected string Xls(string name, params object[][] rows)
        {
            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet();
            for (var r = 0; r < rows.Length; r++)
            {
                var row = sheet.CreateRow(r);
                for (var c = 0; c < rows[r].Length; c++)
                {
                    if (rows[r][c] is double number)
                    {
                        row.CreateCell(c).SetCellValue(number);
                    }
                    else if (rows[r][c] is string text)
                    {
                        row.CreateCell(c).SetCellValue(text);
                    }
                }
            }

            var path = Path.Combine(Dir, name);
            using (var stream = System.IO.File.Create(path))
            {
                workbook.Write(stream);
            }

            return path;
        }

        /// <summary>
        /// Waits for the passes to archive the file, and gives its archived copy. A config to
        /// send is sent again while waiting, since OnStartup may still load the stored one.
        /// </summary>
        protected string Archived(string path, string folder, ServerConfigModel send = null)
        {
            var archive = Path.Combine(Path.GetDirectoryName(path), folder);
            Wait(() =>
            {
                if (send != null)
                {
                    Send(send);
                }

                return !System.IO.File.Exists(path);
            });
            // The error file is written just after the move.
            Thread.Sleep(500);
            return Directory.GetFiles(archive, Path.GetFileName(path) + "_*.old").Single();
        }

        /// <summary>
        /// Waits for the file to be archived in the folder, and checks the event recorded under
        /// headerKey with its error count, and that the error file is there when it counts any.
        /// </summary>
        protected void Imported(string path, string folder, string headerKey, int errors)
        {
            Archived(path, folder);
            var name = Path.GetFileName(path);
            var recorded = Rows<EventModel>().Single(e => e.HeaderKey == headerKey && e.HeaderParams[0] == name);
            Assert.Equal(errors.ToString(), recorded.HeaderParams[1]);
            Assert.Equal(errors > 0, System.IO.File.Exists(path + ".error"));
        }

        protected static void Wait(Func<bool> condition)
        {
            for (var i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(200);
            }

            Assert.True(condition());
        }

        public void Dispose()
        {
            GlobalServerProperty.Instance().InMaintenance = false;
            _manager?.Stop();
            _manager?.Dispose();
        }
    }
}
