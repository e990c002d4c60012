/*
 * Three horizontal text alignments; Left is zero, so it is the default.
 */
namespace PhotoStudio.Models;

public enum TextAlignmentOption
{
    Left = 0,
    Center = 1,
    Right = 2,
}
