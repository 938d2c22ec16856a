/*
 * Wraps one connection to Windows' own SQLite library: the constructor opens the file and Query
 * prepares a statement, steps through its rows and hands each row to a callback. Exec runs a
 * statement without a callback, and Dispose closes the connection. Every SQLite failure becomes an
 * IOException carrying SQLite's own message.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CareDesk;

/// <summary>
/// A small wrapper over winsqlite3.dll.
/// </summary>
internal sealed class Sqlite : IDisposable
{
    const string D = "winsqlite3.dll";
    /// <summary>
    /// IntPtr.Zero whenever no connection is open.
    /// </summary>
    IntPtr db;

    [DllImport(D)] static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(D)] static extern int sqlite3_close_v2(IntPtr db);
    [DllImport(D)] static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int bytes, out IntPtr stmt, IntPtr tail);
    [DllImport(D)] static extern int sqlite3_step(IntPtr stmt);
    [DllImport(D)] static extern int sqlite3_finalize(IntPtr stmt);
    [DllImport(D)] static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);
    [DllImport(D)] static extern long sqlite3_column_int64(IntPtr stmt, int col);
    [DllImport(D)] static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport(D)] static extern int sqlite3_busy_timeout(IntPtr db, int ms);

    /// <summary>
    /// The native calls read C strings, so text is sent as UTF-8 with a closing NUL.
    /// </summary>
    static byte[] NulTerminated(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");
    string Msg() => db != IntPtr.Zero ? Marshal.PtrToStringUTF8(sqlite3_errmsg(db)) ?? "" : "the file could not be opened";

    public Sqlite(string file, bool write, bool create = false)
    {
        // SQLite's open flags: 1 is read-only, 2 read-write, and 6 read-write plus create; create
        // is ignored without write.
        int ok = sqlite3_open_v2(NulTerminated(file), out db, write ? (create ? 6 : 2) : 1, IntPtr.Zero);
        // The message is read before Dispose, which clears db, and a failed open can still leave a
        // handle to close.
        if (ok != 0) { var m = Msg(); Dispose(); throw new IOException(m); }
        // A locked file is retried for up to 1.5 seconds before SQLite reports it busy.
        sqlite3_busy_timeout(db, 1500);
    }

    /// <summary>
    /// Runs a query, handing each row out by column index.
    ///
    /// Copies are taken before the next step, because the pointers from
    /// sqlite3_column_text only stay valid until then.
    /// </summary>
    public void Query(string sql, Action<Func<int, string>, Func<int, long>> row)
    {
        // A length of -1 makes SQLite read the SQL up to its closing NUL.
        int r = sqlite3_prepare_v2(db, NulTerminated(sql), -1, out var st, IntPtr.Zero);
        if (r != 0) throw new IOException(Msg());
        try
        {
            // Step returns 100 for each row and 101 when the statement is done; any other code is
            // an error.
            while ((r = sqlite3_step(st)) == 100)
                row?.Invoke(i => Marshal.PtrToStringUTF8(sqlite3_column_text(st, i)) ?? "",
                            i => sqlite3_column_int64(st, i));
            if (r != 101) throw new IOException(Msg());
        }
        finally { sqlite3_finalize(st); }
    }

    public void Exec(string sql) => Query(sql, null);

    public void Dispose()
    {
        // Clearing db makes a second Dispose do nothing.
        if (db != IntPtr.Zero) { sqlite3_close_v2(db); db = IntPtr.Zero; }
    }
}
