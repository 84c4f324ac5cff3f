using System;
using System.Collections.Generic;

namespace GalraVia.Inventario.Services;

public sealed record BusinessSettings(string Name, string Address, string Phone, string ReceiptFooter, string TaxJurisdiction, int Revision, DateTime UpdatedUtc);
public sealed record BusinessSettingsAudit(DateTime ChangedUtc, int AdminUserId, string SqlLogin, int PreviousRevision, int NewRevision, string Reason, string PreviousName, string NewName, string PreviousAddress, string NewAddress, string PreviousPhone, string NewPhone, string PreviousFooter, string NewFooter, string PreviousJurisdiction, string NewJurisdiction)
{
    public string AdminName { get; init; } = "Administrador";
}
public sealed record BusinessSettingsResult(BusinessSettings Current, IReadOnlyList<BusinessSettingsAudit> History);
