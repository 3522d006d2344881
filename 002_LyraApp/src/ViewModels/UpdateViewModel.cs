/*
 * The update banner and the check on the help page. ShowOffer shows a newer version with its
 * notes; Install downloads it with progress and hands over to the install script; Dismiss hides
 * the banner. ShowError reports a failed install, an earlier one or this one, beside the offer.
 * Check asks the source on demand and writes what it found into CheckResult.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lyra.App.Services;
using Lyra.Core.Diagnostics;
using Lyra.Core.Updates;

namespace Lyra.App.ViewModels;

public sealed partial class UpdateViewModel(UpdateService service) : ObservableObject
{
    [ObservableProperty] public partial UpdateOffer? Offer { get; private set; }
    [ObservableProperty] public partial string Message { get; private set; } = "";
    [ObservableProperty] public partial string Notes { get; private set; } = "";
    [ObservableProperty] public partial string Error { get; private set; } = "";
    [ObservableProperty] public partial bool IsVisible { get; private set; }
    [ObservableProperty] public partial bool IsBusy { get; private set; }
    [ObservableProperty] public partial double Progress { get; private set; }
    [ObservableProperty] public partial string? CheckResult { get; private set; }

    public bool HasOffer => Offer is not null;

    partial void OnOfferChanged(UpdateOffer? value) => OnPropertyChanged(nameof(HasOffer));

    public void ShowOffer(UpdateOffer offer)
    {
        Offer = offer;
        Message = Loc.F("update.available", offer.Version, offer.Current);
        Notes = offer.NotesFor(Loc.Instance.Language);
        IsVisible = true;
    }

    /// <summary>A failed install, shown beside an offer that may come after it.</summary>
    public void ShowError(string error)
    {
        Error = Loc.F("update.failed", error);
        IsVisible = true;
    }

    [RelayCommand]
    private async Task Check()
    {
        CheckResult = Loc.T("update.checking");
        try
        {
            var offer = await service.CheckAsync(true);
            if (service.Source is null) CheckResult = Loc.T("settings.update.noSource");
            else if (offer is null) CheckResult = Loc.T("update.upToDate");
            else
            {
                CheckResult = Loc.F("update.available", offer.Version, offer.Current);
                ShowOffer(offer);
            }
        }
        catch (Exception e) { CheckResult = Loc.F("update.failed", e.Message); }
    }

    [RelayCommand]
    private async Task Install()
    {
        if (Offer is not { } offer || IsBusy) return;
        IsBusy = true;
        Message = Loc.T("update.downloading");
        Error = "";
        try
        {
            await service.InstallAsync(offer, new Progress<double>(p => Progress = p));
        }
        catch (Exception e)
        {
            Log.Error("Update failed.", e);
            ShowOffer(offer);
            ShowError(e.Message);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Dismiss() => IsVisible = false;
}
