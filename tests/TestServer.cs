using Common.Enum;
using Common.GlobalProperties;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;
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
                return db.Set<T>().AsNoTracking().OrderBy(r => EF.Property<long>(r, "ID")).ToArray();
            }
        }

        protected CeDiManager Start()
        {
            _manager = new CeDiManager();
            _manager.Start();
            return _manager;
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
