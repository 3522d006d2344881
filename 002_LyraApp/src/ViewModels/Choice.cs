/*
 * Pairs a value with its display label; ToString returns the label.
 */
namespace Lyra.App.ViewModels;

public sealed record Choice<T>(T Value, string Label)
{
    public override string ToString() => Label;
}
