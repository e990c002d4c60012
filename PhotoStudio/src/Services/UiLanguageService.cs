/*
 * Holds the process-wide UI language and uses it to pick between a Korean string and an English
 * one.
 */
namespace PhotoStudio.Services;

public static class UiLanguageService
{
    public static UiLanguage Current { get; set; }

    public static bool IsEnglish => Current == UiLanguage.English;

    public static string Get(string korean, string english) => IsEnglish ? english : korean;
}
