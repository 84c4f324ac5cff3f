/*
 * Runs the register's tab operations against SQL Server through stored procedures: opening a tab,
 * adding lines, reading a tab with its lines, paying it, and releasing an empty one. Each method
 * checks its arguments, then opens its own connection and builds one stored-procedure command with
 * typed parameters. It returns either an output parameter or a materialized record, and no
 * connection or transaction is kept between calls. The tab id from OpenAsync feeds the other
 * calls. Writes carry an expected version, and AddLineAsync returns the new version for the caller
 * to pass on the next write.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.Services
{
    /// <summary>
    /// Holds only a connection string and an optional read token, so every call is independent and
    /// runs on a fresh connection.
    /// </summary>
    public sealed class RegisterTabService
    {
        /// <summary>
        /// Used to create a new SqlConnection inside every method; disposal happens through await
        /// using at the end of each call.
        /// </summary>
        private string
          _connectionString;
        /// <summary>
        /// Only GetAsync uses this, passing it to CashierSql.Read; the write methods take their
        /// session token from elsewhere.
        /// </summary>
        private Guid?
          _readSessionToken;

        /// <summary>
        /// Stores both values as given; nothing is opened or checked until a method runs.
        /// </summary>
        public RegisterTabService(string connectionString, Guid? readSessionToken = null)
        {
            _connectionString = connectionString;
            _readSessionToken = readSessionToken;
        }

        /// <summary>
        /// Asks dbo.QuarilioReleaseEmptyTab to release the tab at the expected version within the
        /// given shift. No argument checks are done here, and the method takes no
        /// CancellationToken.
        /// </summary>
        public
          async
          Task
          ReleaseEmptyAsync(
          long
          tabId,
          int
          version,
          long
          shift)
        {
            await using SqlConnection c = new SqlConnection(_connectionString);
            await c.OpenAsync();

            await using SqlCommand q = new("dbo.QuarilioReleaseEmptyTab", c)
            {
                CommandType = CommandType.StoredProcedure
            };

            q.Parameters.Add(
              "@TabId",
              SqlDbType.BigInt).Value = tabId;

            q.Parameters.Add(
              "@ExpectedVersion",
              SqlDbType.Int).Value = version;

            q.Parameters.Add(
              "@ShiftId",
              SqlDbType.BigInt).Value = shift;

            // The session comes from ApplicationSession.Token, not from the constructor's read
            // token.
            q.Parameters.Add(
              "@SessionToken",
              SqlDbType.UniqueIdentifier).Value =
                ApplicationSession.Token;

            // Returns nothing, so a rejection by the procedure reaches the caller only as a
            // SqlException.
            await q.ExecuteNonQueryAsync();
        }

        public async Task<long> OpenAsync(
      string table,
      string waitress,
      CancellationToken ct = default
    )
        {
            // Length is checked before trimming, so an 80-character table label with one trailing
            // space (81 characters) is rejected even though the trimmed value would fit.
            ValidateLabel(table, 80);
            ValidateLabel(waitress, 100);

            await using SqlConnection c = new SqlConnection(_connectionString);
            await c.OpenAsync(ct);

            await using SqlCommand q = new("dbo.RegisterOpenTab", c)
            {
                CommandType = CommandType.StoredProcedure
            };

            // The NVarChar size of 80 matches the limit passed to ValidateLabel above.
            q.Parameters
             .Add("@TableLabel", SqlDbType.NVarChar, 80).Value =
                table.Trim();

            q.Parameters
             .Add("@WaitressLabel", SqlDbType.NVarChar, 100).Value =
                waitress.Trim();

            var id = q.Parameters.Add("@TabId", SqlDbType.BigInt);
            id.Direction = ParameterDirection.Output;

            await q.ExecuteNonQueryAsync(ct);
            // The output value is read only after execution; if the procedure leaves it NULL,
            // Convert.ToInt64 throws InvalidCastException.
            return
                Convert.ToInt64(
                    id.Value);
        }

        /// <summary>
        /// Adds one product line to a tab under optimistic concurrency and returns the tab's new
        /// version.
        /// </summary>
        public async Task<int> AddLineAsync(
      long tabId,
      string waitress,
      int expectedVersion,
      int productId,
      int quantity,
      decimal servingMl,
      CancellationToken ct = default
    )
        {
            ValidateLabel(waitress, 100);
            // Quantity must be 1 to 10000, and servingMl must be zero or more with at most three
            // decimals. For example, 12.5 passes, while 12.3456 rounds to 12.346, differs from
            // itself, and is rejected.
            if (tabId <= 0 || expectedVersion <= 0 || productId <= 0
              || quantity <= 0 || quantity > 10000
              || servingMl < 0 || decimal.Round(servingMl, 3)
                != servingMl)
                throw
                    new
                     ArgumentException(
                        "Línea inválida.");

            await using SqlConnection c = new SqlConnection(_connectionString);
            await c.OpenAsync(ct);

            await using SqlCommand q = new("dbo.RegisterAddTabLine", c)
            {
                CommandType = CommandType.StoredProcedure
            };

            q.Parameters.Add(
                "@TabId",
                SqlDbType.BigInt).Value = tabId;
            q.Parameters.Add(
                "@WaitressLabel",
                SqlDbType.NVarChar,
                100).Value = waitress.Trim();
            q.Parameters.Add(
                "@ExpectedVersion",
                SqlDbType.Int).Value = expectedVersion;
            q.Parameters.Add(
                "@ProductId",
                SqlDbType.Int).Value = productId;
            q.Parameters.Add(
                "@Quantity",
                SqlDbType.Int).Value = quantity;
            
            // Precision 18 and scale 3 match the three-decimal check, so the value reaches the
            // server without rounding.
            var p = q.Parameters.Add("@ServingMl", SqlDbType.Decimal);
            p.Precision = 18;
            p.Scale = 3;
            p.Value = servingMl;
            
            // The caller should use this output as the expected version on its next write to the
            // same tab.
            var version = q.Parameters.Add("@NewVersion", SqlDbType.Int);
            version.Direction = ParameterDirection.Output;

            await q.ExecuteNonQueryAsync(ct);
            return
                Convert.ToInt32(
                    version.Value);
        }

        /// <summary>
        /// Reads a tab header and its lines from two result sets of dbo.QuarilioCashierReadTab.
        /// </summary>
        public async Task<RegisterTab> GetAsync(
            long tabId,
            CancellationToken ct = default)
        {
            // Non-positive ids are rejected before any connection is opened.
            if (tabId <= 0)
                throw
                    new ArgumentOutOfRangeException
                    (nameof(tabId));

            await using SqlConnection c = new(_connectionString);
            await c.OpenAsync(ct);

            // The command is built by CashierSql.Read with the read session token supplied to the
            // constructor.
            await using SqlCommand q =
            CashierSql.Read(
                c,
                "dbo.QuarilioCashierReadTab",
                _readSessionToken);

            q.Parameters
             .Add(
                "@TabId",
                SqlDbType.BigInt).Value = tabId;

            await using SqlDataReader r =
                await q.ExecuteReaderAsync(ct);

            // An empty first result set returns null despite the non-nullable return type, so
            // callers must check for it.
            if (!await r.ReadAsync(ct))
                return null!;

            // Header columns 0 to 4 and 7 are read by position; 5 and 6 are skipped. Lines start
            // empty and are filled in at the end.
            var tab = new RegisterTab(
                r.GetInt64(
                    0),
                r.GetString(
                    1),
                r.GetString(
                    2),
                r.GetString(
                    3),
                r.GetInt32(
                    4),
                []
            )
            {
                SaleId =
                    r.IsDBNull(
                        7)
                    ? null
                    : r.GetInt64(7)
            };

            // Line rows are collected here and attached only after the second result set is fully
            // read.
            var lines = new List<RegisterTabLine>();

            // A header without a following result set is treated as a broken procedure contract,
            // not as a tab with no lines.
            if (!await r.NextResultAsync(
                    ct))
                throw
                    new InvalidOperationException(
                        "QuarilioMissingProcedureResultSet");

            // Reads line columns 0 to 6 by position; if the second set has no rows, the tab is
            // returned with an empty list.
            while (await r.ReadAsync(
                    ct))

                lines.Add(
                    new RegisterTabLine(
                        r.GetInt64(
                            0),
                        r.GetInt32(
                            1),
                        r.GetString(
                            2),
                        r.GetInt32(
                            3),
                        r.GetDecimal(
                            4),
                        r.GetDecimal(
                            5),
                        r.GetDecimal(
                            6))
                );

            // The with expression copies the header record and replaces only Lines, keeping SaleId
            // and the other fields.
            return
                tab with
                {
                    Lines = lines
                };
        }

        /// <summary>
        /// Pays a tab and returns the sale id produced by dbo.RegisterPayTab. All amount and method
        /// rules are checked here before any connection opens.
        /// </summary>
        public async Task<long> PayAsync(
            Guid operationKey,
            long tabId,
            int expectedVersion,
            long shiftId,
            int cashierUserId,
            string cashierUserName,
            string paymentMethod,
            decimal paid,
            CancellationToken ct = default,
            decimal? cashAmount = null,
            decimal? cardAmount = null,
            decimal zelleAmount = 0m,
            string? zelleReference = null,
            decimal discountAmount = 0m,
            Guid? discountAuthorization = null,
            Guid? sessionToken = null
        )
        {
            // The cashier name limit of 100 matches the NVarChar(100) parameter; the name is not
            // trimmed before it is sent.
            if (
                operationKey == Guid.Empty
                || tabId <= 0
                || expectedVersion <= 0
                || shiftId <= 0
                || cashierUserId <= 0
                || string.IsNullOrWhiteSpace(
                    cashierUserName)
                || cashierUserName.Length > 100
            )
                throw
                    new ArgumentException(
                        "Identidad de cobro inválida.");

            // Paid and zelleAmount must be non-negative with at most two decimals, and a null
            // reference passes the length check.
            if (
                paymentMethod is not
                (
                    "EFECTIVO"
                    or "TARJETA"
                    or "ZELLE"
                    or "MIXTO"
                )
                || paid < 0
                || decimal.Round(
                    paid,
                    2) != paid
                || zelleAmount < 0
                || decimal.Round(
                    zelleAmount,
                    2) != zelleAmount
                || zelleReference?.Length > 100
            )
                throw
                    new ArgumentException(
                        "Pago inválido.");

            // For MIXTO, cash and card must both be given, and at least two of cash, card and
            // Zelle must be positive. For example, cash 10, card 0 and Zelle 5 pass with paid 15
            // but fail with paid 14.99, while cash 10 with nothing else fails.
            if (paymentMethod == "MIXTO")
            {
                if (
                    cashAmount == null
                    || cardAmount == null
                    || cashAmount < 0
                    || cardAmount < 0
                    || (
                        new[]
                        {
                            cashAmount.Value,
                            cardAmount.Value,
                            zelleAmount
                        }
                        .Count(x => x > 0) < 2
                    )
                    || decimal.Round(
                        cashAmount.Value,
                        2) != cashAmount
                    || decimal.Round(
                        cardAmount.Value,
                        2) != cardAmount
                    || paid < cashAmount + cardAmount + zelleAmount
                )
                    throw
                        new ArgumentException(
                            "Desglose mixto o importe entregado invalido.");
            }
            else if (
                cashAmount != null
                || cardAmount != null
            )
                throw
                    new ArgumentException(
                        "El desglose separado solo corresponde a un pago mixto.");
            // && binds tighter than ||, so this reads as ZELLE with no Zelle amount, or cash/card
            // with a nonzero Zelle amount. MIXTO accepts any non-negative Zelle amount here.
            if (
                paymentMethod == "ZELLE"
                && zelleAmount <= 0
                || paymentMethod
                    is
                    "EFECTIVO"
                    or
                    "TARJETA"
                && zelleAmount != 0
            )
                throw
                    new ArgumentException(
                        "El desglose de Zelle no corresponde al medio de pago.");

            await using SqlConnection c =
                new(_connectionString);
            await c.OpenAsync(ct);

            await using SqlCommand q =
                new(
                    "dbo.RegisterPayTab",
                    c)
                {
                    CommandType =
                        CommandType
                            .StoredProcedure
                };

            // An explicit sessionToken overrides ApplicationSession.Token for this payment only.
            q.Parameters.Add(
                "@CashierSession",
                SqlDbType.UniqueIdentifier).Value =
                    sessionToken.HasValue
                    ? sessionToken.Value
                    : ApplicationSession.Token;
            q.Parameters
             .Add(
                "@OperationKey",
                SqlDbType.UniqueIdentifier)
             .Value =
                operationKey;
            q.Parameters
             .Add(
                "@TabId",
                SqlDbType.BigInt)
             .Value =
                tabId;
            q.Parameters
             .Add(
                "@ExpectedVersion",
                SqlDbType.Int)
             .Value =
                expectedVersion;
            q.Parameters
             .Add(
                "@CashierUserId",
                SqlDbType.Int)
             .Value =
                cashierUserId;

            q.Parameters
             .Add(
                "@CashierUserName",
                SqlDbType.NVarChar,
                100)
             .Value =
                cashierUserName;

            q.Parameters
             .Add(
                "@ShiftId",
                SqlDbType.BigInt)
             .Value =
                shiftId;

            q.Parameters
             .Add(
                "@PaymentMethod",
                SqlDbType.NVarChar,
                20)
             .Value =
                paymentMethod;

            var paidPar =
                q.Parameters
                 .Add(
                    "@Paid",
                    SqlDbType.Decimal);
            paidPar.Precision = 18;
            paidPar.Scale = 2;
            paidPar.Value = paid;

            // Cash and card parameters are added only when supplied, which the checks above allow
            // only for MIXTO; otherwise they are left out of the call.
            if (cashAmount != null)
            {
                var p = q.Parameters.Add("@CashAmount", SqlDbType.Decimal);
                p.Precision = 18;
                p.Scale = 2;
                p.Value = cashAmount.Value;
            }
            if (cardAmount != null)
            {
                var p = q.Parameters.Add("@CardAmount", SqlDbType.Decimal);
                p.Precision = 18;
                p.Scale = 2;
                p.Value = cardAmount.Value;
            }
            // The Zelle amount is always sent, including zero.
            var z = q.Parameters.Add("@ZelleAmount", SqlDbType.Decimal);
            z.Precision = 18;
            z.Scale = 2;
            z.Value = zelleAmount;
            // A blank or whitespace reference is sent as NULL; otherwise it is trimmed, though its
            // length was checked before trimming.
            q.Parameters.Add("@ZelleReference", SqlDbType.NVarChar, 100).Value =
                string.IsNullOrWhiteSpace(zelleReference) ? DBNull.Value : zelleReference.Trim();
            // Discount rules apply only to a nonzero amount: paid must be positive, the amount
            // non-negative with two decimals, and the authorization a non-empty Guid.
            if (discountAmount != 0m)
            {
                if (
                    paid <= 0
                    || discountAmount < 0
                    || decimal.Round(discountAmount, 2)
                        != discountAmount
                    || discountAuthorization is not
                        Guid discountSession
                    || discountSession == Guid.Empty
                )
                    throw
                        new ArgumentException(
                            "El descuento requiere autorización de Caja.");

                // Both discount parameters are added only inside this branch, so a zero discount
                // sends neither.
                q.Parameters.Add(
                    new SqlParameter(
                        "@DiscountAmount",
                        SqlDbType.Decimal)
                    {
                        Precision = 18,
                        Scale = 2,
                        Value = discountAmount
                    });
                q.Parameters
                 .Add(
                    "@DiscountSession",
                    SqlDbType.UniqueIdentifier)
                 .Value =
                    discountSession;
            }
            // As in OpenAsync, a NULL sale id from the procedure makes the conversion below throw.
            var id =
                q.Parameters
                 .Add(
                    "@SaleId",
                    SqlDbType.BigInt);
            id.Direction =
                ParameterDirection.Output;

            await q.ExecuteNonQueryAsync(ct);
            return
                Convert.ToInt64(
                    id.Value);
        }

        /// <summary>
        /// Rejects null, empty, whitespace-only or over-long labels; length counts any surrounding
        /// spaces that callers trim afterwards.
        /// </summary>
        private static void ValidateLabel(
     string value,
     int max)
        {
            if (
                string.IsNullOrWhiteSpace(value)
                || value.Length > max
            )
                throw
                    new ArgumentException(
                        "Etiqueta inválida.");
        }
    }
}
