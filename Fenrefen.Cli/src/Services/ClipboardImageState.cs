/*
 * Three outcomes of checking the clipboard for an image, with CantTell kept separate from None.
 */
namespace Fenrefen.Cli.Services;

internal enum ClipboardImageState
{
    Image,
    None,
    CantTell,
}
