using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace PotatoMusic.App.Localization;

public sealed class LocConverter : IValueConverter
{
    public static readonly LocConverter Instance = new();

    /// <summary>Separator between key and argument string. Never rendered by itself.</summary>
    public const string ArgumentSeparator = "\u0001";

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A null parameter becomes an empty key, which yields an empty string.
        var token = parameter as string ?? string.Empty;
        var separator = token.IndexOf(ArgumentSeparator, StringComparison.Ordinal);
        if (separator < 0)
            return LocalizationService.Instance.Get(token);
        var key = token[..separator];
        var args = token[(separator + 1)..];
        return LocalizationService.Instance.Format(key, args);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public TrExtension() { }

    public TrExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>Optional argument text, passed as the single format argument.</summary>
    public string Args { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // With no Args the token is the plain key, so Convert takes the Get path.
        var token = string.IsNullOrEmpty(Args) ? Key : Key + LocConverter.ArgumentSeparator + Args;

        // Hot binding: bound to CurrentLanguageCode so the text is re-evaluated
        // whenever the language changes; a one-shot value would freeze at startup.
        var binding = new Binding(nameof(LocalizationService.CurrentLanguageCode))
        {
            Source = LocalizationService.Instance,
            Mode = BindingMode.OneWay,
            Converter = LocConverter.Instance,
            ConverterParameter = token,
        };

        return binding.ProvideValue(serviceProvider);
    }
}
