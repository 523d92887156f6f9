/*
 * Maps I/O channel role enums to the labels shown in the configuration UI and back again. Both
 * converters format through the static helper. Their ConvertBack methods also accept alternative
 * labels and map any unknown text to None.
 */
using System.Windows.Data;
using MineLix.Models;
using MineLix.Models.Audio;

namespace MineLix.Views;

public static class IoConfigRoleDisplayHelper
{
    /// <summary>
    /// Any role other than Mic or Ref, including None, displays as None.
    /// </summary>
    public static string FormatInputRole(IoInputChannelRole role) => role switch
    {
        IoInputChannelRole.Mic => "MIC",
        IoInputChannelRole.Ref => "External REF",
        _ => "None",
    };

    public static string FormatOutputRole(IoOutputChannelRole role) => role switch
    {
        IoOutputChannelRole.ExcitationOut => "Speaker / Excitation",
        IoOutputChannelRole.RefOut => "REF Send",
        _ => "None",
    };
}

public sealed class IoInputChannelRoleDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is IoInputChannelRole role)
        {
            return IoConfigRoleDisplayHelper.FormatInputRole(role);
        }

        // Values that are not roles pass through as their text, and null becomes an empty string.
        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The full label and the shorter REF both map back to Ref. Any other text, null included,
        // gives None rather than failing.
        return (value?.ToString()) switch
        {
            "MIC" => IoInputChannelRole.Mic,
            "External REF" => IoInputChannelRole.Ref,
            "REF" => IoInputChannelRole.Ref,
            _ => IoInputChannelRole.None,
        };
    }
}

public sealed class IoOutputChannelRoleDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is IoOutputChannelRole role)
        {
            return IoConfigRoleDisplayHelper.FormatOutputRole(role);
        }

        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Every label the helper produces round-trips, and several extra spellings map to the same
        // two roles. Anything else becomes None.
        return (value?.ToString()) switch
        {
            "Speaker / Excitation" => IoOutputChannelRole.ExcitationOut,
            "OUT" => IoOutputChannelRole.ExcitationOut,
            "REF Send" => IoOutputChannelRole.RefOut,
            "Loopback REF" => IoOutputChannelRole.RefOut,
            "Excitation OUT" => IoOutputChannelRole.ExcitationOut,
            "REF OUT" => IoOutputChannelRole.RefOut,
            _ => IoOutputChannelRole.None,
        };
    }
}
