/*
 * Pairs an authentication mode with a text label as one immutable value, compared by both fields.
 */
using System.Runtime.CompilerServices;
using SqlCompare.App.Models;

namespace SqlCompare.App.ViewModels;

public sealed record AuthenticationOption(AuthenticationMode Mode, string Label);
