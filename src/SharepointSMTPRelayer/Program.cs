/*
 * Starts the relayer, then blocks the main thread forever so it keeps serving.
 */
using System.Threading;

namespace SharepointSMTPRelayer
{
    class Program
    {
        static void Main()
        {
            new SMTPRelayer();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
