using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalteRen
{
    // Something installed as a whole, as latest.json describes it.
    internal sealed class Unit
    {
        public string Key = "", Name = "", Kind = "", Rev = "", List = "", Changed = "";
        public bool Hidden, Required;
        public string[] Runtime = new string[0], Paths = new string[0], Needs = new string[0];
        // indices into the catalog's packs
        public int[] Packs = new int[0];
        public long Files, Bytes, Packed, Delta;
    }

    internal sealed class PackInfo
    {
        public string Name = "", Code = "", Url = "";
    }

    internal sealed class NodeInfo
    {
        public string Id = "", Label = "", Unit = "", Menu = "", Since = "", About = "";
    }

    // One file of a unit's file list on the server.
    internal sealed class RemoteFile
    {
        public string Path = "", Sha = "";
        public long Size;
    }

    // A unit's file list: its files, and the parts each blob arrives in, by sha:
    // { method (0 stored, 1 Deflate, 2 LZMA), raw size, packed size }.
    internal sealed class UnitList
    {
        public string Unit = "", Rev = "";
        public readonly List<RemoteFile> Files = new List<RemoteFile>();
        public readonly Dictionary<string, List<long[]>> Blobs = new Dictionary<string, List<long[]>>(StringComparer.Ordinal);
    }

    internal enum RowKind { Required, Update, New, Add, Offer, Orphan }

    // Reads what JavaScriptSerializer.DeserializeObject returns; a missing dictionary or key
    // gives the empty value.
    internal static class J
    {
        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string S(Dictionary<string, object> d, string key)
        {
            return Convert.ToString(Get(d, key), CultureInfo.InvariantCulture);
        }

        public static long L(Dictionary<string, object> d, string key) { return L(Get(d, key)); }

        public static long L(object v)
        {
            return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static object[] A(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as object[] ?? new object[0];
        }

        public static Dictionary<string, object> D(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as Dictionary<string, object>;
        }

        public static bool B(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            return v is bool && (bool)v;
        }

        public static List<long[]> Parts(object v)
        {
            return ((v as object[]) ?? new object[0]).Select(p => ((object[])p).Select(L).ToArray()).ToList();
        }
    }
}
