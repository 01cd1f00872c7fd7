/*
 * Tells whether an item exists only on one side or differs between both.
 */
namespace SqlCompare.Core.Comparison;

public enum DifferenceKind { OnlyInSource, OnlyInTarget, Different }
