/*
 * The update banner and the check on the help page. ShowOffer shows a newer version with its
 * notes; Install downloads it with progress and hands over to the install script; Dismiss hides
 * the banner. ShowError reports a failed earlier install. Check asks the source on demand and
 * writes what it found into CheckResult.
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

    public void ShowError(string error)
    {
        Offer = null;
        Message = Loc.F("update.failed", error);
        Notes = "";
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
        try
        {
            await service.InstallAsync(offer, new Progress<double>(p => Progress = p));
        }
        catch (Exception e)
        {
            Log.Error("Update failed.", e);
            ShowError(e.Message);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Dismiss() => IsVisible = false;
}
