/*
 * The two interface languages; Korean is zero, so it is the default.
 */
namespace PhotoStudio.Services;

public enum UiLanguage
{
    Korean = 0,
    English = 1,
}
