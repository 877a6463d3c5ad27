using System.Runtime.InteropServices;

namespace PelviTra.Console.Isolation;

internal static class ProcessSignals
{
    /// <summary>
    /// Until disposed, SIGINT (Ctrl+C reaches the whole console group) and SIGTERM do not end the
    /// process: the worker stops only when its parent says "stop" or closes the command pipe.
    /// </summary>
    public static IDisposable IgnoreTermination()
    {
        var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => context.Cancel = true);
        var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => context.Cancel = true);
        return new Registrations(interrupt, terminate);
    }

    private sealed class Registrations(params IDisposable[] registrations) : IDisposable
    {
        public void Dispose()
        {
            foreach (var registration in registrations) registration.Dispose();
        }
    }
}
