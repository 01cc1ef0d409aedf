/*
 * The action colour a SymbolContent takes from the Action*Brush resources; None keeps the
 * foreground.
 */
namespace ObsaNo.UI.Enums;

public enum ColourAction
{
    None,
    Add,
    Edit,
    Delete
}
