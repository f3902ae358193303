/*
 * Reads and writes string settings addressed by a scope and a key; each read takes a default from
 * the caller.
 */
namespace Torvetia.Core.Abstractions
{
    public interface ISettingsRepository
    {
        string Get(string scope, string key, string defaultValue);

        bool GetBool(string scope, string key, bool defaultValue);

        void Set(string scope, string key, string value);
    }
}
