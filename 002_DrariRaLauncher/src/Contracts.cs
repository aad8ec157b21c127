/*
 * Declares the contracts for verifying signatures, fetching a manifest and downloads, and starting
 * the game or bootstrapper.
 */
using System.Threading;

namespace DrariRa.Launcher
{
    public interface ISignature
    {
        bool Verify(byte[] data, byte[] signature);
        string KeyId { get; }
    }

    public interface ITransport
    {
        byte[] Manifest(CancellationToken cancel);
        /// <summary>
        /// Like Manifest, it can be cancelled, and it reports progress as two long values.
        /// </summary>
        void Download(Update update, string destination, System.Action<long, long> progress, CancellationToken cancel);
    }

    public interface IRuntime
    {
        bool GameRunning();
        void Game(string root, string[] args);
        void Bootstrapper(string root, string token);
    }
}
