using System;
using System.Collections.Generic;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Resultat de tota la cadena d'analisis AutoMix.
/// </summary>
public sealed record AutoMixAnalysis(
    AutoMixListening Listening,
    string TemplateId,
    IReadOnlyDictionary<ulong, AutoMixRole> Roles,
    IReadOnlySet<ulong> RolesByUser,
    AutoMixPlan Plan,
    IReadOnlyList<AutoMixConflict> Conflicts,
    IReadOnlyList<AutoMixConflict> ConflictsAfterPlan,
    IReadOnlyList<AutoMixRoleLevel> RoleLevels,
    bool Stale,
    IReadOnlyList<AutoMixFinding> Findings,
    int DismissedCount,
    IReadOnlyList<AutoMixChain> Chains
)
{
    /// <summary>Canvis indexats per clau.</summary>
    public IReadOnlyDictionary<string, AutoMixChange> Changes { get; init; }
        = new Dictionary<string, AutoMixChange>();

    /// <summary>Claus de canvi que l'usuari ha manat resoldre.</summary>
    public IReadOnlyList<string> Resolved { get; init; } = Array.Empty<string>();

    /// <summary>Puntuació estimada per a la pàgina "Resum".</summary>
    public int Score { get; init; } = 100;

    /// <summary>Puntuació anterior, si n'hi ha.</summary>
    public int? ScoreBefore { get; init; } = null;

    /// <summary>Resum de text llegible per a la pàgina "Resum".</summary>
    public string Summary { get; init; } = "";
}

/// <summary>
/// Resultat d'una execució real (dry-run o aplicada) del pas de mescla.
/// </summary>
public sealed record AutoMixResult(
    AutoMixPlan Plan,
    AutoMixMixStats Before,
    AutoMixMixStats After,
    IReadOnlyList<AutoMixRoleLevel> RolesBefore,
    IReadOnlyList<AutoMixRoleLevel> RolesAfter,
    IReadOnlyList<AutoMixConflict> ConflictsBefore,
    IReadOnlyList<AutoMixConflict> ConflictsAfter,
    int Renders,
    IReadOnlyList<AutoMixChain>? Chains = null
);
