/*
 * Describes one parsed help block as a kind plus its text. The Keys and Target strings default to
 * empty and are set only by the kinds that use them.
 */
namespace Lyra.Core.Help;

/// <summary>
/// A block of a help topic, kept apart from any UI toolkit so the document's grammar is
/// unit-tested (see <see cref="HelpDocument"/>).
/// </summary>
public enum HelpBlockKind
{
    /// <summary>
    /// Paragraph, Heading, Bullet and Code carry only Text.
    /// </summary>
    Paragraph,
    Heading,
    Bullet,
    Code,
    /// <summary>Two columns: keys or a verse reference on the left, what it does on the right.</summary>
    Keys,
    /// <summary>Opens a URL in the browser.</summary>
    Link,
    /// <summary>Jumps to another topic in this window.</summary>
    TopicLink
}

/// <param name="Text">The text, or the visible label of a jump.</param>
/// <param name="Keys">Keys columns only: keys or a verse, then what it does.</param>
/// <param name="Target">Link only: the URL. TopicLink only: the topic id.</param>
public sealed record HelpBlock(
    HelpBlockKind Kind,
    string Text,
    string Keys = "",
    string Target = "");
