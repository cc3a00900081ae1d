/*
 * Loads a performance file by keeping its 32-byte header and slicing the rest into 1252-byte
 * records, each named from the record's first 64 bytes. Save needs a prior Load because it reuses
 * that header, rewrites its two length fields from the song count and appends the records
 * unchanged. The static name helpers edit a record's name field in place, and CreateBackup copies
 * a file under a time-stamped name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BK3UpsEditor
{
    // Reads/writes BK-3 User Performance Song files.
    // File layout:
    //   0x00-0x1F : Roland/BK file header, 32 bytes
    //   0x20+      : fixed-size 1252-byte performance records
    // The first 64 bytes of each record contain the fixed-length song name.
    public sealed class UpsFileService
    {
        public const int HeaderSize = 0x20;
        public const int RecordSize = 0x4E4;

        // First 64 bytes are the fixed-length name field in a BK-3 performance record.
        public const int NameOffset = 0x00;
        public const int NameLength = 64;

        public byte[] HeaderBytes { get; private set; }

        public List<SongEntry> Load(string path, bool keepExistingHeader = false)
        {
            byte[] all = File.ReadAllBytes(path);

            // The file must hold the header plus at least one full record; a 1283-byte file is
            // rejected because 32 + 1252 = 1284.
            if (all.Length < HeaderSize + RecordSize)
                throw new InvalidDataException("This file is too small to be a valid Roland BK-3 UPS file.");

            // Keep the original header so saving stays compatible with BK-3.
            // When importing another .ups file, the currently opened file's header is preserved.
            if (!keepExistingHeader || HeaderBytes == null)
                HeaderBytes = all.Take(HeaderSize).ToArray();

            var songs = new List<SongEntry>();

            // Trailing bytes shorter than a record are ignored; a 2600-byte file yields records at
            // offsets 32 and 1284, and its last 64 bytes are dropped.
            for (int offset = HeaderSize; offset + RecordSize <= all.Length; offset += RecordSize)
            {
                byte[] record = new byte[RecordSize];
                Array.Copy(all, offset, record, 0, RecordSize);

                songs.Add(new SongEntry
                {
                    Name = ReadSongName(record),
                    Data = record
                });
            }

            return songs;
        }

        public void Save(string path, IEnumerable<SongEntry> songs)
        {
            if (HeaderBytes == null)
                throw new InvalidOperationException("Open a UPS file first so the program has a valid Roland header.");

            var list = songs.ToList();

            // Copy header and update the length fields BK-3 stores as big-endian values.
            byte[] header = (byte[])HeaderBytes.Clone();
            // checked raises an OverflowException before the output file is opened; three songs
            // write 3756 at offset 20 and 3 at offset 24.
            WriteBigEndianInt32(header, 20, checked(list.Count * RecordSize)); // total record bytes
            WriteBigEndianInt32(header, 24, list.Count);

            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
            stream.Write(header, 0, header.Length);

            foreach (var song in list)
            {
                if (song.Data.Length != RecordSize)
                    throw new InvalidDataException($"Invalid BK-3 performance record size: {song.Data.Length} bytes.");

                stream.Write(song.Data, 0, song.Data.Length);
            }
        }

        private static void WriteBigEndianInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset + 0] = (byte)((value >> 24) & 0xFF);
            buffer[offset + 1] = (byte)((value >> 16) & 0xFF);
            buffer[offset + 2] = (byte)((value >> 8) & 0xFF);
            buffer[offset + 3] = (byte)(value & 0xFF);
        }

        public static string ReadSongName(byte[] record)
        {
            var nameBytes = new byte[NameLength];
            Array.Copy(record, NameOffset, nameBytes, 0, NameLength);

            // The text stops at the first zero byte and is then trimmed; an empty result becomes
            // Untitled.
            int zero = Array.IndexOf(nameBytes, (byte)0);
            if (zero >= 0)
                nameBytes = nameBytes.Take(zero).ToArray();

            string name = Encoding.ASCII.GetString(nameBytes).Trim();
            return string.IsNullOrWhiteSpace(name) ? "Untitled" : name;
        }

        public static void WriteSongName(byte[] record, string name)
        {
            Array.Clear(record, NameOffset, NameLength);

            // Names longer than 64 ASCII bytes are cut to 64, and shorter ones leave the cleared
            // zero bytes as padding, which ReadSongName treats as the end of the text.
            byte[] encoded = Encoding.ASCII.GetBytes(name.Trim());
            int count = Math.Min(encoded.Length, NameLength);
            Array.Copy(encoded, 0, record, NameOffset, count);
        }

        public static void CreateBackup(string sourceFile, string destinationFolder)
        {
            if (!File.Exists(sourceFile))
                return;

            Directory.CreateDirectory(destinationFolder);

            // A missing source returns silently; with a stamp that only resolves to the second,
            // two backups made in the same second overwrite each other.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string fileName = Path.GetFileNameWithoutExtension(sourceFile);
            string backupPath = Path.Combine(destinationFolder, fileName + "_backup_" + stamp + ".ups");
            File.Copy(sourceFile, backupPath, overwrite: true);
        }
    }
}
