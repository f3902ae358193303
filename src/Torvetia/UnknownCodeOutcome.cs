/*
 * Names five outcomes. Cancel is zero, so a default value means Cancel.
 */
namespace Torvetia;

public enum UnknownCodeOutcome
{
    Cancel = 0,
    Queued = 1,
    Ignored = 2,
    Attached = 3,
    NewItem = 4,
}
