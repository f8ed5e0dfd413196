// Stand-in for the Windows Installer automation library (the COM interop of msi.dll), which Linux lacks:
// only the members MSIFixer calls, doing the real work through Debian's libmsi (libmsi.so.0).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using static WindowsInstaller.Libmsi;

namespace WindowsInstaller
{
    /// <summary>
    /// Only the transact mode is defined here, whereas the COM library's MsiOpenDatabaseMode also
    /// has read-only, direct, create and other modes.
    /// </summary>
    public enum MsiOpenDatabaseMode
    {
        msiOpenDatabaseModeTransact = 1
    }

    /// <summary>
    /// Only update and replace are defined, with the same values as in the COM library; its other
    /// modes, such as insert, delete and merge, are absent.
    /// </summary>
    public enum MsiViewModify
    {
        msiViewModifyUpdate = 2,
        msiViewModifyReplace = 4
    }

    public class Installer
    {
        public Database OpenDatabase(string DatabasePath, object OpenMode)
        {
            // Transact is the only mode there is here
            return new Database(Released(Check(libmsi_database_new(UnixPath(DatabasePath), LIBMSI_DB_FLAGS_TRANSACT, null, ref error))));
        }
    }

    public class Database
    {
        internal readonly IntPtr Handle;

        internal Database(IntPtr handle)
        {
            Handle = handle;
        }

        public View OpenView(string Sql)
        {
            return new View(this, Sql, Released(Check(libmsi_query_new(Handle, Sql, ref error))));
        }

        public void Commit()
        {
            Check(libmsi_database_commit(Handle, ref error));
        }

        public SummaryInfo get_SummaryInformation(int UpdateCount)
        {
            return new SummaryInfo(Released(Check(libmsi_summary_info_new(Handle, (uint)UpdateCount, ref error))));
        }
    }

    public class View
    {
        private readonly Database _database;
        private readonly string _sql;
        private readonly IntPtr _query;

        internal View(Database database, string sql, IntPtr query)
        {
            _database = database;
            _sql = sql;
            _query = query;
        }

        public void Execute(Record Params)
        {
            Check(libmsi_query_execute(_query, Params == null ? IntPtr.Zero : Params.Handle, ref error));
        }

        public Record Fetch()
        {
            IntPtr record = libmsi_query_fetch(_query, ref error);
            Check(true); // after the last row: no record and no error
            return record == IntPtr.Zero ? null : new Record(record);
        }

        // libmsi has no modify call: the fields the record changed go back to its row
        // through an UPDATE of the view's table, keyed on that table's primary key.
        public void Modify(MsiViewModify Mode, Record Record)
        {
            // Mode is ignored, so replace acts like update here and only writes back the fields
            // set through set_IntegerData or SetStream; the COM Modify with replace instead
            // deletes and reinserts the row when its primary key has changed.
            string table = Regex.Match(_sql, @"\bFROM\s+`?(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            IntPtr names = Check(libmsi_query_get_column_info(_query, LIBMSI_COL_INFO_NAMES, ref error));
            IntPtr types = Check(libmsi_query_get_column_info(_query, LIBMSI_COL_INFO_TYPES, ref error));
            IntPtr keys = Check(libmsi_database_get_primary_keys(_database.Handle, table, ref error));
            var keyNames = new List<string>();
            for (uint key = 1; key <= libmsi_record_get_field_count(keys); key++)
            {
                keyNames.Add(libmsi_record_get_string(keys, key));
            }
            var set = new List<uint>(Record.Changed.Keys);
            var where = new List<uint>();
            for (uint field = 1; field <= libmsi_record_get_field_count(names); field++)
            {
                if (keyNames.Contains(libmsi_record_get_string(names, field)))
                {
                    where.Add(field);
                }
            }
            IntPtr values = libmsi_record_new((uint)(set.Count + where.Count));
            uint value = 0;
            foreach (uint field in set)
            {
                string stream = Record.Changed[field];
                if (stream != null)
                    libmsi_record_load_stream(values, ++value, stream);
                else
                    libmsi_record_set_int(values, ++value, libmsi_record_get_int(Record.Handle, field));
            }
            foreach (uint field in where)
            {
                if (char.ToLower(libmsi_record_get_string(types, field)[0]) == 'i')
                    libmsi_record_set_int(values, ++value, libmsi_record_get_int(Record.Handle, field));
                else
                    libmsi_record_set_string(values, ++value, libmsi_record_get_string(Record.Handle, field));
            }
            Func<List<uint>, string, string> columns = (fields, separator) =>
                string.Join(separator, fields.ConvertAll(field => "`" + libmsi_record_get_string(names, field) + "` = ?"));
            string update = "UPDATE `" + table + "` SET " + columns(set, ", ") + " WHERE " + columns(where, " AND ");
            IntPtr query = Released(Check(libmsi_query_new(_database.Handle, update, ref error)));
            Check(libmsi_query_execute(query, values, ref error));
            Check(libmsi_query_close(query, ref error));
            Record.Changed.Clear();
        }

        public void Close()
        {
            Check(libmsi_query_close(_query, ref error));
        }
    }

    public class Record
    {
        internal readonly IntPtr Handle;
        // changed field -> the file of its new stream, or null for an integer
        internal readonly Dictionary<uint, string> Changed = new Dictionary<uint, string>();

        internal Record(IntPtr handle)
        {
            Handle = handle;
        }

        public int get_IntegerData(int Field)
        {
            return libmsi_record_get_int(Handle, (uint)Field);
        }

        public void set_IntegerData(int Field, int Value)
        {
            libmsi_record_set_int(Handle, (uint)Field, Value);
            Changed[(uint)Field] = null;
        }

        public string get_StringData(int Field)
        {
            return libmsi_record_get_string(Handle, (uint)Field);
        }

        public void SetStream(int Field, string FilePath)
        {
            string path = UnixPath(FilePath);
            if (!libmsi_record_load_stream(Handle, (uint)Field, path))
            {
                throw new COMException("Cannot read " + FilePath);
            }
            Changed[(uint)Field] = path;
        }
    }

    public class SummaryInfo
    {
        private readonly IntPtr _handle;

        internal SummaryInfo(IntPtr handle)
        {
            _handle = handle;
        }

        public object get_Property(int Pid)
        {
            // Property types other than integer and string give null here, such as the time-valued
            // properties, which the COM SummaryInfo returns as dates.
            switch (Check(libmsi_summary_info_get_property_type(_handle, Pid, ref error)))
            {
                case LIBMSI_PROPERTY_TYPE_INT:
                    return Check(libmsi_summary_info_get_int(_handle, Pid, ref error));
                case LIBMSI_PROPERTY_TYPE_STRING:
                    return Marshal.PtrToStringAnsi(Check(libmsi_summary_info_get_string(_handle, Pid, ref error)));
                default:
                    return null;
            }
        }
    }

    internal static class Libmsi
    {
        private const string Library = "libmsi.so.0";
        internal const uint LIBMSI_DB_FLAGS_TRANSACT = 1 << 2;
        internal const int LIBMSI_COL_INFO_NAMES = 0;
        internal const int LIBMSI_COL_INFO_TYPES = 1;
        internal const int LIBMSI_PROPERTY_TYPE_INT = 1;
        internal const int LIBMSI_PROPERTY_TYPE_STRING = 2;

        // the GError of the last call; Check turns it, or a failure without one, into the exception the COM call would throw
        internal static IntPtr error;

        internal static void Check(bool succeeded)
        {
            IntPtr gerror = error;
            error = IntPtr.Zero;
            if (gerror != IntPtr.Zero)
            {
                throw new COMException(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(gerror, 8))); // GError: domain, code, message
            }
            if (!succeeded)
            {
                throw new COMException("libmsi call failed");
            }
        }

        internal static IntPtr Check(IntPtr result)
        {
            Check(result != IntPtr.Zero);
            return result;
        }

        internal static int Check(int result)
        {
            Check(true);
            return result;
        }

        // libmsi keeps a transaction in a temporary file beside the MSI until the database and all its
        // queries are released, which the COM objects are when the process ends
        private static readonly List<IntPtr> released = new List<IntPtr>();

        static Libmsi()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => released.ForEach(g_object_unref);
        }

        internal static IntPtr Released(IntPtr handle)
        {
            released.Add(handle);
            return handle;
        }

        internal static string UnixPath(string path)
        {
            return path.Replace('\\', '/');
        }

        [DllImport("libgobject-2.0.so.0")] internal static extern void g_object_unref(IntPtr instance);
        [DllImport(Library)] internal static extern IntPtr libmsi_database_new(string path, uint flags, string persist, ref IntPtr error);
        [DllImport(Library)] internal static extern bool libmsi_database_commit(IntPtr db, ref IntPtr error);
        [DllImport(Library)] internal static extern IntPtr libmsi_database_get_primary_keys(IntPtr db, string table, ref IntPtr error);
        [DllImport(Library)] internal static extern IntPtr libmsi_query_new(IntPtr db, string query, ref IntPtr error);
        [DllImport(Library)] internal static extern bool libmsi_query_execute(IntPtr query, IntPtr rec, ref IntPtr error);
        [DllImport(Library)] internal static extern IntPtr libmsi_query_fetch(IntPtr query, ref IntPtr error);
        [DllImport(Library)] internal static extern bool libmsi_query_close(IntPtr query, ref IntPtr error);
        [DllImport(Library)] internal static extern IntPtr libmsi_query_get_column_info(IntPtr query, int info, ref IntPtr error);
        [DllImport(Library)] internal static extern IntPtr libmsi_record_new(uint count);
        [DllImport(Library)] internal static extern uint libmsi_record_get_field_count(IntPtr rec);
        [DllImport(Library)] internal static extern int libmsi_record_get_int(IntPtr rec, uint field);
        [DllImport(Library)] internal static extern bool libmsi_record_set_int(IntPtr rec, uint field, int val);
        [DllImport(Library)] internal static extern string libmsi_record_get_string(IntPtr rec, uint field);
        [DllImport(Library)] internal static extern bool libmsi_record_set_string(IntPtr rec, uint field, string val);
        [DllImport(Library)] internal static extern bool libmsi_record_load_stream(IntPtr rec, uint field, string filename);
        [DllImport(Library)] internal static extern IntPtr libmsi_summary_info_new(IntPtr db, uint updateCount, ref IntPtr error);
        [DllImport(Library)] internal static extern int libmsi_summary_info_get_property_type(IntPtr si, int prop, ref IntPtr error);
        [DllImport(Library)] internal static extern int libmsi_summary_info_get_int(IntPtr si, int prop, ref IntPtr error);
        [DllImport(Library)] internal static extern IntPtr libmsi_summary_info_get_string(IntPtr si, int prop, ref IntPtr error);
    }
}
