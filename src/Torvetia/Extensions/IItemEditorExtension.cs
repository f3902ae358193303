using System;
using System.Windows;
using Torvetia.Core.Models;

namespace Torvetia.Extensions;

/// <summary>
/// Item editor extension: contributes a labelled row to the item editor and persists its
/// control state with the item.
/// </summary>
public interface IItemEditorExtension
{
    /// <summary>Row label in the editor.</summary>
    string Label { get; }

    /// <summary>
    /// Create a row. <paramref name="item"/> is the item being edited (null for a new
    /// product); <paramref name="currentName"/> returns the name field's current text.
    /// <paramref name="owner"/> is the editor window.
    /// </summary>
    IItemEditorRow Create(Item? item, Window owner, Func<string> currentName);
}

/// <summary>
/// This is one row produced by IItemEditorExtension.Create. It holds the control and writes its
/// state back to the item.
/// </summary>
public interface IItemEditorRow
{
    /// <summary>
    /// This is the control placed in the editor row next to the extension's Label.
    /// </summary>
    FrameworkElement Element { get; }

    /// <summary>Store the control state to the edited item.</summary>
    void Save(Item item, int userId);
}
