using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Messenger.Desktop;

/// <summary>
/// Ways the brand mark can be displayed.
/// </summary>
public enum BrandMarkMode
{
    Icon,
    Wordmark,
    Full,
}
