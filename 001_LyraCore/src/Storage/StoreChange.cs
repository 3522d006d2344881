/*
 * Flags can be combined; All equals 7, the three bits together.
 */
using System;

namespace Lyra.Core.Storage;

/// <summary>Aspects of the state that a changed event refers to.</summary>
[Flags]
public enum StoreChange
{
    Songs = 1,
    Themes = 2,
    Lists = 4,
    All = Songs | Themes | Lists,
}
