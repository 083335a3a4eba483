/*
 * Lifecycle callbacks that a hosted service implements, plus a callback type that receives the
 * path of a found file.
 */
using System.Security.Cryptography;


namespace Telderix.Applications.Common
{
    public interface IService
    {
        void OnStart(string[] args);
        void OnPause();
        void OnContinue();
        void OnCustomCommand(int command);
        void OnStop();
        void OnShutdown();
    }

    public delegate void FileFoundDelegate(string filepath);
}
