/*
 * Wraps one sqlite-net connection to a file in the local folder and offers generic row reads and
 * writes. Each table is created the first time its type is used, through Table<T>. Every public
 * method takes the connection's lock first, so the connection and the set of created tables are
 * used by one thread at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using FenveTro.MVVM.Services;
using MvvmCross;
using SQLite;

namespace FenveTro.MVVM.Database
{
    /// <summary>
    /// The local database (sqlite-net) in the app's personal folder. Calls come from several
    /// threads, so each one holds the lock.
    /// </summary>
    public class DatabaseService : IDatabaseService
    {
        // DownloadSupport.DeleteAllFiles keeps files ending in "sql" in the files folder.
        const string FileName = "fenvetro.sql";
        readonly SQLiteConnection db;
        /// <summary>
        /// Types whose CreateTable has already run on this connection; it is only touched under the
        /// db lock.
        /// </summary>
        readonly HashSet<Type> tables = new HashSet<Type>();

        public DatabaseService()
        {
            // Initializes SQLitePCL's native provider, which must happen before the connection
            // opens.
            SQLitePCL.Batteries_V2.Init();
            db = new SQLiteConnection(Mvx.IoCProvider.Resolve<IFileAccessService>().GetLocalFilePath(FileName));
        }

        TableQuery<T> Table<T>() where T : new()
        {
            // HashSet.Add returns true only for a type not seen yet, so CreateTable runs once per
            // type for each service instance.
            if (tables.Add(typeof(T)))
            {
                db.CreateTable<T>();
            }
            return db.Table<T>();
        }

        public int Count<T>() where T : new()
        {
            lock (db) return Table<T>().Count();
        }

        public T GetItem<T>(Expression<Func<T, bool>> predicate = null) where T : class, new()
        {
            lock (db)
            {
                if (predicate != null) return Table<T>().Where(predicate).FirstOrDefault();
                // Without a predicate, an empty table gives a fresh unsaved T instead of null;
                // with a predicate, no match gives null.
                return Table<T>().FirstOrDefault() ?? new T();
            }
        }

        public bool Exists<T>(Expression<Func<T, bool>> predicate) where T : new()
        {
            lock (db) return Table<T>().Where(predicate).Count() > 0;
        }

        public List<T> GetItems<T>(Expression<Func<T, bool>> predicate = null) where T : new()
        {
            lock (db) return (predicate == null ? Table<T>() : Table<T>().Where(predicate)).ToList();
        }

        public void InsertUpdateItem<T>(T item) where T : new()
        {
            lock (db)
            {
                // Called only to make sure the table exists before GetMapping, Delete or DeleteAll
                // use it.
                Table<T>();
                var key = db.GetMapping<T>().PK;
                // An auto-increment key of 0 marks an unsaved row, so Insert lets SQLite assign
                // the Id and sets it on the item. Any other key goes to InsertOrReplace, which
                // overwrites the row with that key.
                if (key != null && key.IsAutoInc && Convert.ToInt64(key.GetValue(item)) == 0)
                {
                    db.Insert(item);
                }
                else
                {
                    db.InsertOrReplace(item);
                }
            }
        }

        public void DeleteItem<T>(T item) where T : new()
        {
            lock (db)
            {
                Table<T>();
                db.Delete(item);
            }
        }

        public void DeleteItems<T>() where T : new()
        {
            lock (db)
            {
                Table<T>();
                db.DeleteAll<T>();
            }
        }
    }
}
