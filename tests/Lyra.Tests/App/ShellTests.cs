using Avalonia.Headless.XUnit;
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
}
