/*
 * Checks the help view model in English and German: the start topic comes first and is selected,
 * every topic link names an existing topic, and filters narrow the list. Opening a topic clears
 * the filter, and a language change re-titles the open topic.
 */
using Avalonia.Headless.XUnit;
using Lyra.App.Presentation;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.Core.Help;

namespace Lyra.Tests.App;

public class HelpTests
{
    [AvaloniaFact]
    public void Help_shows_the_topics_of_the_current_language_filters_them_and_follows_links()
    {
        var host = AppTestHost.Start();
        var vm = new MainViewModel(host, new ProjectorService(host), new UpdateService(host));
        foreach (var (language, about) in new[] { ("en", "About Lyra"), ("de", "Über Lyra") })
        {
            Loc.Instance.SetLanguage(language);
            vm.ShowHelp(null);
            var help = vm.Help;
            Assert.Equal(("start", "start"), (help.Topics[0].Id, help.Selected!.Id));
            Assert.Equal(about, help.Topics.Single(t => t.Id == "about").Title);
            var ids = help.Topics.Select(t => t.Id).ToList();
            Assert.All(help.Topics.SelectMany(t => t.Blocks).Where(b => b.Kind == HelpBlockKind.TopicLink),
                b => Assert.Contains(b.Target, ids));

            help.Filter = "PgDn";   // {next} filled from the live keys
            // The count must lie between two topics and all but one, so the filter narrows the
            // list without emptying it.
            Assert.InRange(help.Topics.Count, 2, ids.Count - 1);
            help.Open("about");
            Assert.Equal(("", "about", ids.Count), (help.Filter, help.Selected!.Id, help.Topics.Count));
            help.Filter = "no such words";
            Assert.True(help.HasNoTopics);
        }
        // The about topic is opened while German is set and must show its English title after the
        // switch.
        vm.Help.Open("about");
        Loc.Instance.SetLanguage("en");
        Assert.Equal("About Lyra", vm.Help.Selected!.Title);
    }
}
