namespace BRABELIX.App.Services;

/// <summary>Uma ação que um degrau da escada oferece — o que <b>fazer</b> aqui, como verbo.</summary>
public sealed record AcaoEscada(string Id, string Rotulo);
