/*
 * Reports whatever instant it was given or last assigned, and never advances by itself.
 */
namespace BRABELIX.App.Services;

public sealed class RelogioFixo : IClockApp
{
    public RelogioFixo(DateTimeOffset agora)
    {
        Agora = agora;
    }

    public DateTimeOffset Agora { get; set; }
}
