using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace Lyra.App.Services;

/// <summary>
/// <c>{s:Tr key}</c>: the text of <paramref name="key"/> in the current language, as a binding to
/// <see cref="Loc"/>, so a language switch redraws it.
/// </summary>
public sealed class TrExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new ReflectionBinding($"[{Key}]") { Source = Loc.Instance, Mode = BindingMode.OneWay };
}
