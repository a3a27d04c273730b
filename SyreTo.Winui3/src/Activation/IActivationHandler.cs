namespace SyreTo.Winui3.Activation;

/// <summary>Handles one kind of app activation.</summary>
public interface IActivationHandler
{
    bool CanHandle(object args);

    Task HandleAsync(object args);
}
