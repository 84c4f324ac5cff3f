/*
 * Reads and changes staff members and venue tables in SQL Server, opening a new connection for
 * each call. Listing, photo changes and table listing first run a session check for
 * "module.personal", or "module.configuracion" when `configuration` is true, on the same open
 * connection before doing any work. Saving and table creation instead pass the current session
 * token to a stored procedure. Input is trimmed and range-checked before any connection opens, so
 * bad input throws ArgumentException without reaching the database.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
namespace GalraVia.Inventario.Services;
public sealed class StaffAdministrationService
{
    private string Cs;
    public StaffAdministrationService(string cs) => Cs = cs;
    public async Task<IReadOnlyList<EmployeeProfile>> ListAsync()
    {
        await using SqlConnection connection = new(Cs); await connection.OpenAsync(); await SecurityAccess.RequireSessionAsync(connection, "module.personal");
        // The CASE returns only a bit saying whether a photo exists, so the photo bytes are not
        // transferred when listing. Active staff sort first, then everyone by name.
        await using SqlCommand command = new("SELECT Id,DisplayName,Phone,Address,IsActive,CONVERT(bit,CASE WHEN PhotoBytes IS NULL THEN 0 ELSE 1 END) FROM dbo.ServiceStaff ORDER BY IsActive DESC,DisplayName", connection);
        await using SqlDataReader reader = await command.ExecuteReaderAsync(); List<EmployeeProfile> rows = [];
        while (await reader.ReadAsync()) rows.Add(new(reader.GetInt32(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetBoolean(4), reader.GetBoolean(5)));
        return rows;
    }
    public async Task<int> SaveAsync(Guid key, int? id, string name, string? phone, string? address, string? pin, bool active)
    {
        // An empty PIN becomes null, which the JSON below reports as pinChanged false; phone and
        // address stay null when not given.
        name = name.Trim(); phone = phone?.Trim(); address = address?.Trim(); pin = string.IsNullOrEmpty(pin) ? null : pin;
        // A new member (no id) must come with a PIN. For example, id null with pin "" throws. So
        // do pin "123" (too short) and "12a4" (not all digits). A phone of spaces trims to "" and
        // passes, then is sent as NULL below.
        if (key == Guid.Empty || name.Length < 2 || name.Length > 100 || phone?.Length > 40 || address?.Length > 240 || (!id.HasValue && pin == null) || pin != null && pin.Length is < 4 or > 12 || pin?.Any(a => a < '0' || a > '9') == true) throw new ArgumentException("Nombre de 2 a 100 caracteres y PIN de 4 a 12 números. Revisa teléfono y dirección.");
        await using SqlConnection connection = new(Cs); await connection.OpenAsync();
        await using SqlCommand command = new("dbo.QuarilioSaveStaff", connection) { CommandType = System.Data.CommandType.StoredProcedure };
        // Blank phone or address becomes DBNull. @details holds name, phone, address and active,
        // plus only whether the PIN changed, never the PIN itself.
        command.Parameters.Add("@session", System.Data.SqlDbType.UniqueIdentifier).Value = ApplicationSession.Token; command.Parameters.Add("@key", System.Data.SqlDbType.UniqueIdentifier).Value = key; command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id.HasValue ? id.Value : DBNull.Value; command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 100).Value = name; command.Parameters.Add("@phone", System.Data.SqlDbType.NVarChar, 40).Value = string.IsNullOrWhiteSpace(phone) ? DBNull.Value : phone; command.Parameters.Add("@address", System.Data.SqlDbType.NVarChar, 240).Value = string.IsNullOrWhiteSpace(address) ? DBNull.Value : address; command.Parameters.Add("@pin", System.Data.SqlDbType.NVarChar, 20).Value = pin == null ? DBNull.Value : pin; command.Parameters.Add("@active", System.Data.SqlDbType.Bit).Value = active; command.Parameters.Add("@admin", System.Data.SqlDbType.Int).Value = ApplicationSession.Require().UserId; command.Parameters.Add("@details", System.Data.SqlDbType.NVarChar, -1).Value = JsonSerializer.Serialize(new { name, phone, address, active, pinChanged = pin != null });
        // Returns the first column of the first row the procedure yields, converted to int.
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }
    public async Task SetPhotoAsync(int id, byte[]? bytes, string? mime)
    {
        // The session check runs here before the work is handed to a new ServiceStaffService built
        // on the same connection string.
        await using SqlConnection connection = new(Cs); await connection.OpenAsync(); await SecurityAccess.RequireSessionAsync(connection, "module.personal"); await new ServiceStaffService(Cs).SetPhotoAsync(id, bytes, mime);
    }
    public async Task<IReadOnlyList<VenueProfile>> TablesAsync(bool configuration = false)
    {
        await using SqlConnection connection = new(Cs); await connection.OpenAsync(); await SecurityAccess.RequireSessionAsync(connection, configuration ? "module.configuracion" : "module.personal");
        // The inner join leaves out tables whose zone row is missing. Rows are ordered by zone
        // name, then table label.
        await using SqlCommand command = new("SELECT t.Id,t.TableLabel,z.Name,t.Capacity,t.IsBlocked FROM dbo.ServiceVenueTables t JOIN dbo.ServiceVenueZones z ON z.Id=t.ZoneId ORDER BY z.Name,t.TableLabel", connection);
        await using SqlDataReader reader = await command.ExecuteReaderAsync(); List<VenueProfile> rows = [];
        while (await reader.ReadAsync()) rows.Add(new(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetBoolean(4))); return rows;
    }
    public async Task AddTableAsync(string table, string zone, int capacity, bool configuration = false)
    {
        // Limits match the parameter sizes below: labels of 1–80 characters and capacity 1–100, so
        // capacity 0 or 101 throws.
        table = table.Trim(); zone = zone.Trim(); if (table.Length < 1 || table.Length > 80 || zone.Length < 1 || zone.Length > 80 || capacity < 1 || capacity > 100) throw new ArgumentException("Indica mesa, zona y capacidad entre 1 y 100.");
        await using SqlConnection connection = new(Cs); await connection.OpenAsync();
        // The same flag that picks the permission in TablesAsync is passed on as @Configuration.
        await using SqlCommand command = new("dbo.QuarilioCreateVenueTable", connection) { CommandType = System.Data.CommandType.StoredProcedure }; command.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = ApplicationSession.Token; command.Parameters.Add("@Configuration", SqlDbType.Bit).Value = configuration; command.Parameters.Add("@Table", SqlDbType.NVarChar, 80).Value = table; command.Parameters.Add("@Zone", SqlDbType.NVarChar, 80).Value = zone; command.Parameters.Add("@Capacity", SqlDbType.Int).Value = capacity; await command.ExecuteNonQueryAsync();
    }
}
