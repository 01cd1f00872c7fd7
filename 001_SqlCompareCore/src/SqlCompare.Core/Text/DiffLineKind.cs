/*
 * Tags each line of a text diff as unchanged, removed, added or modified.
 */
namespace SqlCompare.Core.Text;

public enum DiffLineKind { Equal, Removed, Added, Modified }
