-- Area E: service floor (tabs, lines, touch orders, bottle links, bar tickets).
-- Stock is consumed when a line becomes final (IsDraft=0): staff lines at insert, touch drafts at ServiceTouchConfirmDrafts;
-- such lines carry StockConsumed=1, so the cashier must not consume them again (only lines with StockConsumed=0).
-- A tab's total = SUM(ROUND(Quantity*UnitPrice,2)) over IsDraft=0 lines; drafts are never charged.
IF OBJECT_ID(N'dbo.ServiceTabs', N'U') IS NULL
CREATE TABLE dbo.ServiceTabs(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    VenueTableId int NULL,
    TableLabel nvarchar(80) NULL,
    StaffId int NULL,
    Status nvarchar(20) NOT NULL,
    Version int NOT NULL DEFAULT 1,
    Alias nvarchar(60) NULL,
    PaymentRequestedUtc datetime2 NULL,
    OpenedUtc datetime2 NOT NULL,
    ClosedUtc datetime2 NULL,
    SaleId bigint NULL,
    OpenedByUserId int NULL,
    ShiftId bigint NULL,
    OpenedByStaffId int NULL,
    MergedIntoTabId bigint NULL
);
GO
IF OBJECT_ID(N'dbo.ServiceTabLines', N'U') IS NULL
CREATE TABLE dbo.ServiceTabLines(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    TabId bigint NOT NULL,
    ProductId int NOT NULL,
    Name nvarchar(200) NOT NULL,
    Quantity decimal(18,3) NOT NULL,
    ServingMl decimal(18,3) NULL,
    UnitPrice decimal(18,2) NOT NULL,
    UnitCost decimal(18,2) NOT NULL DEFAULT 0,
    IsDraft bit NOT NULL DEFAULT 0,
    DraftToken uniqueidentifier NULL,
    StaffId int NULL,
    OperationKey uniqueidentifier NULL,
    CreatedUtc datetime2 NOT NULL,
    StockConsumed bit NOT NULL DEFAULT 0,
    ConfirmedUtc datetime2 NULL
);
GO
IF OBJECT_ID(N'dbo.ServiceTouchOrderOutcomes', N'U') IS NULL
CREATE TABLE dbo.ServiceTouchOrderOutcomes(
    OperationKey uniqueidentifier NOT NULL PRIMARY KEY,
    StaffId int NOT NULL,
    TabId bigint NOT NULL,
    ExpectedVersion int NOT NULL,
    ProductId int NOT NULL,
    Quantity int NOT NULL,
    ServingMl decimal(18,3) NOT NULL,
    IsDraft bit NOT NULL,
    LineId bigint NOT NULL,
    NewVersion int NOT NULL,
    CreatedUtc datetime2 NOT NULL
);
GO
IF OBJECT_ID(N'dbo.ServiceTabOperations', N'U') IS NULL
CREATE TABLE dbo.ServiceTabOperations(
    OperationKey uniqueidentifier NOT NULL PRIMARY KEY,
    Kind nvarchar(20) NOT NULL,
    StaffId int NOT NULL,
    TabId bigint NOT NULL,
    OtherTabId bigint NULL,
    OtherStaffId int NULL,
    LineId bigint NULL,
    Quantity int NULL,
    Amount decimal(18,2) NULL,
    NewVersion int NOT NULL,
    NewOtherVersion int NULL,
    NewLineId bigint NULL,
    LinesMoved int NULL,
    CreatedUtc datetime2 NOT NULL
);
GO
-- Individually coded bottle linked to a whole-unit line of a tab (active while DetachedUtc IS NULL; Code upper-case).
IF OBJECT_ID(N'dbo.ServiceTabBottles', N'U') IS NULL
CREATE TABLE dbo.ServiceTabBottles(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    Code nvarchar(80) NOT NULL,
    ProductId int NOT NULL,
    TabId bigint NOT NULL,
    LineId bigint NOT NULL,
    StaffId int NOT NULL,
    LinkedUtc datetime2 NOT NULL,
    DetachedUtc datetime2 NULL
);
GO
IF OBJECT_ID(N'dbo.ServiceBarTickets', N'U') IS NULL
CREATE TABLE dbo.ServiceBarTickets(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    LineId bigint NOT NULL,
    TabId bigint NOT NULL,
    Product nvarchar(200) NOT NULL,
    Quantity int NOT NULL,
    ServingMl decimal(18,3) NOT NULL,
    State nvarchar(16) NOT NULL,
    CreatedUtc datetime2 NOT NULL,
    UpdatedUtc datetime2 NULL,
    UpdatedByStaffId int NULL,
    PrintCount int NOT NULL DEFAULT 0,
    LastPrintedUtc datetime2 NULL,
    PrintedByStaffId int NULL
);
GO
CREATE OR ALTER PROCEDURE dbo.ServiceFloorRequireStaff @StaffId int, @Token uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    IF @StaffId IS NULL OR @Token IS NULL OR NOT EXISTS (
        SELECT 1 FROM dbo.ServiceStaffSessions s JOIN dbo.ServiceStaff st ON st.Id = s.StaffId
        WHERE s.Token = @Token AND s.StaffId = @StaffId AND s.EndedUtc IS NULL AND s.ExpiresUtc > SYSUTCDATETIME() AND st.IsActive = 1)
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
END
GO
-- Makes a line final: consumes its stock once (whole units from the lots, a serving's millilitres from open bottles) and queues a bar ticket.
CREATE OR ALTER PROCEDURE dbo.ServiceFloorFinalizeLine @LineId bigint
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @ProductId int, @Quantity decimal(18,3), @Ml decimal(18,3), @Name nvarchar(200), @TabId bigint, @Actor nvarchar(100), @Units decimal(18,3), @Pour decimal(18,3);
    SELECT @ProductId = l.ProductId, @Quantity = l.Quantity, @Ml = ISNULL(l.ServingMl, 0), @Name = l.Name, @TabId = l.TabId, @Actor = s.DisplayName
    FROM dbo.ServiceTabLines l LEFT JOIN dbo.ServiceStaff s ON s.Id = l.StaffId
    WHERE l.Id = @LineId AND l.StockConsumed = 0;
    IF @ProductId IS NULL RETURN;
    SELECT @Units = CASE WHEN @Ml = 0 THEN @Quantity ELSE 0 END, @Pour = CASE WHEN @Ml = 0 THEN 0 ELSE @Quantity * @Ml END;
    EXEC dbo.QuarilioConsumeStock @ProductId = @ProductId, @Units = @Units, @Reason = N'VENTA_MESA', @Reference = @LineId, @Ml = @Pour, @Actor = @Actor;
    UPDATE dbo.ServiceTabLines SET IsDraft = 0, StockConsumed = 1, ConfirmedUtc = SYSUTCDATETIME() WHERE Id = @LineId;
    INSERT dbo.ServiceBarTickets(LineId, TabId, Product, Quantity, ServingMl, State, CreatedUtc)
    VALUES (@LineId, @TabId, @Name, CAST(@Quantity AS int), @Ml, N'PENDIENTE', SYSUTCDATETIME());
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceFloorOpenTab @StaffId int, @TableLabel nvarchar(80), @CustomerAlias nvarchar(60), @TabId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @Label nvarchar(80) = LTRIM(RTRIM(@TableLabel)), @Alias nvarchar(60) = NULLIF(LTRIM(RTRIM(@CustomerAlias)), N'');
    DECLARE @Existing bigint, @Owner int, @VenueId int, @VenueLabel nvarchar(80), @Blocked bit;
    IF @Label IS NULL OR @Label = N''
        THROW 54977, N'Número de mesa o identificador inválido.', 1;
    SELECT @Existing = Id, @Owner = StaffId FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK)
    WHERE Status = N'ABIERTA' AND TableLabel = @Label;
    IF @Existing IS NOT NULL
    BEGIN
        IF ISNULL(@Owner, -1) <> @StaffId THROW 54970, N'La mesa ya está ocupada.', 1;
        SET @TabId = @Existing;
        RETURN;
    END
    SELECT TOP (1) @VenueId = Id, @VenueLabel = TableLabel, @Blocked = IsBlocked FROM dbo.ServiceVenueTables WHERE TableLabel = @Label ORDER BY Id;
    IF @Blocked = 1 THROW 54970, N'La mesa está bloqueada.', 1;
    INSERT dbo.ServiceTabs(VenueTableId, TableLabel, StaffId, Status, Version, Alias, OpenedUtc, OpenedByStaffId)
    VALUES (@VenueId, ISNULL(@VenueLabel, @Label), @StaffId, N'ABIERTA', 1, @Alias, SYSUTCDATETIME(), @StaffId);
    SET @TabId = CAST(SCOPE_IDENTITY() AS bigint);
END
GO
-- Locks both tabs of a split/merge and checks owner, state, payment request and versions.
CREATE OR ALTER PROCEDURE dbo.ServiceFloorLockTabPair @StaffId int, @SourceTabId bigint, @DestinationTabId bigint, @SourceVersion int, @DestinationVersion int
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @SOwner int, @SStatus nvarchar(20), @SVersion int, @SReq datetime2, @DOwner int, @DStatus nvarchar(20), @DVersion int, @DReq datetime2;
    IF @SourceTabId IS NULL OR @DestinationTabId IS NULL OR @SourceTabId = @DestinationTabId
        THROW 54977, N'Elige dos mesas distintas.', 1;
    SELECT @SOwner = StaffId, @SStatus = Status, @SVersion = Version, @SReq = PaymentRequestedUtc FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE Id = @SourceTabId;
    SELECT @DOwner = StaffId, @DStatus = Status, @DVersion = Version, @DReq = PaymentRequestedUtc FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE Id = @DestinationTabId;
    IF ISNULL(@SStatus, N'') <> N'ABIERTA' OR ISNULL(@DStatus, N'') <> N'ABIERTA' OR ISNULL(@SOwner, -1) <> @StaffId OR ISNULL(@DOwner, -1) <> @StaffId
        THROW 54971, N'Mesa no disponible.', 1;
    IF @SReq IS NOT NULL OR @DReq IS NOT NULL
        THROW 54979, N'La cuenta está pendiente de cobro. No se puede modificar.', 1;
    IF @SVersion <> @SourceVersion OR @DVersion <> @DestinationVersion
        THROW 54972, N'La mesa cambió. Actualiza e inténtalo de nuevo.', 1;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffGetTables @StaffId int, @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
    SELECT t.Id, ISNULL(t.TableLabel, N'Barra') AS [Table], t.Version, CAST(ISNULL(s.Total, 0) AS decimal(18,2)) AS Total
    FROM dbo.ServiceTabs t
    LEFT JOIN (SELECT TabId, SUM(ROUND(Quantity * UnitPrice, 2)) AS Total, COUNT(*) AS Lines FROM dbo.ServiceTabLines WHERE IsDraft = 0 AND Quantity > 0 GROUP BY TabId) s ON s.TabId = t.Id
    WHERE t.Status = N'ABIERTA' AND t.StaffId = @StaffId
    ORDER BY t.OpenedUtc, t.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffOpenTable @StaffId int, @SessionToken uniqueidentifier, @TableLabel nvarchar(80), @TabId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        EXEC dbo.ServiceFloorOpenTab @StaffId = @StaffId, @TableLabel = @TableLabel, @CustomerAlias = NULL, @TabId = @TabId OUTPUT;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffAddOrderLineOnce
    @OperationKey uniqueidentifier, @StaffId int, @SessionToken uniqueidentifier, @TabId bigint, @ExpectedVersion int,
    @ProductId int, @Quantity int, @ServingMl decimal(18,3), @Draft bit = 0, @NewVersion int OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @OStaff int, @OTab bigint, @OProduct int, @OQuantity int, @OMl decimal(18,3), @ODraft bit, @OVersion int;
    DECLARE @Status nvarchar(20), @Owner int, @Version int, @Requested datetime2;
    DECLARE @Name nvarchar(200), @Price decimal(18,2), @Cost decimal(18,2), @Size decimal(18,3), @Active bit;
    DECLARE @UnitPrice decimal(18,2), @UnitCost decimal(18,2), @Units decimal(18,6), @Reserved decimal(18,6), @Available decimal(18,6), @LineId bigint;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        IF @OperationKey IS NULL OR @TabId IS NULL OR @ProductId IS NULL OR @Quantity IS NULL OR @Quantity < 1 OR @Quantity > 10000
           OR @ServingMl IS NULL OR @ServingMl < 0 OR @ExpectedVersion IS NULL
            THROW 54977, N'Pedido inválido.', 1;
        SET @Draft = ISNULL(@Draft, 0);
        SELECT @OStaff = StaffId, @OTab = TabId, @OProduct = ProductId, @OQuantity = Quantity, @OMl = ServingMl, @ODraft = IsDraft, @OVersion = NewVersion
        FROM dbo.ServiceTouchOrderOutcomes WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @OVersion IS NOT NULL
        BEGIN
            IF @OStaff <> @StaffId OR @OTab <> @TabId OR @OProduct <> @ProductId OR @OQuantity <> @Quantity OR @OMl <> @ServingMl OR @ODraft <> @Draft
                THROW 54976, N'La clave de la operación ya se usó con otros datos.', 1;
            SET @NewVersion = @OVersion;
            COMMIT;
            RETURN;
        END
        SELECT @Status = Status, @Owner = StaffId, @Version = Version, @Requested = PaymentRequestedUtc
        FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE Id = @TabId;
        IF ISNULL(@Status, N'') <> N'ABIERTA' OR ISNULL(@Owner, -1) <> @StaffId
            THROW 54971, N'Mesa no disponible.', 1;
        IF @Requested IS NOT NULL
            THROW 54979, N'La cuenta está pendiente de cobro. No puedes agregar artículos.', 1;
        IF @Version <> @ExpectedVersion
            THROW 54972, N'La mesa cambió. Actualiza e inténtalo de nuevo.', 1;
        SELECT @Name = Name, @Price = SalePrice, @Cost = CostPrice, @Size = SizeMl, @Active = IsActive FROM dbo.Products WITH (UPDLOCK, HOLDLOCK) WHERE Id = @ProductId;
        IF @Name IS NULL OR @Active = 0
            THROW 54973, N'Producto no disponible.', 1;
        IF @ServingMl > 0 AND (@Size <= 0 OR @ServingMl > @Size)
            THROW 54973, N'La ración no es válida para este producto.', 1;
        IF @ServingMl = 0
            SELECT @UnitPrice = @Price, @UnitCost = @Cost, @Units = @Quantity;
        ELSE
            SELECT @UnitPrice = ROUND(@Price * @ServingMl / @Size, 2), @UnitCost = ROUND(@Cost * @ServingMl / @Size, 2),
                   @Units = @Quantity * @ServingMl / @Size;
        -- unconfirmed drafts hold their share (in bottle units) until confirmed, so they count against what is left
        SELECT @Reserved = ISNULL(SUM(CASE WHEN ISNULL(ServingMl, 0) = 0 OR @Size <= 0 THEN Quantity ELSE Quantity * ServingMl / @Size END), 0)
        FROM dbo.ServiceTabLines WHERE ProductId = @ProductId AND IsDraft = 1 AND StockConsumed = 0;
        SET @Available = dbo.QuarilioAvailableUnits(@ProductId);
        IF @ServingMl > 0
            SELECT @Available = @Available + ISNULL(SUM(RemainingMl), 0) / @Size FROM dbo.OpenBottles WHERE ProductId = @ProductId AND EmptiedUtc IS NULL;
        IF @Available - @Reserved < @Units
            THROW 54960, N'Producto sin existencia suficiente.', 1;
        INSERT dbo.ServiceTabLines(TabId, ProductId, Name, Quantity, ServingMl, UnitPrice, UnitCost, IsDraft, DraftToken, StaffId, OperationKey, CreatedUtc, StockConsumed)
        VALUES (@TabId, @ProductId, @Name, @Quantity, @ServingMl, @UnitPrice, @UnitCost, 1, CASE WHEN @Draft = 1 THEN @SessionToken END, @StaffId, @OperationKey, SYSUTCDATETIME(), 0);
        SET @LineId = CAST(SCOPE_IDENTITY() AS bigint);
        IF @Draft = 0 EXEC dbo.ServiceFloorFinalizeLine @LineId = @LineId;
        UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id = @TabId;
        SET @NewVersion = @Version + 1;
        INSERT dbo.ServiceTouchOrderOutcomes(OperationKey, StaffId, TabId, ExpectedVersion, ProductId, Quantity, ServingMl, IsDraft, LineId, NewVersion, CreatedUtc)
        VALUES (@OperationKey, @StaffId, @TabId, @ExpectedVersion, @ProductId, @Quantity, @ServingMl, @Draft, @LineId, @NewVersion, SYSUTCDATETIME());
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
-- The mini-close receipt of a tab: its header, then its confirmed lines.
CREATE OR ALTER PROCEDURE dbo.ServiceFloorMiniClose @TabId bigint
AS
BEGIN
    SET NOCOUNT ON;
    SELECT ISNULL(t.TableLabel, N'Barra') AS [Table], ISNULL(s.DisplayName, N'Sin asignar') AS Staff, t.Version,
           t.Alias AS CustomerAlias, t.OpenedUtc, t.PaymentRequestedUtc
    FROM dbo.ServiceTabs t LEFT JOIN dbo.ServiceStaff s ON s.Id = t.StaffId
    WHERE t.Id = @TabId;
    SELECT l.Id, l.Name AS Product, CAST(l.Quantity AS int) AS Quantity, l.UnitPrice,
           CAST(ROUND(l.Quantity * l.UnitPrice, 2) AS decimal(18,2)) AS Total, l.ProductId, CAST(ISNULL(l.ServingMl, 0) AS decimal(18,3)) AS ServingMl
    FROM dbo.ServiceTabLines l
    WHERE l.TabId = @TabId AND l.IsDraft = 0 AND l.Quantity > 0
    ORDER BY l.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffGetMiniClose @StaffId int, @SessionToken uniqueidentifier, @TabId bigint
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
    IF NOT EXISTS (SELECT 1 FROM dbo.ServiceTabs WHERE Id = @TabId AND Status = N'ABIERTA' AND StaffId = @StaffId)
        THROW 54971, N'Mesa no disponible.', 1;
    EXEC dbo.ServiceFloorMiniClose @TabId = @TabId;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffTableDetail @StaffId int, @SessionToken uniqueidentifier, @TabId bigint
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
    IF NOT EXISTS (SELECT 1 FROM dbo.ServiceTabs WHERE Id = @TabId AND Status = N'ABIERTA' AND StaffId = @StaffId)
        THROW 54971, N'Mesa no disponible.', 1;
    SELECT l.Id, l.Name AS Product, CAST(l.Quantity AS int) AS Quantity, l.UnitPrice AS Price,
           CAST(ROUND(l.Quantity * l.UnitPrice, 2) AS decimal(18,2)) AS Total, l.ProductId, CAST(ISNULL(l.ServingMl, 0) AS decimal(18,3)) AS ServingMl
    FROM dbo.ServiceTabLines l
    WHERE l.TabId = @TabId AND l.Quantity > 0
    ORDER BY l.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffTransferTable
    @OperationKey uniqueidentifier, @TabId bigint, @ExpectedVersion int, @FromStaffId int, @FromToken uniqueidentifier,
    @ToStaffId int, @ToToken uniqueidentifier, @NewVersion int OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @OKind nvarchar(20), @OStaff int, @OTab bigint, @OTo int, @OVersion int, @Status nvarchar(20), @Owner int, @Version int;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @FromStaffId, @Token = @FromToken;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @ToStaffId, @Token = @ToToken;
        IF @OperationKey IS NULL OR @FromStaffId = @ToStaffId OR @FromToken = @ToToken
            THROW 54977, N'La mesa debe transferirse a otro empleado.', 1;
        SELECT @OKind = Kind, @OStaff = StaffId, @OTab = TabId, @OTo = OtherStaffId, @OVersion = NewVersion
        FROM dbo.ServiceTabOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @OKind IS NOT NULL
        BEGIN
            IF @OKind <> N'TRANSFERIR' OR @OStaff <> @FromStaffId OR @OTab <> @TabId OR @OTo <> @ToStaffId
                THROW 54976, N'La clave de la operación ya se usó con otros datos.', 1;
            SET @NewVersion = @OVersion;
            COMMIT;
            RETURN;
        END
        SELECT @Status = Status, @Owner = StaffId, @Version = Version FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE Id = @TabId;
        IF ISNULL(@Status, N'') <> N'ABIERTA' OR ISNULL(@Owner, -1) <> @FromStaffId
            THROW 54971, N'Mesa no disponible.', 1;
        IF @Version <> @ExpectedVersion
            THROW 54972, N'La mesa cambió. Actualiza e inténtalo de nuevo.', 1;
        UPDATE dbo.ServiceTabs SET StaffId = @ToStaffId, Version = Version + 1 WHERE Id = @TabId;
        SET @NewVersion = @Version + 1;
        INSERT dbo.ServiceTabOperations(OperationKey, Kind, StaffId, TabId, OtherStaffId, NewVersion, CreatedUtc)
        VALUES (@OperationKey, N'TRANSFERIR', @FromStaffId, @TabId, @ToStaffId, @NewVersion, SYSUTCDATETIME());
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTableBoard @StaffId int, @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
    SELECT t.Id, ISNULL(t.TableLabel, N'Barra') AS [Table], ISNULL(w.DisplayName, N'Sin asignar') AS Staff, t.Version, t.OpenedUtc,
           CAST(ISNULL(s.Total, 0) AS decimal(18,2)) AS Total, CAST(ISNULL(s.Lines, 0) AS int) AS Lines
    FROM dbo.ServiceTabs t LEFT JOIN dbo.ServiceStaff w ON w.Id = t.StaffId
    LEFT JOIN (SELECT TabId, SUM(ROUND(Quantity * UnitPrice, 2)) AS Total, COUNT(*) AS Lines FROM dbo.ServiceTabLines WHERE IsDraft = 0 AND Quantity > 0 GROUP BY TabId) s ON s.TabId = t.Id
    WHERE t.Status = N'ABIERTA'
    ORDER BY t.OpenedUtc, t.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTouchAvailableTables @StaffId int, @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
    WITH o AS (
        SELECT t.Id, t.TableLabel, t.StaffId, t.Version, t.Alias, t.PaymentRequestedUtc, CAST(ISNULL(s.Total, 0) AS decimal(18,2)) AS Total
        FROM dbo.ServiceTabs t
        LEFT JOIN (SELECT TabId, SUM(ROUND(Quantity * UnitPrice, 2)) AS Total, COUNT(*) AS Lines FROM dbo.ServiceTabLines WHERE IsDraft = 0 AND Quantity > 0 GROUP BY TabId) s ON s.TabId = t.Id
        WHERE t.Status = N'ABIERTA' AND t.TableLabel IS NOT NULL)
    SELECT x.[Table], x.State, x.TabId, x.Version, x.Total, x.CustomerAlias, x.PaymentRequested
    FROM (
        SELECT v.TableLabel AS [Table],
               CASE WHEN o.Id IS NULL THEN CASE WHEN v.IsBlocked = 1 THEN N'BLOQUEADA' ELSE N'LIBRE' END
                    WHEN o.StaffId = @StaffId THEN N'MIA' ELSE N'OCUPADA' END AS State,
               o.Id AS TabId, ISNULL(o.Version, 0) AS Version, CAST(ISNULL(o.Total, 0) AS decimal(18,2)) AS Total, o.Alias AS CustomerAlias,
               CAST(CASE WHEN o.PaymentRequestedUtc IS NULL THEN 0 ELSE 1 END AS bit) AS PaymentRequested,
               z.Name AS SortZone
        FROM dbo.ServiceVenueTables v
        JOIN dbo.ServiceVenueZones z ON z.Id = v.ZoneId
        LEFT JOIN o ON o.TableLabel = v.TableLabel
        UNION ALL
        SELECT o.TableLabel, CASE WHEN o.StaffId = @StaffId THEN N'MIA' ELSE N'OCUPADA' END, o.Id, o.Version, o.Total, o.Alias,
               CAST(CASE WHEN o.PaymentRequestedUtc IS NULL THEN 0 ELSE 1 END AS bit), N'~'
        FROM o LEFT JOIN dbo.ServiceVenueTables v ON v.TableLabel = o.TableLabel WHERE v.Id IS NULL
    ) x
    ORDER BY x.SortZone, x.[Table];
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTouchOpenTable
    @StaffId int, @SessionToken uniqueidentifier, @TableLabel nvarchar(80), @CustomerAlias nvarchar(60) = NULL, @TabId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        EXEC dbo.ServiceFloorOpenTab @StaffId = @StaffId, @TableLabel = @TableLabel, @CustomerAlias = @CustomerAlias, @TabId = @TabId OUTPUT;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTouchSetAlias @StaffId int, @SessionToken uniqueidentifier, @TabId bigint, @CustomerAlias nvarchar(60) = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        UPDATE dbo.ServiceTabs SET Alias = NULLIF(LTRIM(RTRIM(@CustomerAlias)), N'')
        WHERE Id = @TabId AND Status = N'ABIERTA' AND StaffId = @StaffId;
        IF @@ROWCOUNT = 0 THROW 54971, N'Mesa no disponible.', 1;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTouchMenu @StaffId int, @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
    SELECT p.Id, p.Name, p.Category, p.SalePrice AS Price, p.SizeMl, p.PhotoPath, p.Barcode
    FROM dbo.Products p
    WHERE p.IsActive = 1
    ORDER BY p.Category, p.Name;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTouchConfirmDrafts @StaffId int, @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @Tabs TABLE (TabId bigint PRIMARY KEY);
    DECLARE @Last bigint = 0, @Next bigint;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        INSERT @Tabs(TabId)
        SELECT DISTINCT l.TabId FROM dbo.ServiceTabLines l JOIN dbo.ServiceTabs t WITH (UPDLOCK, HOLDLOCK) ON t.Id = l.TabId
        WHERE l.IsDraft = 1 AND l.StaffId = @StaffId AND t.Status = N'ABIERTA';
        WHILE 1 = 1
        BEGIN
            SET @Next = NULL;
            SELECT TOP (1) @Next = l.Id FROM dbo.ServiceTabLines l
            WHERE l.IsDraft = 1 AND l.StaffId = @StaffId AND l.Id > @Last AND l.TabId IN (SELECT TabId FROM @Tabs)
            ORDER BY l.Id;
            IF @Next IS NULL BREAK;
            EXEC dbo.ServiceFloorFinalizeLine @LineId = @Next;
            SET @Last = @Next;
        END
        -- confirmed lines change the amount due, so each touched tab gets a new version
        UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id IN (SELECT TabId FROM @Tabs);
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTouchRemoveDraft
    @StaffId int, @SessionToken uniqueidentifier, @OperationKey uniqueidentifier, @TabId bigint, @LineId bigint, @ExpectedVersion int, @NewVersion int OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @OKind nvarchar(20), @OStaff int, @OTab bigint, @OLine bigint, @OVersion int, @Status nvarchar(20), @Version int;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        IF @OperationKey IS NULL THROW 54977, N'Selecciona un producto válido para quitar.', 1;
        SELECT @OKind = Kind, @OStaff = StaffId, @OTab = TabId, @OLine = LineId, @OVersion = NewVersion
        FROM dbo.ServiceTabOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @OKind IS NOT NULL
        BEGIN
            IF @OKind <> N'QUITAR_BORRADOR' OR @OStaff <> @StaffId OR @OTab <> @TabId OR @OLine <> @LineId
                THROW 54976, N'La clave de la operación ya se usó con otros datos.', 1;
            SET @NewVersion = @OVersion;
            COMMIT;
            RETURN;
        END
        SELECT @Status = Status, @Version = Version FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE Id = @TabId;
        IF ISNULL(@Status, N'') <> N'ABIERTA' THROW 54971, N'Mesa no disponible.', 1;
        IF @Version <> @ExpectedVersion THROW 54972, N'La mesa cambió. Actualiza e inténtalo de nuevo.', 1;
        IF NOT EXISTS (SELECT 1 FROM dbo.ServiceTabLines WHERE Id = @LineId AND TabId = @TabId AND IsDraft = 1 AND StaffId = @StaffId)
            THROW 54974, N'El producto ya fue confirmado o no es tuyo.', 1;
        -- nothing was consumed for a draft, so nothing is given back
        UPDATE dbo.InventoryBottleCodes SET Status = N'EN_STOCK', UpdatedUtc = SYSUTCDATETIME()
        WHERE Status = N'EN_MESA' AND Code IN (SELECT Code FROM dbo.ServiceTabBottles WHERE LineId = @LineId AND DetachedUtc IS NULL);
        UPDATE dbo.ServiceTabBottles SET DetachedUtc = SYSUTCDATETIME() WHERE LineId = @LineId AND DetachedUtc IS NULL;
        DELETE dbo.ServiceTabLines WHERE Id = @LineId;
        UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id = @TabId;
        SET @NewVersion = @Version + 1;
        INSERT dbo.ServiceTabOperations(OperationKey, Kind, StaffId, TabId, LineId, NewVersion, CreatedUtc)
        VALUES (@OperationKey, N'QUITAR_BORRADOR', @StaffId, @TabId, @LineId, @NewVersion, SYSUTCDATETIME());
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTouchRequestPayment @StaffId int, @SessionToken uniqueidentifier, @TabId bigint, @ExpectedVersion int
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @Status nvarchar(20), @Owner int, @Version int;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        SELECT @Status = Status, @Owner = StaffId, @Version = Version FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE Id = @TabId;
        IF ISNULL(@Status, N'') <> N'ABIERTA' OR ISNULL(@Owner, -1) <> @StaffId
            THROW 54971, N'Mesa no disponible.', 1;
        IF @ExpectedVersion IS NULL OR @Version <> @ExpectedVersion
            THROW 54978, N'La cuenta cambió. Actualiza antes de pedir la cuenta.', 1;
        IF EXISTS (SELECT 1 FROM dbo.ServiceTabLines WHERE TabId = @TabId AND IsDraft = 1)
            THROW 54974, N'Confirma o quita los productos sin confirmar antes de pedir la cuenta.', 1;
        -- the request does not change the amount due, so the version stays (a retry with the same version succeeds)
        UPDATE dbo.ServiceTabs SET PaymentRequestedUtc = ISNULL(PaymentRequestedUtc, SYSUTCDATETIME()) WHERE Id = @TabId;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    EXEC dbo.ServiceFloorMiniClose @TabId = @TabId;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTouchOrderResult @StaffId int, @SessionToken uniqueidentifier, @OperationKey uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
    SELECT o.TabId, o.ExpectedVersion, o.ProductId, o.Quantity, o.ServingMl, o.NewVersion
    FROM dbo.ServiceTouchOrderOutcomes o
    WHERE o.OperationKey = @OperationKey AND o.StaffId = @StaffId;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioReadDraftLineIds @TabId bigint, @StaffId int, @Token uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @Token;
    SELECT l.Id AS LineId FROM dbo.ServiceTabLines l
    WHERE l.TabId = @TabId AND l.IsDraft = 1 AND l.StaffId = @StaffId
    ORDER BY l.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffSplitLine
    @OperationKey uniqueidentifier, @StaffId int, @SessionToken uniqueidentifier, @SourceTabId bigint, @DestinationTabId bigint, @LineId bigint,
    @SourceVersion int, @DestinationVersion int, @NewSourceVersion int OUTPUT, @NewDestinationVersion int OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @OKind nvarchar(20), @OStaff int, @OTab bigint, @OOther bigint, @OLine bigint, @OV1 int, @OV2 int;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        IF @OperationKey IS NULL THROW 54977, N'Operación inválida.', 1;
        SELECT @OKind = Kind, @OStaff = StaffId, @OTab = TabId, @OOther = OtherTabId, @OLine = LineId, @OV1 = NewVersion, @OV2 = NewOtherVersion
        FROM dbo.ServiceTabOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @OKind IS NOT NULL
        BEGIN
            IF @OKind <> N'MOVER_LINEA' OR @OStaff <> @StaffId OR @OTab <> @SourceTabId OR @OOther <> @DestinationTabId OR @OLine <> @LineId
                THROW 54976, N'La clave de la operación ya se usó con otros datos.', 1;
            SELECT @NewSourceVersion = @OV1, @NewDestinationVersion = @OV2;
            COMMIT;
            RETURN;
        END
        EXEC dbo.ServiceFloorLockTabPair @StaffId = @StaffId, @SourceTabId = @SourceTabId, @DestinationTabId = @DestinationTabId,
             @SourceVersion = @SourceVersion, @DestinationVersion = @DestinationVersion;
        IF NOT EXISTS (SELECT 1 FROM dbo.ServiceTabLines WHERE Id = @LineId AND TabId = @SourceTabId AND IsDraft = 0)
            THROW 54974, N'Solo se pueden mover productos confirmados de la mesa de origen.', 1;
        UPDATE dbo.ServiceTabLines SET TabId = @DestinationTabId WHERE Id = @LineId;
        UPDATE dbo.ServiceTabBottles SET TabId = @DestinationTabId WHERE LineId = @LineId;
        UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id IN (@SourceTabId, @DestinationTabId);
        SELECT @NewSourceVersion = @SourceVersion + 1, @NewDestinationVersion = @DestinationVersion + 1;
        INSERT dbo.ServiceTabOperations(OperationKey, Kind, StaffId, TabId, OtherTabId, LineId, NewVersion, NewOtherVersion, CreatedUtc)
        VALUES (@OperationKey, N'MOVER_LINEA', @StaffId, @SourceTabId, @DestinationTabId, @LineId, @NewSourceVersion, @NewDestinationVersion, SYSUTCDATETIME());
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffMergeTables
    @OperationKey uniqueidentifier, @StaffId int, @SessionToken uniqueidentifier, @SourceTabId bigint, @DestinationTabId bigint,
    @SourceVersion int, @DestinationVersion int, @LinesMoved int OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @OKind nvarchar(20), @OStaff int, @OTab bigint, @OOther bigint, @OMoved int;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        IF @OperationKey IS NULL THROW 54977, N'Operación inválida.', 1;
        SELECT @OKind = Kind, @OStaff = StaffId, @OTab = TabId, @OOther = OtherTabId, @OMoved = LinesMoved
        FROM dbo.ServiceTabOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @OKind IS NOT NULL
        BEGIN
            IF @OKind <> N'UNIR_MESAS' OR @OStaff <> @StaffId OR @OTab <> @SourceTabId OR @OOther <> @DestinationTabId
                THROW 54976, N'La clave de la operación ya se usó con otros datos.', 1;
            SET @LinesMoved = @OMoved;
            COMMIT;
            RETURN;
        END
        EXEC dbo.ServiceFloorLockTabPair @StaffId = @StaffId, @SourceTabId = @SourceTabId, @DestinationTabId = @DestinationTabId,
             @SourceVersion = @SourceVersion, @DestinationVersion = @DestinationVersion;
        SELECT @LinesMoved = CAST(COUNT(*) AS int) FROM dbo.ServiceTabLines WHERE TabId = @SourceTabId;
        UPDATE dbo.ServiceTabLines SET TabId = @DestinationTabId WHERE TabId = @SourceTabId;
        UPDATE dbo.ServiceTabBottles SET TabId = @DestinationTabId WHERE TabId = @SourceTabId;
        UPDATE dbo.ServiceTabs SET Status = N'FUSIONADA', ClosedUtc = SYSUTCDATETIME(), MergedIntoTabId = @DestinationTabId, Version = Version + 1
        WHERE Id = @SourceTabId;
        UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id = @DestinationTabId;
        INSERT dbo.ServiceTabOperations(OperationKey, Kind, StaffId, TabId, OtherTabId, NewVersion, NewOtherVersion, LinesMoved, CreatedUtc)
        VALUES (@OperationKey, N'UNIR_MESAS', @StaffId, @SourceTabId, @DestinationTabId, @SourceVersion + 1, @DestinationVersion + 1, @LinesMoved, SYSUTCDATETIME());
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffSplitQuantity
    @OperationKey uniqueidentifier, @StaffId int, @SessionToken uniqueidentifier, @SourceTabId bigint, @DestinationTabId bigint, @LineId bigint,
    @Quantity int, @SourceVersion int, @DestinationVersion int, @NewLineId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @OKind nvarchar(20), @OStaff int, @OTab bigint, @OOther bigint, @OLine bigint, @OQuantity int, @ONew bigint, @LineQuantity decimal(18,3);
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        IF @OperationKey IS NULL OR @Quantity IS NULL OR @Quantity < 1 THROW 54977, N'Cantidad inválida.', 1;
        SELECT @OKind = Kind, @OStaff = StaffId, @OTab = TabId, @OOther = OtherTabId, @OLine = LineId, @OQuantity = Quantity, @ONew = NewLineId
        FROM dbo.ServiceTabOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @OKind IS NOT NULL
        BEGIN
            IF @OKind <> N'DIVIDIR_CANTIDAD' OR @OStaff <> @StaffId OR @OTab <> @SourceTabId OR @OOther <> @DestinationTabId OR @OLine <> @LineId OR @OQuantity <> @Quantity
                THROW 54976, N'La clave de la operación ya se usó con otros datos.', 1;
            SET @NewLineId = @ONew;
            COMMIT;
            RETURN;
        END
        EXEC dbo.ServiceFloorLockTabPair @StaffId = @StaffId, @SourceTabId = @SourceTabId, @DestinationTabId = @DestinationTabId,
             @SourceVersion = @SourceVersion, @DestinationVersion = @DestinationVersion;
        SELECT @LineQuantity = Quantity FROM dbo.ServiceTabLines WHERE Id = @LineId AND TabId = @SourceTabId AND IsDraft = 0;
        IF @LineQuantity IS NULL THROW 54974, N'Solo se pueden dividir productos confirmados de la mesa de origen.', 1;
        IF @Quantity > @LineQuantity THROW 54977, N'La cantidad supera la del producto.', 1;
        IF @Quantity = @LineQuantity
        BEGIN
            UPDATE dbo.ServiceTabLines SET TabId = @DestinationTabId WHERE Id = @LineId;
            UPDATE dbo.ServiceTabBottles SET TabId = @DestinationTabId WHERE LineId = @LineId;
            SET @NewLineId = @LineId;
        END
        ELSE
        BEGIN
            INSERT dbo.ServiceTabLines(TabId, ProductId, Name, Quantity, ServingMl, UnitPrice, UnitCost, IsDraft, StaffId, CreatedUtc, StockConsumed, ConfirmedUtc)
            SELECT @DestinationTabId, ProductId, Name, @Quantity, ServingMl, UnitPrice, UnitCost, 0, StaffId, SYSUTCDATETIME(), StockConsumed, ConfirmedUtc
            FROM dbo.ServiceTabLines WHERE Id = @LineId;
            SET @NewLineId = CAST(SCOPE_IDENTITY() AS bigint);
            UPDATE dbo.ServiceTabLines SET Quantity = Quantity - @Quantity WHERE Id = @LineId;
        END
        UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id IN (@SourceTabId, @DestinationTabId);
        INSERT dbo.ServiceTabOperations(OperationKey, Kind, StaffId, TabId, OtherTabId, LineId, Quantity, NewVersion, NewOtherVersion, NewLineId, CreatedUtc)
        VALUES (@OperationKey, N'DIVIDIR_CANTIDAD', @StaffId, @SourceTabId, @DestinationTabId, @LineId, @Quantity, @SourceVersion + 1, @DestinationVersion + 1, @NewLineId, SYSUTCDATETIME());
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
-- Splits part of ONE unit's price: the destination gets a 1-unit line "(parte)" at @Amount (no stock, already consumed);
-- the source keeps the remaining units, one of them priced UnitPrice - @Amount.
CREATE OR ALTER PROCEDURE dbo.ServiceStaffSplitExactAmount
    @OperationKey uniqueidentifier, @StaffId int, @SessionToken uniqueidentifier, @SourceTabId bigint, @DestinationTabId bigint, @LineId bigint,
    @Amount decimal(18,2), @SourceVersion int, @DestinationVersion int, @NewLineId bigint OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @OKind nvarchar(20), @OStaff int, @OTab bigint, @OOther bigint, @OLine bigint, @OAmount decimal(18,2), @ONew bigint;
    DECLARE @LineQuantity decimal(18,3), @UnitPrice decimal(18,2);
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        IF @OperationKey IS NULL OR @Amount IS NULL OR @Amount <= 0 OR @Amount > 1000000 THROW 54977, N'Importe inválido.', 1;
        SELECT @OKind = Kind, @OStaff = StaffId, @OTab = TabId, @OOther = OtherTabId, @OLine = LineId, @OAmount = Amount, @ONew = NewLineId
        FROM dbo.ServiceTabOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @OKind IS NOT NULL
        BEGIN
            IF @OKind <> N'DIVIDIR_IMPORTE' OR @OStaff <> @StaffId OR @OTab <> @SourceTabId OR @OOther <> @DestinationTabId OR @OLine <> @LineId OR @OAmount <> @Amount
                THROW 54976, N'La clave de la operación ya se usó con otros datos.', 1;
            SET @NewLineId = @ONew;
            COMMIT;
            RETURN;
        END
        EXEC dbo.ServiceFloorLockTabPair @StaffId = @StaffId, @SourceTabId = @SourceTabId, @DestinationTabId = @DestinationTabId,
             @SourceVersion = @SourceVersion, @DestinationVersion = @DestinationVersion;
        SELECT @LineQuantity = Quantity, @UnitPrice = UnitPrice FROM dbo.ServiceTabLines WHERE Id = @LineId AND TabId = @SourceTabId AND IsDraft = 0;
        IF @LineQuantity IS NULL THROW 54974, N'Solo se pueden dividir productos confirmados de la mesa de origen.', 1;
        IF @Amount >= @UnitPrice THROW 54977, N'El importe debe ser menor que el precio de una unidad; usa dividir por cantidad para unidades completas.', 1;
        IF @LineQuantity > 1
        BEGIN
            INSERT dbo.ServiceTabLines(TabId, ProductId, Name, Quantity, ServingMl, UnitPrice, UnitCost, IsDraft, StaffId, CreatedUtc, StockConsumed, ConfirmedUtc)
            SELECT TabId, ProductId, Name, 1, ServingMl, UnitPrice - @Amount, UnitCost, 0, StaffId, SYSUTCDATETIME(), StockConsumed, ConfirmedUtc
            FROM dbo.ServiceTabLines WHERE Id = @LineId;
            UPDATE dbo.ServiceTabLines SET Quantity = Quantity - 1 WHERE Id = @LineId;
        END
        ELSE
            UPDATE dbo.ServiceTabLines SET UnitPrice = UnitPrice - @Amount WHERE Id = @LineId;
        INSERT dbo.ServiceTabLines(TabId, ProductId, Name, Quantity, ServingMl, UnitPrice, UnitCost, IsDraft, StaffId, CreatedUtc, StockConsumed, ConfirmedUtc)
        SELECT @DestinationTabId, ProductId, LEFT(Name, 192) + N' (parte)', 1, ServingMl, @Amount, 0, 0, StaffId, SYSUTCDATETIME(), 1, SYSUTCDATETIME()
        FROM dbo.ServiceTabLines WHERE Id = @LineId;
        SET @NewLineId = CAST(SCOPE_IDENTITY() AS bigint);
        UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id IN (@SourceTabId, @DestinationTabId);
        INSERT dbo.ServiceTabOperations(OperationKey, Kind, StaffId, TabId, OtherTabId, LineId, Amount, NewVersion, NewOtherVersion, NewLineId, CreatedUtc)
        VALUES (@OperationKey, N'DIVIDIR_IMPORTE', @StaffId, @SourceTabId, @DestinationTabId, @LineId, @Amount, @SourceVersion + 1, @DestinationVersion + 1, @NewLineId, SYSUTCDATETIME());
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceBarTicketListAuthorized @StaffId int, @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
    SELECT b.Id, ISNULL(l.TabId, b.TabId) AS TabId, ISNULL(t.TableLabel, N'Barra') AS [Table], b.LineId, b.Product, b.Quantity, b.ServingMl, b.State, b.CreatedUtc
    FROM dbo.ServiceBarTickets b
    LEFT JOIN dbo.ServiceTabLines l ON l.Id = b.LineId
    LEFT JOIN dbo.ServiceTabs t ON t.Id = ISNULL(l.TabId, b.TabId)
    WHERE b.State IN (N'PENDIENTE', N'PREPARANDO')
    ORDER BY b.CreatedUtc, b.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceBarTicketAdvanceAuthorized @StaffId int, @SessionToken uniqueidentifier, @TicketId bigint, @ExpectedState nvarchar(16)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        IF @ExpectedState IS NULL OR @ExpectedState NOT IN (N'PENDIENTE', N'PREPARANDO') THROW 54975, N'Estado no modificable.', 1;
        UPDATE dbo.ServiceBarTickets
        SET State = CASE WHEN @ExpectedState = N'PENDIENTE' THEN N'PREPARANDO' ELSE N'LISTO' END, UpdatedUtc = SYSUTCDATETIME(), UpdatedByStaffId = @StaffId
        WHERE Id = @TicketId AND State = @ExpectedState;
        IF @@ROWCOUNT = 0 THROW 54975, N'El ticket ya cambió de estado o no existe.', 1;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceBarTicketPrintAuthorize @StaffId int, @SessionToken uniqueidentifier, @TicketId bigint
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        UPDATE dbo.ServiceBarTickets SET PrintCount = PrintCount + 1, LastPrintedUtc = SYSUTCDATETIME(), PrintedByStaffId = @StaffId
        WHERE Id = @TicketId;
        IF @@ROWCOUNT = 0 THROW 54975, N'El ticket no existe.', 1;
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
-- Links (or with @Detach=1 unlinks) a coded bottle to a whole-unit line of the same product on an own open tab.
-- 54952 unknown code, 54953 linked to another tab, 54954 tab changed/not available, 54955 nothing to link or unlink.
CREATE OR ALTER PROCEDURE dbo.QuarilioAttachBottleToTab
    @StaffId int, @SessionToken uniqueidentifier, @TabId bigint, @ExpectedVersion int, @Code nvarchar(80), @Detach bit = 0
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @C nvarchar(80) = UPPER(LTRIM(RTRIM(@Code))), @ProductId int, @CodeStatus nvarchar(20), @Name nvarchar(200);
    DECLARE @Status nvarchar(20), @Owner int, @Version int, @LinkId bigint, @LinkTab bigint, @LineId bigint, @Linked bit;
    BEGIN TRY
        BEGIN TRAN;
        EXEC dbo.ServiceFloorRequireStaff @StaffId = @StaffId, @Token = @SessionToken;
        SELECT @ProductId = b.ProductId, @CodeStatus = b.Status, @Name = p.Name
        FROM dbo.InventoryBottleCodes b WITH (UPDLOCK, HOLDLOCK) JOIN dbo.Products p ON p.Id = b.ProductId
        WHERE b.Code = @C;
        IF @ProductId IS NULL THROW 54952, N'Código de botella desconocido.', 1;
        SELECT @Status = Status, @Owner = StaffId, @Version = Version FROM dbo.ServiceTabs WITH (UPDLOCK, HOLDLOCK) WHERE Id = @TabId;
        IF ISNULL(@Status, N'') <> N'ABIERTA' OR ISNULL(@Owner, -1) <> @StaffId
            THROW 54954, N'La cuenta ya no está disponible.', 1;
        SELECT TOP (1) @LinkId = Id, @LinkTab = TabId FROM dbo.ServiceTabBottles WITH (UPDLOCK, HOLDLOCK)
        WHERE Code = @C AND DetachedUtc IS NULL ORDER BY Id DESC;
        IF @LinkTab IS NOT NULL AND @LinkTab <> @TabId
            THROW 54953, N'La botella ya está vinculada a otra cuenta.', 1;
        IF ISNULL(@Detach, 0) = 0 AND @LinkTab = @TabId
            SET @Linked = 1;  -- already linked here: repeated scan, nothing changes
        ELSE IF ISNULL(@Detach, 0) = 1 AND @LinkTab IS NULL
            THROW 54955, N'La botella no está vinculada a esta cuenta.', 1;
        ELSE
        BEGIN
            IF @Version <> @ExpectedVersion
                THROW 54954, N'La cuenta cambió en otra terminal. Actualiza y vuelve a escanear.', 1;
            IF ISNULL(@Detach, 0) = 1
            BEGIN
                UPDATE dbo.ServiceTabBottles SET DetachedUtc = SYSUTCDATETIME() WHERE Id = @LinkId;
                UPDATE dbo.InventoryBottleCodes SET Status = N'EN_STOCK', UpdatedUtc = SYSUTCDATETIME() WHERE Code = @C AND Status = N'EN_MESA';
                SET @Linked = 0;
            END
            ELSE
            BEGIN
                IF @CodeStatus <> N'EN_STOCK'
                    THROW 54955, N'La botella no está disponible (vendida, devuelta o retirada).', 1;
                SELECT TOP (1) @LineId = l.Id FROM dbo.ServiceTabLines l
                LEFT JOIN (SELECT LineId, COUNT(*) AS Bottles FROM dbo.ServiceTabBottles WHERE TabId = @TabId AND DetachedUtc IS NULL GROUP BY LineId) x ON x.LineId = l.Id
                WHERE l.TabId = @TabId AND l.ProductId = @ProductId AND ISNULL(l.ServingMl, 0) = 0 AND ISNULL(x.Bottles, 0) < l.Quantity
                ORDER BY l.IsDraft, l.Id;
                IF @LineId IS NULL
                    THROW 54955, N'Agrega primero ese producto a la cuenta para vincular la botella.', 1;
                INSERT dbo.ServiceTabBottles(Code, ProductId, TabId, LineId, StaffId, LinkedUtc)
                VALUES (@C, @ProductId, @TabId, @LineId, @StaffId, SYSUTCDATETIME());
                UPDATE dbo.InventoryBottleCodes SET Status = N'EN_MESA', UpdatedUtc = SYSUTCDATETIME() WHERE Code = @C;
                SET @Linked = 1;
            END
            UPDATE dbo.ServiceTabs SET Version = Version + 1 WHERE Id = @TabId;
        END
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    SELECT @Name AS Name, @Linked AS WasLinked;
END
GO
