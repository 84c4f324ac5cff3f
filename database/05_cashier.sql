-- Area F: cashier (shifts, payments, receipts, refunds, open-tab bottle returns).
-- Money columns decimal(18,2); sale Total = Subtotal - DiscountAmount = CashAmount + CardAmount + ZelleAmount.
-- Sale snapshots: line names/prices, business data (NULL BusinessName = legacy sale without snapshot), logo revision,
-- waiter commission mode/percent (NULL CommissionMode with a StaffId = legacy sale without commission snapshot).
CREATE TABLE dbo.RegisterShifts(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    CashierUserId int NOT NULL,
    CashierUserName nvarchar(100) NOT NULL,
    OpenedUtc datetime2 NOT NULL,
    ClosedUtc datetime2 NULL,
    OpeningCash decimal(18,2) NOT NULL,
    CountedCash decimal(18,2) NULL,
    ExpectedCash decimal(18,2) NULL,
    DifferenceCash decimal(18,2) NULL,
    ClosingNote nvarchar(500) NULL,
    OpenKey uniqueidentifier NOT NULL UNIQUE,
    CloseKey uniqueidentifier NULL
);
GO
CREATE INDEX IX_RegisterShifts_Cashier ON dbo.RegisterShifts(CashierUserId, ClosedUtc);
GO
CREATE TABLE dbo.RegisterSales(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    ShiftId bigint NOT NULL,
    TabId bigint NULL,
    CashierUserId int NOT NULL,
    CashierUserName nvarchar(100) NOT NULL,
    StaffId int NULL,
    TableLabel nvarchar(80) NULL,
    WaitressLabel nvarchar(100) NULL,
    CustomerAlias nvarchar(60) NULL,
    Method nvarchar(20) NOT NULL,
    Subtotal decimal(18,2) NOT NULL,
    DiscountAmount decimal(18,2) NOT NULL DEFAULT 0,
    Total decimal(18,2) NOT NULL,
    Paid decimal(18,2) NOT NULL,
    CashAmount decimal(18,2) NOT NULL DEFAULT 0,
    CardAmount decimal(18,2) NOT NULL DEFAULT 0,
    ZelleAmount decimal(18,2) NOT NULL DEFAULT 0,
    ZelleReference nvarchar(100) NULL,
    DiscountUserId int NULL,
    CommissionMode nvarchar(12) NULL,
    CommissionPercent decimal(5,2) NULL,
    OperationKey uniqueidentifier NOT NULL UNIQUE,
    CreatedUtc datetime2 NOT NULL,
    BusinessName nvarchar(100) NULL,
    BusinessAddress nvarchar(200) NULL,
    BusinessPhone nvarchar(40) NULL,
    ReceiptFooter nvarchar(200) NULL,
    TaxJurisdiction nvarchar(80) NULL,
    LogoRevision int NULL
);
GO
CREATE INDEX IX_RegisterSales_Shift ON dbo.RegisterSales(ShiftId);
GO
CREATE INDEX IX_RegisterSales_Created ON dbo.RegisterSales(CreatedUtc);
GO
-- Name NULL = legacy line without a name snapshot (the receipt shows the current catalogue name).
CREATE TABLE dbo.RegisterSaleLines(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    SaleId bigint NOT NULL,
    TabLineId bigint NULL,
    ProductId int NOT NULL,
    Name nvarchar(200) NULL,
    Quantity decimal(18,3) NOT NULL,
    ServingMl decimal(18,3) NOT NULL DEFAULT 0,
    UnitPrice decimal(18,2) NOT NULL,
    UnitCost decimal(18,2) NOT NULL DEFAULT 0,
    LineTotal decimal(18,2) NOT NULL,
    StaffId int NULL
);
GO
CREATE INDEX IX_RegisterSaleLines_Sale ON dbo.RegisterSaleLines(SaleId);
GO
CREATE TABLE dbo.RegisterRefunds(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    SaleId bigint NOT NULL,
    ShiftId bigint NOT NULL,
    CashierUserId int NOT NULL,
    CashierUserName nvarchar(100) NOT NULL,
    SupervisorUserId int NOT NULL,
    SupervisorUserName nvarchar(100) NOT NULL,
    CashAmount decimal(18,2) NOT NULL,
    CardAmount decimal(18,2) NOT NULL,
    ZelleAmount decimal(18,2) NOT NULL,
    Amount decimal(18,2) NOT NULL,
    Reason nvarchar(400) NOT NULL,
    BottleCode nvarchar(80) NULL,
    SaleLineId bigint NULL,
    ProductId int NULL,
    Restocked bit NOT NULL DEFAULT 0,
    OperationKey uniqueidentifier NOT NULL UNIQUE,
    CreatedUtc datetime2 NOT NULL
);
GO
CREATE INDEX IX_RegisterRefunds_Sale ON dbo.RegisterRefunds(SaleId);
GO
-- A bottle taken back from an open tab (F25): the tab line loses one unit, no money moves.
CREATE TABLE dbo.RegisterOpenBarcodeReturns(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    OperationKey uniqueidentifier NOT NULL UNIQUE,
    TabId bigint NOT NULL,
    TabLineId bigint NOT NULL,
    ShiftId bigint NOT NULL,
    CashierUserId int NOT NULL,
    StaffId int NULL,
    TableLabel nvarchar(80) NULL,
    ProductId int NOT NULL,
    ProductName nvarchar(200) NOT NULL,
    Code nvarchar(80) NOT NULL,
    Amount decimal(18,2) NOT NULL,
    Condition nvarchar(12) NOT NULL,
    Reason nvarchar(400) NOT NULL,
    Restocked bit NOT NULL,
    NewVersion int NOT NULL,
    CreatedUtc datetime2 NOT NULL
);
GO
-- Keys of payments/refunds definitively rejected (written after the rollback): reconciliation reports them as cancelled.
CREATE TABLE dbo.RegisterRejectedOperations(
    OperationKey uniqueidentifier NOT NULL PRIMARY KEY,
    Kind nvarchar(10) NOT NULL,
    ErrorNumber int NOT NULL,
    TabId bigint NULL,
    SaleId bigint NULL,
    ShiftId bigint NULL,
    CashierUserId int NOT NULL,
    CreatedUtc datetime2 NOT NULL
);
GO
-- Logo image per BusinessLogo.Revision (a revision's image never changes), kept for the receipts of sales made with it.
CREATE TABLE dbo.RegisterLogoSnapshots(
    Revision int NOT NULL PRIMARY KEY,
    ImageData varbinary(max) NULL
);
GO
-- User id of a live application session allowed to operate the register, else NULL.
CREATE OR ALTER FUNCTION dbo.QuarilioCashierSessionUser(@Token uniqueidentifier)
RETURNS int
AS
BEGIN
    DECLARE @UserId int = dbo.QuarilioApplicationSessionUser(@Token);
    IF @UserId IS NOT NULL AND dbo.QuarilioHasPermission(@UserId, N'cash.operate') <> 1
        SET @UserId = NULL;
    RETURN @UserId;
END
GO
CREATE OR ALTER PROCEDURE dbo.RegisterOpenShift
    @CashierSession uniqueidentifier,
    @OperationKey uniqueidentifier,
    @CashierUserId int,
    @CashierUserName nvarchar(100),
    @OpeningCash decimal(18,2),
    @ShiftId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @user int = dbo.QuarilioCashierSessionUser(@CashierSession), @owner int;
    IF @user IS NULL OR @user <> @CashierUserId
       OR NOT EXISTS(SELECT 1 FROM dbo.InventoryUsers WHERE Id = @CashierUserId AND UserName = @CashierUserName)
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @OperationKey IS NULL OR @OpeningCash IS NULL OR @OpeningCash < 0 OR @OpeningCash > 999999999.99
        THROW 51300, N'El fondo inicial no es válido.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SET @ShiftId = NULL;
        SELECT @ShiftId = Id, @owner = CashierUserId FROM dbo.RegisterShifts WITH (UPDLOCK, HOLDLOCK) WHERE OpenKey = @OperationKey;
        IF @ShiftId IS NOT NULL
        BEGIN
            IF @owner <> @CashierUserId
                THROW 54982, N'La clave de operación pertenece a otro turno.', 1;
            COMMIT;
            RETURN;
        END
        IF EXISTS(SELECT 1 FROM dbo.RegisterShifts WITH (UPDLOCK, HOLDLOCK) WHERE CashierUserId = @CashierUserId AND ClosedUtc IS NULL)
            THROW 51305, N'Ya tienes un turno de caja abierto.', 1;
        INSERT dbo.RegisterShifts(CashierUserId, CashierUserName, OpenedUtc, OpeningCash, OpenKey)
        VALUES(@CashierUserId, @CashierUserName, SYSUTCDATETIME(), @OpeningCash, @OperationKey);
        SET @ShiftId = SCOPE_IDENTITY();
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.RegisterCloseShift
    @CashierSession uniqueidentifier,
    @OperationKey uniqueidentifier,
    @ShiftId bigint,
    @CashierUserId int,
    @CashierUserName nvarchar(100),
    @CountedCash decimal(18,2),
    @ClosingNote nvarchar(500) = NULL,
    @ExpectedCash decimal(18,2) OUTPUT,
    @DifferenceCash decimal(18,2) OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @user int = dbo.QuarilioCashierSessionUser(@CashierSession), @id bigint, @owner int,
            @closed datetime2, @opening decimal(18,2), @cashSales decimal(18,2), @cashRefunds decimal(18,2);
    IF @user IS NULL OR @user <> @CashierUserId
       OR NOT EXISTS(SELECT 1 FROM dbo.InventoryUsers WHERE Id = @CashierUserId AND UserName = @CashierUserName)
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @OperationKey IS NULL OR @CountedCash IS NULL OR @CountedCash < 0 OR @CountedCash > 999999999.99
        THROW 51300, N'El efectivo contado no es válido.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @id = Id, @ExpectedCash = ExpectedCash, @DifferenceCash = DifferenceCash
        FROM dbo.RegisterShifts WITH (UPDLOCK, HOLDLOCK) WHERE CloseKey = @OperationKey;
        IF @id IS NOT NULL
        BEGIN
            IF @id <> @ShiftId
                THROW 54982, N'La clave de operación pertenece al cierre de otro turno.', 1;
            COMMIT;
            RETURN;
        END
        SELECT @id = Id, @owner = CashierUserId, @closed = ClosedUtc, @opening = OpeningCash
        FROM dbo.RegisterShifts WITH (UPDLOCK, HOLDLOCK) WHERE Id = @ShiftId;
        IF @id IS NULL OR @owner <> @CashierUserId
            THROW 51305, N'El turno no existe o no pertenece al cajero.', 1;
        IF @closed IS NOT NULL
            THROW 51305, N'El turno ya está cerrado.', 1;
        SELECT @cashSales = ISNULL(SUM(CashAmount), 0) FROM dbo.RegisterSales WHERE ShiftId = @ShiftId;
        SELECT @cashRefunds = ISNULL(SUM(CashAmount), 0) FROM dbo.RegisterRefunds WHERE ShiftId = @ShiftId;
        SET @ExpectedCash = @opening + @cashSales - @cashRefunds;
        SET @DifferenceCash = @CountedCash - @ExpectedCash;
        UPDATE dbo.RegisterShifts
        SET ClosedUtc = SYSUTCDATETIME(), CountedCash = @CountedCash, ExpectedCash = @ExpectedCash,
            DifferenceCash = @DifferenceCash, ClosingNote = NULLIF(LTRIM(RTRIM(@ClosingNote)), N''), CloseKey = @OperationKey
        WHERE Id = @ShiftId;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierOpenShift
    @SessionToken uniqueidentifier,
    @id int
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @user int = dbo.QuarilioCashierSessionUser(@SessionToken);
    IF @user IS NULL OR @user <> @id
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT TOP (1) Id FROM dbo.RegisterShifts WHERE CashierUserId = @id AND ClosedUtc IS NULL ORDER BY Id DESC;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierReadShift
    @SessionToken uniqueidentifier,
    @ShiftId bigint
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @user int = dbo.QuarilioCashierSessionUser(@SessionToken);
    IF @user IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT s.Id, s.OpenedUtc, s.ClosedUtc, s.OpeningCash, s.CountedCash, s.ExpectedCash, s.DifferenceCash,
           x.Cash AS CashSales, x.Card AS CardSales, r.Cash AS CashRefunds, r.Card AS CardRefunds, x.Zelle AS ZelleSales, r.Zelle AS ZelleRefunds
    FROM dbo.RegisterShifts s
    CROSS APPLY (SELECT CAST(ISNULL(SUM(v.CashAmount), 0) AS decimal(18,2)) AS Cash, CAST(ISNULL(SUM(v.CardAmount), 0) AS decimal(18,2)) AS Card,
                        CAST(ISNULL(SUM(v.ZelleAmount), 0) AS decimal(18,2)) AS Zelle
                 FROM dbo.RegisterSales v WHERE v.ShiftId = s.Id) x
    CROSS APPLY (SELECT CAST(ISNULL(SUM(f.CashAmount), 0) AS decimal(18,2)) AS Cash, CAST(ISNULL(SUM(f.CardAmount), 0) AS decimal(18,2)) AS Card,
                        CAST(ISNULL(SUM(f.ZelleAmount), 0) AS decimal(18,2)) AS Zelle
                 FROM dbo.RegisterRefunds f WHERE f.ShiftId = s.Id) r
    WHERE s.Id = @ShiftId AND s.CashierUserId = @user;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierClosedShifts
    @SessionToken uniqueidentifier,
    @BeforeId bigint = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @user int = dbo.QuarilioCashierSessionUser(@SessionToken);
    IF @user IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT TOP (50) Id, ClosedUtc, CountedCash
    FROM dbo.RegisterShifts
    WHERE CashierUserId = @user AND ClosedUtc IS NOT NULL AND (@BeforeId IS NULL OR Id < @BeforeId)
    ORDER BY Id DESC;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierWaitresses
    @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    WITH open_tabs AS (
        SELECT ISNULL(st.DisplayName, N'Sin asignar') AS WaitressLabel,
               CASE WHEN t.PaymentRequestedUtc IS NULL THEN 0 ELSE 1 END AS Requested
        FROM dbo.ServiceTabs t LEFT JOIN dbo.ServiceStaff st ON st.Id = t.StaffId
        WHERE t.Status = N'ABIERTA')
    SELECT WaitressLabel, COUNT_BIG(*) AS OpenTables, CAST(SUM(Requested) AS bigint) AS PendingCount
    FROM open_tabs
    GROUP BY WaitressLabel
    ORDER BY WaitressLabel;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierTables
    @SessionToken uniqueidentifier,
    @Waitress nvarchar(100)
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    WITH open_tabs AS (
        SELECT t.Id, ISNULL(t.TableLabel, N'Barra') AS TableLabel, ISNULL(st.DisplayName, N'Sin asignar') AS WaitressLabel,
               t.Version, t.Alias, t.PaymentRequestedUtc, t.OpenedUtc
        FROM dbo.ServiceTabs t LEFT JOIN dbo.ServiceStaff st ON st.Id = t.StaffId
        WHERE t.Status = N'ABIERTA')
    SELECT o.Id, o.TableLabel, o.WaitressLabel, o.Version, x.Total, o.Alias, x.LineCount,
           CAST(CASE WHEN o.PaymentRequestedUtc IS NULL THEN 0 ELSE 1 END AS bit) AS PaymentRequested
    FROM open_tabs o
    CROSS APPLY (SELECT CAST(ISNULL(SUM(CASE WHEN l.IsDraft = 0 THEN ROUND(l.Quantity * l.UnitPrice, 2) ELSE 0 END), 0) AS decimal(18,2)) AS Total,
                        COUNT_BIG(l.Id) AS LineCount
                 FROM dbo.ServiceTabLines l WHERE l.TabId = o.Id AND l.Quantity > 0) x
    WHERE o.WaitressLabel = LTRIM(RTRIM(@Waitress))
    ORDER BY o.OpenedUtc, o.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierReadTab
    @SessionToken uniqueidentifier,
    @TabId bigint
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT t.Id, ISNULL(t.TableLabel, N'Barra') AS TableLabel, ISNULL(st.DisplayName, N'Sin asignar') AS WaitressLabel,
           t.Status, t.Version, t.Alias, t.OpenedUtc, t.SaleId
    FROM dbo.ServiceTabs t LEFT JOIN dbo.ServiceStaff st ON st.Id = t.StaffId
    WHERE t.Id = @TabId;
    SELECT l.Id, l.ProductId, l.Name, CAST(l.Quantity AS int) AS Quantity, ISNULL(l.ServingMl, 0) AS ServingMl,
           l.UnitPrice, CAST(ROUND(l.Quantity * l.UnitPrice, 2) AS decimal(18,2)) AS LineTotal
    FROM dbo.ServiceTabLines l
    WHERE l.TabId = @TabId AND l.IsDraft = 0 AND l.Quantity > 0
    ORDER BY l.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierAlias
    @SessionToken uniqueidentifier,
    @TabId bigint
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT Alias FROM dbo.ServiceTabs WHERE Id = @TabId AND Alias IS NOT NULL;
END
GO
-- Legacy entry points without a session (F1, F2, F5): no caller in the programs; they check the labels/cashier themselves.
CREATE OR ALTER PROCEDURE dbo.RegisterOpenTab
    @TableLabel nvarchar(80),
    @WaitressLabel nvarchar(100),
    @TabId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @table nvarchar(80) = NULLIF(LTRIM(RTRIM(@TableLabel)), N''), @waitress nvarchar(100) = NULLIF(LTRIM(RTRIM(@WaitressLabel)), N''),
            @staff int, @venue int;
    IF @table IS NULL OR @waitress IS NULL
        THROW 51300, N'La mesa y la mesera son obligatorias.', 1;
    IF @table = N'Barra' SET @table = NULL;
    IF @waitress <> N'Sin asignar'
    BEGIN
        SELECT @staff = Id FROM dbo.ServiceStaff WHERE DisplayName = @waitress AND IsActive = 1;
        IF @staff IS NULL
            THROW 51300, N'La mesera no existe o no está activa.', 1;
    END
    BEGIN TRY
        BEGIN TRAN;
        IF @table IS NOT NULL
        BEGIN
            SELECT @venue = Id FROM dbo.ServiceVenueTables WHERE TableLabel = @table;
            IF EXISTS(SELECT 1 FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE TableLabel = @table AND Status = N'ABIERTA')
                THROW 51301, N'La mesa ya tiene una cuenta abierta.', 1;
        END
        INSERT dbo.ServiceTabs(VenueTableId, TableLabel, StaffId, Status, Version, OpenedUtc)
        VALUES(@venue, @table, @staff, N'ABIERTA', 1, SYSUTCDATETIME());
        SET @TabId = SCOPE_IDENTITY();
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.RegisterAddTabLine
    @TabId bigint,
    @WaitressLabel nvarchar(100),
    @ExpectedVersion int,
    @ProductId int,
    @Quantity int,
    @ServingMl decimal(18,3),
    @NewVersion int OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @status nvarchar(20), @version int, @staff int, @label nvarchar(100), @name nvarchar(200), @price decimal(18,2),
            @cost decimal(18,2), @size decimal(18,3), @units decimal(18,3), @pour decimal(18,3), @lineId bigint, @ml decimal(18,3) = ISNULL(@ServingMl, 0);
    IF @Quantity IS NULL OR @Quantity < 1 OR @Quantity > 10000 OR @ml < 0
        THROW 51300, N'Línea inválida.', 1;
    SELECT @name = Name, @price = SalePrice, @cost = CostPrice, @size = SizeMl FROM dbo.Products WHERE Id = @ProductId AND IsActive = 1;
    IF @name IS NULL
        THROW 51300, N'Producto no disponible.', 1;
    IF @ml > 0 AND (@size <= 0 OR @ml > @size)
        THROW 51300, N'La porción no corresponde al producto.', 1;
    IF @ml > 0 AND @ml < @size
        SELECT @price = ROUND(@price * @ml / @size, 2), @cost = ROUND(@cost * @ml / @size, 2), @units = 0;
    ELSE
        SELECT @units = @Quantity, @ml = 0;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @status = t.Status, @version = t.Version, @staff = t.StaffId, @label = ISNULL(st.DisplayName, N'Sin asignar')
        FROM dbo.ServiceTabs t WITH (UPDLOCK, HOLDLOCK) LEFT JOIN dbo.ServiceStaff st ON st.Id = t.StaffId
        WHERE t.Id = @TabId;
        IF @status IS NULL OR @status <> N'ABIERTA'
            THROW 51301, N'La cuenta no está abierta.', 1;
        IF @label <> LTRIM(RTRIM(@WaitressLabel))
            THROW 51301, N'La cuenta pertenece a otra mesera.', 1;
        IF @version <> @ExpectedVersion
            THROW 51303, N'La cuenta cambió. Actualiza antes de agregar.', 1;
        INSERT dbo.ServiceTabLines(TabId, ProductId, Name, Quantity, ServingMl, UnitPrice, UnitCost, IsDraft, StaffId, CreatedUtc, StockConsumed, ConfirmedUtc)
        VALUES(@TabId, @ProductId, @name, @Quantity, NULLIF(@ml, 0), @price, @cost, 0, @staff, SYSUTCDATETIME(), 1, SYSUTCDATETIME());
        SET @lineId = SCOPE_IDENTITY();
        SET @pour = @Quantity * @ml;
        EXEC dbo.QuarilioConsumeStock @ProductId = @ProductId, @Units = @units, @Ml = @pour, @Reason = N'VENTA_CAJA', @Reference = @lineId;
        UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id = @TabId;
        SET @NewVersion = @version + 1;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioReleaseEmptyTab
    @TabId bigint,
    @ExpectedVersion int,
    @ShiftId bigint,
    @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @user int = dbo.QuarilioCashierSessionUser(@SessionToken), @status nvarchar(20), @version int;
    IF @user IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF NOT EXISTS(SELECT 1 FROM dbo.RegisterShifts WHERE Id = @ShiftId AND CashierUserId = @user AND ClosedUtc IS NULL)
        THROW 51305, N'El turno no está abierto o no pertenece al cajero autorizado.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @status = Status, @version = Version FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE Id = @TabId;
        IF @status IS NULL OR @status <> N'ABIERTA'
            THROW 51301, N'La cuenta ya no está abierta.', 1;
        IF @version <> @ExpectedVersion
            THROW 51303, N'La cuenta cambió. Actualiza Caja.', 1;
        IF EXISTS(SELECT 1 FROM dbo.ServiceTabLines WITH (UPDLOCK, HOLDLOCK) WHERE TabId = @TabId AND Quantity > 0)
            THROW 51303, N'La cuenta tiene consumo; no se puede liberar.', 1;
        UPDATE dbo.InventoryBottleCodes SET Status = N'EN_STOCK', UpdatedUtc = SYSUTCDATETIME()
        WHERE Status = N'EN_MESA' AND Code IN (SELECT Code FROM dbo.ServiceTabBottles WHERE TabId = @TabId AND DetachedUtc IS NULL);
        UPDATE dbo.ServiceTabBottles SET DetachedUtc = SYSUTCDATETIME() WHERE TabId = @TabId AND DetachedUtc IS NULL;
        UPDATE dbo.ServiceTabs SET Status = N'LIBERADA', ClosedUtc = SYSUTCDATETIME(), Version = Version + 1, ShiftId = @ShiftId
        WHERE Id = @TabId;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.RegisterPayTab
    @CashierSession uniqueidentifier,
    @OperationKey uniqueidentifier,
    @TabId bigint,
    @ExpectedVersion int,
    @CashierUserId int,
    @CashierUserName nvarchar(100),
    @ShiftId bigint,
    @PaymentMethod nvarchar(20),
    @Paid decimal(18,2),
    @CashAmount decimal(18,2) = NULL,
    @CardAmount decimal(18,2) = NULL,
    @ZelleAmount decimal(18,2) = 0,
    @ZelleReference nvarchar(100) = NULL,
    @DiscountAmount decimal(18,2) = NULL,
    @DiscountSession uniqueidentifier = NULL,
    @SaleId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @user int, @existingTab bigint, @existingCashier int,
            @status nvarchar(20), @version int, @staff int, @table nvarchar(80), @alias nvarchar(60), @tabSale bigint,
            @subtotal decimal(18,2), @lines bigint, @discount decimal(18,2) = ISNULL(@DiscountAmount, 0), @total decimal(18,2),
            @cash decimal(18,2) = 0, @card decimal(18,2) = 0, @zelle decimal(18,2) = ISNULL(@ZelleAmount, 0),
            @mode nvarchar(12), @percent decimal(5,2), @waitress nvarchar(100), @logoRevision int,
            @lineId bigint, @productId int, @units decimal(18,3), @size decimal(18,3), @ml decimal(18,3);
    BEGIN TRY
        SET @user = dbo.QuarilioCashierSessionUser(@CashierSession);
        IF @user IS NULL OR @user <> @CashierUserId
           OR NOT EXISTS(SELECT 1 FROM dbo.InventoryUsers WHERE Id = @CashierUserId AND UserName = @CashierUserName)
            THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
        BEGIN TRAN;
        SET @SaleId = NULL;
        SELECT @SaleId = Id, @existingTab = TabId, @existingCashier = CashierUserId
        FROM dbo.RegisterSales WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @SaleId IS NOT NULL
        BEGIN
            IF @existingTab IS NULL OR @existingTab <> @TabId OR @existingCashier <> @CashierUserId
                THROW 54982, N'La clave de operación pertenece a otro cobro.', 1;
            COMMIT;
            RETURN;
        END
        IF EXISTS(SELECT 1 FROM dbo.RegisterRejectedOperations WHERE OperationKey = @OperationKey)
            THROW 54982, N'Este cobro ya fue rechazado. Inicia un cobro nuevo.', 1;
        IF @OperationKey IS NULL OR @PaymentMethod IS NULL OR @PaymentMethod NOT IN (N'EFECTIVO', N'TARJETA', N'ZELLE', N'MIXTO')
           OR @Paid IS NULL OR @Paid < 0 OR @zelle < 0 OR @discount < 0
            THROW 51300, N'Los datos del pago no son válidos.', 1;
        IF NOT EXISTS(SELECT 1 FROM dbo.RegisterShifts WHERE Id = @ShiftId AND CashierUserId = @CashierUserId AND ClosedUtc IS NULL)
            THROW 51305, N'El turno no está abierto o no pertenece al cajero autorizado.', 1;
        SELECT @status = t.Status, @version = t.Version, @staff = t.StaffId, @table = t.TableLabel, @alias = t.Alias,
               @tabSale = t.SaleId, @waitress = st.DisplayName, @mode = st.CompensationMode, @percent = st.CommissionPercent
        FROM dbo.ServiceTabs t WITH (UPDLOCK, HOLDLOCK) LEFT JOIN dbo.ServiceStaff st ON st.Id = t.StaffId
        WHERE t.Id = @TabId;
        IF @status IS NULL
            THROW 51301, N'La cuenta no existe.', 1;
        IF @status = N'COBRADA' OR @tabSale IS NOT NULL
            THROW 51302, N'La mesa ya figura cobrada con otra operación.', 1;
        IF @status <> N'ABIERTA'
            THROW 51301, N'La cuenta ya no está abierta.', 1;
        IF @version <> @ExpectedVersion
            THROW 51303, N'La cuenta cambió. Revisa el consumo antes de cobrar.', 1;
        IF EXISTS(SELECT 1 FROM dbo.ServiceTabLines WHERE TabId = @TabId AND IsDraft = 1)
            THROW 51008, N'La cuenta tiene productos sin confirmar por la mesera.', 1;
        SELECT @subtotal = ISNULL(SUM(ROUND(Quantity * UnitPrice, 2)), 0), @lines = COUNT_BIG(*)
        FROM dbo.ServiceTabLines WHERE TabId = @TabId AND IsDraft = 0 AND Quantity > 0;
        IF @lines = 0 OR @subtotal <= 0
            THROW 51007, N'La cuenta no tiene consumo para cobrar.', 1;
        IF @discount > 0
        BEGIN
            IF @DiscountSession IS NULL OR @Paid <= 0 OR @discount >= @subtotal OR NOT EXISTS(
                SELECT 1 FROM dbo.ApplicationSessions WITH (UPDLOCK, HOLDLOCK)
                WHERE Token = @DiscountSession AND Scope = 'DISCOUNT' AND UserId = @CashierUserId AND EndedUtc IS NULL
                  AND ConsumedUtc IS NULL AND ExpiresUtc > @now AND DiscountKey = @OperationKey AND DiscountTab = @TabId
                  AND DiscountVersion = @ExpectedVersion AND DiscountShift = @ShiftId AND DiscountValue = @discount
                  AND DiscountMethod = @PaymentMethod AND DiscountPaid = @Paid AND DiscountCashierSession = @CashierSession)
                THROW 54961, N'El descuento no está autorizado para este cobro.', 1;
            UPDATE dbo.ApplicationSessions SET ConsumedUtc = @now WHERE Token = @DiscountSession;
        END
        SET @total = @subtotal - @discount;
        IF @PaymentMethod = N'MIXTO'
        BEGIN
            IF @CashAmount IS NULL OR @CardAmount IS NULL OR @CashAmount < 0 OR @CardAmount < 0
               OR (CASE WHEN @CashAmount > 0 THEN 1 ELSE 0 END + CASE WHEN @CardAmount > 0 THEN 1 ELSE 0 END
                   + CASE WHEN @zelle > 0 THEN 1 ELSE 0 END) < 2
               OR @CashAmount + @CardAmount + @zelle <> @total
                THROW 51011, N'El desglose del pago mixto no coincide con el total.', 1;
            SELECT @cash = @CashAmount, @card = @CardAmount;
        END
        ELSE
        BEGIN
            IF @CashAmount IS NOT NULL OR @CardAmount IS NOT NULL
               OR (@PaymentMethod = N'ZELLE' AND @zelle <> @total)
               OR (@PaymentMethod IN (N'EFECTIVO', N'TARJETA') AND @zelle <> 0)
                THROW 51011, N'El desglose no corresponde al medio de pago.', 1;
            IF @PaymentMethod = N'EFECTIVO' SET @cash = @total;
            IF @PaymentMethod = N'TARJETA' SET @card = @total;
        END
        IF @Paid < @cash + @card + @zelle
            THROW 51009, N'El importe recibido no cubre el total.', 1;
        SELECT @logoRevision = Revision FROM dbo.BusinessLogo WHERE Id = 1;
        IF @logoRevision IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.RegisterLogoSnapshots WITH (UPDLOCK, HOLDLOCK) WHERE Revision = @logoRevision)
            INSERT dbo.RegisterLogoSnapshots(Revision, ImageData) SELECT Revision, ImageData FROM dbo.BusinessLogo WHERE Id = 1;
        INSERT dbo.RegisterSales(ShiftId, TabId, CashierUserId, CashierUserName, StaffId, TableLabel, WaitressLabel, CustomerAlias,
            Method, Subtotal, DiscountAmount, Total, Paid, CashAmount, CardAmount, ZelleAmount, ZelleReference, DiscountUserId,
            CommissionMode, CommissionPercent, OperationKey, CreatedUtc, BusinessName, BusinessAddress, BusinessPhone,
            ReceiptFooter, TaxJurisdiction, LogoRevision)
        SELECT @ShiftId, @TabId, @CashierUserId, @CashierUserName, @staff, @table, @waitress, @alias,
            @PaymentMethod, @subtotal, @discount, @total, @Paid, @cash, @card, @zelle, NULLIF(LTRIM(RTRIM(@ZelleReference)), N''),
            CASE WHEN @discount > 0 THEN @CashierUserId END, @mode, @percent, @OperationKey, @now,
            b.BusinessName, ISNULL(b.Address, N''), ISNULL(b.Phone, N''), ISNULL(b.ReceiptFooter, N''), ISNULL(b.TaxJurisdiction, N''),
            @logoRevision
        FROM (SELECT 1 AS One) x LEFT JOIN dbo.QuarilioBusinessSettings b ON b.Id = 1;
        SET @SaleId = SCOPE_IDENTITY();
        INSERT dbo.RegisterSaleLines(SaleId, TabLineId, ProductId, Name, Quantity, ServingMl, UnitPrice, UnitCost, LineTotal, StaffId)
        SELECT @SaleId, l.Id, l.ProductId, l.Name, l.Quantity, ISNULL(l.ServingMl, 0), l.UnitPrice, l.UnitCost,
               ROUND(l.Quantity * l.UnitPrice, 2), ISNULL(l.StaffId, @staff)
        FROM dbo.ServiceTabLines l WHERE l.TabId = @TabId AND l.IsDraft = 0 AND l.Quantity > 0
        ORDER BY l.Id;
        -- Lines the floor did not consume yet (StockConsumed = 0) are consumed now.
        SET @lineId = 0;
        WHILE 1 = 1
        BEGIN
            SET @productId = NULL;
            SELECT TOP (1) @lineId = l.Id, @productId = l.ProductId, @units = l.Quantity, @ml = ISNULL(l.ServingMl, 0), @size = p.SizeMl
            FROM dbo.ServiceTabLines l JOIN dbo.Products p ON p.Id = l.ProductId
            WHERE l.TabId = @TabId AND l.IsDraft = 0 AND l.StockConsumed = 0 AND l.Id > @lineId
            ORDER BY l.Id;
            IF @productId IS NULL BREAK;
            IF @ml > 0 AND @ml < @size SELECT @ml = @units * @ml, @units = 0; ELSE SET @ml = 0;
            EXEC dbo.QuarilioConsumeStock @ProductId = @productId, @Units = @units, @Ml = @ml, @Reason = N'VENTA_CAJA', @Reference = @lineId;
            UPDATE dbo.ServiceTabLines SET StockConsumed = 1 WHERE Id = @lineId;
        END
        UPDATE dbo.InventoryBottleCodes SET Status = N'VENDIDA', UpdatedUtc = @now
        WHERE Code IN (SELECT b.Code FROM dbo.ServiceTabBottles b WHERE b.TabId = @TabId AND b.DetachedUtc IS NULL);
        UPDATE dbo.ServiceTabs
        SET Status = N'COBRADA', SaleId = @SaleId, ClosedUtc = @now, Version = Version + 1, ShiftId = @ShiftId
        WHERE Id = @TabId;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        DECLARE @error int = ERROR_NUMBER();
        IF @error IN (51007, 51008, 51009, 51011, 51300, 51301, 51302, 51303, 51305, 54960, 54961)
           AND @OperationKey IS NOT NULL AND @CashierUserId IS NOT NULL
           AND NOT EXISTS(SELECT 1 FROM dbo.RegisterSales WHERE OperationKey = @OperationKey)
           AND NOT EXISTS(SELECT 1 FROM dbo.RegisterRejectedOperations WHERE OperationKey = @OperationKey)
            INSERT dbo.RegisterRejectedOperations(OperationKey, Kind, ErrorNumber, TabId, ShiftId, CashierUserId, CreatedUtc)
            VALUES(@OperationKey, N'PAGO', @error, @TabId, @ShiftId, @CashierUserId, SYSUTCDATETIME());
        IF @error = 54960
            THROW 54956, N'No hay existencia suficiente para cerrar la cuenta.', 1;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.RegisterPostSale
    @OperationKey uniqueidentifier,
    @ShiftId bigint,
    @CashierUserId int,
    @CashierUserName nvarchar(100),
    @TableLabel nvarchar(80) = NULL,
    @WaitressLabel nvarchar(100) = NULL,
    @PaymentMethod nvarchar(20),
    @Paid decimal(18,2),
    @Lines nvarchar(max),
    @SaleId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @existingShift bigint, @existingCashier int, @count int, @bad int,
            @subtotal decimal(18,2), @staff int, @mode nvarchar(12), @percent decimal(5,2), @logoRevision int,
            @seq int, @productId int, @units decimal(18,3), @pour decimal(18,3), @lineId bigint,
            @table nvarchar(80) = NULLIF(LTRIM(RTRIM(@TableLabel)), N''), @waitress nvarchar(100) = NULLIF(LTRIM(RTRIM(@WaitressLabel)), N'');
    DECLARE @l TABLE(Seq int IDENTITY(1,1) PRIMARY KEY, ProductId int NULL, Quantity int NULL, ServingMl decimal(18,3) NULL,
                     Name nvarchar(200) NULL, UnitPrice decimal(18,2) NULL, UnitCost decimal(18,2) NULL, SizeMl decimal(18,3) NULL,
                     Units decimal(18,3) NULL, PourMl decimal(18,3) NULL);
    BEGIN TRY
        IF NOT EXISTS(SELECT 1 FROM dbo.InventoryUsers
                      WHERE Id = @CashierUserId AND UserName = @CashierUserName AND IsActive = 1
                        AND (LockedUntilUtc IS NULL OR LockedUntilUtc <= @now))
           OR dbo.QuarilioHasPermission(@CashierUserId, N'cash.operate') <> 1
            THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
        BEGIN TRAN;
        SET @SaleId = NULL;
        SELECT @SaleId = Id, @existingShift = ShiftId, @existingCashier = CashierUserId
        FROM dbo.RegisterSales WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @SaleId IS NOT NULL
        BEGIN
            IF @existingShift <> @ShiftId OR @existingCashier <> @CashierUserId
                THROW 54982, N'La clave de operación pertenece a otra venta.', 1;
            COMMIT;
            RETURN;
        END
        IF @OperationKey IS NULL OR @PaymentMethod IS NULL OR @PaymentMethod NOT IN (N'EFECTIVO', N'TARJETA') OR @Paid IS NULL OR @Paid < 0
           OR @Lines IS NULL
            THROW 51300, N'Los datos de la venta no son válidos.', 1;
        IF NOT EXISTS(SELECT 1 FROM dbo.RegisterShifts WHERE Id = @ShiftId AND CashierUserId = @CashierUserId AND ClosedUtc IS NULL)
            THROW 51305, N'El turno no está abierto o no pertenece al cajero autorizado.', 1;
        INSERT @l(ProductId, Quantity, ServingMl)
        SELECT j.ProductId, j.Quantity, ISNULL(j.ServingMl, 0)
        FROM OPENJSON(@Lines) WITH (ProductId int '$.ProductId', Quantity int '$.Quantity', ServingMl decimal(18,3) '$.ServingMl') j;
        UPDATE l SET Name = p.Name, UnitPrice = p.SalePrice, UnitCost = p.CostPrice, SizeMl = p.SizeMl
        FROM @l l JOIN dbo.Products p ON p.Id = l.ProductId AND p.IsActive = 1;
        SELECT @count = COUNT(*), @bad = SUM(CASE WHEN Name IS NULL OR Quantity IS NULL OR Quantity < 1 OR Quantity > 10000
                                               OR ServingMl < 0 OR (ServingMl > 0 AND (SizeMl <= 0 OR ServingMl > SizeMl)) THEN 1 ELSE 0 END)
        FROM @l;
        IF @count < 1 OR @count > 500 OR @bad > 0
            THROW 51300, N'Las líneas de la venta no son válidas.', 1;
        UPDATE @l SET UnitPrice = ROUND(UnitPrice * ServingMl / SizeMl, 2), UnitCost = ROUND(UnitCost * ServingMl / SizeMl, 2),
                      Units = 0, PourMl = Quantity * ServingMl
        WHERE ServingMl > 0 AND ServingMl < SizeMl;
        UPDATE @l SET Units = Quantity, PourMl = 0, ServingMl = 0 WHERE Units IS NULL;
        SELECT @subtotal = SUM(ROUND(Quantity * UnitPrice, 2)) FROM @l;
        IF @Paid < @subtotal
            THROW 51009, N'El importe recibido no cubre el total.', 1;
        IF @waitress IS NOT NULL AND @waitress <> N'Sin asignar'
            SELECT @staff = Id, @mode = CompensationMode, @percent = CommissionPercent FROM dbo.ServiceStaff WHERE DisplayName = @waitress;
        SELECT @logoRevision = Revision FROM dbo.BusinessLogo WHERE Id = 1;
        IF @logoRevision IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.RegisterLogoSnapshots WITH (UPDLOCK, HOLDLOCK) WHERE Revision = @logoRevision)
            INSERT dbo.RegisterLogoSnapshots(Revision, ImageData) SELECT Revision, ImageData FROM dbo.BusinessLogo WHERE Id = 1;
        INSERT dbo.RegisterSales(ShiftId, TabId, CashierUserId, CashierUserName, StaffId, TableLabel, WaitressLabel, CustomerAlias,
            Method, Subtotal, DiscountAmount, Total, Paid, CashAmount, CardAmount, ZelleAmount, ZelleReference, DiscountUserId,
            CommissionMode, CommissionPercent, OperationKey, CreatedUtc, BusinessName, BusinessAddress, BusinessPhone,
            ReceiptFooter, TaxJurisdiction, LogoRevision)
        SELECT @ShiftId, NULL, @CashierUserId, @CashierUserName, @staff, CASE WHEN @table = N'Barra' THEN NULL ELSE @table END, @waitress, NULL,
            @PaymentMethod, @subtotal, 0, @subtotal, @Paid,
            CASE WHEN @PaymentMethod = N'EFECTIVO' THEN @subtotal ELSE 0 END, CASE WHEN @PaymentMethod = N'TARJETA' THEN @subtotal ELSE 0 END,
            0, NULL, NULL, @mode, @percent, @OperationKey, @now,
            b.BusinessName, ISNULL(b.Address, N''), ISNULL(b.Phone, N''), ISNULL(b.ReceiptFooter, N''), ISNULL(b.TaxJurisdiction, N''),
            @logoRevision
        FROM (SELECT 1 AS One) x LEFT JOIN dbo.QuarilioBusinessSettings b ON b.Id = 1;
        SET @SaleId = SCOPE_IDENTITY();
        SET @seq = 0;
        WHILE 1 = 1
        BEGIN
            SET @productId = NULL;
            SELECT TOP (1) @seq = Seq, @productId = ProductId, @units = Units, @pour = PourMl FROM @l WHERE Seq > @seq ORDER BY Seq;
            IF @productId IS NULL BREAK;
            INSERT dbo.RegisterSaleLines(SaleId, TabLineId, ProductId, Name, Quantity, ServingMl, UnitPrice, UnitCost, LineTotal, StaffId)
            SELECT @SaleId, NULL, ProductId, Name, Quantity, ServingMl, UnitPrice, UnitCost, ROUND(Quantity * UnitPrice, 2), @staff
            FROM @l WHERE Seq = @seq;
            SET @lineId = SCOPE_IDENTITY();
            EXEC dbo.QuarilioConsumeStock @ProductId = @productId, @Units = @units, @Ml = @pour, @Reason = N'VENTA_CAJA', @Reference = @lineId;
        END
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierPaymentResult
    @SessionToken uniqueidentifier,
    @OperationKey uniqueidentifier,
    @TabId bigint,
    @CashierUserId int
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @user int = dbo.QuarilioCashierSessionUser(@SessionToken), @sale bigint;
    IF @user IS NULL OR @user <> @CashierUserId
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT @sale = Id FROM dbo.RegisterSales WHERE OperationKey = @OperationKey AND TabId = @TabId;
    SELECT @sale AS SaleId, t.Status, t.SaleId AS TabSaleId,
           CAST(CASE WHEN @sale IS NULL AND EXISTS(SELECT 1 FROM dbo.RegisterRejectedOperations r
                                                   WHERE r.OperationKey = @OperationKey AND r.Kind = N'PAGO' AND r.TabId = @TabId)
                     THEN 1 ELSE 0 END AS bit) AS Cancelled
    FROM dbo.ServiceTabs t
    WHERE t.Id = @TabId;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierReadReceipt
    @SessionToken uniqueidentifier,
    @SaleId bigint
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT s.Id, s.CreatedUtc, s.CashierUserId, s.TableLabel, s.WaitressLabel, s.Method, s.Total, s.Paid, s.ShiftId,
           s.DiscountAmount, s.CustomerAlias
    FROM dbo.RegisterSales s WHERE s.Id = @SaleId;
    SELECT l.Id, ISNULL(l.Name, ISNULL(p.Name, N'Producto #' + CAST(l.ProductId AS nvarchar(12)))) AS Name,
           CAST(l.Quantity AS int) AS Quantity, l.ServingMl, l.UnitPrice, l.LineTotal,
           CAST(CASE WHEN l.Name IS NULL THEN 0 ELSE 1 END AS bit) AS HasNameSnapshot
    FROM dbo.RegisterSaleLines l LEFT JOIN dbo.Products p ON p.Id = l.ProductId
    WHERE l.SaleId = @SaleId
    ORDER BY l.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierReadBranding
    @SessionToken uniqueidentifier,
    @SaleId bigint
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    -- Legacy sales without a snapshot fall back to the current business data.
    SELECT ISNULL(s.BusinessName, ISNULL(b.BusinessName, N'QUARILIO')),
           CASE WHEN s.BusinessName IS NULL THEN ISNULL(b.Address, N'') ELSE ISNULL(s.BusinessAddress, N'') END,
           CASE WHEN s.BusinessName IS NULL THEN ISNULL(b.Phone, N'') ELSE ISNULL(s.BusinessPhone, N'') END,
           CASE WHEN s.BusinessName IS NULL THEN ISNULL(b.ReceiptFooter, N'') ELSE ISNULL(s.ReceiptFooter, N'') END
    FROM dbo.RegisterSales s LEFT JOIN dbo.QuarilioBusinessSettings b ON b.Id = 1
    WHERE s.Id = @SaleId;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierReceiptAmounts
    @SessionToken uniqueidentifier,
    @id bigint
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT s.CashAmount, s.CardAmount, ISNULL(u.DisplayName, s.CashierUserName) AS CashierName, s.ZelleAmount, s.ZelleReference
    FROM dbo.RegisterSales s LEFT JOIN dbo.InventoryUsers u ON u.Id = s.CashierUserId
    WHERE s.Id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierReceiptLogo
    @SessionToken uniqueidentifier,
    @id bigint
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT g.ImageData
    FROM dbo.RegisterSales s JOIN dbo.RegisterLogoSnapshots g ON g.Revision = s.LogoRevision
    WHERE s.Id = @id;
END
GO
-- Paid sales whose payment is fully allocated (refundable); @invoice NULL = the 50 most recent.
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierRefundSales
    @SessionToken uniqueidentifier,
    @invoice bigint = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT TOP (50) s.Id, s.TableLabel, s.CreatedUtc, s.Total
    FROM dbo.RegisterSales s
    WHERE (@invoice IS NULL OR s.Id = @invoice) AND s.Total > 0 AND s.Paid >= s.Total
      AND s.CashAmount + s.CardAmount + s.ZelleAmount = s.Total
    ORDER BY s.Id DESC;
END
GO
-- Whole-unit sale lines of @SaleId that @Code identifies (a bottle code linked to the tab line, or the product barcode),
-- with units still not refunded, plus what is left to refund per medium.
CREATE OR ALTER FUNCTION dbo.QuarilioRefundableBottle(@SaleId bigint, @Code nvarchar(80))
RETURNS TABLE
AS
RETURN
    SELECT l.Id AS LineId, l.UnitPrice AS Price, ISNULL(l.Name, p.Name) AS Name,
           CAST(s.CashAmount - r.Cash AS decimal(18,2)) AS CashRefundable,
           CAST(s.CardAmount - r.Card AS decimal(18,2)) AS CardRefundable,
           CAST(s.ZelleAmount - r.Zelle AS decimal(18,2)) AS ZelleRefundable,
           l.ProductId
    FROM dbo.RegisterSales s
    JOIN dbo.RegisterSaleLines l ON l.SaleId = s.Id
    JOIN dbo.Products p ON p.Id = l.ProductId
    CROSS APPLY (SELECT ISNULL(SUM(f.CashAmount), 0) AS Cash, ISNULL(SUM(f.CardAmount), 0) AS Card, ISNULL(SUM(f.ZelleAmount), 0) AS Zelle
                 FROM dbo.RegisterRefunds f WHERE f.SaleId = s.Id) r
    CROSS APPLY (SELECT COUNT(f.Id) AS Units FROM dbo.RegisterRefunds f WHERE f.SaleLineId = l.Id) u
    WHERE s.Id = @SaleId AND s.Total > 0 AND s.Paid >= s.Total AND s.CashAmount + s.CardAmount + s.ZelleAmount = s.Total
      AND (l.ServingMl = 0 OR l.ServingMl >= p.SizeMl)
      AND (UPPER(p.Barcode) = UPPER(LTRIM(RTRIM(@Code)))
           OR EXISTS(SELECT 1 FROM dbo.ServiceTabBottles b
                     WHERE b.TabId = s.TabId AND b.LineId = l.TabLineId AND b.DetachedUtc IS NULL AND b.Code = UPPER(LTRIM(RTRIM(@Code)))))
      AND NOT EXISTS(SELECT 1 FROM dbo.RegisterRefunds r WHERE r.SaleId = s.Id AND r.BottleCode = UPPER(LTRIM(RTRIM(@Code)))
                     AND UPPER(p.Barcode) <> UPPER(LTRIM(RTRIM(@Code))))
      AND u.Units < l.Quantity;
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierMatchBottle
    @SessionToken uniqueidentifier,
    @sale bigint,
    @code nvarchar(80)
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT TOP (1) Price, Name, CashRefundable, CardRefundable, ZelleRefundable, LineId
    FROM dbo.QuarilioRefundableBottle(@sale, @code)
    ORDER BY LineId;
END
GO
CREATE OR ALTER PROCEDURE dbo.RegisterRefundSale
    @OperationKey uniqueidentifier,
    @SaleId bigint,
    @ShiftId bigint,
    @CashierUserId int,
    @CashierUserName nvarchar(100),
    @SupervisorUserId int,
    @SupervisorUserName nvarchar(100),
    @CashAmount decimal(18,2),
    @CardAmount decimal(18,2),
    @ZelleAmount decimal(18,2) = 0,
    @Reason nvarchar(400),
    @BottleCode nvarchar(80) = NULL,
    @ProductBarcode nvarchar(80) = NULL,
    @SaleLineId bigint = NULL,
    @CashierSession uniqueidentifier,
    @SupervisorSession uniqueidentifier,
    @RefundId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @user int, @eSale bigint, @eShift bigint, @eCashier int,
            @code nvarchar(80) = UPPER(LTRIM(RTRIM(ISNULL(@ProductBarcode, @BottleCode)))),
            @cash decimal(18,2) = ISNULL(@CashAmount, 0), @card decimal(18,2) = ISNULL(@CardAmount, 0), @zelle decimal(18,2) = ISNULL(@ZelleAmount, 0),
            @price decimal(18,2), @cashLeft decimal(18,2), @cardLeft decimal(18,2), @zelleLeft decimal(18,2), @productId int, @restock bit = 0,
            @stockRef bigint;
    BEGIN TRY
        SET @user = dbo.QuarilioCashierSessionUser(@CashierSession);
        IF @user IS NULL OR @user <> @CashierUserId
           OR NOT EXISTS(SELECT 1 FROM dbo.InventoryUsers WHERE Id = @CashierUserId AND UserName = @CashierUserName)
            THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
        BEGIN TRAN;
        SET @RefundId = NULL;
        SELECT @RefundId = Id, @eSale = SaleId, @eShift = ShiftId, @eCashier = CashierUserId
        FROM dbo.RegisterRefunds WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @RefundId IS NOT NULL
        BEGIN
            IF @eSale <> @SaleId OR @eShift <> @ShiftId OR @eCashier <> @CashierUserId
                THROW 54982, N'La clave de devolución pertenece a otra operación.', 1;
            COMMIT;
            RETURN;
        END
        IF EXISTS(SELECT 1 FROM dbo.RegisterRejectedOperations WHERE OperationKey = @OperationKey)
            THROW 54982, N'Esta devolución ya fue rechazada. Inicia una nueva.', 1;
        IF NOT EXISTS(SELECT 1 FROM dbo.RegisterShifts WHERE Id = @ShiftId AND CashierUserId = @CashierUserId AND ClosedUtc IS NULL)
            THROW 51305, N'El turno no está abierto o no pertenece al cajero autorizado.', 1;
        IF @OperationKey IS NULL OR @cash < 0 OR @card < 0 OR @zelle < 0 OR @cash + @card + @zelle <= 0
           OR NULLIF(LTRIM(RTRIM(@Reason)), N'') IS NULL
            THROW 51307, N'Los datos de la devolución no son válidos.', 1;
        IF @code IS NULL OR LEN(@code) < 4 OR @SaleLineId IS NULL
            THROW 54957, N'Escanea el código de la botella que se devuelve.', 1;
        -- Refund-scoped supervisor token: single use, facts bound at authentication.
        IF NOT EXISTS(
            SELECT 1 FROM dbo.ApplicationSessions s WITH (UPDLOCK, HOLDLOCK) JOIN dbo.InventoryUsers u ON u.Id = s.UserId
            WHERE s.Token = @SupervisorSession AND s.Scope = 'REFUND' AND s.UserId = @SupervisorUserId
              AND s.EndedUtc IS NULL AND s.ConsumedUtc IS NULL AND s.ExpiresUtc > @now
              AND s.RefundKey = @OperationKey AND s.RefundSale = @SaleId AND s.RefundCashier = @CashierUserId
              AND s.RefundCash = @cash AND s.RefundCard = @card AND s.RefundZelle = @zelle
              AND UPPER(s.RefundBarcode) = @code AND s.RefundLine = @SaleLineId
              AND u.UserName = @SupervisorUserName AND u.IsActive = 1 AND (u.LockedUntilUtc IS NULL OR u.LockedUntilUtc <= @now))
           OR dbo.QuarilioHasPermission(@SupervisorUserId, N'cash.authorizeRefund') <> 1
           OR (@SupervisorUserId = @CashierUserId AND dbo.QuarilioHasPermission(@SupervisorUserId, N'module.seguridad') <> 1)
            THROW 51304, N'La autorización del supervisor no es válida para esta devolución.', 1;
        UPDATE dbo.ApplicationSessions SET ConsumedUtc = @now WHERE Token = @SupervisorSession;
        IF NOT EXISTS(SELECT 1 FROM dbo.RegisterSales WITH (UPDLOCK, HOLDLOCK) WHERE Id = @SaleId)
            THROW 51301, N'Venta no encontrada.', 1;
        SELECT @price = Price, @cashLeft = CashRefundable, @cardLeft = CardRefundable, @zelleLeft = ZelleRefundable, @productId = ProductId
        FROM dbo.QuarilioRefundableBottle(@SaleId, @code) WHERE LineId = @SaleLineId;
        IF @price IS NULL
            THROW 51307, N'La botella no corresponde a esta cuenta o ya fue devuelta.', 1;
        IF @cash + @card + @zelle <> @price OR @cash > @cashLeft OR @card > @cardLeft OR @zelle > @zelleLeft
            THROW 51905, N'El importe no corresponde al saldo reembolsable de la venta.', 1;
        IF LTRIM(@Reason) LIKE N'Sellada%' SET @restock = 1;
        INSERT dbo.RegisterRefunds(SaleId, ShiftId, CashierUserId, CashierUserName, SupervisorUserId, SupervisorUserName,
            CashAmount, CardAmount, ZelleAmount, Amount, Reason, BottleCode, SaleLineId, ProductId, Restocked, OperationKey, CreatedUtc)
        VALUES(@SaleId, @ShiftId, @CashierUserId, @CashierUserName, @SupervisorUserId, @SupervisorUserName,
            @cash, @card, @zelle, @cash + @card + @zelle, LTRIM(RTRIM(@Reason)), @code, @SaleLineId, @productId, @restock, @OperationKey, @now);
        SET @RefundId = SCOPE_IDENTITY();
        SELECT @stockRef = ISNULL(TabLineId, Id) FROM dbo.RegisterSaleLines WHERE Id = @SaleLineId;
        IF @restock = 1
            EXEC dbo.QuarilioReturnStock @ProductId = @productId, @Units = 1, @Reason = N'DEVOLUCION', @Reference = @stockRef,
                 @Actor = @CashierUserName, @ActorUserId = @CashierUserId;
        UPDATE dbo.InventoryBottleCodes SET Status = CASE WHEN @restock = 1 THEN N'EN_STOCK' ELSE N'DEVUELTA' END, UpdatedUtc = @now
        WHERE Code = @code;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        DECLARE @error int = ERROR_NUMBER();
        IF @error IN (51301, 51304, 51305, 51307, 51905, 54957)
           AND @OperationKey IS NOT NULL AND @SaleId IS NOT NULL AND @ShiftId IS NOT NULL AND @CashierUserId IS NOT NULL
           AND NOT EXISTS(SELECT 1 FROM dbo.RegisterRefunds WHERE OperationKey = @OperationKey)
           AND NOT EXISTS(SELECT 1 FROM dbo.RegisterRejectedOperations WHERE OperationKey = @OperationKey)
            INSERT dbo.RegisterRejectedOperations(OperationKey, Kind, ErrorNumber, SaleId, ShiftId, CashierUserId, CreatedUtc)
            VALUES(@OperationKey, N'DEVOLUCION', @error, @SaleId, @ShiftId, @CashierUserId, SYSUTCDATETIME());
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCashierRefundResult
    @SessionToken uniqueidentifier,
    @key uniqueidentifier,
    @SaleId bigint = NULL,
    @ShiftId bigint = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF EXISTS(SELECT 1 FROM dbo.RegisterRefunds WHERE OperationKey = @key)
        SELECT Id, SaleId, ShiftId, CashierUserId, CAST(0 AS bit) AS Cancelled FROM dbo.RegisterRefunds WHERE OperationKey = @key;
    ELSE
        SELECT CAST(NULL AS bigint) AS Id, SaleId, ShiftId, CashierUserId, CAST(1 AS bit) AS Cancelled
        FROM dbo.RegisterRejectedOperations WHERE OperationKey = @key AND Kind = N'DEVOLUCION';
END
GO
-- Whole-unit line of an open tab identified by a linked bottle code or by the product barcode.
CREATE OR ALTER PROCEDURE dbo.QuarilioPreviewOpenBarcodeReturn
    @SessionToken uniqueidentifier,
    @TabId bigint,
    @Code nvarchar(80)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @norm nvarchar(80) = UPPER(LTRIM(RTRIM(@Code)));
    IF dbo.QuarilioCashierSessionUser(@SessionToken) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT TOP (1) l.Name, l.UnitPrice, l.Id
    FROM dbo.ServiceTabs t
    JOIN dbo.ServiceTabLines l ON l.TabId = t.Id AND l.IsDraft = 0 AND l.Quantity >= 1
    JOIN dbo.Products p ON p.Id = l.ProductId
    WHERE t.Id = @TabId AND t.Status = N'ABIERTA' AND (l.ServingMl IS NULL OR l.ServingMl = 0 OR l.ServingMl >= p.SizeMl)
      AND (UPPER(p.Barcode) = @norm
           OR EXISTS(SELECT 1 FROM dbo.ServiceTabBottles b WHERE b.TabId = t.Id AND b.LineId = l.Id AND b.DetachedUtc IS NULL AND b.Code = @norm))
    ORDER BY CASE WHEN EXISTS(SELECT 1 FROM dbo.ServiceTabBottles b WHERE b.TabId = t.Id AND b.LineId = l.Id AND b.DetachedUtc IS NULL AND b.Code = @norm)
                  THEN 0 ELSE 1 END, l.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioReturnOpenBarcode
    @OperationKey uniqueidentifier,
    @TabId bigint,
    @ExpectedVersion int,
    @Code nvarchar(80),
    @LineId bigint,
    @Amount decimal(18,2),
    @Condition nvarchar(12),
    @Reason nvarchar(400),
    @ShiftId bigint,
    @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @user int = dbo.QuarilioCashierSessionUser(@SessionToken),
            @norm nvarchar(80) = UPPER(LTRIM(RTRIM(@Code))), @eTab bigint, @status nvarchar(20), @version int, @staff int,
            @table nvarchar(80), @productId int, @name nvarchar(200), @price decimal(18,2), @quantity decimal(18,3),
            @linked bit, @restock bit = 0, @returnId bigint;
    IF @user IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @eTab = TabId FROM dbo.RegisterOpenBarcodeReturns WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @eTab IS NOT NULL
        BEGIN
            IF @eTab <> @TabId
                THROW 54982, N'La clave de operación pertenece a otra devolución.', 1;
            COMMIT;
            RETURN;
        END
        IF NOT EXISTS(SELECT 1 FROM dbo.RegisterShifts WHERE Id = @ShiftId AND CashierUserId = @user AND ClosedUtc IS NULL)
            THROW 51305, N'El turno no está abierto o no pertenece al cajero autorizado.', 1;
        IF @OperationKey IS NULL OR @Condition IS NULL OR @Condition NOT IN (N'Sellada', N'Abierta', N'Dañada')
           OR NULLIF(LTRIM(RTRIM(@Reason)), N'') IS NULL
            THROW 51300, N'Indica el estado de la botella y el motivo.', 1;
        SELECT @status = Status, @version = Version, @staff = StaffId, @table = TableLabel
        FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE Id = @TabId;
        IF @status IS NULL OR @status <> N'ABIERTA'
            THROW 51301, N'La cuenta ya no está abierta.', 1;
        IF @version <> @ExpectedVersion
            THROW 51303, N'La cuenta cambió. Vuelve a escanear la botella.', 1;
        SELECT @productId = l.ProductId, @name = l.Name, @price = l.UnitPrice, @quantity = l.Quantity,
               @linked = CASE WHEN EXISTS(SELECT 1 FROM dbo.ServiceTabBottles b WHERE b.TabId = @TabId AND b.LineId = l.Id
                                          AND b.DetachedUtc IS NULL AND b.Code = @norm) THEN 1 ELSE 0 END
        FROM dbo.ServiceTabLines l WITH (UPDLOCK, HOLDLOCK) JOIN dbo.Products p ON p.Id = l.ProductId
        WHERE l.Id = @LineId AND l.TabId = @TabId AND l.IsDraft = 0 AND l.Quantity >= 1
          AND (l.ServingMl IS NULL OR l.ServingMl = 0 OR l.ServingMl >= p.SizeMl)
          AND (UPPER(p.Barcode) = @norm OR EXISTS(SELECT 1 FROM dbo.ServiceTabBottles b WHERE b.TabId = @TabId AND b.LineId = l.Id
                                                  AND b.DetachedUtc IS NULL AND b.Code = @norm));
        IF @productId IS NULL
            THROW 51307, N'La botella no corresponde a esta cuenta o ya fue devuelta.', 1;
        IF @Amount IS NULL OR @Amount <> @price
            THROW 51905, N'El importe no corresponde al precio registrado.', 1;
        -- The line keeps existing (other records point to it); it loses one unit.
        UPDATE dbo.ServiceTabLines SET Quantity = Quantity - 1 WHERE Id = @LineId;
        IF @linked = 1
            UPDATE dbo.ServiceTabBottles SET DetachedUtc = @now WHERE TabId = @TabId AND LineId = @LineId AND DetachedUtc IS NULL AND Code = @norm;
        UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id = @TabId;
        IF @Condition = N'Sellada' SET @restock = 1;
        INSERT dbo.RegisterOpenBarcodeReturns(OperationKey, TabId, TabLineId, ShiftId, CashierUserId, StaffId, TableLabel, ProductId,
            ProductName, Code, Amount, Condition, Reason, Restocked, NewVersion, CreatedUtc)
        VALUES(@OperationKey, @TabId, @LineId, @ShiftId, @user, @staff, @table, @productId,
            @name, @norm, @price, @Condition, LTRIM(RTRIM(@Reason)), @restock, @version + 1, @now);
        SET @returnId = SCOPE_IDENTITY();
        IF @restock = 1
            EXEC dbo.QuarilioReturnStock @ProductId = @productId, @Units = 1, @Reason = N'DEVOLUCION', @Reference = @LineId, @ActorUserId = @user;
        UPDATE dbo.InventoryBottleCodes SET Status = CASE WHEN @restock = 1 THEN N'EN_STOCK' ELSE N'DEVUELTA' END, UpdatedUtc = @now
        WHERE Code = @norm AND @linked = 1;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
