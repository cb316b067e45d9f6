/*
 * Name-keyed text storage: Write saves contents under a name, and Read returns it.
 */
namespace Ralmelix.Core
{
    public interface IApiStateStore
    {
        string Read(string name);
        void Write(string name, string contents);
    }
}
