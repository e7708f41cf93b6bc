using System.Collections.Generic;

namespace BRABELIX.App.Services;

/// <summary>O que um campo da tela aceita: controle, rótulo, o que aceita, fonte, título, texto miúdo, exemplo e âncora do anexo.</summary>
public sealed record CampoDaAjuda(
    string Id, string? Controle, string? Rotulo, string? Aceita, string? Fonte,
    string? Titulo, string? EmMiudos, string? Exemplo, string? AncoraDoAnexo);

/// <summary>A Ajuda de uma rota, na forma pronta pra tela.</summary>
public sealed record TelaDaAjuda(
    string Rota, string Rotulo, string Grupo, string OQueFaz,
    IReadOnlyList<CampoDaAjuda> Campos, string? Video = null, int? VideoSegundos = null);
