/*
 * Origins an image path can have, with None as the zero default.
 */
namespace GalvaLia.Common.Events;

public enum ImagePathSource
{
    None = 0,
    Kernel,
    Cmdline,
}
