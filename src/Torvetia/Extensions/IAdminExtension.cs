using System.Windows;
using Torvetia.Core.Models;

namespace Torvetia.Extensions;

/// <summary>
/// Admin extension: contributes a menu item in the admin panel and the view shown for it.
/// </summary>
public interface IAdminExtension
{
    /// <summary>Menu entry title.</summary>
    string Title { get; }

    /// <summary>
    /// This has no documented format; it is shown alongside Title in the admin panel.
    /// </summary>
    string Description { get; }

    /// <summary>Lowest role allowed to open this entry.</summary>
    int MinRole { get; }

    /// <summary>
    /// This is called to build the view for the menu entry. It receives the owning window and the
    /// signed-in user, so the view can check permissions beyond MinRole.
    /// </summary>
    FrameworkElement CreateView(Window owner, User user);
}
