/*
 * Each style is its own bit, so a refrain in bold is Bold | Refrain, value 5.
 */
using System;

namespace Lyra.Core.Markup;

/// <summary>
/// Label styles. Combinations are possible (a refrain in bold). Precedence
/// when rendering: Aside &gt; Refrain &gt; Bold/Italic.
/// </summary>
[Flags]
public enum RunStyle
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Refrain = 4,
    Aside = 8,
}
