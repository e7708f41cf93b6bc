/*
 * Declares three sealed positional records that only hold data; record syntax gives them
 * immutability and value equality, and trailing parameters with defaults may be left out at
 * construction.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BRABELIX.Contracts;


namespace BRABELIX.App.Services;



/// <summary>
/// Only Ok, InitPoint, Razao and Mensagem are required; the ten later fields default to null, so a
/// response can be built from four arguments.
/// </summary>
public sealed record RespostaDaAssinatura(

    bool Ok,

    string? InitPoint,

    string Razao,

    string Mensagem,

    string? Ambiente = null,

    decimal? PrecoMensal = null,

    decimal? PrecoNovo = null,

    string? PrecoNovoDe = null,

    string? Sku = null,

    int? OfConexoes = null,

    decimal? PrecoBase = null,

    decimal? PrecoAdicional = null,

    bool? Indicado = null,

    string? AvisoEspera = null);



/// <summary>
/// Total is nullable while Adicional is not, so an additional amount can be given without a total;
/// only Nome has a default.
/// </summary>
public sealed record ProdutoInformado(

    string Sku,

    int Conexoes,

    decimal Adicional,

    decimal? Total,

    string? Nome = null);




/// <summary>
/// Only Documento and Nome are required; every contact and address field is an optional nullable
/// string defaulting to null.
/// </summary>
public sealed record TomadorInformado(

    string Documento,

    string Nome,

    string? InscricaoMunicipal = null,

    string? Fone = null,

    string? Logradouro = null,

    string? Numero = null,

    string? Complemento = null,

    string? Bairro = null,

    string? Cep = null,

    string? CodigoMunicipioIbge = null,

    string? Municipio = null,

    string? Uf = null);
