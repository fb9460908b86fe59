/*
 * A store of string settings read and written by string key.
 */
namespace Dratetra.Core.Services
{
    public interface ISettingsService
    {
        string Get(string key);

        void Set(string key, string value);
    }
}
