using System.Globalization;

namespace MelsaNia.Core;

/// Russian when Windows speaks Russian, English otherwise.
public static class Lang
{
    /// <summary>
    /// The culture is read on each call, so a change takes effect without a restart.
    /// </summary>
    public static bool Ru => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
    public static string T(string ru, string en) => Ru ? ru : en;
}
