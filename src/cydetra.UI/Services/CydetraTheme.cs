/*
 * Declares the two theme choices, Light and Dark.
 */
using System.Windows;

namespace cydetra.UI.Services;

/// <summary>
/// Light is the default value.
/// </summary>
public enum CydetraTheme { Light, Dark }
