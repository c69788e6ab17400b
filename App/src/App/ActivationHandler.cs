namespace App;

/// <summary>
/// Activates a licence key; false with the reason in message when it is refused.
/// </summary>
internal delegate bool ActivationHandler(string key, out string message);
