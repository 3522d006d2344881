/*
 * Checks that a new data folder comes with at least ten sample songs, which a tag search narrows.
 * Also checks that window placement text keeps one format under a culture with other number
 * formatting.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Lyra.App.Services;
using Lyra.App.Presentation;
using Lyra.App.ViewModels;

namespace Lyra.Tests.App;

public class ShellTests
{
    [AvaloniaFact]
    public void A_new_data_folder_opens_with_the_sample_songs_and_a_search_narrows_them()
    {
        var host = AppTestHost.Start();
        var vm = new MainViewModel(host, new ProjectorService(host), new Lyra.App.Services.UpdateService(host));
        Assert.True(vm.Results.Count >= 10);
        vm.Query = "#englisch";
        vm.RunSearch();
        Assert.InRange(vm.Results.Count, 1, 9);
    }

    [AvaloniaFact]
    public void A_window_placement_is_written_as_it_is_read_whatever_the_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // sv-SE writes negative numbers with a different minus sign, so -300 shows whether the
        // placement is written independently of culture.
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
        try
        {
            var window = new Window { Position = new PixelPoint(-300, 40), Width = 800, Height = 600 };
            Assert.Equal("-300,40,800,600,Normal", WindowPlacement.Capture(window));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
