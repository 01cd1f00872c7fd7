using SqlCompare.Core.Model;

namespace SqlCompare.App.ViewModels;

/// <summary>An entry of the results' object type filter; a null <see cref="Type"/> stands for all types.</summary>
public sealed record TypeFilterItem(ObjectType? Type, string Label, int Count)
{
    public override string ToString() => $"{Label} ({Count})";
}
