using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace Sellavia.App;

/// <summary>
/// Light/dark colour pairs for the app's brush tokens (zinc palette). Each token becomes a
/// SolidColorBrush in the given resource dictionary; switching modes crossfades the colour of
/// brushes already in place instead of swapping them out.
/// </summary>
internal static class Theme
{
    public const string System = "system";
    public const string Light = "light";
    public const string Dark = "dark";
    public static string Mode { get; private set; } = System;

    /// <summary>
    /// Is the effective theme dark right now (an explicit pick wins; otherwise the OS).
    /// </summary>
    public static bool IsDark => Mode switch
    {
        Dark => true,
        Light => false,
        _ => !SystemAppsLight()
    };

    private static readonly Duration Crossfade = TimeSpan.FromMilliseconds(260);

    private static readonly Dictionary<string, (string Light, string Dark)> Tokens = new()
    {
        ["Background"] = ("#FFFFFF", "#09090B"),
        ["Foreground"] = ("#09090B", "#FAFAFA"),
        ["Popover"] = ("#FFFFFF", "#09090B"),
        ["PopoverForeground"] = ("#09090B", "#FAFAFA"),
        ["Primary"] = ("#18181B", "#FAFAFA"),
        ["PrimaryForeground"] = ("#FAFAFA", "#18181B"),
        ["Muted"] = ("#F4F4F5", "#27272A"),
        ["MutedForeground"] = ("#71717A", "#A1A1AA"),
        ["Accent"] = ("#F4F4F5", "#27272A"),
        ["AccentForeground"] = ("#18181B", "#FAFAFA"),
        ["Border"] = ("#E4E4E7", "#27272A"),
        ["Input"] = ("#E4E4E7", "#27272A"),
        ["Ring"] = ("#A1A1AA", "#52525B"),
        ["Destructive"] = ("#DC2626", "#F87171"),
        ["Success"] = ("#16A34A", "#4ADE80")
    };

    /// <summary>Re-paint <paramref name="resources"/> for the chosen mode, crossfading brushes already in use.</summary>
    public static void Apply(ResourceDictionary resources, string mode, bool animate = true)
    {
        // Any unrecognised mode string falls back to following the system.
        Mode = mode is Light or Dark ? mode : System;
        bool dark = IsDark;
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        foreach (var (key, (light, darkColor)) in Tokens)
        {
            // Six-digit hex values parse as fully opaque colours.
            var target = (Color)ColorConverter.ConvertFromString(dark ? darkColor : light);
            // Only unfrozen brushes can be animated; a missing or frozen entry is replaced with a
            // new brush instead.
            if (resources.Contains(key) && resources[key] is SolidColorBrush { IsFrozen: false } brush)
            {
                // BeginAnimation replaces any running animation, so a second switch mid-fade
                // starts from the colour currently shown. Even the instant case uses a zero-length
                // animation, because a held animated value would hide a plain assignment to Color.
                brush.BeginAnimation(
                    SolidColorBrush.ColorProperty,
                    animate ? new ColorAnimation(target, Crossfade) { EasingFunction = ease }
                            : new ColorAnimation(target, TimeSpan.Zero));
            }
            else
            {
                // Later Apply calls will find this brush unfrozen and fade it in place.
                resources[key] = Unfreezable(target);
            }
        }
    }

    /// <summary>A brush whose color is set through a one-time binding, so it is never frozen
    /// and its color stays animatable.</summary>
    private static SolidColorBrush Unfreezable(Color color)
    {
        var brush = new SolidColorBrush();
        // A property with a binding cannot be frozen, so this brush stays animatable even where
        // WPF would otherwise freeze resource brushes.
        BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, new Binding
        {
            Source = color,
            Mode = BindingMode.OneTime
        });
        return brush;
    }

    /// <summary>Keep tracking the OS while the choice is "system".</summary>
    public static void FollowSystem(ResourceDictionary resources)
    {
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Mode is checked when the event fires, so an explicit light or dark pick made later
            // is left alone.
            if (e.Category == UserPreferenceCategory.General && Mode == System)
            {
                // SystemEvents raises this event off the UI thread, so the brushes are updated
                // through the dispatcher.
                Application.Current.Dispatcher.Invoke(() => Apply(resources, System));
            }
        };
    }

    /// <summary>Is the OS apps theme light? (absent value → assume light.)</summary>
    public static bool SystemAppsLight()
    {
        object? v = Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1);
        // A missing key (null) or a non-integer value counts as light; only an explicit 0 means
        // dark.
        return v is not int i || i != 0;
    }

    /// <summary>Is the system (taskbar) theme light? Absent value → assume dark.</summary>
    public static bool TaskbarLight()
    {
        object? v = Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "SystemUsesLightTheme", 0);
        return v is int i && i != 0;
    }
}
