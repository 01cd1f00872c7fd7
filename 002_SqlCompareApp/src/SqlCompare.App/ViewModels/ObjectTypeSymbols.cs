/*
 * Maps each database object kind to a Fluent icon glyph so rows listing objects can show an icon
 * for their type. It uses a single switch expression and keeps no state.
 */
using SqlCompare.Core.Model;

namespace SqlCompare.App.ViewModels;

/// <summary>Fluent symbol glyphs used to decorate object rows.</summary>
public static class ObjectTypeSymbols
{
    /// <summary>
    /// Kinds not listed here fall to the Document24 glyph. Login and User both map to Person24, so
    /// the two kinds look the same in a row.
    /// </summary>
    public static Wpf.Ui.Controls.SymbolRegular For(ObjectType type) => type switch
    {
        ObjectType.Procedure => Wpf.Ui.Controls.SymbolRegular.AppsList24,
        ObjectType.Function => Wpf.Ui.Controls.SymbolRegular.PuzzlePiece24,
        ObjectType.View => Wpf.Ui.Controls.SymbolRegular.Eye24,
        ObjectType.Table => Wpf.Ui.Controls.SymbolRegular.Grid24,
        ObjectType.Trigger => Wpf.Ui.Controls.SymbolRegular.Flash24,
        ObjectType.Synonym => Wpf.Ui.Controls.SymbolRegular.LinkMultiple24,
        ObjectType.Sequence => Wpf.Ui.Controls.SymbolRegular.ArrowSort24,
        ObjectType.User => Wpf.Ui.Controls.SymbolRegular.Person24,
        ObjectType.Role => Wpf.Ui.Controls.SymbolRegular.People24,
        ObjectType.Schema => Wpf.Ui.Controls.SymbolRegular.Code24,
        ObjectType.UserDefinedType => Wpf.Ui.Controls.SymbolRegular.NumberSymbol24,
        ObjectType.Login => Wpf.Ui.Controls.SymbolRegular.Person24,
        ObjectType.Credential => Wpf.Ui.Controls.SymbolRegular.Password24,
        _ => Wpf.Ui.Controls.SymbolRegular.Document24,
    };
}
