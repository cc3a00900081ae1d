/*
 * Pairs one performance record's raw bytes with a display name, so the list can be edited and
 * copied entry by entry.
 */
using System;

namespace BK3UpsEditor
{
    // One selectable slot in the UPS file.
    // BK-3 .ups contains fixed-size single-performance records.
    public sealed class SongEntry
    {
        public string Name { get; set; } = "Untitled";

        // Full 1252-byte BK-3 performance record.
        public byte[] Data { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// The byte array is copied, so changing the copy's bytes leaves the source entry
        /// untouched.
        /// </summary>
        public SongEntry Clone()
        {
            return new SongEntry
            {
                Name = Name,
                Data = (byte[])Data.Clone()
            };
        }
    }
}
