/*
 * Keeps a set of status action providers and merges their offers into one ordered list of actions.
 * Register adds a provider, replacing any earlier one with the same id, and returns a lease whose
 * disposal removes it again. Both changes raise ProvidersChanged outside the lock. Resolve copies
 * the registrations under the lock, then asks each provider outside it. It records any provider
 * failures in LastProviderErrors. It picks either one exclusive contribution or all non-exclusive
 * ones, and filters, sorts and de-duplicates their actions.
 */
using InRef.Systems.Shell.Domain;

namespace InRef.Systems.Shell.Application;

public sealed class EditorStatusActionRegistry
{
    /// <summary>
    /// Guards the registration list, the id counter and the stored error list.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Registration> _registrations = [];
    /// <summary>
    /// Ids only grow, so a higher id always means a later registration; Resolve uses this to break
    /// ties.
    /// </summary>
    private long _nextRegistrationId;
    private IReadOnlyList<string> _lastProviderErrors = [];

    public event EventHandler? ProvidersChanged;

    /// <summary>
    /// Provider failures from the most recent resolution. Empty when every
    /// provider returned successfully. Exposed so the host can surface
    /// "some providers errored" diagnostics without them being silent.
    /// </summary>
    public IReadOnlyList<string> LastProviderErrors
    {
        // The stored array is replaced whole and never changed afterwards, so callers can read the
        // returned list without holding the lock.
        get { lock (_gate) return _lastProviderErrors; }
    }

    public IDisposable Register(IEditorStatusActionProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (string.IsNullOrWhiteSpace(provider.ProviderId))
        {
            throw new ArgumentException("A status action provider must have a stable id.", nameof(provider));
        }

        Registration registration;
        lock (_gate)
        {
            // Ids are matched ignoring case, so registering "Git" after "git" replaces the first
            // provider instead of adding a second one.
            _registrations.RemoveAll(existing =>
                string.Equals(existing.Provider.ProviderId, provider.ProviderId, StringComparison.OrdinalIgnoreCase));
            registration = new Registration(++_nextRegistrationId, provider);
            _registrations.Add(registration);
        }

        // Raised after the lock is released, so handlers can call Register or Resolve without
        // deadlocking on the gate.
        RaiseProvidersChanged();
        return new RegistrationLease(this, registration.Id);
    }

    public IReadOnlyList<EditorStatusActionOffer> Resolve(EditorStatusActionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        Registration[] registrations;
        lock (_gate)
        {
            // Providers run on this copy outside the lock, so a provider that registers or
            // unregisters while resolving does not change the current pass.
            registrations = _registrations.OrderBy(item => item.Id).ToArray();
        }

        var contributions = new List<(long RegistrationId, EditorStatusActionContribution Contribution)>();
        var errors = new List<string>();
        foreach (var registration in registrations)
        {
            try
            {
                var contribution = registration.Provider.Resolve(context);
                // A null contribution, or one with no actions, is skipped and does not count as an
                // error.
                if (contribution?.Actions is { Count: > 0 })
                {
                    contributions.Add((registration.Id, contribution));
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{registration.Provider.ProviderId}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        lock (_gate)
        {
            _lastProviderErrors = errors.ToArray();
        }

        // Among exclusive contributions, the highest Priority wins and ties go to the newest
        // registration. With ids 1 and 2 both exclusive at priority 5, id 2 wins.
        var exclusive = contributions
            .Where(item => item.Contribution.IsExclusive)
            .OrderByDescending(item => item.Contribution.Priority)
            .ThenByDescending(item => item.RegistrationId)
            .FirstOrDefault();
        // FirstOrDefault on a value tuple yields a default tuple whose Contribution is null, which
        // means no exclusive contribution was found.
        var selectedContributions = exclusive.Contribution is null
            ? contributions.Where(item => !item.Contribution.IsExclusive)
            : [exclusive];
        // Actions are sorted by contribution priority, then action priority, then oldest
        // registration. The first action with a given StableId, compared ignoring case, is kept.
        // Actions with a blank StableId are dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return selectedContributions
            .SelectMany(item => item.Contribution.Actions.Select(action => (item.Contribution.Priority, item.RegistrationId, Action: action)))
            .Where(item => item.Action.IsVisible && item.Action.IsEnabled)
            .OrderByDescending(item => item.Priority)
            .ThenByDescending(item => item.Action.Priority)
            .ThenBy(item => item.RegistrationId)
            .Select(item => item.Action)
            .Where(action => !string.IsNullOrWhiteSpace(action.StableId) && seen.Add(action.StableId))
            .ToArray();
    }

    private void Unregister(long registrationId)
    {
        var removed = false;
        lock (_gate)
        {
            // A lease for a provider that was already replaced by a newer Register finds nothing
            // here, so no event is raised.
            var index = _registrations.FindIndex(item => item.Id == registrationId);
            if (index >= 0)
            {
                _registrations.RemoveAt(index);
                removed = true;
            }
        }
        if (removed)
        {
            RaiseProvidersChanged();
        }
    }

    private void RaiseProvidersChanged()
    {
        var handlers = ProvidersChanged;
        if (handlers is null)
        {
            return;
        }
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler>())
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch
            {
                // A status provider refresh must never take down host UI code.
            }
        }
    }

    private sealed record Registration(long Id, IEditorStatusActionProvider Provider);

    private sealed class RegistrationLease : IDisposable
    {
        private EditorStatusActionRegistry? _owner;
        private readonly long _registrationId;

        public RegistrationLease(EditorStatusActionRegistry owner, long registrationId)
        {
            _owner = owner;
            _registrationId = registrationId;
        }

        public void Dispose()
        {
            // Exchange clears the owner atomically, so disposing the lease twice, or from two
            // threads, unregisters only once.
            Interlocked.Exchange(ref _owner, null)?.Unregister(_registrationId);
        }
    }
}
