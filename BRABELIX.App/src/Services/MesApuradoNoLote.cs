/*
 * Record pairing a MesDeRvPendente with an ApuracaoMes, compared by value.
 */
using BRABELIX.App.ViewModels;
using BRABELIX.Import;
using BRABELIX.Import.Nota;

namespace BRABELIX.App.Services;

public sealed record MesApuradoNoLote(MesDeRvPendente Mes, ApuracaoMes Apuracao);
