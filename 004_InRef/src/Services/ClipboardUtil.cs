using System.Runtime.InteropServices;
using System.Windows;

namespace InRef.Services;

/// <summary>
/// The system clipboard without exceptions: another program may hold it open, so each call retries
/// a few times and reports failure instead of throwing.
/// </summary>
public static class ClipboardUtil
{
    private const int Attempts = 5;
    private static int _suppressWrites;

    public static bool TrySetText(string text)
        => TryWrite(() => Clipboard.SetText(text ?? string.Empty));

    public static bool TrySetDataObject(object data, bool copy)
        => TryWrite(() => Clipboard.SetDataObject(data, copy));

    public static IDataObject? TryGetDataObject()
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return Clipboard.GetDataObject();
            }
            catch (Exception ex) when (attempt < Attempts && ex is COMException or ExternalException)
            {
                Thread.Sleep(20 * attempt);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Clipboard", "The clipboard could not be read.", ex);
                return null;
            }
        }
    }

    /// <summary>The system clipboard's change count, or null where it cannot be had.</summary>
    public static uint? TryGetSequenceNumber()
    {
        try
        {
            var number = GetClipboardSequenceNumber();
            return number == 0 ? null : number;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Until disposed, writes leave the system clipboard alone and report failure, so diagnostics
    /// never replace what the user copied.
    /// </summary>
    public static IDisposable SuppressSystemWritesForDiagnostics()
    {
        Interlocked.Increment(ref _suppressWrites);
        return new SuppressScope();
    }

    private static bool TryWrite(Action write)
    {
        if (Volatile.Read(ref _suppressWrites) > 0) return false;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                write();
                return true;
            }
            catch (Exception ex) when (attempt < Attempts && ex is COMException or ExternalException)
            {
                Thread.Sleep(20 * attempt);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Clipboard", "The clipboard could not be written.", ex);
                return false;
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    private sealed class SuppressScope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Interlocked.Decrement(ref _suppressWrites);
        }
    }
}
