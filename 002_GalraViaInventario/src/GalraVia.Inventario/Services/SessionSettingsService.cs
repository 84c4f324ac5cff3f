/*
 * Writes the business settings and a staff member's compensation policy through stored procedures,
 * and reads business settings through BusinessSettingsService. OpenAsync is the shared entry
 * point: it requires the current application session, runs the session permission check on a
 * short-lived connection, and then returns a report connection from ServiceStaffService for the
 * session's user. Each public method obtains its connection this way and disposes it in a finally
 * block. Both save calls send the caller's operation key and expected current values along with
 * the new values.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace GalraVia.Inventario.Services;

public sealed class SessionSettingsService
{
    private readonly string _cs;
    public SessionSettingsService(string cs) { _cs = cs; }
    /// <summary>
    /// The check connection is disposed before the returned connection is opened. The returned
    /// connection belongs to the caller, who must dispose it. The permission defaults to the
    /// configuration module.
    /// </summary>
    private async Task<SqlConnection> OpenAsync(string permission = "module.configuracion") {
        var identity=ApplicationSession.Require(); var check=new SqlConnection(_cs);
        try { await check.OpenAsync(); await SecurityAccess.RequireSessionAsync(check,permission); }
        finally { if(check!=null) await check.DisposeAsync(); }
        return await new ServiceStaffService(_cs,null).OpenReportConnectionAsync(identity.UserId,CancellationToken.None,permission);
    }
    public async Task<BusinessSettingsResult> ReadAsync() {
        // The read is delegated to BusinessSettingsService with the session's user id, while the
        // connection from OpenAsync is disposed afterwards.
        SqlConnection c=await OpenAsync(); try { return await new BusinessSettingsService(_cs,null).ReadAsync(ApplicationSession.Require().UserId); }
        finally { if(c!=null) await c.DisposeAsync(); }
    }
    public async Task SaveBusinessAsync(Guid operationKey,int expectedRevision,string businessName,string address,string phone,string receiptFooter,string taxJurisdiction,string reason) {
        // The session's id and user name are sent as the admin who made the change.
        var authenticated=ApplicationSession.Require();
        SqlConnection c=await OpenAsync(); try { await using var q=new SqlCommand("dbo.QuarilioBusinessSettingsUpdate",c){CommandType=CommandType.StoredProcedure};
            q.Parameters.Add("@OperationKey",SqlDbType.UniqueIdentifier).Value=operationKey;q.Parameters.Add("@ExpectedRevision",SqlDbType.Int).Value=expectedRevision;
            // Every text argument except the user name is trimmed, so a null argument throws a
            // NullReferenceException before the procedure runs.
            q.Parameters.Add("@BusinessName",SqlDbType.NVarChar,100).Value=businessName.Trim();q.Parameters.Add("@BusinessAddress",SqlDbType.NVarChar,200).Value=address.Trim();
            q.Parameters.Add("@BusinessPhone",SqlDbType.NVarChar,40).Value=phone.Trim();q.Parameters.Add("@ReceiptFooter",SqlDbType.NVarChar,200).Value=receiptFooter.Trim();
            q.Parameters.Add("@TaxJurisdiction",SqlDbType.NVarChar,80).Value=taxJurisdiction.Trim();q.Parameters.Add("@AdminUserId",SqlDbType.Int).Value=authenticated.UserId;
            q.Parameters.Add("@AdminUserName",SqlDbType.NVarChar,100).Value=authenticated.UserName;q.Parameters.Add("@Reason",SqlDbType.NVarChar,400).Value=reason.Trim();
            await q.ExecuteNonQueryAsync();}
        finally { if(c!=null) await c.DisposeAsync(); }
    }
    public async Task SavePolicyAsync(Guid operationKey, int staffId,string expectedMode,decimal expectedPercent,bool expectedTips,string mode,decimal percent,bool tipsEnabled,string reason) {
        var identity=ApplicationSession.Require();
        // This call checks the personnel-module permission rather than the configuration module.
        SqlConnection c=await OpenAsync("module.personal"); try { await using var q=new SqlCommand("dbo.ServiceStaffUpdateCompensationPolicy",c){CommandType=CommandType.StoredProcedure};
            q.Parameters.Add("@OperationKey",SqlDbType.UniqueIdentifier).Value=operationKey;q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;
            // Decimal(5,2) holds up to 999.99. For example, 12.5 is sent as 12.50.
            q.Parameters.Add("@Mode",SqlDbType.NVarChar,12).Value=mode;var p=q.Parameters.Add("@Percent",SqlDbType.Decimal);p.Precision=5;p.Scale=2;p.Value=percent;
            // Mode and expectedMode are sent untrimmed, unlike the reason.
            q.Parameters.Add("@TipsEnabled",SqlDbType.Bit).Value=tipsEnabled;q.Parameters.Add("@ExpectedMode",SqlDbType.NVarChar,12).Value=expectedMode;
            var a=q.Parameters.Add("@ExpectedPercent",SqlDbType.Decimal);a.Precision=5;a.Scale=2;a.Value=expectedPercent;
            q.Parameters.Add("@ExpectedTipsEnabled",SqlDbType.Bit).Value=expectedTips;q.Parameters.Add("@AdminId",SqlDbType.Int).Value=identity.UserId;q.Parameters.Add("@AdminUserName",SqlDbType.NVarChar,100).Value=identity.UserName;q.Parameters.Add("@Reason",SqlDbType.NVarChar,400).Value=reason.Trim();
            await q.ExecuteNonQueryAsync();}
        finally { if(c!=null) await c.DisposeAsync(); }
    }
}
