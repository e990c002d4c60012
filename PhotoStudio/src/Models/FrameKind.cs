/*
 * Lists the frame styles with explicit integer values, from no frame through three soft print
 * variants.
 */
namespace PhotoStudio.Models;

public enum FrameKind
{
    None = 0,
    WhiteBorder = 1,
    Polaroid = 2,
    Film = 3,
    Gallery = 4,
    CameraMetadata = 5,
    SoftPrintWarm = 6,
    SoftPrintCool = 7,
    SoftPrintGreen = 8,
}
