namespace GalraVia.Inventario.Services
{
    /// <summary>
    /// Grand-total aggregates over a local date range.
    ///
    /// CashSale/CardSale are classified on the payment method, not on
    /// the sale type: sales are written with a single type and the
    /// channel is stored separately.
    /// </summary>
    public sealed record ReportSummary(
        string Business,
        long SaleCount,
        decimal Gross,
        decimal Refunds,
        decimal NetPeriod,
        decimal NetCash,
        decimal NetCard,
        long RefundCount
    )
    {
        /// <summary>
        /// The ledger's <c>Zelle</c> channel. Nets the way card does: a
        /// Zelle refund banks a Zelle transfer, it does not shrink the
        /// cash drawer. Default keeps positional construction valid.
        /// </summary>
        public decimal NetZelle { get; init; }

        /// <summary>
        /// SUM(original - final) over all kept finalized sales.
        /// Default keeps positional construction valid.
        /// </summary>
        public decimal Discounts { get; init; }
    }

    /// <summary>
    /// One row per local day of the range. NetZelle and Discounts sit outside the positional
    /// constructor, so a row built only from its arguments reports zero for both until they are set
    /// in an initializer or with-expression.
    /// </summary>
    public sealed record ReportDay(
        DateTime LocalDay,
        long SaleCount,
        decimal Gross,
        decimal Refunds,
        decimal Net,
        decimal NetCash,
        decimal NetCard
    )
    {
        /// <summary>
        /// The ledger's <c>Zelle</c> channel; paired with
        /// <see cref="ReportSummary"/> so the per-day cut matches the
        /// grand total. Default keeps positional construction valid.
        /// </summary>
        public decimal NetZelle { get; init; }

        /// <summary>
        /// Per-day SUM(original - final) over kept sales. Paired with
        /// <see cref="ReportSummary"/> so per-day columns sum to the grand
        /// total. Default keeps positional construction valid.
        /// </summary>
        public decimal Discounts { get; init; }
    }

    /// <summary>
    /// BarWidth is not a positional argument, so it stays 0 unless set, and the row then draws an
    /// empty bar whatever its Units.
    /// </summary>
    public sealed record ReportProduct(
        int ProductId,
        string Name,
        long Units,
        decimal Gross,
        long LegacyLines
    )
    {
        /// <summary>
        /// 0-100 width of the volume bar.
        /// </summary>
        public double BarWidth { get; init; }
    }

    /// <summary>
    /// One row per cashier. Discounts is 0 when the record is built only from its positional
    /// arguments.
    /// </summary>
    public sealed record ReportCashier(
        int UserId,
        string Name,
        long SaleCount,
        decimal Gross,
        decimal Refunds,
        decimal Net
    )
    {
        /// <summary>
        /// Sum of (original - final) across valid finalized sales for this
        /// cashier. Default keeps positional construction valid.
        /// </summary>
        public decimal Discounts { get; init; }
    }
}
