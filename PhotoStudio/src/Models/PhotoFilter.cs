/*
 * Lists the colour filters with explicit integer values; None is zero, so it is the default.
 */
namespace PhotoStudio.Models;

public enum PhotoFilter
{
    None = 0,
    RoseFilm1 = 1,
    NordicCyan2 = 2,
    AiryGreen3 = 3,
    BlossomPink4 = 4,
    ArriHelios5 = 5,
    Disney6 = 6,
    BlackWhite7 = 7,
    HydrangeaTeal8 = 8,
}
