/*
 * Arrow drag modes: move, scale, rotate, or either endpoint; None is zero.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Tools.Arrow;

internal enum ArrowTransformMode : byte
{
    None,
    Move,
    Scale,
    Rotate,
    FromEndpoint,
    ToEndpoint
}
