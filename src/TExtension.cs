/*
 * Lets XAML write {T Key} and receive the interface string from Loc.T, resolved once when the
 * markup loads.
 */
using System.Windows.Markup;

namespace PC2TV;

/// <summary>Разметочное расширение <c>{T Key}</c>: строка интерфейса по ключу.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public TExtension()
    {
    }

    public TExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
