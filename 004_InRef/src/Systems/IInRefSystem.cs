/*
 * A system with an id and Initialize and Shutdown lifecycle calls.
 */
namespace InRef.Systems;

public interface IInRefSystem
{
    string Id { get; }
    void Initialize();
    void Shutdown();
}
