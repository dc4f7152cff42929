/*
 * The sections of the main window; the buttons on its left switch between them and the XAML shows
 * the panel whose section is current.
 */
namespace CalsaZa.App;

/// <summary>Section of the main window shown to the right of the navigation buttons.</summary>
public enum ShellSection
{
    Conversations,
    RemoteAccess,
    Contacts,
    About,
}
