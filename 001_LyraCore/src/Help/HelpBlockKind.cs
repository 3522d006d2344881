/*
 * Lists the kinds of block a help page is built from, from plain paragraphs and headings to key
 * tables, links and examples.
 */
namespace Lyra.Core.Help;

/// <summary>The kind of a help block.</summary>
public enum HelpBlockKind
{
    Paragraph,
    Heading,
    Bullet,

    /// <summary>A table of key → description rows.</summary>
    Keys,

    /// <summary>A link to an http(s) address.</summary>
    Link,

    /// <summary>A link to another locale file.</summary>
    TopicLink,

    /// <summary>A static example: a song line.</summary>
    Code,
}
