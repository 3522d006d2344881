/*
 * Checks MarkupParser.Parse, which splits song markup into named slides of styled lines with
 * anchors and images. Also checks MarkupWriter.Normalize, which rewrites tag variants into one
 * lower-case form.
 */
using Lyra.Core.Markup;

namespace Lyra.Tests.Core;

public class MarkupTests
{
    [Fact]
    public void Parse_reads_slides_styles_indents_anchors_and_images()
    {
        var doc = MarkupParser.Parse(
            "<slide name=\"Verse\" />\r\n<b>Bold</b> plain\n<indent n=\"2\"><refrain>Chorus</refrain></indent>\n"
            + "<anchor name=\"en\" />Holy <image key=\"img-1.png\" width=\"50%\" align=\"left\" />\n<slide />\n<3 <x>");

        // A bare <slide /> starts a second slide with an empty name.
        Assert.Equal(["Verse", ""], doc.Slides.Select(s => s.Name));
        var lines = doc.Slides[0].Lines;
        Assert.Equal([("Bold", RunStyle.Bold), (" plain", RunStyle.None)], lines[0].Runs.Select(r => (r.Text, r.Style)));
        Assert.Equal((2, true), (lines[1].Indent, lines[1].Has(RunStyle.Refrain)));
        Assert.Equal(new Anchor("en", 2), Assert.Single(doc.Anchors));
        Assert.Equal("Holy ", lines[2].PlainText);
        // The image splits off onto its own line, and width "50%" becomes 50 with the percent flag
        // set.
        Assert.Equal(new SongImage("img-1.png", ImageAlign.Left, 50, true), lines[3].Image);
        // Text that is not a known tag, such as "<3" and "<x>", stays as plain text.
        Assert.Equal("<3 <x>", doc.Slides[1].Lines.Single().PlainText);
    }

    [Fact]
    public void Normalize_writes_one_canonical_form()
    {
        var normal = MarkupWriter.Normalize("<B>one</b>\n<b>two</B>\n<p4>three</p4>\n<special>aside</special>");

        // Bold spans on adjacent lines merge, <p4> becomes indent 4, and <special> becomes
        // <aside>.
        Assert.Equal("<b>one\ntwo</b>\n<indent n=\"4\">three</indent>\n<aside>aside</aside>", normal);
        // Normalizing its own output changes nothing.
        Assert.Equal(normal, MarkupWriter.Normalize(normal));
    }
}
