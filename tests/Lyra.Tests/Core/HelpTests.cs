/*
 * Checks how HelpDocument.Parse turns marked-up help text into topics with ids and typed blocks,
 * and how a topic matches a search term.
 */
using Lyra.Core.Help;

namespace Lyra.Tests.Core;

public class HelpTests
{
    [Fact]
    public void Parse_splits_topics_into_blocks()
    {
        // Text before the first top-level heading belongs to no topic, and both CRLF and LF
        // endings are read. Placeholders are filled from the dictionary.
        var topics = HelpDocument.Parse(
            "Preamble\r\n# First steps {#start}\nLyra {appVersion} shows\nsongs.\n\n## Keys\n- a bullet\n"
            + "      code  kept\n[keys] Ctrl+F :: Search\n[link] https://example.org :: Site\n[topic] lists :: Lists\n"
            + "# Song Lists!\n{unknown}",
            new Dictionary<string, string> { ["appVersion"] = "1.2.3" });

        // An explicit {#start} is used as given, while "Song Lists!" without one becomes
        // "songlists".
        Assert.Equal(["start", "songlists"], topics.Select(t => t.Id));
        // Consecutive lines join into one paragraph with a space, and a blank line ends it. The
        // six-space code line loses four spaces and keeps the rest. The [keys], [link] and [topic]
        // lines split at "::" into a value and the shown text.
        Assert.Equal([
            new HelpBlock(HelpBlockKind.Paragraph, "Lyra 1.2.3 shows songs."),
            new HelpBlock(HelpBlockKind.Heading, "Keys"),
            new HelpBlock(HelpBlockKind.Bullet, "a bullet"),
            new HelpBlock(HelpBlockKind.Code, "  code  kept"),
            new HelpBlock(HelpBlockKind.Keys, "Search", Keys: "Ctrl+F"),
            new HelpBlock(HelpBlockKind.Link, "Site", Target: "https://example.org"),
            new HelpBlock(HelpBlockKind.TopicLink, "Lists", Target: "lists"),
        ], topics[0].Blocks);
        // A placeholder with no dictionary entry stays as literal text.
        Assert.Equal("{unknown}", topics[1].Blocks.Single().Text);
        // Matching ignores case and also looks at the Keys field.
        Assert.True(topics[0].Matches("ctrl+f"));
    }
}
