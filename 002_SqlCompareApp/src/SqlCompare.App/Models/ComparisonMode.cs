/*
 * Lists three comparison modes as plain values: Schema, Server and Data.
 */
namespace SqlCompare.App.Models;

public enum ComparisonMode
{
    Schema,
    Server,
    Data
}
