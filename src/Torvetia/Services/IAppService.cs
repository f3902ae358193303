/*
 * Declares the contract for a service that can be started and stopped and reports its running
 * state, status text and an optional URL, plus a four-value outcome enum.
 */
namespace Torvetia.Services;

public interface IAppService
{
    string Key { get; }
    string Name { get; }
    string Description { get; }
    bool IsRunning { get; }
    string Status { get; }
    string? Url { get; }

    string Start();
    void Stop();
}

public enum UnknownOutcome
{
    Issued,
    NotIssued,
    CannotTell,
    OpenReceipt
}
