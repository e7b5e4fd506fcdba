using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RalviLia.Services
{
    /// <summary>
    /// Shared element cache for ModelDataService and DrawingDataService.
    /// </summary>
    internal static class ModelCache
    {
        private static List<ElementRecord> _cached;
        private static string _cachedFilename;
        /// <summary>
        /// -1 marks "nothing collected yet"; Invalidate restores it along with a null list.
        /// </summary>
        private static short _cachedDbmod = -1;
        private static long  _cachedHandleSeed = -1;
        private static int   _cachedRemovedNeg = 0;
        private static DateTime _cachedSaved;

        /// <summary>Returns element list + how many have negative marks.</summary>
        public static List<ElementRecord> GetOrCollect(Document doc, out bool fromCache, out int negCount)
        {
            fromCache = false;
            negCount  = 0;

            // With no document the list is collected fresh every time and nothing is stored.
            if (doc == null)
            {
                var offline = ModelDataService.CollectElements(true);
                negCount = CountNegatives(offline);
                return offline;
            }

            var db       = doc.Database;
            string fname = db.Filename ?? "";

            short dbmod = 0;
            // If DBMOD cannot be read it stays 0, so a clean drawing and an unreadable one share
            // the same key.
            try { dbmod = System.Convert.ToInt16(AcApp.GetSystemVariable("DBMOD")); } catch { }

            long hs = 0;
            try { hs = db.Handseed.Value; } catch { }

            // Every save rewrites the drawing file, so its time tells one save from the next.
            DateTime saved = DateTime.MinValue;
            try { saved = System.IO.File.GetLastWriteTimeUtc(fname); } catch { }

            // A hit needs the objects unmodified since the last save (DBMOD bit 1 clear) and all
            // four keys to match the last collection. DBMOD is only a flag: once set, further
            // edits of existing parts leave it and the handle seed as they were, so a modified
            // drawing is collected afresh; an edit that was saved changes the file time.
            if (_cached != null &&
                (dbmod & 1) == 0 &&
                _cachedFilename   == fname &&
                _cachedDbmod      == dbmod &&
                _cachedHandleSeed == hs &&
                _cachedSaved      == saved)
            {
                fromCache = true;
                negCount  = _cachedRemovedNeg;
                return _cached;
            }

            // Cache miss — collect.
            var fresh = ModelDataService.CollectElements(true);

            _cached          = fresh;
            _cachedFilename  = fname;
            _cachedDbmod     = dbmod;
            _cachedHandleSeed= hs;
            _cachedSaved     = saved;
            // The negative count is stored with the list so a cache hit can report it without
            // scanning again.
            _cachedRemovedNeg= CountNegatives(fresh);
            negCount         = _cachedRemovedNeg;
            return _cached;
        }

        private static int CountNegatives(List<ElementRecord> all)
        {
            int n = 0;
            foreach (var e in all)
                if (IsNegInt(e.SinglePartMark) || IsNegInt(e.MainPartMark)) n++;
            return n;
        }

        private static bool IsNegInt(string s)
        {
            // Blank, non-integer and zero marks are not negative; " -3 " counts after trimming.
            return !string.IsNullOrWhiteSpace(s)
                && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                && v < 0;
        }

        public static void ResetDrawingFields(List<ElementRecord> all)
        {
            foreach (var e in all)
            {
                e.DrawingNumber   = "";
                e.DrawingFileName = "";
                e.DrawingType     = "";
                e.SpDrawingNumbers.Clear();
                e.MpDrawingNumbers.Clear();
            }
        }

        public static void Invalidate()
        {
            // _cachedRemovedNeg is left as is; the next call recollects and overwrites it before
            // it is read.
            _cached = null; _cachedFilename = null;
            _cachedDbmod = -1; _cachedHandleSeed = -1;
        }
    }
}
