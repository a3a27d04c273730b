/*
 * Adapts a typed handler to untyped activation arguments: CanHandle checks the runtime type, and
 * HandleAsync casts with as, so non-T arguments arrive as null.
 */
namespace SyreTo.Winui3.Activation;

public abstract class ActivationHandler<T> : IActivationHandler
    where T : class
{
    protected virtual bool CanHandleInternal(T args) => true;

    protected abstract Task HandleInternalAsync(T args);

    public bool CanHandle(object args) => args is T t && CanHandleInternal(t);

    public async Task HandleAsync(object args)
    {
        await HandleInternalAsync(args as T);
    }
}
