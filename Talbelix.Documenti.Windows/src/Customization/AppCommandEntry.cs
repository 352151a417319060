/*
 * Links a command's id and title to its menu item and protection flag.
 */
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows.Customization;

internal sealed record AppCommandEntry(string Id, string Title, MenuItem MenuItem, bool ProtectedMenu);
