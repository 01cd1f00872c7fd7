/*
 * Names the three kinds of comparison: schema, server and table row data.
 */
namespace SqlCompare.Core.Comparison;

public enum ComparisonKind { Schema, Server, Data }
