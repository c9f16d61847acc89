/*
 * Startup state, whether the user can change it, and a hint for the user.
 */
namespace LogiOn.UI;

internal sealed record StartupStatus(bool Enabled, bool Available, string Detail);
