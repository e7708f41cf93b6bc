/*
 * Exception with a fixed message saying the database is open in another BRABELIX window.
 */
namespace BRABELIX.App.Services;

public sealed class BaseEmOutraJanelaException : Exception
{
    public BaseEmOutraJanelaException() : base("A base está aberta em outra janela do BRABELIX.")
    {
    }
}
