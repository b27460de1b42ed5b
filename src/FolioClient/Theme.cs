/*
 * Fixed colors shared by the form's controls. Each is built once from red, green and blue
 * components, so every control that reads one gets the same value.
 */
using System.Drawing;

namespace FolioClient;

/// <summary>PelraNor brand palette.</summary>
internal static class Theme
{
    public static readonly Color Cyan = Color.FromArgb(0x00, 0xD4, 0xFF);
    public static readonly Color PolishedDark = Color.FromArgb(0x08, 0x0C, 0x14);
    public static readonly Color Ink = Color.FromArgb(0xFE, 0xFE, 0xFE);
    public static readonly Color Canvas = Color.FromArgb(13, 27, 42);
    public static readonly Color Muted = Color.FromArgb(0xA0, 0xAE, 0xC0);
    public static readonly Color OnCyan = Color.FromArgb(4, 18, 31);
}
