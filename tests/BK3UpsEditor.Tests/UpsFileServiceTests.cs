/*
 * Tests UpsFileService against small .ups files built in memory. Each file is a header of
 * HeaderSize bytes, all set to one value, followed by records of RecordSize bytes. A record's
 * first NameLength bytes hold a zero-padded ASCII name and the rest is filled with a marker byte.
 * xUnit makes a new instance for each test, so every test gets its own temporary folder, and
 * Dispose deletes it afterwards. The tests cover loading, saving, renaming, cloning and backups.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BK3UpsEditor;
using Xunit;

namespace BK3UpsEditor.Tests;

public sealed class UpsFileServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("ups-tests").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The name field stays zero apart from the name's bytes, and the fill byte marks the rest. For
    /// example, Record("Alpha", 1) has 5 ASCII bytes, zeros up to NameLength, then ones.
    /// </summary>
    private static byte[] Record(string name, byte fill)
    {
        byte[] record = new byte[UpsFileService.RecordSize];
        Array.Fill(record, fill, UpsFileService.NameLength, record.Length - UpsFileService.NameLength);
        Encoding.ASCII.GetBytes(name).CopyTo(record, 0);
        return record;
    }

    /// <summary>
    /// Record boundaries come only from RecordSize, because the header and records are joined with
    /// no separators.
    /// </summary>
    private string WriteUps(string fileName, byte headerFill, params byte[][] records)
    {
        string path = Path.Combine(_folder, fileName);
        byte[] header = Enumerable.Repeat(headerFill, UpsFileService.HeaderSize).ToArray();
        File.WriteAllBytes(path, header.Concat(records.SelectMany(r => r)).ToArray());
        return path;
    }

    [Fact]
    public void Open_lists_each_record_named_from_its_first_64_bytes()
    {
        // The three trailing bytes are too few for a whole record, and only two songs are
        // expected, so Load drops a partial record at the end.
        string path = WriteUps("song.ups", 0xAA, Record("Alpha", 1), Record("Beta", 2), new byte[] { 9, 9, 9 });

        var songs = new UpsFileService().Load(path);

        Assert.Equal(new[] { "Alpha", "Beta" }, songs.Select(s => s.Name));
        Assert.Equal(Record("Beta", 2), songs[1].Data);
    }

    [Fact]
    public void Open_refuses_a_file_one_byte_short_of_header_and_record()
    {
        string path = Path.Combine(_folder, "short.ups");
        // Load needs at least the header plus one full record, so one byte short is refused.
        File.WriteAllBytes(path, new byte[UpsFileService.HeaderSize + UpsFileService.RecordSize - 1]);

        Assert.Throws<InvalidDataException>(() => new UpsFileService().Load(path));
    }

    [Fact]
    public void Import_then_save_keeps_the_open_file_header_and_writes_the_lengths_big_endian()
    {
        var service = new UpsFileService();
        var songs = service.Load(WriteUps("open.ups", 0xAA, Record("Alpha", 1), Record("Beta", 2)));
        // With keepExistingHeader true, the second file's 0xBB header must not replace the 0xAA
        // header that the first Load kept.
        songs.AddRange(service.Load(WriteUps("other.ups", 0xBB, Record("Gamma", 3)), keepExistingHeader: true));
        string saved = Path.Combine(_folder, "saved.ups");

        service.Save(saved, songs);

        byte[] bytes = File.ReadAllBytes(saved);
        byte[] expectedHeader = Enumerable.Repeat((byte)0xAA, UpsFileService.HeaderSize).ToArray();
        // Save rewrites only the two 32-bit fields at offset 20 (total record bytes, then record
        // count) and leaves the rest of the 0xAA header as it was.
        new byte[] { 0, 0, 0x0E, 0xAC, 0, 0, 0, 3 }.CopyTo(expectedHeader, 20); // 3 * 1252 = 3756 = 0x0EAC
        Assert.Equal(expectedHeader, bytes.Take(UpsFileService.HeaderSize));
        Assert.Equal(Record("Alpha", 1).Concat(Record("Beta", 2)).Concat(Record("Gamma", 3)), bytes.Skip(UpsFileService.HeaderSize));
    }

    [Fact]
    public void Save_refuses_without_an_opened_header_or_with_a_wrong_sized_record()
    {
        string target = Path.Combine(_folder, "out.ups");
        // A new service has no header from a Load, so Save cannot build a file.
        Assert.Throws<InvalidOperationException>(() => new UpsFileService().Save(target, new[] { new SongEntry { Data = Record("A", 1) } }));

        var service = new UpsFileService();
        service.Load(WriteUps("open.ups", 0xAA, Record("Alpha", 1)));
        // Records must be exactly RecordSize bytes; a 10-byte record is refused even after a
        // header has been loaded.
        Assert.Throws<InvalidDataException>(() => service.Save(target, new[] { new SongEntry { Data = new byte[10] } }));
    }

    [Fact]
    public void Rename_writes_a_name_that_reads_back()
    {
        byte[] record = Record("A much longer old name", 7);

        UpsFileService.WriteSongName(record, "New Name");

        Assert.Equal("New Name", UpsFileService.ReadSongName(record));
        // Renaming must leave every byte after the name field, the 7s, as it was.
        Assert.Equal(Record("", 7).Skip(UpsFileService.NameLength), record.Skip(UpsFileService.NameLength));
    }

    [Fact]
    public void Rename_cuts_long_names_to_64_bytes_and_reads_blank_as_untitled()
    {
        byte[] record = Record("Old", 7);

        // Seventy characters are cut to the 64-byte name field.
        UpsFileService.WriteSongName(record, new string('x', 70));
        Assert.Equal(new string('x', 64), UpsFileService.ReadSongName(record));

        UpsFileService.WriteSongName(record, "   ");
        // A name made only of spaces reads back as "Untitled", not as blank.
        Assert.Equal("Untitled", UpsFileService.ReadSongName(record));
    }

    [Fact]
    public void Copy_leaves_the_source_untouched_when_the_copy_changes()
    {
        var source = new SongEntry { Name = "Alpha", Data = Record("Alpha", 1) };

        SongEntry copy = source.Clone();
        // Clone must give the copy its own Data array, or this rename would also change the
        // source.
        UpsFileService.WriteSongName(copy.Data, "Changed");

        Assert.Equal("Alpha", UpsFileService.ReadSongName(source.Data));
    }

    [Fact]
    public void Backup_copies_the_file_under_a_backup_name()
    {
        string path = WriteUps("song.ups", 0xAA, Record("Alpha", 1));
        string backups = Path.Combine(_folder, "Backups");

        UpsFileService.CreateBackup(path, backups);

        string backup = Assert.Single(Directory.GetFiles(backups));
        // The backup name starts with the file name minus its extension, then "_backup_", so a
        // fixed prefix is all that can be checked.
        Assert.StartsWith("song_backup_", Path.GetFileName(backup));
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(backup));
    }

    [Fact]
    public void Backup_of_a_missing_file_makes_nothing()
    {
        string backups = Path.Combine(_folder, "Backups");

        UpsFileService.CreateBackup(Path.Combine(_folder, "missing.ups"), backups);

        // A missing source creates no backup and does not even create the Backups folder.
        Assert.False(Directory.Exists(backups));
    }
}
