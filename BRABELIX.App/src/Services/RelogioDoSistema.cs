/*
 * Reports the current time, read anew from the system UTC clock on each access.
 */
namespace BRABELIX.App.Services;

public sealed class RelogioDoSistema : IClockApp
{
    public DateTimeOffset Agora => DateTimeOffset.UtcNow;
}
