/*
 * Reads all stored key bindings and sets the gesture string for one action.
 */
using System.Collections.Generic;
using Torvetia.Core.Models;

namespace Torvetia.Core.Abstractions
{
    public interface IKeyBindingRepository
    {
        IReadOnlyList<KeyBinding> GetAll();

        void Set(string action, string gesture);
    }
}
