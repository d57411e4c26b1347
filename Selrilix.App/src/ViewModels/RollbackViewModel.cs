/*
 * Backs a panel that lists stored file versions newest first, previews the selected snapshot's
 * text, restores a version and deletes all stored versions, each through the injected versioning
 * service. The three commands follow one pattern: set IsLoading, clear StatusMessage, call the
 * service, turn any exception into a localized status message, and reset IsLoading in finally.
 * Picking a version reads its snapshot from disk synchronously to fill the preview.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.App.Helpers;

namespace Selrilix.App.ViewModels;

/// <summary>
/// ViewModel for the rollback/version restore panel.
/// </summary>
public partial class RollbackViewModel : ObservableObject
{
    /// <summary>
    /// Set once in the constructor; it is the only source of version data and of restore and
    /// cleanup operations.
    /// </summary>
    private readonly IVersioningService _versioningService;

    [ObservableProperty]
    private FileVersionInfo? _selectedVersion;

    [ObservableProperty]
    private string _previewContent = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>Collection of available file versions.</summary>
    public ObservableCollection<FileVersionInfo> Versions { get; } = new();

    /// <summary>Creates a new instance.</summary>
    /// <param name="versioningService">Versioning service.</param>
    public RollbackViewModel(IVersioningService versioningService)
    {
        _versioningService = versioningService;
    }

    /// <summary>Loads available versions.</summary>
    [RelayCommand]
    public async Task LoadVersionsAsync()
    {
        IsLoading = true;
        StatusMessage = null;
        try
        {
            var versions = await _versioningService.GetVersionsAsync();
            Versions.Clear();
            // The list is cleared only after the fetch succeeds, so a failed fetch keeps the
            // previous entries.
            foreach (var v in versions.OrderByDescending(v => v.Timestamp))
                Versions.Add(v);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Get("S.Rollback.Error", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Restores the selected version.</summary>
    [RelayCommand]
    public async Task RestoreAsync()
    {
        // With nothing selected the command returns at once and leaves IsLoading and StatusMessage
        // untouched.
        if (SelectedVersion is null) return;

        IsLoading = true;
        StatusMessage = null;
        try
        {
            await _versioningService.RestoreVersionAsync(SelectedVersion.Id);
            // Read before the reload so the message names the restored version even if the
            // selection changes during the refresh.
            var restoredPath = SelectedVersion.OriginalPath;
            // The reload clears StatusMessage and resets IsLoading itself, so the success message
            // has to be assigned after it.
            await LoadVersionsAsync(); // Refresh
            StatusMessage = Loc.Get("S.Rollback.Restored", restoredPath);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Get("S.Rollback.Error", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Deletes all stored versions.</summary>
    [RelayCommand]
    public async Task CleanupAsync()
    {
        IsLoading = true;
        StatusMessage = null;
        try
        {
            await _versioningService.CleanupAsync();
            // The list and preview are cleared directly instead of calling LoadVersionsAsync
            // again.
            Versions.Clear();
            PreviewContent = string.Empty;
            StatusMessage = Loc.Get("S.Rollback.CleanupDone");
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Get("S.Rollback.Error", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Generated property-change hook that runs on every SelectedVersion change, reading the
    /// snapshot file on the calling thread.
    /// </summary>
    partial void OnSelectedVersionChanged(FileVersionInfo? value)
    {
        if (value == null)
        {
            PreviewContent = string.Empty;
            return;
        }

        try
        {
            if (System.IO.File.Exists(value.SnapshotPath))
            {
                var text = System.IO.File.ReadAllText(value.SnapshotPath);
                // A 12,000-character snapshot shows its first 5,000 characters plus a newline and
                // the localized truncation note, while one of exactly 5,000 characters is shown
                // whole.
                PreviewContent = text.Length > 5000
                    ? text[..5000] + "\n... (" + Loc.Get("S.Rollback.Truncated") + ")"
                    : text;
            }
            else
            {
                PreviewContent = Loc.Get("S.Rollback.SnapshotNotFound");
            }
        }
        catch (Exception ex)
        {
            // Read failures appear in the preview pane, not in StatusMessage.
            PreviewContent = Loc.Get("S.Rollback.ReadError", ex.Message);
        }
    }
}
