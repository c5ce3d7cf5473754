/*
 * Defines the fixed string codes a module's lifecycle state can take. It also gives one list that
 * puts them in order, from USB detection through production, stock, project assignment and
 * service, then offline, after-sales return, production error, "HS" and recycling.
 */
namespace KayakAudioguide.Core;

public static class ModuleStates
{
    public const string DetecteUsb = "DETECTE_USB";
    public const string EnProduction = "EN_PRODUCTION";
    public const string ProductionOk = "PRODUCTION_OK";
    public const string PretEnStock = "PRET_EN_STOCK";
    public const string AffecteProjet = "AFFECTE_PROJET";
    public const string EnService = "EN_SERVICE";
    public const string HorsLigne = "HORS_LIGNE";
    public const string RetourSav = "RETOUR_SAV";
    public const string ErreurProduction = "ERREUR_PRODUCTION";
    public const string Hs = "HS";
    public const string Recycle = "RECYCLE";

    /// <summary>
    /// Holds each of the eleven constants exactly once, in the same order as they are declared
    /// above.
    /// </summary>
    public static readonly IReadOnlyList<string> OrderedStates = new[]
    {
        DetecteUsb,
        EnProduction,
        ProductionOk,
        PretEnStock,
        AffecteProjet,
        EnService,
        HorsLigne,
        RetourSav,
        ErreurProduction,
        Hs,
        Recycle
    };
}
