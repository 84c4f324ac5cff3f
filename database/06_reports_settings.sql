-- Areas I (reports), J (business settings, health, logo), K (release manifest), L (celebrations).
-- Errors: 54607 session/permission; 51700 invalid report period; 51707 stale settings/logo revision; 51708 settings key
-- already applied; 51709 invalid settings/logo data.
CREATE TABLE dbo.QuarilioBusinessSettingsAudit(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    OperationKey uniqueidentifier NOT NULL UNIQUE,
    ChangedUtc datetime2 NOT NULL,
    AdminUserId int NOT NULL,
    AdminUserName nvarchar(100) NOT NULL,
    SqlLogin nvarchar(128) NOT NULL,
    PreviousRevision int NOT NULL,
    NewRevision int NOT NULL,
    Reason nvarchar(400) NOT NULL,
    PreviousName nvarchar(100) NOT NULL,
    NewName nvarchar(100) NOT NULL,
    PreviousAddress nvarchar(200) NOT NULL,
    NewAddress nvarchar(200) NOT NULL,
    PreviousPhone nvarchar(40) NOT NULL,
    NewPhone nvarchar(40) NOT NULL,
    PreviousFooter nvarchar(200) NOT NULL,
    NewFooter nvarchar(200) NOT NULL,
    PreviousJurisdiction nvarchar(80) NOT NULL,
    NewJurisdiction nvarchar(80) NOT NULL
);
GO
-- Newest signed release manifest seen (single row Id = 1), a monotonic high-water mark by version.
CREATE TABLE dbo.QuarilioReleaseManifest(
    Id int NOT NULL PRIMARY KEY,
    Envelope varbinary(max) NOT NULL,
    Major int NOT NULL,
    Minor int NOT NULL,
    Build int NOT NULL,
    UpdatedUtc datetime2 NOT NULL
);
GO
-- Fixed-date celebrations, one row per country that celebrates them (Country: ISO code, DO or US).
CREATE TABLE dbo.QuarilioCelebrations(
    Id nvarchar(40) NOT NULL,
    Country nvarchar(2) NOT NULL,
    MonthOfYear int NOT NULL,
    DayOfMonth int NOT NULL,
    Title nvarchar(100) NOT NULL,
    Message nvarchar(400) NOT NULL,
    CONSTRAINT PK_QuarilioCelebrations PRIMARY KEY (Id, Country)
);
GO
CREATE TABLE dbo.QuarilioCelebrationClaims(
    UserId int NOT NULL,
    CelebrationId nvarchar(40) NOT NULL,
    LocalDate date NOT NULL,
    ClaimedUtc datetime2 NOT NULL,
    CONSTRAINT PK_QuarilioCelebrationClaims PRIMARY KEY (UserId, CelebrationId, LocalDate)
);
GO
INSERT dbo.QuarilioCelebrations(Id, Country, MonthOfYear, DayOfMonth, Title, Message) VALUES
    (N'ano-nuevo', N'DO', 1, 1, N'Año Nuevo', N'¡Feliz Año Nuevo! Gracias por empezar el año con nosotros.'),
    (N'ano-nuevo', N'US', 1, 1, N'Año Nuevo', N'¡Feliz Año Nuevo! Gracias por empezar el año con nosotros.'),
    (N'altagracia', N'DO', 1, 21, N'Día de la Altagracia', N'Hoy se celebra el Día de Nuestra Señora de la Altagracia.'),
    (N'duarte', N'DO', 1, 26, N'Día de Duarte', N'Hoy recordamos a Juan Pablo Duarte, padre de la patria.'),
    (N'san-valentin', N'DO', 2, 14, N'Día del Amor y la Amistad', N'¡Feliz Día del Amor y la Amistad!'),
    (N'san-valentin', N'US', 2, 14, N'Día del Amor y la Amistad', N'¡Feliz Día del Amor y la Amistad!'),
    (N'independencia-do', N'DO', 2, 27, N'Día de la Independencia', N'¡Feliz Día de la Independencia Nacional!'),
    (N'trabajo', N'DO', 5, 1, N'Día del Trabajo', N'Gracias a todo el equipo por su trabajo de cada día.'),
    (N'independencia-us', N'US', 7, 4, N'Día de la Independencia', N'¡Feliz 4 de julio!'),
    (N'restauracion', N'DO', 8, 16, N'Día de la Restauración', N'Hoy se conmemora la Restauración de la República.'),
    (N'halloween', N'US', 10, 31, N'Halloween', N'¡Feliz Halloween!'),
    (N'constitucion', N'DO', 11, 6, N'Día de la Constitución', N'Hoy se celebra el Día de la Constitución.'),
    (N'veteranos', N'US', 11, 11, N'Día de los Veteranos', N'Hoy honramos a quienes sirvieron.'),
    (N'nochebuena', N'DO', 12, 24, N'Nochebuena', N'¡Feliz Nochebuena!'),
    (N'nochebuena', N'US', 12, 24, N'Nochebuena', N'¡Feliz Nochebuena!'),
    (N'navidad', N'DO', 12, 25, N'Navidad', N'¡Feliz Navidad a todo el equipo!'),
    (N'navidad', N'US', 12, 25, N'Navidad', N'¡Feliz Navidad a todo el equipo!'),
    (N'fin-de-ano', N'DO', 12, 31, N'Fin de Año', N'Gracias por este año de trabajo. ¡Feliz despedida de año!'),
    (N'fin-de-ano', N'US', 12, 31, N'Fin de Año', N'Gracias por este año de trabajo. ¡Feliz despedida de año!');
GO
-- 1 when the admin report connection (SESSION_CONTEXT token) belongs to @AdminUserId, an administrator holding @Permission.
CREATE OR ALTER FUNCTION dbo.QuarilioReportAdminAllowed(@AdminUserId int, @Permission nvarchar(60))
RETURNS bit
AS
BEGIN
    DECLARE @token uniqueidentifier = CAST(SESSION_CONTEXT(N'Quarilio.ApplicationToken') AS uniqueidentifier);
    IF @token IS NULL OR @AdminUserId IS NULL OR ISNULL(dbo.QuarilioApplicationSessionUser(@token), -1) <> @AdminUserId
        RETURN 0;
    IF NOT EXISTS(SELECT 1 FROM dbo.InventoryUsers WHERE Id = @AdminUserId AND (IsPrimaryAdministrator = 1 OR CanManageProducts = 1))
        RETURN 0;
    RETURN dbo.QuarilioHasPermission(@AdminUserId, @Permission);
END
GO
-- The caller sends TimeZoneInfo.Local.Id: a Windows zone id; UTC aliases of other systems map to 'UTC'.
CREATE OR ALTER FUNCTION dbo.QuarilioReportZone(@TimeZone nvarchar(128))
RETURNS nvarchar(128)
AS
BEGIN
    DECLARE @zone nvarchar(128) = NULLIF(LTRIM(RTRIM(@TimeZone)), N'');
    IF @zone IS NULL OR @zone IN (N'Etc/UTC', N'Etc/GMT', N'GMT', N'Etc/Universal', N'Universal', N'Zulu', N'Coordinated Universal Time')
        SET @zone = N'UTC';
    RETURN @zone;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioReportsRead
    @AdminUserId int,
    @FromUtc datetime2,
    @ToUtc datetime2,
    @TimeZone nvarchar(128) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @zone nvarchar(128) = dbo.QuarilioReportZone(@TimeZone);
    IF dbo.QuarilioReportAdminAllowed(@AdminUserId, N'module.reportes') <> 1
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @FromUtc IS NULL OR @ToUtc IS NULL OR @FromUtc >= @ToUtc OR DATEDIFF(DAY, @FromUtc, @ToUtc) > 366
        THROW 51700, N'El período del reporte debe ser válido y de hasta 366 días.', 1;
    DECLARE @s TABLE(Id bigint PRIMARY KEY, LocalDay date NOT NULL, CashierUserId int NOT NULL, StaffId int NULL, CreatedUtc datetime2 NOT NULL,
                     Total decimal(18,2) NOT NULL, Discount decimal(18,2) NOT NULL, Cash decimal(18,2) NOT NULL, Card decimal(18,2) NOT NULL,
                     Net decimal(18,2) NOT NULL, Rate decimal(5,2) NOT NULL, HasSnapshot bit NOT NULL);
    DECLARE @r TABLE(Id bigint PRIMARY KEY, LocalDay date NOT NULL, CashierUserId int NOT NULL, Amount decimal(18,2) NOT NULL,
                     Cash decimal(18,2) NOT NULL, Card decimal(18,2) NOT NULL);
    DECLARE @a TABLE(StaffId int NOT NULL, SaleId bigint NOT NULL, Attributed decimal(18,2) NOT NULL, Commission decimal(18,2) NOT NULL);
    INSERT @s(Id, LocalDay, CashierUserId, StaffId, CreatedUtc, Total, Discount, Cash, Card, Net, Rate, HasSnapshot)
    SELECT s.Id, CAST((s.CreatedUtc AT TIME ZONE 'UTC') AT TIME ZONE @zone AS date), s.CashierUserId, s.StaffId, s.CreatedUtc,
           s.Total, s.DiscountAmount, s.CashAmount, s.CardAmount,
           CASE WHEN s.Total > x.Refunded THEN s.Total - x.Refunded ELSE 0 END,
           CASE WHEN s.StaffId IS NULL THEN 0
                WHEN s.CommissionMode IS NULL THEN dbo.ServiceStaffCommissionRateAt(s.StaffId, s.CreatedUtc)
                WHEN s.CommissionMode = N'COMISION' THEN ISNULL(s.CommissionPercent, 0) ELSE 0 END,
           CAST(CASE WHEN s.StaffId IS NOT NULL AND s.CommissionMode IS NULL THEN 0 ELSE 1 END AS bit)
    FROM dbo.RegisterSales s
    CROSS APPLY (SELECT ISNULL(SUM(r.Amount), 0) AS Refunded FROM dbo.RegisterRefunds r WHERE r.SaleId = s.Id) x
    WHERE s.CreatedUtc >= @FromUtc AND s.CreatedUtc < @ToUtc;
    INSERT @r(Id, LocalDay, CashierUserId, Amount, Cash, Card)
    SELECT r.Id, CAST((r.CreatedUtc AT TIME ZONE 'UTC') AT TIME ZONE @zone AS date), r.CashierUserId, r.Amount, r.CashAmount, r.CardAmount
    FROM dbo.RegisterRefunds r
    WHERE r.CreatedUtc >= @FromUtc AND r.CreatedUtc < @ToUtc;
    -- Commission: the sale's waiter keeps 100% minus the shares given to others; each share earns at its holder's rate.
    INSERT @a(StaffId, SaleId, Attributed, Commission)
    SELECT s.StaffId, s.Id, CAST(ROUND(s.Net * o.Pct / 100, 2) AS decimal(18,2)), CAST(ROUND(s.Net * o.Pct / 100 * s.Rate / 100, 2) AS decimal(18,2))
    FROM @s s
    CROSS APPLY (SELECT CASE WHEN 100 - ISNULL(SUM(c.SharePercent), 0) > 0 THEN 100 - ISNULL(SUM(c.SharePercent), 0) ELSE 0 END AS Pct
                 FROM dbo.ServiceCommissionShares c WHERE c.SaleId = s.Id AND c.StaffId <> s.StaffId) o
    WHERE s.StaffId IS NOT NULL;
    INSERT @a(StaffId, SaleId, Attributed, Commission)
    SELECT c.StaffId, s.Id, CAST(ROUND(s.Net * c.SharePercent / 100, 2) AS decimal(18,2)),
           CAST(ROUND(s.Net * c.SharePercent / 100 * dbo.ServiceStaffCommissionRateAt(c.StaffId, s.CreatedUtc) / 100, 2) AS decimal(18,2))
    FROM @s s JOIN dbo.ServiceCommissionShares c ON c.SaleId = s.Id AND (s.StaffId IS NULL OR c.StaffId <> s.StaffId);
    -- 1. summary
    SELECT b.BusinessName,
           (SELECT COUNT_BIG(*) FROM @s) AS SaleCount,
           CAST(ISNULL((SELECT SUM(Total) FROM @s), 0) AS decimal(18,2)) AS Gross,
           CAST(ISNULL((SELECT SUM(Amount) FROM @r), 0) AS decimal(18,2)) AS Refunds,
           CAST(ISNULL((SELECT SUM(Total) FROM @s), 0) - ISNULL((SELECT SUM(Amount) FROM @r), 0) AS decimal(18,2)) AS NetPeriod,
           CAST(ISNULL((SELECT SUM(Cash) FROM @s), 0) - ISNULL((SELECT SUM(Cash) FROM @r), 0) AS decimal(18,2)) AS NetCash,
           CAST(ISNULL((SELECT SUM(Card) FROM @s), 0) - ISNULL((SELECT SUM(Card) FROM @r), 0) AS decimal(18,2)) AS NetCard,
           (SELECT COUNT_BIG(*) FROM @r) AS RefundCount,
           CAST(ISNULL((SELECT SUM(Discount) FROM @s), 0) AS decimal(18,2)) AS Discounts
    FROM dbo.QuarilioBusinessSettings b WHERE b.Id = 1;
    -- 2. local days
    WITH x AS (
        SELECT LocalDay, 1 AS Sales, Total AS Gross, CAST(0 AS decimal(18,2)) AS Refunds, Cash, Card, Discount FROM @s
        UNION ALL
        SELECT LocalDay, 0, 0, Amount, -Cash, -Card, 0 FROM @r)
    SELECT LocalDay, CAST(SUM(Sales) AS bigint) AS SaleCount, CAST(SUM(Gross) AS decimal(18,2)) AS Gross,
           CAST(SUM(Refunds) AS decimal(18,2)) AS Refunds, CAST(SUM(Gross) - SUM(Refunds) AS decimal(18,2)) AS Net,
           CAST(SUM(Cash) AS decimal(18,2)) AS NetCash, CAST(SUM(Card) AS decimal(18,2)) AS NetCard, CAST(SUM(Discount) AS decimal(18,2)) AS Discounts
    FROM x
    GROUP BY LocalDay
    ORDER BY LocalDay;
    -- 3. products
    WITH l AS (
        SELECT l.ProductId, COALESCE(p.Name, l.Name, N'Producto #' + CAST(l.ProductId AS nvarchar(12))) AS Name, l.Quantity, l.LineTotal,
               CASE WHEN l.Name IS NULL THEN 1 ELSE 0 END AS Legacy
        FROM dbo.RegisterSaleLines l JOIN @s s ON s.Id = l.SaleId LEFT JOIN dbo.Products p ON p.Id = l.ProductId)
    SELECT ProductId, MAX(Name) AS Name, CAST(SUM(Quantity) AS bigint) AS Units, CAST(SUM(LineTotal) AS decimal(18,2)) AS Gross,
           CAST(SUM(Legacy) AS bigint) AS LegacyLines
    FROM l
    GROUP BY ProductId
    ORDER BY CAST(SUM(Quantity) AS bigint) DESC, MAX(Name);
    -- 4. cashiers
    WITH x AS (
        SELECT CashierUserId, 1 AS Sales, Total AS Gross, CAST(0 AS decimal(18,2)) AS Refunds, Discount FROM @s
        UNION ALL
        SELECT CashierUserId, 0, 0, Amount, 0 FROM @r),
    c AS (
        SELECT CashierUserId, CAST(SUM(Sales) AS bigint) AS SaleCount, CAST(SUM(Gross) AS decimal(18,2)) AS Gross,
               CAST(SUM(Refunds) AS decimal(18,2)) AS Refunds, CAST(SUM(Discount) AS decimal(18,2)) AS Discounts
        FROM x GROUP BY CashierUserId)
    SELECT c.CashierUserId, COALESCE(u.DisplayName, u.UserName, N'Cajero #' + CAST(c.CashierUserId AS nvarchar(12))) AS Name,
           c.SaleCount, c.Gross, c.Refunds, CAST(c.Gross - c.Refunds AS decimal(18,2)) AS Net, c.Discounts
    FROM c LEFT JOIN dbo.InventoryUsers u ON u.Id = c.CashierUserId
    ORDER BY c.CashierUserId;
    -- 5. shifts that overlap the period
    SELECT sh.Id, COALESCE(u.DisplayName, u.UserName, sh.CashierUserName) AS Cashier, sh.OpenedUtc, sh.ClosedUtc, sh.OpeningCash,
           sh.ExpectedCash, sh.CountedCash, sh.DifferenceCash
    FROM dbo.RegisterShifts sh LEFT JOIN dbo.InventoryUsers u ON u.Id = sh.CashierUserId
    WHERE sh.OpenedUtc < @ToUtc AND (sh.ClosedUtc IS NULL OR sh.ClosedUtc >= @FromUtc)
    ORDER BY sh.OpenedUtc DESC, sh.Id DESC;
    -- 6. commissions
    SELECT a.StaffId, ISNULL(st.DisplayName, N'Personal #' + CAST(a.StaffId AS nvarchar(12))) AS Name,
           CAST(SUM(a.Attributed) AS decimal(18,2)) AS NetAttributed, CAST(SUM(a.Commission) AS decimal(18,2)) AS EstimatedCommission
    FROM @a a LEFT JOIN dbo.ServiceStaff st ON st.Id = a.StaffId
    GROUP BY a.StaffId, st.DisplayName
    ORDER BY a.StaffId;
    -- 7. external tips allocated on the period's sales
    SELECT t.StaffId, ISNULL(st.DisplayName, N'Personal #' + CAST(t.StaffId AS nvarchar(12))) AS Name,
           CAST(SUM(t.Assigned) AS decimal(18,2)) AS ExternalTipAllocated
    FROM dbo.ServiceTipAllocations t JOIN @s s ON s.Id = t.SaleId LEFT JOIN dbo.ServiceStaff st ON st.Id = t.StaffId
    GROUP BY t.StaffId, st.DisplayName
    ORDER BY t.StaffId;
    -- 8. integrity warnings
    SELECT (SELECT COUNT_BIG(*) FROM dbo.RegisterSaleLines l JOIN @s s ON s.Id = l.SaleId WHERE l.Name IS NULL) AS LegacyNameLines,
           (SELECT COUNT_BIG(*) FROM @s WHERE HasSnapshot = 0) AS SalesWithoutCommissionSnapshot;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioReportBrandingAndZelle
    @AdminUserId int,
    @FromUtc datetime2,
    @ToUtc datetime2,
    @TimeZone nvarchar(128) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @zone nvarchar(128) = dbo.QuarilioReportZone(@TimeZone);
    IF dbo.QuarilioReportAdminAllowed(@AdminUserId, N'module.reportes') <> 1
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @FromUtc IS NULL OR @ToUtc IS NULL OR @FromUtc >= @ToUtc OR DATEDIFF(DAY, @FromUtc, @ToUtc) > 366
        THROW 51700, N'El período del reporte debe ser válido y de hasta 366 días.', 1;
    SELECT ImageData FROM dbo.BusinessLogo WHERE Id = 1;
    WITH z AS (
        SELECT CAST((s.CreatedUtc AT TIME ZONE 'UTC') AT TIME ZONE @zone AS date) AS LocalDay, s.ZelleAmount AS Amount
        FROM dbo.RegisterSales s WHERE s.CreatedUtc >= @FromUtc AND s.CreatedUtc < @ToUtc
        UNION ALL
        SELECT CAST((r.CreatedUtc AT TIME ZONE 'UTC') AT TIME ZONE @zone AS date), -r.ZelleAmount
        FROM dbo.RegisterRefunds r WHERE r.CreatedUtc >= @FromUtc AND r.CreatedUtc < @ToUtc)
    SELECT LocalDay, CAST(SUM(Amount) AS decimal(18,2)) AS NetZelle
    FROM z
    GROUP BY LocalDay
    ORDER BY LocalDay;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioDiscountHistory
    @SessionToken uniqueidentifier,
    @FromUtc datetime2,
    @ToUtc datetime2
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @user int = dbo.QuarilioApplicationSessionUser(@SessionToken);
    IF @user IS NULL OR dbo.QuarilioHasPermission(@user, N'module.reportes') <> 1
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT s.CreatedUtc, s.Id, s.TableLabel, COALESCE(u.DisplayName, u.UserName, s.CashierUserName) AS Cashier,
           s.Subtotal AS OriginalTotal, s.DiscountAmount AS Discount, s.Total AS Collected
    FROM dbo.RegisterSales s LEFT JOIN dbo.InventoryUsers u ON u.Id = s.CashierUserId
    WHERE s.DiscountAmount > 0 AND s.CreatedUtc >= @FromUtc AND s.CreatedUtc < @ToUtc
    ORDER BY s.CreatedUtc DESC, s.Id DESC;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioBarcodeReturnHistory
    @SessionToken uniqueidentifier,
    @FromUtc datetime2,
    @ToUtc datetime2
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @user int = dbo.QuarilioApplicationSessionUser(@SessionToken);
    IF @user IS NULL OR dbo.QuarilioHasPermission(@user, N'module.reportes') <> 1
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    WITH h AS (
        SELECT r.CreatedUtc AS Date, COALESCE(u.DisplayName, u.UserName, r.CashierUserName) AS Cashier,
               ISNULL(s.WaitressLabel, N'Sin asignar') AS Staff,
               ISNULL(s.TableLabel, N'Barra') + N' · Venta #' + CAST(r.SaleId AS nvarchar(20)) AS Account,
               COALESCE(l.Name, p.Name, N'Producto') AS Product, ISNULL(r.BottleCode, N'') AS Barcode, r.Amount, r.Reason, r.Id AS Seq
        FROM dbo.RegisterRefunds r
        JOIN dbo.RegisterSales s ON s.Id = r.SaleId
        LEFT JOIN dbo.RegisterSaleLines l ON l.Id = r.SaleLineId
        LEFT JOIN dbo.Products p ON p.Id = r.ProductId
        LEFT JOIN dbo.InventoryUsers u ON u.Id = r.CashierUserId
        WHERE r.CreatedUtc >= @FromUtc AND r.CreatedUtc < @ToUtc
        UNION ALL
        SELECT o.CreatedUtc, COALESCE(u.DisplayName, u.UserName, N'Cajero #' + CAST(o.CashierUserId AS nvarchar(12))),
               ISNULL(st.DisplayName, N'Sin asignar'),
               ISNULL(o.TableLabel, N'Barra') + N' · Cuenta #' + CAST(o.TabId AS nvarchar(20)),
               o.ProductName, o.Code, o.Amount, o.Condition + N' · ' + o.Reason, o.Id
        FROM dbo.RegisterOpenBarcodeReturns o
        LEFT JOIN dbo.ServiceStaff st ON st.Id = o.StaffId
        LEFT JOIN dbo.InventoryUsers u ON u.Id = o.CashierUserId
        WHERE o.CreatedUtc >= @FromUtc AND o.CreatedUtc < @ToUtc)
    SELECT Date, Cashier, Staff, Account, Product, Barcode, Amount, Reason
    FROM h
    ORDER BY Date DESC, Seq DESC;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioBusinessSettingsRead
    @AdminUserId int,
    @HistoryLimit int = 200
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @limit int = CASE WHEN @HistoryLimit IS NULL OR @HistoryLimit < 0 THEN 200 WHEN @HistoryLimit > 1000 THEN 1000 ELSE @HistoryLimit END;
    IF dbo.QuarilioReportAdminAllowed(@AdminUserId, N'module.configuracion') <> 1
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT BusinessName, ISNULL(Address, N''), ISNULL(Phone, N''), ISNULL(ReceiptFooter, N''), ISNULL(TaxJurisdiction, N''), Revision, UpdatedUtc
    FROM dbo.QuarilioBusinessSettings WHERE Id = 1;
    SELECT TOP (@limit) a.ChangedUtc, a.AdminUserId, a.SqlLogin, a.PreviousRevision, a.NewRevision, a.Reason,
           a.PreviousName, a.NewName, a.PreviousAddress, a.NewAddress, a.PreviousPhone, a.NewPhone,
           a.PreviousFooter, a.NewFooter, a.PreviousJurisdiction, a.NewJurisdiction,
           COALESCE(u.DisplayName, u.UserName, a.AdminUserName) AS AdminName
    FROM dbo.QuarilioBusinessSettingsAudit a LEFT JOIN dbo.InventoryUsers u ON u.Id = a.AdminUserId
    ORDER BY a.Id DESC;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioBusinessSettingsUpdate
    @OperationKey uniqueidentifier,
    @ExpectedRevision int,
    @BusinessName nvarchar(100),
    @BusinessAddress nvarchar(200),
    @BusinessPhone nvarchar(40),
    @ReceiptFooter nvarchar(200),
    @TaxJurisdiction nvarchar(80),
    @AdminUserId int,
    @AdminUserName nvarchar(100),
    @Reason nvarchar(400)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @name nvarchar(100) = LTRIM(RTRIM(@BusinessName)), @address nvarchar(200) = LTRIM(RTRIM(ISNULL(@BusinessAddress, N''))),
            @phone nvarchar(40) = LTRIM(RTRIM(ISNULL(@BusinessPhone, N''))), @footer nvarchar(200) = LTRIM(RTRIM(ISNULL(@ReceiptFooter, N''))),
            @jurisdiction nvarchar(80) = LTRIM(RTRIM(ISNULL(@TaxJurisdiction, N''))), @why nvarchar(400) = LTRIM(RTRIM(@Reason)),
            @revision int, @now datetime2 = SYSUTCDATETIME();
    IF dbo.QuarilioReportAdminAllowed(@AdminUserId, N'module.configuracion') <> 1
       OR NOT EXISTS(SELECT 1 FROM dbo.InventoryUsers WHERE Id = @AdminUserId AND UserName = @AdminUserName)
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    BEGIN TRY
        BEGIN TRAN;
        IF @OperationKey IS NULL
            THROW 51709, N'Falta la clave de la operación.', 1;
        IF EXISTS(SELECT 1 FROM dbo.QuarilioBusinessSettingsAudit WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey)
            THROW 51708, N'Los datos del negocio ya están guardados.', 1;
        IF @name IS NULL OR LEN(@name) < 2 OR @why IS NULL OR LEN(@why) < 10
            THROW 51709, N'Indica el nombre del negocio (2 a 100 caracteres) y el motivo del cambio (10 a 400 caracteres).', 1;
        SELECT @revision = Revision FROM dbo.QuarilioBusinessSettings WITH (UPDLOCK, HOLDLOCK) WHERE Id = 1;
        IF @revision IS NULL OR @revision <> @ExpectedRevision
            THROW 51707, N'La configuración del negocio cambió. Recarga antes de guardar.', 1;
        INSERT dbo.QuarilioBusinessSettingsAudit(OperationKey, ChangedUtc, AdminUserId, AdminUserName, SqlLogin, PreviousRevision, NewRevision,
            Reason, PreviousName, NewName, PreviousAddress, NewAddress, PreviousPhone, NewPhone, PreviousFooter, NewFooter,
            PreviousJurisdiction, NewJurisdiction)
        SELECT @OperationKey, @now, @AdminUserId, @AdminUserName, ISNULL(SUSER_SNAME(), N''), Revision, Revision + 1,
            @why, BusinessName, @name, ISNULL(Address, N''), @address, ISNULL(Phone, N''), @phone, ISNULL(ReceiptFooter, N''), @footer,
            ISNULL(TaxJurisdiction, N''), @jurisdiction
        FROM dbo.QuarilioBusinessSettings WHERE Id = 1;
        UPDATE dbo.QuarilioBusinessSettings
        SET BusinessName = @name, Address = @address, Phone = @phone, ReceiptFooter = @footer, TaxJurisdiction = @jurisdiction,
            Revision = Revision + 1, UpdatedUtc = @now
        WHERE Id = 1;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioConfigurationHealthRead
    @AdminUserId int
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioReportAdminAllowed(@AdminUserId, N'module.configuracion') <> 1
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT (SELECT COUNT_BIG(*) FROM dbo.RegisterSales) AS TotalSales,
           (SELECT COUNT_BIG(*) FROM dbo.RegisterSales WHERE BusinessName IS NOT NULL) AS SalesWithBusinessSnapshot,
           (SELECT COUNT_BIG(*) FROM dbo.RegisterSaleLines) AS TotalSaleLines,
           (SELECT COUNT_BIG(*) FROM dbo.RegisterSaleLines WHERE Name IS NOT NULL) AS LinesWithNameSnapshot,
           (SELECT COUNT_BIG(*) FROM dbo.RegisterSaleLines l JOIN dbo.RegisterSales s ON s.Id = l.SaleId
            WHERE l.Name IS NULL AND s.BusinessName IS NOT NULL) AS NewLinesMissingNameSnapshot,
           (SELECT COUNT_BIG(*) FROM dbo.RegisterSales s LEFT JOIN dbo.ServiceTabs t ON t.Id = s.TabId
            WHERE (s.StaffId IS NOT NULL AND s.CommissionMode IS NULL)
               OR (t.Id IS NOT NULL AND ISNULL(t.StaffId, -1) <> ISNULL(s.StaffId, -1))) AS UnverifiedCommissionAttributions,
           (SELECT COUNT_BIG(*) FROM (SELECT c.SaleId FROM dbo.ServiceCommissionShares c GROUP BY c.SaleId
                                      HAVING SUM(c.SharePercent) > 100) x) AS ExcessSharedCommissions,
           (SELECT COUNT_BIG(*) FROM (SELECT t.SaleId FROM dbo.ServiceTipAllocations t JOIN dbo.RegisterSales s ON s.Id = t.SaleId
                                      GROUP BY t.SaleId, s.Total HAVING SUM(t.Assigned) > s.Total) x) AS ExcessExternalTipAllocations;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioReceiptIntegrityRead
    @AdminUserId int
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioReportAdminAllowed(@AdminUserId, N'module.configuracion') <> 1
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT (SELECT COUNT_BIG(*) FROM dbo.RegisterSales s
            WHERE s.BusinessName IS NULL
              AND EXISTS(SELECT 1 FROM dbo.RegisterSales n WHERE n.BusinessName IS NOT NULL AND n.Id < s.Id)) AS NewSalesMissingBusinessSnapshot,
           (SELECT COUNT_BIG(*) FROM dbo.RegisterSales s
            CROSS APPLY (SELECT ISNULL(SUM(l.LineTotal), 0) AS Lines FROM dbo.RegisterSaleLines l WHERE l.SaleId = s.Id) x
            WHERE s.Subtotal - s.DiscountAmount <> s.Total OR s.Subtotal <> x.Lines) AS SaleTotalsMismatch,
           (SELECT COUNT_BIG(*) FROM dbo.RegisterSales s
            CROSS APPLY (SELECT ISNULL(SUM(r.Amount), 0) AS Amount, ISNULL(SUM(r.CashAmount), 0) AS Cash, ISNULL(SUM(r.CardAmount), 0) AS Card,
                                ISNULL(SUM(r.ZelleAmount), 0) AS Zelle
                         FROM dbo.RegisterRefunds r WHERE r.SaleId = s.Id) x
            WHERE x.Amount > s.Total OR x.Cash > s.CashAmount OR x.Card > s.CardAmount OR x.Zelle > s.ZelleAmount) AS RefundsExceedSale,
           (SELECT COUNT_BIG(*) FROM dbo.RegisterSaleLines l JOIN dbo.Products p ON p.Id = l.ProductId
            WHERE l.Name IS NOT NULL AND p.Name <> l.Name) AS RenamedCatalogProductsPreserved,
           (SELECT COUNT_BIG(*) FROM dbo.RegisterSales s
            WHERE NOT EXISTS(SELECT 1 FROM dbo.RegisterSaleLines l WHERE l.SaleId = s.Id)) AS SalesWithoutLines;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioSaveBusinessLogo
    @SessionToken uniqueidentifier,
    @Image varbinary(max) = NULL,
    @Revision int
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @user int = dbo.QuarilioApplicationSessionUser(@SessionToken), @current int;
    IF @user IS NULL OR dbo.QuarilioHasPermission(@user, N'module.configuracion') <> 1
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @Image IS NOT NULL AND (DATALENGTH(@Image) < 8 OR DATALENGTH(@Image) > 2000000 OR SUBSTRING(@Image, 1, 8) <> 0x89504E470D0A1A0A)
        THROW 51709, N'Selecciona un logo válido en formato PNG de hasta 2 MB.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @current = Revision FROM dbo.BusinessLogo WITH (UPDLOCK, HOLDLOCK) WHERE Id = 1;
        IF @current IS NULL OR @current <> @Revision
            THROW 51707, N'El logo cambió en otra estación. Recarga antes de guardar.', 1;
        -- Receipts of sales made with the current revision keep its image.
        IF NOT EXISTS(SELECT 1 FROM dbo.RegisterLogoSnapshots WITH (UPDLOCK, HOLDLOCK) WHERE Revision = @current)
            INSERT dbo.RegisterLogoSnapshots(Revision, ImageData) SELECT Revision, ImageData FROM dbo.BusinessLogo WHERE Id = 1;
        UPDATE dbo.BusinessLogo SET ImageData = @Image, Revision = Revision + 1 WHERE Id = 1;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioReadSeenUpdates
AS
BEGIN
    SET NOCOUNT ON;
    SELECT Envelope FROM dbo.QuarilioReleaseManifest WHERE Id = 1;
END
GO
-- EXECUTE belongs to the release-writer principal only (QUARILIO_RELEASE_WRITER_SQL_CONNECTION); the signature is checked by the caller.
CREATE OR ALTER PROCEDURE dbo.QuarilioRememberUpdate
    @Envelope varbinary(max),
    @Major int,
    @Minor int,
    @Build int
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @curMajor int, @curMinor int, @curBuild int;
    IF @Envelope IS NULL OR DATALENGTH(@Envelope) < 1 OR DATALENGTH(@Envelope) > 8192
       OR @Major IS NULL OR @Minor IS NULL OR @Build IS NULL OR @Major < 0 OR @Minor < 0 OR @Build < 0
        THROW 51709, N'Manifiesto de actualización inválido.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @curMajor = Major, @curMinor = Minor, @curBuild = Build FROM dbo.QuarilioReleaseManifest WITH (UPDLOCK, HOLDLOCK) WHERE Id = 1;
        IF @curMajor IS NULL
            INSERT dbo.QuarilioReleaseManifest(Id, Envelope, Major, Minor, Build, UpdatedUtc)
            VALUES(1, @Envelope, @Major, @Minor, @Build, SYSUTCDATETIME());
        ELSE IF @Major > @curMajor OR (@Major = @curMajor AND (@Minor > @curMinor OR (@Minor = @curMinor AND @Build > @curBuild)))
            UPDATE dbo.QuarilioReleaseManifest
            SET Envelope = @Envelope, Major = @Major, Minor = @Minor, Build = @Build, UpdatedUtc = SYSUTCDATETIME()
            WHERE Id = 1;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
-- Celebrations of @LocalDate not yet shown to this session's user; they are marked as shown.
CREATE OR ALTER PROCEDURE dbo.QuarilioClaimCelebrations
    @Token uniqueidentifier,
    @LocalDate date
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @user int = dbo.QuarilioApplicationSessionUser(@Token), @now datetime2 = SYSUTCDATETIME();
    DECLARE @due TABLE(Id nvarchar(40) PRIMARY KEY);
    IF @user IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @LocalDate IS NULL
        THROW 51709, N'Falta la fecha local.', 1;
    BEGIN TRY
        BEGIN TRAN;
        INSERT @due(Id)
        SELECT DISTINCT c.Id FROM dbo.QuarilioCelebrations c
        WHERE c.MonthOfYear = MONTH(@LocalDate) AND c.DayOfMonth = DAY(@LocalDate)
          AND NOT EXISTS(SELECT 1 FROM dbo.QuarilioCelebrationClaims k WITH (UPDLOCK, HOLDLOCK)
                         WHERE k.UserId = @user AND k.CelebrationId = c.Id AND k.LocalDate = @LocalDate);
        INSERT dbo.QuarilioCelebrationClaims(UserId, CelebrationId, LocalDate, ClaimedUtc)
        SELECT @user, Id, @LocalDate, @now FROM @due;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    SELECT c.Id, c.Country, c.Title, c.Message
    FROM dbo.QuarilioCelebrations c JOIN @due d ON d.Id = c.Id
    ORDER BY c.Id, c.Country;
END
GO
