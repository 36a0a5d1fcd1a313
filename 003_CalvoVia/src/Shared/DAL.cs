/*
 * Keeps the app's local SQLite store behind one static class. A single lazily opened connection
 * serves configuration, version records, scan and photo caches, GPS points, stored things, alerts,
 * named persisted values, a debug log and an outbound queue (CommsOut). Most public methods take
 * the shared lock, call Initialise, which opens the file and creates missing tables on first use,
 * and then run their query; list results are copied out before the lock is released. The queue is
 * filled by AddToQueue and the logging helpers, and drained in Id order through GetFirstCommsOut,
 * TriedCommsOut and PopCommsOut. The logging helpers catch their own serialisation and insert
 * errors, so a failed log write does not reach the caller.
 */
using CalvoVia.IoC;
using SYREVIA.ScriptLibrary;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Autofac;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace CalvoVia.Shared
{
    /// <summary>
    /// All state is static and shared by every caller in the process. C# locks are re-entrant on
    /// the same thread, so a method that already holds locker can call other DAL methods that lock
    /// it again, such as AddToQueue, GetFirstCommsOut and AddDebugLog.
    /// </summary>
    public static class DAL
    {
        /// <summary>
        /// Set to true only by CreateTables, once every table exists; Initialise tries again on
        /// each call until it is true.
        /// </summary>
        private static bool inited = false;
        private static string dbPathAndName;
        /// <summary>
        /// Assigned as a side effect of reading DatabaseFilePathAndName, so it is only usable after
        /// Initialise has run; GetConfig and the start-up warning depend on that order.
        /// </summary>
        private static IJM5Service jm5IoCService;
        /// <summary>
        /// The one connection used by every query here. The second constructor argument is
        /// storeDateTimeAsTicks, so DateTime columns such as Queued, ReferenceDate and ExpiryUTC
        /// are saved as tick counts and compared numerically in the expiry queries.
        /// </summary>
        private static SQLiteConnection db;

        /// <summary>
        /// Guards db: the data methods wrap their work in lock(locker), and most multi-step deletes
        /// hold it across their whole loop.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Opens the connection and creates the tables. The loop makes up to two attempts, sleeping
        /// 500 ms after each failure and collecting the text of every exception in exc. Only when a
        /// later attempt succeeds is that text written as a warning, both to the platform log
        /// through jm5IoCService and to the outbound queue. If both attempts fail, inited stays
        /// false, the collected text is dropped, and the next caller starts over. Every caller
        /// invokes it inside lock(locker), so only one thread opens the database at a time.
        /// </summary>
        private static void Initialise()
        {
            if (!inited)
            {
                string exc = "";
                int tries = 2;
                while (!inited && tries > 0)
                {
                    try
                    {
                        // Reading this property also resolves the service and plays the start
                        // sound, so a retry plays it again.
                        dbPathAndName = DatabaseFilePathAndName;
                        db = new SQLiteConnection(dbPathAndName, true);
                        // CreateTables sets inited, which ends the loop; an exception here leaves
                        // inited false, so the loop tries again.
                        CreateTables(false, false);
                    }
                    catch (Exception e)
                    {
                        // Two attempts in total: tries goes 2, then 1, then 0, and the loop ends
                        // at 0 even if inited is still false.
                        tries -= 1;
                        // Blank lines separate the messages from each attempt.
                        if (!String.IsNullOrEmpty(exc))
                        {
                            exc += "\r\n\r\n";
                        };
                        exc += "DAL.Initialise(): " + e.ToString();
                        Thread.Sleep(500);
                    }
                }
                // exc is non-empty only if the first attempt threw, so this block runs when the
                // retry succeeded.
                if (inited && !String.IsNullOrEmpty(exc))
                {
                    try
                    {
                        jm5IoCService.LogW("SYREVIA", exc);
                        DateTime dtlocal = DateTime.Now;
                        // dt is a UTC tick count here, while LogToQueue and LogException serialise
                        // dt as a DateTime value.
                        string data = JsonConvert.SerializeObject(new
                        {
                            dtlocal,                       // 10th Nov 2020 10:28:55.433839
                            dt = DateTime.Now.ToUniversalTime().Ticks,    // 3660373176188470130
                            kind_ = "WARNING",
                            title_ = "DAL.Initialise()",
                            text_ = exc
                        });
                        // AddToQueue locks and calls Initialise again; the lock is re-entrant and
                        // inited is already true, so it just inserts.
                        AddToQueue("log", data);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Drops and recreates the schema when forceDeleteFirst is true; otherwise it only makes
        /// sure each table exists. Each DropTable has its own try, so a failure on one table does
        /// not stop the rest, and the messages are gathered and stored afterwards. CommsOut is
        /// dropped only when both flags are true, so pending outbound messages survive an ordinary
        /// rebuild. It takes no lock and expects db to be open already.
        /// </summary>
        public static void CreateTables(bool forceDeleteFirst = false, bool forceDeleteCommsOutTable = false)
        {
            string exc = "";
            if (forceDeleteFirst)
            {
                try { db.DropTable<JM5Config>(); } catch (Exception e) { exc += "[JM5Config] - " + e.ToString() + "\r\n"; };
                try { db.DropTable<JMVersion>(); } catch (Exception e) { exc += "[JMVersion] - " + e.ToString() + "\r\n"; };
                try { db.DropTable<ScanCache>(); } catch (Exception e) { exc += "[ScanCache] - " + e.ToString() + "\r\n"; };
                try { db.DropTable<PhotoCache>(); } catch (Exception e) { exc += "[PhotoCache] - " + e.ToString() + "\r\n"; };
                try { db.DropTable<GpsData>(); } catch (Exception e) { exc += "[GpsData] - " + e.ToString() + "\r\n"; };
                try { db.DropTable<DBThing>(); } catch (Exception e) { exc += "[DBThing] - " + e.ToString() + "\r\n"; };
                try { db.DropTable<JMAlert>(); } catch (Exception e) { exc += "[JMAlert] - " + e.ToString() + "\r\n"; };
                try { db.DropTable<Persisted>(); } catch (Exception e) { exc += "[Persisted] - " + e.ToString() + "\r\n"; };
                try { db.DropTable<DebugLog>(); } catch (Exception e) { exc += "[DebugLog] - " + e.ToString() + "\r\n"; };
                if (forceDeleteCommsOutTable)
                {
                    try { db.DropTable<CommsOut>(); } catch (Exception e) { exc += "[CommsOut] - " + e.ToString() + "\r\n"; };
                }
            }

            // CreateTable does not remove rows from a table that already exists, so without a
            // preceding drop the stored data is kept.
            db.CreateTable<JM5Config>();
            db.CreateTable<JMVersion>();
            db.CreateTable<ScanCache>();
            db.CreateTable<PhotoCache>();
            db.CreateTable<CommsOut>();
            db.CreateTable<GpsData>();
            db.CreateTable<DBThing>();
            db.CreateTable<JMAlert>();
            db.CreateTable<Persisted>();
            db.CreateTable<DebugLog>();

            // Set before the error row is written, so Initialise sees success even when some drops
            // failed.
            inited = true;

            // Drop errors go straight into CommsOut as an ERROR log row through db.Insert, with
            // the same fields AddToQueue would set except Reference.
            if (!String.IsNullOrEmpty(exc))
            {
                DateTime dtlocal = DateTime.Now;
                string data = JsonConvert.SerializeObject(new
                {
                    dtlocal,                       // 10th Nov 2020 10:28:55.433839
                    dt = DateTime.Now.ToUniversalTime().Ticks,    // 3660373176188470130
                    kind_ = "ERROR",
                    text_ = exc
                });
                CommsOut comms = new CommsOut
                {
                    type = "log",
                    Data = data,
                    Queued = DateTime.UtcNow,
                    Tries = 0
                };
                db.Insert(comms);
            }

        }

        /// <summary>
        /// Builds the database path from the platform's library folder plus a fixed file name.
        /// Every read resolves IJM5Service from the Autofac container, saves it in jm5IoCService
        /// and plays the "start" sound, so the property has side effects and runs once per
        /// Initialise attempt.
        /// </summary>
        public static string DatabaseFilePathAndName
        {
            get
            {
                string sqliteFilename = "syrevia.db3";

                jm5IoCService = ContainerConfig.Container.Resolve<IJM5Service>();
                jm5IoCService.PlaySound("start");
                return Path.Combine(jm5IoCService.LibraryPath(), sqliteFilename);
            }
        }

        /// <summary>
        /// Generic insert used by the Add helpers. Insert takes an object and maps it to a table by
        /// its runtime type. The same instance is returned, so anything the insert writes back to
        /// it is visible to the caller.
        /// </summary>
        public static T AddToDB<T>(T t)
        {
            lock (locker)
            {
                Initialise();

                db.Insert((object)t);
                return t;
            }
        }

        #region ScanCache Table

        /// <summary>
        /// Copies the rows into a list inside the lock, in ascending Id order, so callers enumerate
        /// a snapshot that no longer touches the connection.
        /// </summary>
        public static IEnumerable<PhotoCache> GetPhotosInCache()
        {
            lock (locker)
            {
                Initialise();

                List<PhotoCache> photos = new List<PhotoCache>();
                foreach (PhotoCache p in db.Table<PhotoCache>().OrderBy(p => p.Id))
                {
                    photos.Add(p);
                }

                return photos;
            }
        }

        public static PhotoCache AddPhotoToCache(string path)
        {
            // Stores only the path; locking and Initialise come from AddToDB.
            return AddToDB<PhotoCache>(new PhotoCache() { Path = path });
        }

        /// <summary>
        /// Unlike its neighbours, it does not call Initialise, so db must already have been opened
        /// by an earlier DAL call.
        /// </summary>
        public static void ClearPhotoCache()
        {
            lock (locker)
            {
                db.DeleteAll<PhotoCache>();                  // and delete all
            }
        }
        // ********************************************
        // ********************************************
        // ********************************************

        public static IEnumerable<ScanCache> GetScansInCache()
        {
            // Same snapshot pattern as GetPhotosInCache: scans are returned in ascending Id order.
            lock (locker)
            {
                Initialise();

                List <ScanCache> scans = new List<ScanCache>();
                foreach (ScanCache p in db.Table<ScanCache>().OrderBy(p => p.Id))
                {
                    scans.Add(p);
                }

                return scans;
            }
        }

        public static ScanCache AddScanToCache(string barcode, int itemStatus, DateTime time)
        {
            // The scan time is stored as given; nothing is stamped here.
            return AddToDB<ScanCache>(new ScanCache() { Barcode = barcode, ItemStatus = itemStatus, ScanTime = time });
        }

        /// <summary>
        /// Deletes only the first row with this exact barcode, so if the same barcode was cached
        /// twice the other copies remain. Returns false when no row matched or nothing was deleted.
        /// </summary>
        public static bool RemoveScanFromCache(string barcode)
        {
            lock (locker)
            {
                Initialise();

                ScanCache sc = db.Table<ScanCache>().Where(c => c.Barcode == barcode).FirstOrDefault();
                if (sc != null)
                {
                    return db.Delete(sc) > 0;
                }
                else
                {
                    return false;
                }
            }
        }

        public static void ClearScanCache()
        {
            lock (locker)
            {
                Initialise();
                // Removes every cached scan in one statement.
                db.DeleteAll<ScanCache>();                  // and delete all
            }
        }

        #endregion

        #region Config Table

        /// <summary>
        /// Returns the first config row with in-memory adjustments, or null when the table is
        /// empty. The adjustments are made only on the returned object and nothing is written back
        /// here, so a caller must pass it to SaveConfig to keep them. It relies on jm5IoCService,
        /// which Initialise sets through DatabaseFilePathAndName.
        /// </summary>
        public static JM5Config GetConfig()
        {
            JM5Config config = null;

            lock (locker)
            {
                Initialise();

                config = db.Table<JM5Config>().FirstOrDefault();
                if (config != null)
                {
                    string ver2 = "";
                    // The platform's version code, as a string, is what marks an app update.
                    ver2 = Convert.ToString(jm5IoCService.GetAppVersionCode());
                    // When no version is recorded or the code has changed, VersionHash is cleared
                    // and the current code is stored on the object.
                    if (String.IsNullOrEmpty(config.LastAppVersionUsed) ||
                        config.LastAppVersionUsed != ver2)
                    {
                        // app version has changed
                        config.VersionHash = "";
                        config.LastAppVersionUsed = ver2;
                    }

                    // remove /v0/syrevia from any endpoint ...
                    string url = config.APIBaseUri;
                    if (url.EndsWith("/v0/syrevia/"))
                    {
                        url = url.Substring(0, url.Length - "v0/syrevia/".Length);

                        config.APIBaseUri = url.ToString();
                    }

                    url = config.AuthEndpoint;
                    if (url.EndsWith("auth/"))
                    {
                        url = url.Substring(0, url.Length - "auth/".Length);
                        if (!url.EndsWith("/"))
                        {
                            url += "/";
                        }
                        // auth endpoint must have a tailing / !!!!
                        //  will screw with refreshing the token

                        config.AuthEndpoint = url.ToString();
                    }

                }
            }

            return config;
        }

        /// <summary>
        /// Replaces the stored configuration, so after the try the table holds exactly this one
        /// row. The first read is a probe: its result is unused, but if the table can't be read or
        /// written, the catch drops and recreates every table except CommsOut. That also empties
        /// scans, photos, GPS data, things, alerts, versions, persisted values and the debug log.
        /// The config is then inserted into the new table, and an EXCEPTION log row is written
        /// straight into CommsOut. Exceptions raised inside the catch reach the caller. The object
        /// passed in is returned.
        /// </summary>
        public static JM5Config SaveConfig(JM5Config config_)
        {
            lock (locker)
            {
                Initialise();

                try
                {
                    db.Table<JM5Config>().FirstOrDefault();
                    db.DeleteAll<JM5Config>();

                    db.Insert((object)config_);
                }
                catch(Exception e)
                {
                    // Runs under the lock already held here, because CreateTables takes none of
                    // its own.
                    CreateTables(true, false);

                    db.DeleteAll<JM5Config>();
                    db.Insert((object)config_);


                    DateTime dtlocal = DateTime.Now;
                    string data = JsonConvert.SerializeObject(new
                    {
                        dtlocal,                       // 10th Nov 2020 10:28:55.433839
                        dt = DateTime.Now.ToUniversalTime().Ticks,    // 3660373176188470130
                        kind_ = "EXCEPTION",
                        text_ = "Possible App Update issue. Recreating tables" + "\r\n " + e.ToString()
                    });
                    CommsOut comms = new CommsOut
                    {
                        type = "log",
                        Data = data,
                        Queued = DateTime.UtcNow,
                        Tries = 0
                    };
                    db.Insert(comms);
                }

                return config_;
            }
        }

        #endregion

        #region JMVersions Table

        /// <summary>
        /// Snapshot of all version rows, sorted by Name.
        /// </summary>
        public static IEnumerable<JMVersion> GetJMVersionsInDB()
        {
            lock (locker)
            {
                Initialise();
                List<JMVersion> versions = new List<JMVersion>();
                foreach (JMVersion v in db.Table<JMVersion>().OrderBy(p => p.Name))
                {
                    versions.Add(v);
                }

                return versions;
            }
        }

        public static JMVersion AddVersionToDB(string name, string version, string data)
        {
            // Adds a new row without checking for an existing name; UpdateVersionInDB is the path
            // that removes an existing row first.
            return AddToDB<JMVersion>(new JMVersion() { Name = name, Version = version, Data = data });
        }

        /// <summary>
        /// Matches names case-insensitively by lower-casing both sides, deletes only the first
        /// match, and reports whether a row was removed.
        /// </summary>
        public static bool RemoveVersionFromDB(string name)
        {
            lock (locker)
            {
                Initialise();

                JMVersion v = db.Table<JMVersion>().Where(c => c.Name.ToLower() == name.ToLower()).FirstOrDefault();
                if (v != null)
                {
                    return db.Delete(v) > 0;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes and then adds, each under its own lock, so another thread can run between the
        /// two steps; if no row existed, this is a plain add.
        /// </summary>
        public static JMVersion UpdateVersionInDB(string name, string version, string data)
        {
            RemoveVersionFromDB(name);
            return AddVersionToDB(name, version, data);
        }

        /// <summary>
        /// Case-insensitive lookup that returns the first match, or null.
        /// </summary>
        public static JMVersion GetVersionFromDB(string name)
        {
            lock (locker)
            {
                Initialise();

                JMVersion v = db.Table<JMVersion>().Where(c => c.Name.ToLower() == name.ToLower()).FirstOrDefault();
                if (v != null)
                {
                    return v;
                }
                else
                {
                    return null;
                }
            }
        }

        public static void ClearJMVersions()
        {
            lock (locker)
            {
                Initialise();
                // Removes every version row in one statement.
                db.DeleteAll<JMVersion>();                  // and delete all
            }
        }

        /// <summary>
        /// Joins all versions as name=version pairs in Name order: rows A/1.2 and B/3 give
        /// "A=1.2,B=3", and an empty table gives "". It takes the lock only through
        /// GetJMVersionsInDB.
        /// </summary>
        public static string GetVersionStringFromDB()
        {
            string result = "";
            foreach (JMVersion v in DAL.GetJMVersionsInDB())
            {
                if (!String.IsNullOrEmpty(result))
                {
                    result += ",";
                }
                result += String.Format("{0}={1}", v.Name, v.Version);
            }
            return result;
        }

        #endregion

        #region Persisted Table

        /// <summary>
        /// Snapshot of every persisted row, sorted by Name.
        /// </summary>
        public static IEnumerable<Persisted> GetPersistedInDB()
        {
            lock (locker)
            {
                Initialise();
                List<Persisted> persisteds = new List<Persisted>();
                foreach (Persisted v in db.Table<Persisted>().OrderBy(p => p.Name))
                {
                    persisteds.Add(v);
                }

                return persisteds;
            }
        }

        /// <summary>
        /// Returns the first row whose name matches case-insensitively, or null; this is the same
        /// lookup as GetPersistedFromDB.
        /// </summary>
        public static Persisted GetPersistedInDB(string name)
        {
            lock (locker)
            {
                Initialise();

                return db.Table<Persisted>().Where(c => c.Name.ToLower() == name.ToLower()).FirstOrDefault();
            }
        }

        public static bool AddPersistedToDB(string name, string data)
        {
            // Returns true whenever the insert does not throw, because AddToDB hands back the
            // object it was given.
            return AddToDB<Persisted>(new Persisted() { Name = name, Data = data }) != null;
        }

        /// <summary>
        /// Case-insensitive and first match only; returns true if a row was deleted.
        /// </summary>
        public static bool RemovePersistedFromDB(string name)
        {
            lock (locker)
            {
                Initialise();

                Persisted v = db.Table<Persisted>().Where(c => c.Name.ToLower() == name.ToLower()).FirstOrDefault();
                if (v != null)
                {
                    return db.Delete(v) > 0;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Replaces by remove-then-add under two separate locks; the returned bool comes from the
        /// add step only.
        /// </summary>
        public static bool UpdatePersistedInDB(string name, string data)
        {
            RemovePersistedFromDB(name);
            return AddPersistedToDB(name, data);
        }

        public static Persisted GetPersistedFromDB(string name)
        {
            lock (locker)
            {
                Initialise();

                // Case-insensitive lookup that returns the first match, or null.
                Persisted v = db.Table<Persisted>().Where(c => c.Name.ToLower() == name.ToLower()).FirstOrDefault();
                if (v != null)
                {
                    return v;
                }
                else
                {
                    return null;
                }
            }
        }

        public static void ClearPersisted()
        {
            lock (locker)
            {
                Initialise();
                // Removes every persisted row in one statement.
                db.DeleteAll<Persisted>();                  // and delete all
            }
        }


        #endregion

        #region CommOut Table

        /// <summary>
        /// Appends one message to the outbound queue with Tries at 0 and a UTC Queued time;
        /// reference_ goes into the row's Reference column. The created row is returned.
        /// </summary>
        public static CommsOut AddToQueue(string type_, string jsondata, string reference_ = "")
        {
            lock (locker)
            {
                Initialise();

                CommsOut comms = new CommsOut()
                {
                    type = type_,
                    Data = jsondata,
                    Queued = DateTime.UtcNow,
                    Reference = reference_,
                    Tries = 0
                };
                db.Insert(comms);

                return comms;
            }
        }

        /// <summary>
        /// Queues jsondata whole when maxMessageLength is 0 or the text fits; otherwise it splits
        /// the text into chunks of at most maxMessageLength characters. Each chunk is wrapped in
        /// its own JSON with a shared reference, its 1-based sequence, total_parts and the original
        /// type, and queued with type "part". All parts are inserted under one lock, so no other
        /// DAL insert lands between them. This overload returns nothing.
        /// </summary>
        public static void AddToQueue(string type_, string jsondata, int maxMessageLength)
        {
            if (maxMessageLength == 0 || jsondata.Length <= maxMessageLength)
            {
                AddToQueue(type_, jsondata);
            }
            else
            {
                 // Format "N" gives 32 hex digits with no hyphens. Every part of this message
                 // carries the same value inside its JSON; the row's own Reference column is not
                 // set here.
                 string reference = System.Guid.NewGuid().ToString("N");
                // Decimal division avoids integer truncation before the ceiling: length 2500 with
                // a maximum of 1000 gives 2.5, so 3 parts of 1000, 1000 and 500 characters.
                int noParts = Convert.ToInt32(Math.Ceiling(Convert.ToDecimal(jsondata.Length) / Convert.ToDecimal(maxMessageLength)));

                lock (locker)
                {
                    Initialise();

                    for (int i = 1; i <= noParts; i++)
                    {
                        // pop maxMessageLength length string

                        string data1;
                        // The last chunk takes whatever remains and empties jsondata.
                        if (jsondata.Length <= maxMessageLength)
                        {
                            data1 = jsondata;
                            jsondata = "";
                        }
                        else
                        {
                            // Cuts the next chunk off the front, so the parts keep their original
                            // order.
                            data1 = jsondata.Substring(0, maxMessageLength);
                            jsondata = jsondata.Remove(0, maxMessageLength);
                        }
                        string data = JsonConvert.SerializeObject(new
                        {
                            reference,
                            sequence = i,
                            total_parts = noParts,
                            type = type_,
                            text_ = data1
                        });

                        CommsOut comms = new CommsOut()
                        {
                            type = "part",
                            Data = data,
                            Queued = DateTime.UtcNow,
                            Tries = 0
                        };
                        db.Insert(comms);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the head of the queue, the row with the lowest Id, or null when the queue is
        /// empty.
        /// </summary>
        public static CommsOut GetFirstCommsOut()
        {
            lock (locker)
            {
                Initialise();

                return db.Table<CommsOut>().OrderBy(t => t.Id).ThenBy(t => t.Queued).FirstOrDefault();
            }
        }

        /// <summary>
        /// Removes the message that a caller has just handled. It first checks the head of the
        /// queue and deletes it only if its Id equals id_, so a different message is not removed in
        /// its place. If the head is missing or different, the mismatch is logged, and a direct
        /// lookup by id_ deletes the row wherever it sits. Returns the deleted row, or null after
        /// logging when no row has id_.
        /// </summary>
        public static CommsOut PopCommsOut(int id_)
        {
            string failure = "";

            lock (locker)
            {
                Initialise();

                CommsOut c = GetFirstCommsOut();
                if (c != null && c.Id != id_)
                {
                    failure = String.Format("Would have deleted id [{0}] instead of [{1}]", c.Id, id_);
                }
                else if (c != null)
                {
                    db.Delete(c);
                    return c;
                };
            }
            // Logging runs after this method's lock is released. With LogTo.Both it also adds a
            // new "log" row to the end of this same queue and a debug row.
            if (String.IsNullOrEmpty(failure))
            {
                LogError("PopCommsOut()", String.Format("nothing found to delete. id [{0}]", id_), LogTo.Both);
            }
            else
            {
                LogError("PopCommsOut()", failure, LogTo.Both);
            }

            failure = "";
            lock (locker)
            {
                Initialise();

                // Fallback that fetches by Id regardless of queue position.
                CommsOut c = db.Table<CommsOut>().Where(t => t.Id == id_).FirstOrDefault();
                if (c != null && c.Id == id_)
                {
                    db.Delete(c);
                    return c;
                }
                else if (c != null)
                {
                    failure = String.Format("[ById] Would have deleted id [{0}] instead of [{1}]", c.Id, id_);
                }
                else
                {
                    failure = String.Format("[ById] nothing found to delete. [{0}]", id_);
                }
            }
            if (String.IsNullOrEmpty(failure))
            {
                LogError("PopCommsOut()", String.Format("unknown error. id [{0}]", id_), LogTo.Both);
            }
            else
            {
                LogError("PopCommsOut()", failure, LogTo.Both);
            }

            return null;
        }

        /// <summary>
        /// Counts one more delivery attempt on the row and writes it back. It does not call
        /// Initialise, so db must already be open, as it is for any row read through this class.
        /// </summary>
        internal static void TriedCommsOut(Shared.CommsOut commsOut)
        {
            lock (locker)
            {
                commsOut.Tries += 1;
                db.Update(commsOut);
            }
        }

        /// <summary>
        /// Number of messages still waiting, including parts and log rows.
        /// </summary>
        public static int CountComms()
        {
            lock (locker)
            {
                Initialise();

                return db.Table<CommsOut>().Count();
            }
        }

        /// <summary>
        /// Has no body; calling it changes no rows.
        /// </summary>
        internal static void ResetFailedComms()
        {
            // no loger needed -references will be resent the whole batch of references - 
            // not just a bunch of individual ones
            // There is no reason to change Tries, nor Reference date - as they will be removed locally
        }

        /// <summary>
        /// Deletes every queued message older than expirationDays and returns how many were
        /// removed. The cutoff is UtcNow minus that many days, matching the UTC Queued stamps. For
        /// example, 7 removes anything queued more than a week ago, and 0 removes everything queued
        /// before now. Rows are fetched and deleted one at a time, with the lock held for the whole
        /// loop.
        /// </summary>
        public static int ExpireCommsOutbyQueuedUTCDate(int expirationDays)
        {
            int cnt = 0;
            DateTime dtm = DateTime.UtcNow;
            dtm = dtm.AddDays(0 - expirationDays);

            bool anything = true;
            CommsOut out1;
            lock (locker)
            {
                Initialise();
                while (anything)
                {
                    anything = false;
                    // Queries again after each delete; the loop ends when no row is older than the
                    // cutoff.
                    out1 = db.Table<CommsOut>().Where(c => c.Queued < dtm).FirstOrDefault();
                    if (out1 != null)
                    {
                        db.Delete(out1);
                        anything = true;
                        cnt += 1;
                    }
                }
            }
            return cnt;
        }


        #endregion

        #region GpsData Table
        /// <summary>
        /// Number of GPS rows stored.
        /// </summary>
        public static int CountGpsData()
        {
            lock (locker)
            {
                Initialise();

                return db.Table<GpsData>().Count();
            }
        }

        /// <summary>
        /// Oldest GPS row by Id, or null.
        /// </summary>
        public static GpsData GetFirstGpsData()
        {
            lock (locker)
            {
                Initialise();

                return db.Table<GpsData>().OrderBy(t => t.Id).FirstOrDefault();
            }
        }

        /// <summary>
        /// Deletes the GPS row with this Id, wherever it is, and returns it. When none exists, an
        /// error is logged to both the queue and the debug log, and null is returned.
        /// </summary>
        public static GpsData PopGpsData(int id_)
        {
            string failure = "";

            lock (locker)
            {
                Initialise();

                GpsData gpsDatum = db.Table<GpsData>().Where(t => t.Id == id_).FirstOrDefault();
                if (gpsDatum != null && gpsDatum.Id == id_)
                {
                    db.Delete(gpsDatum);
                    return gpsDatum;
                }
                else if (gpsDatum != null)
                {
                    failure = String.Format("[ById] Would have deleted GPS id [{0}] instead of [{1}]", gpsDatum.Id, id_);
                }
                else
                {
                    failure = String.Format("[ById] nothing found to delete. GPS [{0}]", id_);
                }
            }
            if (String.IsNullOrEmpty(failure))
            {
                LogError("PopGpsData()", String.Format("unknown error. id [{0}]", id_), LogTo.Both);
            }
            else
            {
                LogError("PopGpsData()", failure, LogTo.Both);
            }

            return null;
        }

        /// <summary>
        /// Same as TriedCommsOut for GPS rows: one more attempt is saved, with no Initialise call.
        /// </summary>
        internal static void TriedGpsData(GpsData gpsDatum)
        {
            lock (locker)
            {
                gpsDatum.Tries += 1;
                db.Update(gpsDatum);
            }
        }


        /// <summary>
        /// Raw SQL on the GpsData table: rows whose Tries is 10 or more are set to 9. For example,
        /// 12 becomes 9 while 9 stays 9, so no row is left at or above 10. There is no Initialise
        /// call, so db must already be open.
        /// </summary>
        internal static void ResetFailedGPS()
        {
            lock (locker)
            {
                db.Execute("UPDATE GpsData SET Tries = 9 where Tries >= 10");
            }
        }
        #endregion

        #region DBThing Table

        /// <summary>
        /// All stored things, in Id order.
        /// </summary>
        public static IEnumerable<DBThing> GetThingsInDB()
        {
            lock (locker)
            {
                Initialise();
                List<DBThing> things = new List<DBThing>();
                foreach (DBThing t in db.Table<DBThing>().OrderBy(t => t.Id))
                {
                    things.Add(t);
                }

                return things;
            }
        }

        /// <summary>
        /// Things of one exact JMType, in Id order.
        /// </summary>
        public static IEnumerable<DBThing> GetThingsInDB(string jmType)
        {
            lock (locker)
            {
                Initialise();
                List<DBThing> things = new List<DBThing>();
                foreach (DBThing t in db.Table<DBThing>().Where(c => c.JMType == jmType).OrderBy(t => t.Id))
                {
                    things.Add(t);
                }

                return things;
            }
        }

        /// <summary>
        /// Filters things by up to four optional lists: types to include, types to exclude,
        /// statuses to include and statuses to exclude. Null or empty lists are ignored. Each list
        /// given adds its own bit to sum, so the switch can pick a fixed Where clause for each
        /// combination; for example, jmTypes and notJMStatuses together make 1 + 8 = 9.
        /// </summary>
        public static IEnumerable<DBThing> GetThingsInDB(string[] jmTypes, string[] notJMTypes, string[] jmStatuses, string[] notJMStatuses)
        {
            byte sum = 0;
            if (jmTypes != null && jmTypes.Length > 0) { sum += 1; };
            if (notJMTypes != null && notJMTypes.Length > 0) { sum += 2; };
            if (jmStatuses != null && jmStatuses.Length > 0) { sum += 4; };
            if (notJMStatuses != null && notJMStatuses.Length > 0) { sum += 8; };

            // sum = 0:    no parameters at all
            // sum = 1:    jmTypes not nothing, others nothing
            // sum = 2:    notJmTypes not nothing, others nothing
            // sum = 3:    jmTypes and notJMTypes not nothing, others nothing

            // sum = 4:    jmStatuses not nothing, others nothing
            // sum = 5:    jmTypes and jmStatuses not nothing, others nothing
            // sum = 6:    notJmTypes and jmStatuses not nothing, others nothing
            // sum = 7:    jmTypes, notJmTypes and jmStatuses not nothing, others nothing

            // sum = 8:    notJMStatuses not nothing, others nothing
            // sum = 9:    jmTypes and notJMStatuses not nothing, others nothing
            // sum = 10:   notJMTypes and notJMStatuses not nothing, others nothing
            // sum = 11:   jmTypes, notJMTypes and notJMStatuses not nothing, others nothing

            // sum = 12:   jmStatuses and notJMStatuses not nothing, others nothing
            // sum = 13:   jmTypes, jmStatuses and notJMStatuses not nothing, others nothing
            // sum = 14:   notJMTypes, jmStatuses and notJMStatuses not nothing, others nothing
            // sum = 15:   nothing not nothing (all of them)

            lock (locker)
            {
                Initialise();
                List<DBThing> things = new List<DBThing>();

                // Cases 0 and 11 have no OrderBy, so their rows come back in table order; every
                // other branch sorts by Id.
                switch (sum)
                {
                    case 0:
                        foreach (DBThing t in db.Table<DBThing>())
                        {
                            things.Add(t);
                        }
                        break;
                    case 1:            // jmTypes
                        foreach (DBThing t in db.Table<DBThing>().Where(c => jmTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 2:           // notJmTypes
                        foreach (DBThing t in db.Table<DBThing>().Where(c => !notJMTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 3:           // jmTypes & notJmTypes
                        foreach (DBThing t in db.Table<DBThing>().Where(c => jmTypes.Contains(c.JMType) && !notJMTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 4:           // jmStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => jmStatuses.Contains(c.JMStatus)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 5:           // jmTypes & jmStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => jmTypes.Contains(c.JMType) && jmStatuses.Contains(c.JMStatus)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 6:           // notJmTypes & jmStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => jmStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 7:           // jmTypes & notJmTypes & jmStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => jmStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType) && jmTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 8:            // notJMStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 9:            // jmTypes, notJMStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 10:            // notJmTypes, notJMStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 11:            // jmTypes, notJmTypes, notJMStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType) && jmTypes.Contains(c.JMType)))
                        {
                            things.Add(t);
                        }
                        break;
                    case 12:            // jmStatuses, notJMStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmStatuses.Contains(c.JMStatus)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 13:            // jmTypes, jmStatuses, notJMStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmStatuses.Contains(c.JMStatus) && jmTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 14:             // notJmTypes, jmStatuses, notJMStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    case 15:            // jmTypes, notJmTypes, jmStatuses, notJMStatuses
                        foreach (DBThing t in db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType) && jmTypes.Contains(c.JMType)).OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                    // sum can't exceed 15, so this branch is only a fallback that returns
                    // everything in Id order.
                    default:
                        foreach (DBThing t in db.Table<DBThing>().OrderBy(t => t.Id))
                        {
                            things.Add(t);
                        }
                        break;
                }
                return things;
            }
        }

        /// <summary>
        /// Matches things on any mix of four values, where an empty or null value means "any"; at
        /// least one must be given, or an exception is thrown. All rows are loaded and filtered in
        /// memory. JMType and JMStatus must match exactly, while Reference1 and Reference2 ignore
        /// case. For example, ("job", "", "abc", "") returns job things whose Reference1 is "ABC"
        /// in any case, whatever their status or Reference2. Rows come back in table order.
        /// </summary>
        public static IEnumerable<DBThing> GetThingsInDB(string jmType, string jmStatus, string reference1, string reference2)
        {
            lock (locker)
            {
                Initialise();
                List<DBThing> things = new List<DBThing>();

                if (String.IsNullOrEmpty(jmType) &&
                    String.IsNullOrEmpty(jmStatus) &&
                    String.IsNullOrEmpty(reference1) &&
                    String.IsNullOrEmpty(reference2))
                {
                    // Thrown inside the lock; the lock statement releases locker as the exception
                    // leaves.
                    throw new Exception("All comparison values were blank");
                }

                foreach (DBThing t in db.Table<DBThing>())
                {
                    if ((String.IsNullOrEmpty(jmType) || t.JMType == jmType))
                    {
                        if ((String.IsNullOrEmpty(jmStatus) || t.JMStatus == jmStatus))
                        {
                            if ((String.IsNullOrEmpty(reference1) || String.Compare(t.Reference1, reference1, true) == 0))
                            {
                                if ((String.IsNullOrEmpty(reference2) || String.Compare(t.Reference2, reference2, true) == 0))
                                {
                                    things.Add(t);
                                }
                            }
                        }
                    }
                }
                return things;
            }
        }

        /// <summary>
        /// Stores a thing from raw fields; a null referenceDate becomes the local current time.
        /// </summary>
        public static DBThing AddDBThingToDB(string jmType, string jmStatus, string entityID, DateTime? referenceDate,
                                                string reference1, string reference2, string data, string localData)
        {
            referenceDate = referenceDate != null ? referenceDate : DateTime.Now;

            // The date is formatted as day, three-letter month, four-digit year and time to
            // milliseconds, under the key "referencedate".
            TCoreRoutines.SetOrCreateStringProperty(data, "referencedate", referenceDate.Value.ToString("dd-MMM-yyyy HH:mm:ss.fff"));

            return AddToDB<DBThing>(new DBThing() { JMType = jmType, JMStatus = jmStatus, EntityID = entityID,
                                                    Data = data,
                                                    LocalData = localData,
                                                    ReferenceDate = referenceDate != null ? referenceDate.Value : DateTime.Now,
                                                    Reference1 = reference1,
                                                    Reference2 = reference2 });
        }

        /// <summary>
        /// Converts a Thing into a row: Data is always serialised to JSON, and LocalData only when
        /// it is present; otherwise LocalData is stored as an empty string.
        /// </summary>
        public static DBThing AddThingToDB(Thing thing)
        {
            return AddToDB<DBThing>(new DBThing()
            {
                JMType = thing.JMType,
                JMStatus = thing.JMStatus,
                EntityID = thing.EntityId,
                ReferenceDate = thing.ReferenceDate,
                Reference1 = thing.Reference1,
                Reference2 = thing.Reference2,
                Data = JsonConvert.SerializeObject(thing.Data),
                LocalData = thing.LocalData != null ? JsonConvert.SerializeObject(thing.LocalData) : ""
            });
        }

        /// <summary>
        /// Deletes the row for entityID, then inserts updatedThing under its own EntityId. If the
        /// two ids differ, the old row is gone and the new one is stored under the new id. The two
        /// steps lock separately.
        /// </summary>
        public static DBThing UpdateThingInDB(string entityID, Thing updatedThing)
        {
            DAL.RemoveDBThingFromDB(entityID);
            return AddThingToDB(updatedThing);
        }

        /// <summary>
        /// First thing with this exact EntityID, or null.
        /// </summary>
        public static DBThing GetDBThingFromDB(string entityID)
        {
            lock (locker)
            {
                Initialise();

                DBThing t = db.Table<DBThing>().Where(c => c.EntityID == entityID).FirstOrDefault();
                if (t != null)
                {
                    return t;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Deletes only the first row with this EntityID and returns true if a row was removed.
        /// </summary>
        public static bool RemoveDBThingFromDB(string entityID)
        {
            lock (locker)
            {
                Initialise();

                DBThing t = db.Table<DBThing>().Where(c => c.EntityID == entityID).FirstOrDefault();
                if (t != null)
                {
                    return db.Delete(t) > 0;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes things whose ReferenceDate is older than expirationDays, measured from local
        /// now, the same clock AddDBThingToDB uses for a missing date. One row is removed per
        /// query, with the lock held throughout, and the count removed is returned.
        /// </summary>
        public static int ExpireDBThings(int expirationDays)
        {
            int cnt = 0;
            DateTime dtm = DateTime.Now;
            dtm = dtm.AddDays(0 - expirationDays);

            bool anything = true;
            DBThing thing;
            lock(locker)
            {
                Initialise();

                while (anything)
                {
                    anything = false;
                    thing = db.Table<DBThing>().Where(c => c.ReferenceDate < dtm).FirstOrDefault();
                    if (thing != null)
                    {
                        db.Delete(thing);
                        anything = true;
                        cnt += 1;
                    }
                }
            }
            return cnt;
        }

        public static int CountDBThings()
        {
            lock (locker)
            {
                Initialise();

                return db.Table<DBThing>().Count();
            }
        }

        /// <summary>
        /// Count of things with exactly this JMType.
        /// </summary>
        public static int CountDBThings(string jmType)
        {
            lock (locker)
            {
                Initialise();

                return db.Table<DBThing>().Where(c => c.JMType == jmType).Count();
            }
        }
        /// <summary>
        /// Count for one exact type and status pair.
        /// </summary>
        public static int CountDBThingsOfStatus(string jmType, string jmStatus)
        {
            lock (locker)
            {
                Initialise();

                return db.Table<DBThing>().Where(c => c.JMType == jmType && c.JMStatus == jmStatus).Count();
            }
        }

        /// <summary>
        /// Counts with the same bit-mask filters as the array overload of GetThingsInDB, so for the
        /// same arguments and data the count equals the length of that list.
        /// </summary>
        public static int CountDBThings(string[] jmTypes, string[] notJMTypes, string[] jmStatuses, string[] notJMStatuses)
        {
            byte sum = 0;
            if (jmTypes != null && jmTypes.Length > 0) { sum += 1; };
            if (notJMTypes != null && notJMTypes.Length > 0) { sum += 2; };
            if (jmStatuses != null && jmStatuses.Length > 0) { sum += 4; };
            if (notJMStatuses != null && notJMStatuses.Length > 0) { sum += 8; };

            // sum = 0:    no parameters at all
            // sum = 1:    jmTypes not nothing, others nothing
            // sum = 2:    notJmTypes not nothing, others nothing
            // sum = 3:    jmTypes and notJMTypes not nothing, others nothing

            // sum = 4:    jmStatuses not nothing, others nothing
            // sum = 5:    jmTypes and jmStatuses not nothing, others nothing
            // sum = 6:    notJmTypes and jmStatuses not nothing, others nothing
            // sum = 7:    jmTypes, notJmTypes and jmStatuses not nothing, others nothing

            // sum = 8:    notJMStatuses not nothing, others nothing
            // sum = 9:    jmTypes and notJMStatuses not nothing, others nothing
            // sum = 10:   notJMTypes and notJMStatuses not nothing, others nothing
            // sum = 11:   jmTypes, notJMTypes and notJMStatuses not nothing, others nothing

            // sum = 12:   jmStatuses and notJMStatuses not nothing, others nothing
            // sum = 13:   jmTypes, jmStatuses and notJMStatuses not nothing, others nothing
            // sum = 14:   notJMTypes, jmStatuses and notJMStatuses not nothing, others nothing
            // sum = 15:   nothing not nothing (all of them)

            lock (locker)
            {
                Initialise();

                switch (sum)
                {
                    case 0:
                        return db.Table<DBThing>().Count();
                    case 1:            // jmTypes
                        return db.Table<DBThing>().Where(c => jmTypes.Contains(c.JMType)).Count();
                    case 2:           // notJmTypes
                        return db.Table<DBThing>().Where(c => !notJMTypes.Contains(c.JMType)).Count();
                    case 3:           // jmTypes & notJmTypes
                        return db.Table<DBThing>().Where(c => jmTypes.Contains(c.JMType) && !notJMTypes.Contains(c.JMType)).Count();
                    case 4:           // jmStatuses
                        return db.Table<DBThing>().Where(c => jmStatuses.Contains(c.JMStatus)).Count();
                    case 5:           // jmTypes & jmStatuses
                        return db.Table<DBThing>().Where(c => jmTypes.Contains(c.JMType) && jmStatuses.Contains(c.JMStatus)).Count();
                    case 6:           // notJmTypes & jmStatuses
                        return db.Table<DBThing>().Where(c => jmStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType)).Count();
                    case 7:           // jmTypes & notJmTypes & jmStatuses
                        return db.Table<DBThing>().Where(c => jmStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType) && jmTypes.Contains(c.JMType)).Count();
                    case 8:            // notJMStatuses
                        return db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus)).Count();
                    case 9:            // jmTypes, notJMStatuses
                        return db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmTypes.Contains(c.JMType)).Count();
                    case 10:            // notJmTypes, notJMStatuses
                        return db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType)).Count();
                    case 11:            // jmTypes, notJmTypes, notJMStatuses
                        return db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType) && jmTypes.Contains(c.JMType)).Count();
                    case 12:            // jmStatuses, notJMStatuses
                        return db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmStatuses.Contains(c.JMStatus)).Count();
                    case 13:            // jmTypes, jmStatuses, notJMStatuses
                        return db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmStatuses.Contains(c.JMStatus) && jmTypes.Contains(c.JMType)).Count();
                    case 14:             // notJmTypes, jmStatuses, notJMStatuses
                        return db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType)).Count();
                    case 15:            // jmTypes, notJmTypes, jmStatuses, notJMStatuses
                        return db.Table<DBThing>().Where(c => !notJMStatuses.Contains(c.JMStatus) && jmStatuses.Contains(c.JMStatus) && !notJMTypes.Contains(c.JMType) && jmTypes.Contains(c.JMType)).Count();
                    // sum can't exceed 15, so this is only a fallback that counts every row.
                    default:
                        return db.Table<DBThing>().Count();
                }
            }
        }

        public static void ClearDBThings()
        {
            lock (locker)
            {
                Initialise();
                // Empties the table in one statement.
                db.DeleteAll<DBThing>();
            }
        }

        /// <summary>
        /// Deletes things of one JMType one row at a time. If a delete reports no row removed, the
        /// loop stops instead of fetching the same row again, so it cannot loop forever.
        /// </summary>
        public static void ClearDBThings(string jmType)
        {
            lock (locker)
            {
                Initialise();
                DBThing t;
                t = db.Table<DBThing>().Where(c => c.JMType == jmType).FirstOrDefault();
                while (t != null)
                {
                    if (db.Delete(t) > 0)
                    {
                        t = db.Table<DBThing>().Where(c => c.JMType == jmType).FirstOrDefault();
                    }
                    else
                    {
                        t = null;
                    }
                }
            }
        }

        #endregion

        #region DebugLog Table

        /// <summary>
        /// Adds a debug log row stamped with UTC now and returns it.
        /// </summary>
        public static DebugLog AddDebugLog(string jsondata)
        {
            lock (locker)
            {
                Initialise();

                DebugLog debug = new DebugLog()
                {
                    Data = jsondata,
                    Queued = DateTime.UtcNow
                };
                db.Insert(debug);

                return debug;
            }
        }

        /// <summary>
        /// Oldest debug row by Id, or null.
        /// </summary>
        public static DebugLog GetFirstDebugLog()
        {
            lock (locker)
            {
                Initialise();

                return db.Table<DebugLog>().OrderBy(dl => dl.Id).FirstOrDefault();
            }
        }

        /// <summary>
        /// Takes and removes the oldest debug row in one locked step; returns null when the table
        /// is empty.
        /// </summary>
        public static DebugLog PopDebugLog()
        {
            lock (locker)
            {
                Initialise();
                DebugLog debug = GetFirstDebugLog();
                if (debug != null)
                {
                    db.Delete(debug);
                }
                return debug;
            }
        }

        public static int CountDebugLog()
        {
            lock (locker)
            {
                Initialise();

                return db.Table<DebugLog>().Count();
            }
        }

        /// <summary>
        /// Deletes debug rows queued more than expirationDays ago, at most max_ per call, and
        /// returns the count. The lock is taken for each deletion, so other DAL calls can run
        /// between them. For example, with max_ 100 and 250 old rows, 100 are removed now and 150
        /// wait for the next call; a max_ of 0 or less deletes nothing.
        /// </summary>
        public static int ExpireDebugLogbyQueuedUTCDate(int expirationDays, int max_)
        {
            int cnt = 0;
            DateTime dtm = DateTime.UtcNow;
            dtm = dtm.AddDays(0 - expirationDays);

            bool anything = true;
            lock (locker)
            {
                Initialise();
            }
            DebugLog debugLog;
            // The loop stops after max_ deletions or once no older row remains.
            while (anything && cnt < max_)
            {
                lock (locker)
                {
                    anything = false;
                    debugLog = db.Table<DebugLog>().Where(d => d.Queued < dtm).FirstOrDefault();
                    if (debugLog != null)
                    {
                        db.Delete(debugLog);
                        anything = true;
                        cnt += 1;
                    }
                }
            }
            return cnt;
        }

        /// <summary>
        /// Moves every debug row into CommsOut as type "debug", oldest first, giving Queued the
        /// current time. Each row is inserted before it is deleted, so a failure between the two
        /// leaves it in both tables rather than in neither. The whole move runs under one lock.
        /// </summary>
        public static void MoveDebugToQueue()
{
			lock (locker)
			{
	            Initialise();

	            bool anything = true;
	            while (anything)
	            {
	                anything = false;
	                // The loop ends when the debug table is empty.
	                DebugLog debugLog = db.Table<DebugLog>().OrderBy(d => d.Id).FirstOrDefault();
	                if (debugLog != null)
	                {
	                    CommsOut c = new CommsOut()
	                    {
	                        type = "debug",
	                        Data = debugLog.Data,
	                        Queued = DateTime.UtcNow,
	                        Reference = "",
	                        Tries = 0
	                    };
	                    db.Insert(c);

	                    db.Delete(debugLog);

	                    anything = true;
	                }
	            }
			}
	}

        #endregion

        #region JMAlert Table

        /// <summary>
        /// All alerts, sorted by EntityID.
        /// </summary>
        public static IEnumerable<JMAlert> GetJMAlertsInDB()
        {
            lock (locker)
            {
                Initialise();

                List<JMAlert> alerts = new List<JMAlert>();
                foreach (JMAlert a in db.Table<JMAlert>().OrderBy(p => p.EntityID))
                {
                    alerts.Add(a);
                }

                return alerts;
            }
        }

        public static JMAlert AddJMAlertToDB(string entityID, int version, DateTime expiryUTC, string thingEntityID, string data)
        {
            // Adds an alert row without checking for an existing EntityID.
            return AddToDB<JMAlert>(new JMAlert() { EntityID = entityID, Version = version, ExpiryUTC = expiryUTC, ThingEntityID = thingEntityID, Data = data });
        }

        /// <summary>
        /// Case-insensitive and first match only; returns true if a row was removed.
        /// </summary>
        public static bool RemoveJMAlertFromDB(string entityID)
        {
            lock (locker)
            {
                Initialise();

                JMAlert a = db.Table<JMAlert>().Where(c => c.EntityID.ToLower() == entityID.ToLower()).FirstOrDefault();
                if (a != null)
                {
                    return db.Delete(a) > 0;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes every alert linked to this thing, matched case-insensitively, and returns true
        /// if at least one was removed.
        /// </summary>
        public static bool RemoveJMAlertsWithThingEntityIDFromDB(string thingEntityID)
        {
            int cnt = 0;

            bool anything = true;
            JMAlert alert;
            lock (locker)
            {
                Initialise();

                while (anything)
                {
                    anything = false;
                    alert = db.Table<JMAlert>().Where(c => c.ThingEntityID.ToLower() == thingEntityID.ToLower()).FirstOrDefault();
                    if (alert != null)
                    {
                        anything = true;
                        cnt += 1;
                        db.Delete(alert);
                    }
                }
            }

            return cnt > 0;
        }

        /// <summary>
        /// Removes and then adds under separate locks; if no alert existed, this is a plain add.
        /// </summary>
        public static JMAlert UpdateJMAlertInDB(string entityID, int version, DateTime expiryUTC, string thingEntityID, string data)
        {
            RemoveJMAlertFromDB(entityID);
            return AddJMAlertToDB(entityID, version, expiryUTC, thingEntityID, data);
        }

        /// <summary>
        /// Case-insensitive lookup that returns the first match, or null.
        /// </summary>
        public static JMAlert GetJMAlertFromDB(string entityID)
        {
            lock (locker)
            {
                Initialise();

                JMAlert a = db.Table<JMAlert>().Where(c => c.EntityID.ToLower() == entityID.ToLower()).FirstOrDefault();
                if (a != null)
                {
                    return a;
                }
                else
                {
                    return null;
                }
            }
        }

        public static void ClearJMAlerts()
        {
            lock (locker)
            {
                Initialise();
                db.DeleteAll<JMAlert>();                  // and delete all
            }
        }

        /// <summary>
        /// Deletes alerts whose ExpiryUTC is before UTC now, one per query under one lock, and
        /// returns how many were removed.
        /// </summary>
        public static int ExpireAlerts()
        {
            // UTC datetime of the alert's expiry
            int cnt = 0;
            DateTime dtUTC = DateTime.UtcNow;

            bool anything = true;
            JMAlert alert;
            lock (locker)
            {
                Initialise();
                while (anything)
                {
                    anything = false;
                    alert = db.Table<JMAlert>().Where(c => c.ExpiryUTC < dtUTC).FirstOrDefault();
                    if (alert != null)
                    {
                        db.Delete(alert);
                        anything = true;
                        cnt += 1;
                    }
                }
            }
            return cnt;
        }
        #endregion

        #region Logging

        /// <summary>
        /// Writes the exception text as JSON to the queue with type "exception" and to the debug
        /// log, and swallows any failure while logging. dt here is a UTC DateTime, not the tick
        /// count used by the start-up, state and fact entries.
        /// </summary>
        public static void LogException(string title_, Exception exc)
        {
            lock (locker)
            {
                Initialise();

                try
                {
                    DateTime dtlocal = DateTime.Now;
                    string data = JsonConvert.SerializeObject(new
                    {
                        dtlocal,                       // 10th Nov 2020 10:28:55.433839
                        dt = dtlocal.ToUniversalTime(),    // 10th Nov 2020 10:28:55.433839
                        title_,
                        text_ = exc.ToString()
                    });
                    AddToQueue("exception", data);
                    AddDebugLog(data);
                }
                catch { }
            }
        }
        /// <summary>
        /// Info entry kept in the debug log only.
        /// </summary>
        public static void DebugLogInformation(string title_, string text_)
        {
            LogInformation(title_, text_, LogTo.Debug);
        }

        /// <summary>
        /// Sends to both destinations unless told otherwise.
        /// </summary>
        public static void LogInformation(string title_, string text_, LogTo logTo_ = LogTo.Both)
        {
            LogToQueue("INFO", title_, text_, logTo_);
        }

        /// <summary>
        /// Warning kept in the debug log only.
        /// </summary>
        public static void DebugLogWarning(string title_, string text_)
        {
            LogWarning(title_, text_, LogTo.Debug);
        }
        public static void LogWarning(string title_, string text_, LogTo logTo_ = LogTo.Both)
        {
            LogToQueue("WARNING", title_, text_, logTo_);
        }

        /// <summary>
        /// Error entry kept in the debug log only.
        /// </summary>
        public static void DebuLogError(string where_, string text_)
        {
            LogError(where_, text_, LogTo.Debug);
        }
        /// <summary>
        /// Has no default target, so callers choose Queue, Debug or Both.
        /// </summary>
        public static void LogError(string where_, string text_, LogTo logTo_)
        {
            LogToQueue("ERROR", where_, text_, logTo_);
        }

        /// <summary>
        /// Shared body of the Log helpers. It builds one JSON object with local and UTC time, kind,
        /// title and text, and sends it to the queue as "log", to the debug log, or to both. The
        /// same string goes to both places, and errors are swallowed.
        /// </summary>
        private static void LogToQueue(string kind_, string title_, string text_, LogTo logTo_)
        {
            lock (locker)
            {
                Initialise();

                try
                {
                    DateTime dtlocal = DateTime.Now;
                    string data = JsonConvert.SerializeObject(new
                    {
                        dtlocal,                       // 10th Nov 2020 10:28:55.433839
                        dt = dtlocal.ToUniversalTime(),    // 10th Nov 2020 10:28:55.433839
                        kind_,
                        title_,
                        text_
                    });
                    if (logTo_ == LogTo.Queue || logTo_ == LogTo.Both)
                    {
                        AddToQueue("log", data);
                    }
                    if (logTo_ == LogTo.Debug || logTo_ == LogTo.Both)
                    {
                        AddDebugLog(data);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Queues a numeric state as type "state", with dt as UTC ticks; errors are swallowed.
        /// </summary>
        public static void LogStateToQueue(string kind_, int state_)
        {
            lock (locker)
            {
                Initialise();

                try
                {
                    DateTime dtlocal = DateTime.Now;
                    string data = JsonConvert.SerializeObject(new
                    {
                        dtlocal,
                        dt = DateTime.Now.ToUniversalTime().Ticks,
                        kind_,
                        state_
                    });
                    AddToQueue("state", data);
                }
                catch { }
            }
        }

        /// <summary>
        /// Queues a name and value pair as type "fact", with dt as UTC ticks; errors are swallowed.
        /// </summary>
        public static void LogFactToQueue(string name_, string value_)
        {
            lock (locker)
            {
                Initialise();

                try
                {
                    DateTime dtlocal = DateTime.Now;
                    string data = JsonConvert.SerializeObject(new
                    {
                        dtlocal,
                        dt = DateTime.Now.ToUniversalTime().Ticks,
                        name_,
                        value_
                    });
                    AddToQueue("fact", data);
                }
                catch { }
            }
        }

        #endregion
    }
}
