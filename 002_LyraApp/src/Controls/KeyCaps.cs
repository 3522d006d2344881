/*
 * Shows a shortcut string as a horizontal row of key badges with plain signs between them. Setting
 * Keys triggers a class-wide change handler that rebuilds all children. Parse turns the string
 * into ordered key and sign tokens, and Build maps keys to bordered "kbd" pills and signs to
 * "keySign" text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Lyra.App.Controls;

/// <summary>
/// Renders a key combination as keycap pills.
/// <para><c>+</c> separates the pills and <c> / </c> separates alternatives; a
/// trailing <c>++</c> is the plus key itself.</para>
/// </summary>
public sealed class KeyCaps : StackPanel
{
    public static readonly StyledProperty<string> KeysProperty =
        AvaloniaProperty.Register<KeyCaps, string>(nameof(Keys));

    public KeyCaps()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 3;
        VerticalAlignment = VerticalAlignment.Center;
    }

    static KeyCaps()
    {
        // A class handler, registered once for the type, rebuilds any instance whenever its Keys
        // value changes.
        KeysProperty.Changed.AddClassHandler<KeyCaps>((caps, _) => caps.Build());
    }

    public string Keys { get => GetValue(KeysProperty); set => SetValue(KeysProperty, value); }

    private void Build()
    {
        // Rebuilding starts from empty, so the old pills never pile up.
        Children.Clear();
        foreach (var (text, isKey) in Parse(Keys))
        {
            if (!isKey)
            {
                Children.Add(new TextBlock { Text = text, Classes = { "keySign" } });
                continue;
            }
            Children.Add(new Border
            {
                Classes = { "kbd" },
                Child = new TextBlock { Text = text }
            });
        }
    }

    /// <summary>
    /// Splits a combination into key pills and the signs between them.
    /// A lone <c>+</c> key is kept, so <c>+</c> and <c>Ctrl++</c> still render.
    /// </summary>
    public static IReadOnlyList<(string Text, bool IsKey)> Parse(string? keys)
    {
        var result = new List<(string Text, bool IsKey)>();
        if (string.IsNullOrWhiteSpace(keys))
            return result;

        foreach (var alternative in keys.Split(" / ", StringSplitOptions.TrimEntries))
        {
            // Alternatives are joined by a "/" sign, but none comes before the first.
            if (result.Count > 0)
                result.Add(("/", false));

            // For "Ctrl++", the "++" branch strips the last two characters, splits "Ctrl", and
            // appends "+", which gives the keys Ctrl and +.
            var names = alternative.Length > 1 && alternative.EndsWith("++")
                ? [.. alternative[..^2].Split('+', StringSplitOptions.TrimEntries), "+"]
                : alternative == "+"
                    ? ["+"]
                    : alternative.Split('+', StringSplitOptions.TrimEntries);

            for (var i = 0; i < names.Length; i++)
            {
                if (i > 0)
                    result.Add(("+", false));
                result.Add((names[i], true));
            }
        }
        return result;
    }
}
