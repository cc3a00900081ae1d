/*
 * Keeps the songs of a UPS file in memory, shows them as numbered rows and lets the user open,
 * import, rename, copy and save them through UpsFileService. Saving requires a PRO licence; if
 * none is active it opens the licence dialog first and checks again afterwards. The title shows
 * the licence edition and the opened file, and it is refreshed after every licence action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;

namespace BK3UpsEditor;

/// <summary>
/// Pairs a song with its 1-based position for display; ShowSongs rebuilds these rows, so Number is
/// valid only until the list changes.
/// </summary>
public sealed class SongRow
{
    public int Number { get; set; }
    public SongEntry Song { get; set; } = new();
}

public partial class MainWindow : Window
{
    private const string Caption = "QuaviVia BK-3";
    private const string UpsFilter = "BK-3 UPS file (*.ups)|*.ups|All files (*.*)|*.*";

    private readonly UpsFileService _upsFileService = new();
    private readonly LicensingService _licensingService = new();
    /// <summary>
    /// The rows shown in SongList wrap these same objects, so changing a row's Song changes the
    /// list entry.
    /// </summary>
    private List<SongEntry> _songs = new();
    /// <summary>
    /// Set only by Open, not by Save or Import; null means no file has been opened.
    /// </summary>
    private string? _currentPath;

    public MainWindow()
    {
        InitializeComponent();
        UpdateTitle();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        string? path = AskForUpsFile("Open UPS file");
        if (path == null)
            return;

        try
        {
            // Assigned only after Load succeeds, so a failed open keeps the previous songs and
            // path.
            _songs = _upsFileService.Load(path);
            _currentPath = path;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ShowSongs();
        UpdateTitle();
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        string? path = AskForUpsFile("Import songs from UPS file");
        if (path == null)
            return;

        try
        {
            // Import appends to the current list and leaves _currentPath unchanged.
            _songs.AddRange(_upsFileService.Load(path, keepExistingHeader: true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ShowSongs();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!_licensingService.IsLicensed())
        {
            ShowLicenceWindow();
            // IsLicensed rereads the licence from disk, so this second call sees a licence
            // installed in the dialog.
            if (!_licensingService.IsLicensed())
                return;
        }

        SaveFileDialog dialog = new()
        {
            Title = "Save UPS file",
            Filter = UpsFilter,
            InitialDirectory = Path.GetDirectoryName(_currentPath) ?? "",
            FileName = Path.GetFileName(_currentPath) ?? ""
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            string path = dialog.FileName;
            // Backs up into a Backups folder beside the target before saving; if the backup
            // throws, nothing is saved.
            UpsFileService.CreateBackup(path, Path.Combine(Path.GetDirectoryName(path) ?? "", "Backups"));
            _upsFileService.Save(path, _songs);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (SongList.SelectedItem is not SongRow row)
            return;

        RenameWindow dialog = new(row.Song.Name) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        // The name is written into the song's raw data and then read back, so Name shows what the
        // data actually holds afterwards.
        UpsFileService.WriteSongName(row.Song.Data, dialog.SongName);
        row.Song.Name = UpsFileService.ReadSongName(row.Song.Data);
        ShowSongs();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        int index = SongList.SelectedIndex;
        if (index < 0)
            return;

        // The copy goes right after the original: with A, B, C and B selected, the list becomes A,
        // B, copy of B, C.
        _songs.Insert(index + 1, _songs[index].Clone());
        ShowSongs();
    }

    private void Licence_Click(object sender, RoutedEventArgs e)
    {
        ShowLicenceWindow();
    }

    private void DeactivateLicence_Click(object sender, RoutedEventArgs e)
    {
        LicenseManager.DeactivateLocal();
        UpdateTitle();
    }

    private void ShowLicenceWindow()
    {
        // Modal, so the title is updated only after the dialog closes, by which point the licence
        // may have changed.
        new ActivationWindow { Owner = this }.ShowDialog();
        UpdateTitle();
    }

    private string? AskForUpsFile(string title)
    {
        OpenFileDialog dialog = new()
        {
            Title = title,
            Filter = UpsFilter,
            CheckFileExists = true
        };

        // Returns null when the user cancels.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    // Rows are rebuilt after every change so that their numbers follow the list order.
    private void ShowSongs()
    {
        SongList.ItemsSource = _songs.Select((song, i) => new SongRow { Number = i + 1, Song = song }).ToList();
    }

    private void UpdateTitle()
    {
        string title = $"QuaviVia BK-3 UPS Editor - {LicenseManager.EditionName}";
        // The file name follows the edition, for example "... - PRO Edition - songs.ups".
        Title = _currentPath == null ? title : $"{title} - {Path.GetFileName(_currentPath)}";
    }
}
