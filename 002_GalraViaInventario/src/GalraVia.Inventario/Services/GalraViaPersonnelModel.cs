/*
 * Immutable records with value equality, carrying employee and venue-table data between services.
 */
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// HasPhoto only flags whether a photo exists; no image data is held here.
/// </summary>
public sealed record EmployeeProfile(int Id, string Name, string Phone, string Address, bool Active, bool HasPhoto);
public sealed record VenueProfile(int Id, string Table, string Zone, int Capacity, bool Blocked);
