/*
 * Holds a fixed set of systems whose ids must be unique ignoring case, and runs their lifecycle.
 * Initialize starts them in registration order and records each one that succeeds. If one throws,
 * the systems already started are shut down in reverse order and the exception is rethrown.
 * Dispose shuts down the recorded systems in reverse order, once. GetRequired looks up a
 * registered system by type.
 */
namespace InRef.Systems;

public sealed class SystemHost : IDisposable
{
    private readonly IReadOnlyList<IInRefSystem> _systems;
    private readonly List<IInRefSystem> _initialized = new();
    private bool _disposed;

    public SystemHost(IEnumerable<IInRefSystem> systems)
    {
        ArgumentNullException.ThrowIfNull(systems);
        // Copied once, so the duplicate check and every later pass see the same list.
        _systems = systems.ToArray();
        var duplicate = _systems
            .GroupBy(system => system.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"System id '{duplicate.Key}' is registered more than once.");
        }
    }

    public void Initialize()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A non-empty list marks an earlier start. A failed start clears it, so Initialize may be
        // called again after an exception.
        if (_initialized.Count != 0)
        {
            throw new InvalidOperationException("The system host has already been initialized.");
        }

        try
        {
            foreach (var system in _systems)
            {
                system.Initialize();
                _initialized.Add(system);
            }
        }
        catch
        {
            ShutdownInitializedSystems();
            throw;
        }
    }

    public T GetRequired<T>() where T : class, IInRefSystem
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // SingleOrDefault throws if more than one registered system is assignable to T.
        return _systems.OfType<T>().SingleOrDefault()
            ?? throw new InvalidOperationException($"System '{typeof(T).Name}' is not registered.");
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        ShutdownInitializedSystems();
    }

    private void ShutdownInitializedSystems()
    {
        for (var index = _initialized.Count - 1; index >= 0; index--)
        {
            try
            {
                _initialized[index].Shutdown();
            }
            catch
            {
                // Continue shutting down the remaining systems. The caller may already
                // be reporting a more specific initialisation failure.
            }
        }
        _initialized.Clear();
    }
}
