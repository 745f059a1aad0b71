/*
 * Holds a fixed list of room ids grouped by area code, built once when the type initialises.
 * Helpers label rooms, derive a room's area and merge in extra ids from the config. Built ids are
 * the area code followed by a two-digit number, such as "V07".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConstanceDebug
{
    internal class RoomInfo
    {
        public string Id;
        public string Area;
        public string Label;
    }

    internal static class RoomData
    {
        /// <summary>
        /// Areas and AreaColours both have seven entries in the same order.
        /// </summary>
        public static readonly string[] Areas = { "P", "V", "F", "J", "A", "C", "VD" };
        public static readonly string[] AreaColours = { "blue", "teal", "orange", "magenta", "purple", "red", "dark" };
        public static readonly List<RoomInfo> All = Build();

        public static string LabelOf(string id)
        {
            var r = All.Find(x => x.Id == id);
            return r != null ? r.Label : null;
        }

        static void Range(List<RoomInfo> l, string area, int from, int to)
        {
            // Inclusive on both ends: ("F", 1, 30) gives F01 through F30.
            for (int i = from; i <= to; i++) l.Add(new RoomInfo { Id = area + i.ToString("00"), Area = area });
        }

        static List<RoomInfo> Build()
        {
            var l = new List<RoomInfo>();
            Range(l, "P", 1, 3);
            Range(l, "V", 1, 28);
            l.Add(new RoomInfo { Id = "V30", Area = "V" });
            Range(l, "F", 1, 30);
            Range(l, "J", 1, 22);
            Range(l, "A", 1, 33);
            Range(l, "C", 1, 5);
            foreach (var n in new[] { 90, 91, 93, 94, 95 })
                l.Add(new RoomInfo { Id = "C" + n, Area = "C", Label = n == 91 ? "pogo unlock tent" : null });
            Range(l, "VD", 1, 3);
            return l;
        }

        /// <summary>
        /// "VD" is tested first because it shares its first letter with "V". Other ids take their
        /// first letter upper-cased, so "c91" gives "C", and an empty id gives "".
        /// </summary>
        public static string AreaOf(string id)
        {
            if (id.StartsWith("VD", StringComparison.OrdinalIgnoreCase)) return "VD";
            return id.Length > 0 ? id.Substring(0, 1).ToUpperInvariant() : "";
        }

        // The built-in list plus the extra room ids from the config, ';'-separated.
        public static List<RoomInfo> WithExtras()
        {
            // Returns a new list each call, so All is never changed.
            var l = new List<RoomInfo>(All);
            var seen = new HashSet<string>(l.Select(r => r.Id));
            foreach (var s in (Features.ExtraRoomsE != null ? Features.ExtraRoomsE.Value : "").Split(';'))
            {
                var id = s.Trim().ToUpperInvariant();
                // Ids are trimmed and upper-cased; ones shorter than two characters and duplicates
                // are skipped. For example, "v30; x01 ;X01" adds only "X01", with area "X".
                if (id.Length >= 2 && seen.Add(id)) l.Add(new RoomInfo { Id = id, Area = AreaOf(id) });
            }
            return l;
        }
    }
}
