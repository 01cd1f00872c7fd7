using SqlCompare.Core.Model;

namespace SqlCompare.App.ViewModels;

/// <summary>Fluent symbol glyphs used to decorate object rows.</summary>
public static class ObjectTypeSymbols
{
    public static Wpf.Ui.Controls.SymbolRegular For(ObjectType type) => type switch
    {
        ObjectType.StoredProcedure => Wpf.Ui.Controls.SymbolRegular.AppsList24,
        ObjectType.ScalarFunction => Wpf.Ui.Controls.SymbolRegular.PuzzlePiece24,
        ObjectType.TableValuedFunction => Wpf.Ui.Controls.SymbolRegular.Table24,
        ObjectType.InlineTableValuedFunction => Wpf.Ui.Controls.SymbolRegular.TableSimple24,
        ObjectType.View => Wpf.Ui.Controls.SymbolRegular.Eye24,
        ObjectType.Table => Wpf.Ui.Controls.SymbolRegular.Grid24,
        ObjectType.Trigger => Wpf.Ui.Controls.SymbolRegular.Flash24,
        ObjectType.Synonym => Wpf.Ui.Controls.SymbolRegular.LinkMultiple24,
        ObjectType.SequenceObject => Wpf.Ui.Controls.SymbolRegular.ArrowSort24,
        ObjectType.User => Wpf.Ui.Controls.SymbolRegular.Person24,
        ObjectType.DatabaseRole => Wpf.Ui.Controls.SymbolRegular.People24,
        ObjectType.Schema => Wpf.Ui.Controls.SymbolRegular.Code24,
        ObjectType.UserDefinedDataType => Wpf.Ui.Controls.SymbolRegular.NumberSymbol24,
        ObjectType.AggregateFunction => Wpf.Ui.Controls.SymbolRegular.Calculator24,
        ObjectType.PartitionFunction => Wpf.Ui.Controls.SymbolRegular.Settings24,
        ObjectType.PartitionScheme => Wpf.Ui.Controls.SymbolRegular.Diagram24,
        ObjectType.Assembly => Wpf.Ui.Controls.SymbolRegular.Box24,
        ObjectType.ApplicationRole => Wpf.Ui.Controls.SymbolRegular.People24,
        ObjectType.XmlSchemaCollection => Wpf.Ui.Controls.SymbolRegular.Code24,
        ObjectType.DatabaseTrigger => Wpf.Ui.Controls.SymbolRegular.Database24,
        ObjectType.Default => Wpf.Ui.Controls.SymbolRegular.Pin24,
        ObjectType.Rule => Wpf.Ui.Controls.SymbolRegular.Ruler24,
        ObjectType.UserDefinedTableType => Wpf.Ui.Controls.SymbolRegular.Grid24,
        ObjectType.Certificate => Wpf.Ui.Controls.SymbolRegular.Certificate24,
        ObjectType.MessageType => Wpf.Ui.Controls.SymbolRegular.Mail24,
        ObjectType.Contract => Wpf.Ui.Controls.SymbolRegular.Handshake24,
        ObjectType.Queue => Wpf.Ui.Controls.SymbolRegular.List24,
        ObjectType.Service => Wpf.Ui.Controls.SymbolRegular.Server24,
        ObjectType.Route => Wpf.Ui.Controls.SymbolRegular.Send24,
        ObjectType.EventNotification => Wpf.Ui.Controls.SymbolRegular.Alert24,
        ObjectType.Login => Wpf.Ui.Controls.SymbolRegular.Person24,
        ObjectType.ExternalDataSource => Wpf.Ui.Controls.SymbolRegular.Cloud24,
        ObjectType.FullTextCatalog => Wpf.Ui.Controls.SymbolRegular.Search24,
        ObjectType.FullTextStoplist => Wpf.Ui.Controls.SymbolRegular.Search24,
        ObjectType.SearchPropertyList => Wpf.Ui.Controls.SymbolRegular.Search24,
        ObjectType.SymmetricKey => Wpf.Ui.Controls.SymbolRegular.Key24,
        ObjectType.AsymmetricKey => Wpf.Ui.Controls.SymbolRegular.Key24,
        ObjectType.DatabaseScopedCredential => Wpf.Ui.Controls.SymbolRegular.Password24,
        ObjectType.SecurityPolicy => Wpf.Ui.Controls.SymbolRegular.ShieldLock24,
        ObjectType.ExternalTable => Wpf.Ui.Controls.SymbolRegular.Globe24,
        _ => Wpf.Ui.Controls.SymbolRegular.Document24,
    };
}
