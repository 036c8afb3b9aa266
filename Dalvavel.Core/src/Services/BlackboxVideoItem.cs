/*
 * Mutable record for one video file: paths, kind, channel, time, size and an optional paired item.
 */
using System;

namespace Dalvavel.Core.Services
{
    public sealed class BlackboxVideoItem
    {
        public string FullPath = "";
        public string RelPath = "";
        public string Kind = "기타";
        public string Channel = "";
        public DateTime Time;
        public long SizeBytes;
        public string PairKey = "";
        /// <summary>
        /// Nullable; stays null until another item is assigned.
        /// </summary>
        public BlackboxVideoItem? Pair;
    }
}
