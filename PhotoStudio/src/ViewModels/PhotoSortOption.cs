/*
 * Sort orders by modified time, file name, size or resolution, each both ways; ModifiedDescending
 * is zero, so it is the default.
 */
namespace PhotoStudio.ViewModels;

public enum PhotoSortOption
{
    ModifiedDescending = 0,
    ModifiedAscending = 1,
    FileNameAscending = 2,
    FileNameDescending = 3,
    SizeDescending = 4,
    SizeAscending = 5,
    ResolutionDescending = 6,
    ResolutionAscending = 7,
}
