/*
 * Opens the SQLite database at a path shared by the whole process and exposes its tables as
 * queries, along with insert, update, delete and transaction calls. The path must be set first
 * through SetDBFilePath or CreateVerifyDatabase, otherwise construction throws. Each instance
 * holds a static write lock from construction until Dispose. Contexts on different threads
 * therefore run one at a time, while the same thread may nest them. Create contexts in using
 * blocks and dispose them on the thread that created them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SQLite;

namespace Prime.DataLayerPCL.Storage
{
    public class ReaderDataContext : IDisposable
    {
        private SQLiteConnection _SQLiteConnection;
        /// <summary>
        /// Shared by every instance and written by SetDBFilePath and CreateVerifyDatabase.
        /// </summary>
        protected static string _DBFILEPATH = null;

        public TableQuery<FeedItemsRow> FeedItems
        {
            // Each access builds a fresh deferred query over the connection held at that moment.
            get { return _SQLiteConnection.Table<FeedItemsRow>(); }
        }

        public TableQuery<FeedsRow> Feeds
        {
            get { return _SQLiteConnection.Table<FeedsRow>(); }
        }

        public TableQuery<FollowingFeedsRow> FollowingFeeds
        {
            get { return _SQLiteConnection.Table<FollowingFeedsRow>(); }
        }

        public TableQuery<FollowingFeedItemsRow> FollowingFeedItems
        {
            get { return _SQLiteConnection.Table<FollowingFeedItemsRow>(); }
        }

        public TableQuery<ConfigRow> Config
        {
            get { return _SQLiteConnection.Table<ConfigRow>(); }
        }

        public TableQuery<BookmarkMapRow> BookmarkMap
        {
            get { return _SQLiteConnection.Table<BookmarkMapRow>(); }
        }

        /// <summary>
        /// Dispose and CloseConnection act on whatever connection is held when they run.
        /// </summary>
        public SQLiteConnection DB
        {
            get { return _SQLiteConnection; }
            set { _SQLiteConnection = value; }
        }

        public ReaderDataContext()
        {
            if (_DBFILEPATH == null)
            {
                throw new Exception("DB path not specified");
            }
            // The second argument makes sqlite-net store DateTime values as ticks.
            _SQLiteConnection = new SQLiteConnection(_DBFILEPATH, true);
            // If the connection constructor throws, the lock is never entered; otherwise it is
            // held until Dispose, and a context constructed on another thread blocks here.
            _dbLock.EnterWriteLock();
        }

        public static string DBFILEPATH
        {
            get { return _DBFILEPATH; }
        }

        public static bool DeleteDatabase(string StoragePath)
        {
            // Returns true whether or not the file existed; an I/O failure inside File.Delete
            // throws instead.
            if (System.IO.File.Exists(StoragePath))
            {
                System.IO.File.Delete(StoragePath);
                return true;
            }
            else
                return true;
        }

        public static void SetDBFilePath(string DBFilePath)
        {
            _DBFILEPATH = DBFilePath;
        }

        public static bool CreateVerifyDatabase(string StoragePath, bool Force = false)
        {
            // Set before any check, so the path is recorded even on the early return.
            _DBFILEPATH = StoragePath;

            if (System.IO.File.Exists(StoragePath))
            {
                if (!Force)
                {
                    // An existing file is accepted as it is; its tables are not checked.
                    return true;
                }
                else
                {
                    //delete the file if it already exists
                    if (Force && System.IO.File.Exists(StoragePath))
                    {
                        System.IO.File.Delete(StoragePath);
                    }
                }
            }

            // Deleting and opening the file happen outside the try, so failures there throw rather
            // than return false.
            var db = new SQLiteConnection(StoragePath, true);
            //create the database (i.e. the file) and the table(s)
            try
            {
                // Table names come from the row class names, so FeedItemsRow and
                // FollowingFeedItemsRow get separate tables with the same columns.
                db.CreateTable<ConfigRow>();
                db.CreateTable<FeedsRow>();
                db.CreateTable<FeedItemsRow>();
                db.CreateTable<FollowingFeedsRow>();
                db.CreateTable<FollowingFeedItemsRow>();
                db.CreateTable<BookmarkMapRow>();
                return true;
            }
            catch (Exception)
            {
                // A failure creating any table gives false, and tables created before it stay in
                // the file.
                return false;
            }
            finally
            {
                // Runs on both paths to close this setup connection; instances open their own
                // connections.
                db.Close();
            }

        }

        public static bool DatabaseExists(string StoragePath)
        {
            if (System.IO.File.Exists(StoragePath))
                return true;
            else
                return false;
        }

        public void BeginTransaction()
        {
            _SQLiteConnection.BeginTransaction();
        }

        public void Rollback()
        {
            _SQLiteConnection.Rollback();
        }

        public void Commit()
        {
            _SQLiteConnection.Commit();
        }

        /// <summary>
        /// For rows with an AutoIncrement key, such as FeedItemsRow, sqlite-net writes the new key
        /// back into the object.
        /// </summary>
        public int Insert<T>(T RowToInsert)
        {
            return _SQLiteConnection.Insert(RowToInsert);
        }

        public int Update<T>(T RowToUpdate)
        {
            return _SQLiteConnection.Update(RowToUpdate);
        }

        public int UpdateAll<T>(IEnumerable<T> RowsToUpdate)
        {
            return _SQLiteConnection.UpdateAll(RowsToUpdate);
        }

        public int InsertAll<T>(IEnumerable<T> RowsToInsert)
        {
            return _SQLiteConnection.InsertAll(RowsToInsert);
        }

        public int DeleteItems<T>(IEnumerable<T> RowsToDelete)
        {
            int deletecount = 0;
            // Deletes by primary key one row at a time and sums the affected counts; without a
            // surrounding BeginTransaction each delete commits on its own.
            foreach (var row in RowsToDelete)
            {
                deletecount += _SQLiteConnection.Delete(row);
            }

            return deletecount;
        }

        public void Dispose()
        {
            CloseConnection();
            // Must run on the thread that constructed this context, because a ReaderWriterLockSlim
            // write lock can be released only by the thread that owns it.
            _dbLock.ExitWriteLock();
        }
        
        public void CloseConnection()
        {
            // The null check covers a null assigned through the DB setter.
            if (_SQLiteConnection != null)
            {
                _SQLiteConnection.Close();
            }
        }

        //private
        private static ReaderWriterLockSlim _dbLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
    }
}
