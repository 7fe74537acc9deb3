/*
 * Defines nine item kinds; Device is listed first, so it is the enum's zero default.
 */
namespace AlsaFen.App.ViewModels;

public enum BrowserItemKind
{
    Device,
    Folder,
    VendorFolder,
    VendorParent,
    Parent,
    Clip,
    Sample,
    Preset,
    Template
}
