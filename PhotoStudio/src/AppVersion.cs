/*
 * Holds the application version as a compile-time string constant.
 */
namespace PhotoStudio;

public static class AppVersion
{
    public const string Current = "3.0.8";
}
