-- Area G: products, lots, open bottles, stock movements, stock operation keys, lot-expiry changes, tracked bottle codes.
-- Error numbers: 54607 session; 54951 missing inventory permission; 55000 invalid data; 55001 product/lot not found;
-- 55002 key already used with other facts (ambiguous: keep the local journal); 55003 not enough stock / lot changed;
-- 55004 key cancelled after a definitive rejection; 54960 (QuarilioConsumeStock) not enough stock for a sale.
IF OBJECT_ID(N'dbo.Products', N'U') IS NULL
CREATE TABLE dbo.Products(
    Id int IDENTITY(1,1) PRIMARY KEY,
    Barcode nvarchar(80) NOT NULL,
    Name nvarchar(200) NOT NULL,
    Category nvarchar(80) NOT NULL,
    SizeMl decimal(18,3) NOT NULL,
    SalePrice decimal(18,2) NOT NULL,
    CostPrice decimal(18,2) NOT NULL DEFAULT 0,
    TracksExpiry bit NOT NULL DEFAULT 0,
    PhotoPath nvarchar(500) NULL,
    IsActive bit NOT NULL DEFAULT 1,
    MinimumUnits decimal(18,3) NOT NULL DEFAULT 0,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2 NULL);
GO
IF OBJECT_ID(N'dbo.InventoryLots', N'U') IS NULL
CREATE TABLE dbo.InventoryLots(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    ProductId int NOT NULL,
    ReceivedUnits decimal(18,3) NOT NULL,
    RemainingUnits decimal(18,3) NOT NULL,
    ExpiryDate date NULL,
    UnitCost decimal(18,2) NOT NULL DEFAULT 0,
    ReceivedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    WithdrawnUtc datetime2 NULL,
    OperationKey uniqueidentifier NULL,
    ReceivedByUserId int NULL);
GO
IF OBJECT_ID(N'dbo.OpenBottles', N'U') IS NULL
CREATE TABLE dbo.OpenBottles(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    ProductId int NOT NULL,
    LotId bigint NULL,
    CapacityMl decimal(18,3) NOT NULL,
    RemainingMl decimal(18,3) NOT NULL,
    OpenedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    OpenedByUserId int NULL,
    OpenedBy nvarchar(100) NOT NULL,
    EmptiedUtc datetime2 NULL,
    OperationKey uniqueidentifier NULL);
GO
IF OBJECT_ID(N'dbo.StockMovements', N'U') IS NULL
CREATE TABLE dbo.StockMovements(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    ProductId int NOT NULL,
    LotId bigint NULL,
    BottleId bigint NULL,
    QuantityDelta decimal(18,3) NOT NULL,
    VolumeMlDelta decimal(18,3) NOT NULL DEFAULT 0,
    Reason nvarchar(400) NOT NULL,
    Actor nvarchar(100) NOT NULL,
    ActorUserId int NULL,
    OperationKey uniqueidentifier NULL,
    Reference bigint NULL,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
GO
-- One row per QuarilioChangeStock key: Status APLICADA (facts + fingerprint) or ANULADA (QuarilioCancelRejectedStockAction).
IF OBJECT_ID(N'dbo.StockOperations', N'U') IS NULL
CREATE TABLE dbo.StockOperations(
    OperationKey uniqueidentifier NOT NULL PRIMARY KEY,
    Status varchar(10) NOT NULL,
    Action varchar(16) NULL,
    ProductId int NULL,
    Reason nvarchar(80) NULL,
    Quantity decimal(18,3) NULL,
    LotId bigint NULL,
    ExpiryDate date NULL,
    Fingerprint binary(32) NULL,
    UserId int NOT NULL,
    Actor nvarchar(100) NOT NULL,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
GO
IF OBJECT_ID(N'dbo.InventoryLotExpiryChanges', N'U') IS NULL
CREATE TABLE dbo.InventoryLotExpiryChanges(
    OperationKey uniqueidentifier NOT NULL PRIMARY KEY,
    Hash binary(32) NOT NULL,
    UserId int NOT NULL,
    ProductId int NOT NULL,
    LotId bigint NOT NULL,
    Mode varchar(12) NOT NULL,
    Quantity decimal(18,3) NOT NULL,
    OldUnits decimal(18,3) NOT NULL,
    OldExpiry date NULL,
    NewExpiry date NULL,
    NewLotId bigint NULL,
    Reason nvarchar(400) NOT NULL,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
GO
-- Individually bar-coded bottles registered at lot reception (@codes); codes are stored upper-case.
-- Status: EN_STOCK at reception; the service floor / cashier may set other values (e.g. EN_MESA, VENDIDA, DEVUELTA).
IF OBJECT_ID(N'dbo.InventoryBottleCodes', N'U') IS NULL
CREATE TABLE dbo.InventoryBottleCodes(
    Code nvarchar(80) NOT NULL PRIMARY KEY,
    ProductId int NOT NULL,
    LotId bigint NOT NULL,
    OperationKey uniqueidentifier NOT NULL,
    Status nvarchar(20) NOT NULL DEFAULT N'EN_STOCK',
    ReceivedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2 NULL);
GO
CREATE OR ALTER FUNCTION dbo.QuarilioAvailableUnits(@ProductId int) RETURNS decimal(18,3)
AS
BEGIN
    RETURN ISNULL((SELECT SUM(RemainingUnits) FROM dbo.InventoryLots WHERE ProductId = @ProductId AND WithdrawnUtc IS NULL), 0);
END
GO
-- Removes units FIFO (expiry date, NULL last, then receipt); the caller has checked availability.
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryTakeUnits
    @ProductId int, @Units decimal(18,3), @Reason nvarchar(400), @Actor nvarchar(100), @ActorUserId int = NULL,
    @OperationKey uniqueidentifier = NULL, @Reference bigint = NULL, @WriteMovement bit = 1, @FirstLotId bigint = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @left decimal(18,3) = @Units, @lot bigint, @rem decimal(18,3), @take decimal(18,3);
    SET @FirstLotId = NULL;
    WHILE @left > 0
    BEGIN
        SET @lot = NULL;
        SELECT TOP (1) @lot = Id, @rem = RemainingUnits FROM dbo.InventoryLots WITH (UPDLOCK, HOLDLOCK)
        WHERE ProductId = @ProductId AND WithdrawnUtc IS NULL AND RemainingUnits > 0
        ORDER BY CASE WHEN ExpiryDate IS NULL THEN 1 ELSE 0 END, ExpiryDate, ReceivedUtc, Id;
        IF @lot IS NULL
            THROW 54960, N'Producto sin existencia suficiente.', 1;
        SET @take = CASE WHEN @rem < @left THEN @rem ELSE @left END;
        UPDATE dbo.InventoryLots SET RemainingUnits = RemainingUnits - @take WHERE Id = @lot;
        IF @FirstLotId IS NULL SET @FirstLotId = @lot;
        IF @WriteMovement = 1
            INSERT INTO dbo.StockMovements(ProductId, LotId, QuantityDelta, VolumeMlDelta, Reason, Actor, ActorUserId, OperationKey, Reference)
            VALUES (@ProductId, @lot, -@take, 0, @Reason, @Actor, @ActorUserId, @OperationKey, @Reference);
        SET @left = @left - @take;
    END
END
GO
-- Pours millilitres from the product's open bottles, oldest first; the caller has checked the open volume.
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryPour
    @ProductId int, @Ml decimal(18,3), @FirstBottleId bigint = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @left decimal(18,3) = @Ml, @bottle bigint, @rem decimal(18,3), @take decimal(18,3);
    SET @FirstBottleId = NULL;
    WHILE @left > 0
    BEGIN
        SET @bottle = NULL;
        SELECT TOP (1) @bottle = Id, @rem = RemainingMl FROM dbo.OpenBottles WITH (UPDLOCK, HOLDLOCK)
        WHERE ProductId = @ProductId AND EmptiedUtc IS NULL AND RemainingMl > 0
        ORDER BY OpenedUtc, Id;
        IF @bottle IS NULL
            THROW 54960, N'Producto sin existencia suficiente en botellas abiertas.', 1;
        SET @take = CASE WHEN @rem < @left THEN @rem ELSE @left END;
        UPDATE dbo.OpenBottles
        SET RemainingMl = RemainingMl - @take, EmptiedUtc = CASE WHEN RemainingMl - @take <= 0 THEN SYSUTCDATETIME() ELSE NULL END
        WHERE Id = @bottle;
        IF @FirstBottleId IS NULL SET @FirstBottleId = @bottle;
        SET @left = @left - @take;
    END
END
GO
-- Shared with the sales side. @Units sealed units leave the lots FIFO; @Ml (optional, a poured serving) comes out of the
-- open bottles, opening sealed bottles as needed. Not enough stock: THROW 54960 (the only error it raises for stock).
-- Runs inside the caller's transaction when there is one; it writes nothing before all checks pass.
CREATE OR ALTER PROCEDURE dbo.QuarilioConsumeStock
    @ProductId int, @Units decimal(18,3), @Reason nvarchar(40), @Reference bigint = NULL,
    @Ml decimal(18,3) = NULL, @Actor nvarchar(100) = NULL, @ActorUserId int = NULL, @OperationKey uniqueidentifier = NULL,
    @WriteMovement bit = 1, @LotId bigint = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @needUnits decimal(18,3) = ISNULL(@Units, 0), @needMl decimal(18,3) = ISNULL(@Ml, 0), @size decimal(18,3),
            @openMl decimal(18,3) = 0, @toOpen int = 0, @i int = 0, @one decimal(18,3) = 1, @lot bigint, @bottle bigint,
            @who nvarchar(100) = ISNULL(NULLIF(LTRIM(RTRIM(@Actor)), N''), N'Sistema'),
            @why nvarchar(40) = ISNULL(NULLIF(LTRIM(RTRIM(@Reason)), N''), N'VENTA'), @startedTran bit = 0;
    SET @LotId = NULL;
    IF @needUnits < 0 OR @needMl < 0
        THROW 55000, N'Cantidad de inventario inválida.', 1;
    IF @needUnits = 0 AND @needMl = 0 RETURN;
    SELECT @size = SizeMl FROM dbo.Products WITH (UPDLOCK, HOLDLOCK) WHERE Id = @ProductId;
    IF @size IS NULL
        THROW 54960, N'Producto sin existencia: no está en el inventario.', 1;
    IF @needMl > 0
    BEGIN
        SELECT @openMl = ISNULL(SUM(RemainingMl), 0) FROM dbo.OpenBottles WITH (UPDLOCK, HOLDLOCK)
        WHERE ProductId = @ProductId AND EmptiedUtc IS NULL;
        IF @openMl < @needMl
        BEGIN
            IF @size <= 0
                THROW 54960, N'Producto sin existencia suficiente para servir.', 1;
            SET @toOpen = CAST(CEILING((@needMl - @openMl) / @size) AS int);
        END
    END
    IF dbo.QuarilioAvailableUnits(@ProductId) < @needUnits + @toOpen
        THROW 54960, N'Producto sin existencia suficiente.', 1;
    IF @@TRANCOUNT = 0 BEGIN BEGIN TRAN; SET @startedTran = 1; END
    IF @needUnits > 0
        EXEC dbo.QuarilioInventoryTakeUnits @ProductId = @ProductId, @Units = @needUnits, @Reason = @why, @Actor = @who,
             @ActorUserId = @ActorUserId, @OperationKey = @OperationKey, @Reference = @Reference, @WriteMovement = @WriteMovement,
             @FirstLotId = @LotId OUTPUT;
    WHILE @i < @toOpen
    BEGIN
        EXEC dbo.QuarilioInventoryTakeUnits @ProductId = @ProductId, @Units = @one, @Reason = N'ABRIR_BOTELLA', @Actor = @who,
             @ActorUserId = @ActorUserId, @OperationKey = @OperationKey, @Reference = @Reference, @WriteMovement = 0,
             @FirstLotId = @lot OUTPUT;
        INSERT INTO dbo.OpenBottles(ProductId, LotId, CapacityMl, RemainingMl, OpenedByUserId, OpenedBy, OperationKey)
        VALUES (@ProductId, @lot, @size, @size, @ActorUserId, @who, @OperationKey);
        SET @bottle = SCOPE_IDENTITY();
        INSERT INTO dbo.StockMovements(ProductId, LotId, BottleId, QuantityDelta, VolumeMlDelta, Reason, Actor, ActorUserId, OperationKey, Reference)
        VALUES (@ProductId, @lot, @bottle, -1, @size, N'ABRIR_BOTELLA', @who, @ActorUserId, @OperationKey, @Reference);
        SET @i = @i + 1;
    END
    IF @needMl > 0
    BEGIN
        EXEC dbo.QuarilioInventoryPour @ProductId = @ProductId, @Ml = @needMl, @FirstBottleId = @bottle OUTPUT;
        IF @WriteMovement = 1
            INSERT INTO dbo.StockMovements(ProductId, BottleId, QuantityDelta, VolumeMlDelta, Reason, Actor, ActorUserId, OperationKey, Reference)
            VALUES (@ProductId, @bottle, 0, -@needMl, @why, @who, @ActorUserId, @OperationKey, @Reference);
    END
    IF @startedTran = 1 COMMIT;
END
GO
-- Shared with the sales side: sealed units come back (refund / returned sealed bottle). They go back to the lot the
-- sale with @Reference took them from when that lot is still active, else to a new lot without expiry.
CREATE OR ALTER PROCEDURE dbo.QuarilioReturnStock
    @ProductId int, @Units decimal(18,3), @Reason nvarchar(40), @Reference bigint = NULL, @Actor nvarchar(100) = NULL, @ActorUserId int = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @lot bigint = NULL, @cost decimal(18,2), @who nvarchar(100) = ISNULL(NULLIF(LTRIM(RTRIM(@Actor)), N''), N'Sistema'),
            @startedTran bit = 0;
    IF @Units IS NULL OR @Units <= 0
        THROW 55000, N'Cantidad de inventario inválida.', 1;
    SELECT @cost = CostPrice FROM dbo.Products WITH (UPDLOCK, HOLDLOCK) WHERE Id = @ProductId;
    IF @cost IS NULL
        THROW 55001, N'El producto no existe.', 1;
    IF @@TRANCOUNT = 0 BEGIN BEGIN TRAN; SET @startedTran = 1; END
    IF @Reference IS NOT NULL
        SELECT TOP (1) @lot = m.LotId FROM dbo.StockMovements m JOIN dbo.InventoryLots l ON l.Id = m.LotId
        WHERE m.ProductId = @ProductId AND m.Reference = @Reference AND m.QuantityDelta < 0 AND l.WithdrawnUtc IS NULL
        ORDER BY m.Id DESC;
    IF @lot IS NULL
    BEGIN
        INSERT INTO dbo.InventoryLots(ProductId, ReceivedUnits, RemainingUnits, ExpiryDate, UnitCost, ReceivedByUserId)
        VALUES (@ProductId, @Units, @Units, NULL, @cost, @ActorUserId);
        SET @lot = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.InventoryLots SET RemainingUnits = RemainingUnits + @Units WHERE Id = @lot;
    INSERT INTO dbo.StockMovements(ProductId, LotId, QuantityDelta, VolumeMlDelta, Reason, Actor, ActorUserId, Reference)
    VALUES (@ProductId, @lot, @Units, 0, ISNULL(NULLIF(LTRIM(RTRIM(@Reason)), N''), N'DEVOLUCION'), @who, @ActorUserId, @Reference);
    IF @startedTran = 1 COMMIT;
END
GO
-- User id of a live application session whose user is active, unlocked and may use the inventory module; NULL otherwise.
CREATE OR ALTER FUNCTION dbo.QuarilioInventorySessionUser(@session uniqueidentifier) RETURNS int
AS
BEGIN
    DECLARE @uid int = dbo.QuarilioApplicationSessionUser(@session);
    IF @uid IS NULL OR dbo.QuarilioHasPermission(@uid, N'module.inventario') = 0 RETURN NULL;
    RETURN @uid;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioChangeStock
    @session uniqueidentifier, @userId int, @action varchar(16), @id int, @quantity decimal(18,3), @key uniqueidentifier,
    @fingerprint binary(32), @lot bigint = NULL, @expiry date = NULL, @reason nvarchar(80) = NULL, @codes nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @uid int = dbo.QuarilioInventorySessionUser(@session);
    IF @uid IS NULL OR @userId IS NULL OR @uid <> @userId
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SET @action = UPPER(LTRIM(RTRIM(@action)));
    DECLARE @perm nvarchar(60) = CASE WHEN @action = 'RECEIVE' THEN N'inventory.receive'
                                      WHEN @action IN ('WITHDRAW', 'ADJUST', 'COUNT') THEN N'inventory.adjust'
                                      WHEN @action IN ('OPEN', 'SHOT') THEN N'inventory.bottles' END;
    IF @perm IS NULL OR @key IS NULL OR @fingerprint IS NULL OR @id IS NULL
        THROW 55000, N'Operación de inventario inválida.', 1;
    IF dbo.QuarilioHasPermission(@uid, @perm) = 0
        THROW 54951, N'No tienes permiso para este movimiento de inventario.', 1;
    DECLARE @actor nvarchar(100) = (SELECT UserName FROM dbo.InventoryUsers WHERE Id = @uid),
            @today date = CAST(SYSDATETIME() AS date), @text nvarchar(80) = LTRIM(RTRIM(@reason)),
            @stored nvarchar(80), @status varchar(10), @sAction varchar(16), @sProduct int, @sUser int, @sPrint binary(32),
            @size decimal(18,3), @active bit, @tracks bit, @cost decimal(18,2), @avail decimal(18,3), @lotUnits decimal(18,3),
            @delta decimal(18,3) = 0, @ml decimal(18,3) = 0, @take decimal(18,3), @one decimal(18,3) = 1,
            @lotOut bigint = NULL, @bottle bigint = NULL, @newExpiry date, @codeCount bigint = 0;
    DECLARE @c TABLE(Code nvarchar(80) NULL);
    SET @stored = CASE @action WHEN 'RECEIVE' THEN N'RECEPCION_LOTE' WHEN 'ADJUST' THEN N'AJUSTE' WHEN 'COUNT' THEN N'CONTEO_FISICO'
                               WHEN 'OPEN' THEN N'ABRIR_BOTELLA' WHEN 'SHOT' THEN N'CONSUMO_TRAGO'
                               ELSE LEFT(N'RETIRO LOTE ' + ISNULL(CAST(@lot AS nvarchar(20)), N'?') + N': ' + ISNULL(@text, N''), 80) END;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @status = Status, @sAction = Action, @sProduct = ProductId, @sUser = UserId, @sPrint = Fingerprint
        FROM dbo.StockOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @key;
        IF @status = 'ANULADA'
            THROW 55004, N'Esta operación fue anulada después de un rechazo y no se aplicará.', 1;
        IF @status IS NOT NULL
        BEGIN
            IF @sAction = @action AND @sProduct = @id AND @sUser = @uid AND @sPrint = @fingerprint
            BEGIN
                COMMIT;
                SELECT CAST(0 AS bit);
                RETURN;
            END;
            THROW 55002, N'La clave de la operación ya se usó con otros datos. Requiere revisión supervisora.', 1;
        END;
        SELECT @size = SizeMl, @active = IsActive, @tracks = TracksExpiry, @cost = CostPrice
        FROM dbo.Products WITH (UPDLOCK, HOLDLOCK) WHERE Id = @id;
        IF @active IS NULL OR @active = 0
            THROW 55001, N'El producto no existe o está inactivo.', 1;
        IF @quantity IS NULL OR @quantity < 0 OR @quantity > 1000000000 OR (@quantity = 0 AND @action <> 'COUNT')
            THROW 55000, N'Cantidad inválida.', 1;
        SET @avail = dbo.QuarilioAvailableUnits(@id);
        IF @action = 'RECEIVE'
        BEGIN
            IF @tracks = 1 AND @expiry IS NULL
                THROW 55000, N'Este producto exige la fecha de vencimiento del lote.', 1;
            IF @expiry < @today
                THROW 55000, N'La fecha de vencimiento del lote ya pasó.', 1;
            IF @codes IS NOT NULL
                INSERT INTO @c(Code) SELECT UPPER(LTRIM(RTRIM(Code))) FROM OPENJSON(@codes) WITH (Code nvarchar(80) '$');
            SELECT @codeCount = COUNT_BIG(*) FROM @c;
            IF EXISTS (SELECT 1 FROM @c WHERE Code IS NULL OR LEN(Code) < 4) OR @codeCount > 100 OR @codeCount > FLOOR(@quantity)
               OR (SELECT COUNT_BIG(DISTINCT Code) FROM @c WHERE Code IS NOT NULL) <> @codeCount
                THROW 55000, N'Escanea un código distinto por botella, hasta 100 por entrada y dentro de la cantidad recibida.', 1;
            IF EXISTS (SELECT 1 FROM @c c JOIN dbo.InventoryBottleCodes b ON b.Code = c.Code)
                THROW 55000, N'Uno de los códigos de botella ya está registrado.', 1;
            INSERT INTO dbo.InventoryLots(ProductId, ReceivedUnits, RemainingUnits, ExpiryDate, UnitCost, OperationKey, ReceivedByUserId)
            VALUES (@id, @quantity, @quantity, @expiry, @cost, @key, @uid);
            SET @lotOut = SCOPE_IDENTITY();
            INSERT INTO dbo.InventoryBottleCodes(Code, ProductId, LotId, OperationKey) SELECT Code, @id, @lotOut, @key FROM @c;
            SET @delta = @quantity;
        END
        ELSE IF @action = 'WITHDRAW'
        BEGIN
            IF @lot IS NULL OR LEN(ISNULL(@text, N'')) < 3 OR LEN(@text) > 35
                THROW 55000, N'Indica lote, cantidad positiva y un motivo de 3 a 35 caracteres.', 1;
            SELECT @lotUnits = RemainingUnits FROM dbo.InventoryLots WITH (UPDLOCK, HOLDLOCK)
            WHERE Id = @lot AND ProductId = @id AND WithdrawnUtc IS NULL;
            IF @lotUnits IS NULL
                THROW 55001, N'El lote no existe, no es de este producto o ya fue retirado.', 1;
            IF @lotUnits < @quantity
                THROW 55003, N'La cantidad supera las unidades del lote.', 1;
            UPDATE dbo.InventoryLots
            SET RemainingUnits = RemainingUnits - @quantity, WithdrawnUtc = CASE WHEN RemainingUnits = @quantity THEN SYSUTCDATETIME() ELSE NULL END
            WHERE Id = @lot;
            SET @lotOut = @lot; SET @delta = -@quantity;
        END
        ELSE IF @action = 'ADJUST'
        BEGIN
            IF @avail < @quantity
                THROW 55003, N'No hay suficientes unidades para descontar.', 1;
            EXEC dbo.QuarilioInventoryTakeUnits @ProductId = @id, @Units = @quantity, @Reason = @stored, @Actor = @actor,
                 @WriteMovement = 0, @FirstLotId = @lotOut OUTPUT;
            SET @delta = -@quantity;
        END
        ELSE IF @action = 'COUNT'
        BEGIN
            SET @delta = @quantity - @avail;
            IF @delta < 0
            BEGIN
                SET @take = -@delta;
                EXEC dbo.QuarilioInventoryTakeUnits @ProductId = @id, @Units = @take, @Reason = @stored, @Actor = @actor,
                     @WriteMovement = 0, @FirstLotId = @lotOut OUTPUT;
            END
            ELSE IF @delta > 0
            BEGIN
                -- units found in the count join a new lot dated like the newest active lot
                SELECT TOP (1) @newExpiry = ExpiryDate FROM dbo.InventoryLots WHERE ProductId = @id AND WithdrawnUtc IS NULL ORDER BY Id DESC;
                INSERT INTO dbo.InventoryLots(ProductId, ReceivedUnits, RemainingUnits, ExpiryDate, UnitCost, OperationKey, ReceivedByUserId)
                VALUES (@id, @delta, @delta, @newExpiry, @cost, @key, @uid);
                SET @lotOut = SCOPE_IDENTITY();
            END
        END
        ELSE IF @action = 'OPEN'
        BEGIN
            IF @quantity <> 1
                THROW 55000, N'Se abre una botella a la vez.', 1;
            IF @size <= 0
                THROW 55001, N'El producto no es una botella.', 1;
            IF @avail < 1
                THROW 55003, N'No hay botellas cerradas para abrir.', 1;
            EXEC dbo.QuarilioInventoryTakeUnits @ProductId = @id, @Units = @one, @Reason = @stored, @Actor = @actor,
                 @WriteMovement = 0, @FirstLotId = @lotOut OUTPUT;
            INSERT INTO dbo.OpenBottles(ProductId, LotId, CapacityMl, RemainingMl, OpenedByUserId, OpenedBy, OperationKey)
            VALUES (@id, @lotOut, @size, @size, @uid, @actor, @key);
            SET @bottle = SCOPE_IDENTITY(); SET @delta = -1; SET @ml = @size;
        END
        ELSE
        BEGIN
            IF (SELECT ISNULL(SUM(RemainingMl), 0) FROM dbo.OpenBottles WITH (UPDLOCK, HOLDLOCK)
                WHERE ProductId = @id AND EmptiedUtc IS NULL) < @quantity
                THROW 55003, N'No hay suficiente contenido en botellas abiertas; abre una botella.', 1;
            EXEC dbo.QuarilioInventoryPour @ProductId = @id, @Ml = @quantity, @FirstBottleId = @bottle OUTPUT;
            SET @ml = -@quantity;
        END
        INSERT INTO dbo.StockMovements(ProductId, LotId, BottleId, QuantityDelta, VolumeMlDelta, Reason, Actor, ActorUserId, OperationKey)
        VALUES (@id, @lotOut, @bottle, @delta, @ml, @stored, @actor, @uid, @key);
        INSERT INTO dbo.StockOperations(OperationKey, Status, Action, ProductId, Reason, Quantity, LotId, ExpiryDate, Fingerprint, UserId, Actor)
        VALUES (@key, 'APLICADA', @action, @id, @stored, @quantity, @lotOut, @expiry, @fingerprint, @uid, @actor);
        COMMIT;
        SELECT CAST(1 AS bit);
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCancelRejectedStockAction
    @session uniqueidentifier, @userId int, @key uniqueidentifier, @permission nvarchar(60)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @uid int = dbo.QuarilioInventorySessionUser(@session);
    IF @uid IS NULL OR @userId IS NULL OR @uid <> @userId
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    DECLARE @perm nvarchar(60) = CASE WHEN LEFT(@permission, 10) = N'inventory.' THEN @permission ELSE N'inventory.' + @permission END,
            @status varchar(10) = NULL, @actor nvarchar(100) = (SELECT UserName FROM dbo.InventoryUsers WHERE Id = @uid);
    IF @key IS NULL OR @perm IS NULL OR @perm NOT IN (N'inventory.receive', N'inventory.adjust', N'inventory.bottles', N'inventory.products')
        THROW 55000, N'Operación de inventario inválida.', 1;
    IF dbo.QuarilioHasPermission(@uid, @perm) = 0
        THROW 54951, N'No tienes permiso para este movimiento de inventario.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @status = Status FROM dbo.StockOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @key;
        IF @status IS NULL
            INSERT INTO dbo.StockOperations(OperationKey, Status, UserId, Actor) VALUES (@key, 'ANULADA', @uid, @actor);
        COMMIT;
        SELECT CAST(CASE WHEN @status = 'APLICADA' THEN 0 ELSE 1 END AS bit);
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioSaveStockProduct
    @session uniqueidentifier, @userId int, @id int, @barcode nvarchar(80), @name nvarchar(200), @category nvarchar(80),
    @size decimal(18,3), @price decimal(18,2), @expiry bit, @photo nvarchar(500) = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @uid int = dbo.QuarilioInventorySessionUser(@session);
    IF @uid IS NULL OR @userId IS NULL OR @uid <> @userId OR dbo.QuarilioHasPermission(@uid, N'inventory.products') = 0
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SET @barcode = LTRIM(RTRIM(@barcode)); SET @name = LTRIM(RTRIM(@name)); SET @category = LTRIM(RTRIM(@category));
    SET @photo = NULLIF(LTRIM(RTRIM(@photo)), N'');
    IF @id IS NULL OR @id < 0 OR ISNULL(@barcode, N'') = N'' OR ISNULL(@name, N'') = N'' OR ISNULL(@category, N'') = N''
       OR @size IS NULL OR @size <= 0 OR @price IS NULL OR @price < 0
        THROW 55000, N'Código, nombre, categoría, presentación y precio son obligatorios y válidos.', 1;
    BEGIN TRY
        BEGIN TRAN;
        IF @id > 0 AND NOT EXISTS (SELECT 1 FROM dbo.Products WITH (UPDLOCK, HOLDLOCK) WHERE Id = @id)
        BEGIN
            COMMIT;
            RETURN; -- no row: "Producto no encontrado."
        END;
        IF EXISTS (SELECT 1 FROM dbo.Products WITH (UPDLOCK, HOLDLOCK) WHERE Barcode = @barcode AND IsActive = 1 AND Id <> @id)
            THROW 55005, N'Ya existe otro producto activo con ese código de barras.', 1;
        IF @id > 0
            UPDATE dbo.Products
            SET Barcode = @barcode, Name = @name, Category = @category, SizeMl = @size, SalePrice = @price,
                TracksExpiry = ISNULL(@expiry, 0), PhotoPath = @photo, UpdatedUtc = SYSUTCDATETIME()
            WHERE Id = @id;
        ELSE
        BEGIN
            INSERT INTO dbo.Products(Barcode, Name, Category, SizeMl, SalePrice, TracksExpiry, PhotoPath, IsActive)
            VALUES (@barcode, @name, @category, @size, @price, ISNULL(@expiry, 0), @photo, 1);
            SET @id = SCOPE_IDENTITY();
        END
        COMMIT;
        SELECT CAST(@id AS int);
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioChangeLotExpiry
    @session uniqueidentifier, @userId int, @key uniqueidentifier, @hash binary(32), @product int, @lot bigint,
    @units decimal(18,3), @quantity decimal(18,3), @old date = NULL, @new date = NULL, @mode varchar(12), @reason nvarchar(400)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @uid int = dbo.QuarilioInventorySessionUser(@session);
    IF @uid IS NULL OR @userId IS NULL OR @uid <> @userId
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF dbo.QuarilioHasPermission(@uid, N'inventory.adjust') = 0
        THROW 54951, N'No tienes permiso para gestionar vencimientos.', 1;
    SET @mode = UPPER(LTRIM(RTRIM(@mode))); SET @reason = LTRIM(RTRIM(@reason));
    DECLARE @today date = CAST(SYSDATETIME() AS date), @actor nvarchar(100) = (SELECT UserName FROM dbo.InventoryUsers WHERE Id = @uid),
            @sHash binary(32), @sUser int, @rem decimal(18,3), @exp date, @cost decimal(18,2), @newLot bigint = NULL,
            @lotText nvarchar(20) = CAST(@lot AS nvarchar(20));
    IF @key IS NULL OR @hash IS NULL OR @product IS NULL OR @lot IS NULL OR @units IS NULL OR @mode IS NULL
       OR @mode NOT IN ('DATE', 'WITHDRAW', 'REPLACE') OR LEN(ISNULL(@reason, N'')) < 10
       OR @quantity IS NULL OR @quantity < 0 OR (@mode <> 'DATE' AND @quantity = 0) OR (@mode IN ('DATE', 'REPLACE') AND @new IS NULL)
        THROW 55000, N'Selecciona un lote, una cantidad válida y un motivo de al menos 10 caracteres.', 1;
    IF @mode IN ('DATE', 'REPLACE') AND @new < @today
        THROW 55000, N'La fecha nueva no puede estar vencida.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @sHash = Hash, @sUser = UserId FROM dbo.InventoryLotExpiryChanges WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @key;
        IF @sHash IS NOT NULL
        BEGIN
            IF @sHash = @hash AND @sUser = @uid
            BEGIN
                COMMIT;
                RETURN; -- same key, same facts: already applied
            END;
            THROW 55002, N'La clave de la operación ya se usó con otros datos. Requiere revisión supervisora.', 1;
        END;
        SELECT @cost = CostPrice FROM dbo.Products WITH (UPDLOCK, HOLDLOCK) WHERE Id = @product AND IsActive = 1;
        SELECT @rem = RemainingUnits, @exp = ExpiryDate FROM dbo.InventoryLots WITH (UPDLOCK, HOLDLOCK)
        WHERE Id = @lot AND ProductId = @product AND WithdrawnUtc IS NULL;
        IF @cost IS NULL OR @rem IS NULL
            THROW 55001, N'El lote no existe, no es de este producto o ya fue retirado.', 1;
        IF @rem <> @units OR NOT (@exp = @old OR (@exp IS NULL AND @old IS NULL))
            THROW 55003, N'El lote cambió mientras lo revisabas; actualiza la lista.', 1;
        IF @mode <> 'DATE' AND @quantity > @rem
            THROW 55003, N'La cantidad supera las unidades del lote.', 1;
        IF @mode = 'DATE'
        BEGIN
            UPDATE dbo.InventoryLots SET ExpiryDate = @new WHERE Id = @lot;
            INSERT INTO dbo.StockMovements(ProductId, LotId, QuantityDelta, VolumeMlDelta, Reason, Actor, ActorUserId, OperationKey)
            VALUES (@product, @lot, 0, 0, LEFT(N'CORRECCION FECHA LOTE ' + @lotText + N': ' + @reason, 400), @actor, @uid, @key);
        END
        ELSE
        BEGIN
            UPDATE dbo.InventoryLots
            SET RemainingUnits = RemainingUnits - @quantity, WithdrawnUtc = CASE WHEN RemainingUnits = @quantity THEN SYSUTCDATETIME() ELSE NULL END
            WHERE Id = @lot;
            INSERT INTO dbo.StockMovements(ProductId, LotId, QuantityDelta, VolumeMlDelta, Reason, Actor, ActorUserId, OperationKey)
            VALUES (@product, @lot, -@quantity, 0,
                    LEFT(CASE WHEN @mode = 'WITHDRAW' THEN N'RETIRO POR VENCIMIENTO LOTE ' ELSE N'REEMPLAZO POR VENCIMIENTO LOTE ' END + @lotText + N': ' + @reason, 400),
                    @actor, @uid, @key);
            IF @mode = 'REPLACE'
            BEGIN
                INSERT INTO dbo.InventoryLots(ProductId, ReceivedUnits, RemainingUnits, ExpiryDate, UnitCost, OperationKey, ReceivedByUserId)
                VALUES (@product, @quantity, @quantity, @new, @cost, @key, @uid);
                SET @newLot = SCOPE_IDENTITY();
                INSERT INTO dbo.StockMovements(ProductId, LotId, QuantityDelta, VolumeMlDelta, Reason, Actor, ActorUserId, OperationKey)
                VALUES (@product, @newLot, @quantity, 0, N'LOTE DE REEMPLAZO DEL LOTE ' + @lotText, @actor, @uid, @key);
            END
        END
        INSERT INTO dbo.InventoryLotExpiryChanges(OperationKey, Hash, UserId, ProductId, LotId, Mode, Quantity, OldUnits, OldExpiry, NewExpiry, NewLotId, Reason)
        VALUES (@key, @hash, @uid, @product, @lot, @mode, @quantity, @rem, @exp, @new, @newLot, @reason);
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryOverview @session uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioInventorySessionUser(@session) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    DECLARE @today date = CAST(SYSDATETIME() AS date);
    SELECT p.Id, p.Barcode, p.Name, p.Category, p.SizeMl, p.SalePrice,
           CAST(ISNULL(l.Sealed, 0) AS decimal(18,3)), CAST(ISNULL(b.OpenMl, 0) AS decimal(18,3)), CAST(ISNULL(l.Expired, 0) AS decimal(18,3))
    FROM dbo.Products p
    LEFT JOIN (SELECT ProductId, SUM(RemainingUnits) AS Sealed, SUM(CASE WHEN ExpiryDate < @today THEN RemainingUnits ELSE 0 END) AS Expired
               FROM dbo.InventoryLots WHERE WithdrawnUtc IS NULL GROUP BY ProductId) l ON l.ProductId = p.Id
    LEFT JOIN (SELECT ProductId, SUM(RemainingMl) AS OpenMl FROM dbo.OpenBottles WHERE EmptiedUtc IS NULL GROUP BY ProductId) b ON b.ProductId = p.Id
    WHERE p.IsActive = 1
    ORDER BY p.Name, p.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryLots @session uniqueidentifier, @id int
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioInventorySessionUser(@session) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT Id, ProductId, RemainingUnits, ExpiryDate
    FROM dbo.InventoryLots
    WHERE ProductId = @id AND WithdrawnUtc IS NULL AND RemainingUnits > 0
    ORDER BY CASE WHEN ExpiryDate IS NULL THEN 1 ELSE 0 END, ExpiryDate, Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryBottles @session uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioInventorySessionUser(@session) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT b.Id, p.Name, b.RemainingMl, b.OpenedUtc, b.OpenedBy, b.ProductId
    FROM dbo.OpenBottles b JOIN dbo.Products p ON p.Id = b.ProductId
    WHERE b.EmptiedUtc IS NULL AND b.RemainingMl > 0
    ORDER BY b.OpenedUtc, b.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryMovements @session uniqueidentifier, @limit int = 100
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioInventorySessionUser(@session) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @limit IS NULL OR @limit < 1 OR @limit > 1000
        THROW 55000, N'El límite debe estar entre 1 y 1000.', 1;
    SELECT TOP (@limit) m.Id, p.Name, m.QuantityDelta, m.Reason, m.Actor, m.CreatedUtc, m.ProductId, m.VolumeMlDelta
    FROM dbo.StockMovements m JOIN dbo.Products p ON p.Id = m.ProductId
    ORDER BY m.Id DESC;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryExpiringLots @session uniqueidentifier, @days int = 30
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioInventorySessionUser(@session) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @days IS NULL OR @days < 0 OR @days > 3650
        THROW 55000, N'Los días deben estar entre 0 y 3650.', 1;
    DECLARE @today date = CAST(SYSDATETIME() AS date);
    DECLARE @until date = DATEADD(day, @days, @today);
    SELECT l.Id, p.Barcode, p.Name, l.RemainingUnits, l.ExpiryDate, DATEDIFF(day, @today, l.ExpiryDate), l.ProductId
    FROM dbo.InventoryLots l JOIN dbo.Products p ON p.Id = l.ProductId
    WHERE p.IsActive = 1 AND l.WithdrawnUtc IS NULL AND l.RemainingUnits > 0 AND l.ExpiryDate IS NOT NULL AND l.ExpiryDate <= @until
    ORDER BY l.ExpiryDate, l.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryAudit @session uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioInventorySessionUser(@session) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    DECLARE @today date = CAST(SYSDATETIME() AS date);
    SELECT p.Id, p.Barcode, p.Name,
           CAST(ISNULL(l.Sealed, 0) AS decimal(18,3)), CAST(ISNULL(b.OpenMl, 0) AS decimal(18,3)), CAST(ISNULL(l.Expired, 0) AS decimal(18,3)),
           CAST(ISNULL(b.Bottles, 0) AS bigint)
    FROM dbo.Products p
    LEFT JOIN (SELECT ProductId, SUM(RemainingUnits) AS Sealed, SUM(CASE WHEN ExpiryDate < @today THEN RemainingUnits ELSE 0 END) AS Expired
               FROM dbo.InventoryLots WHERE WithdrawnUtc IS NULL GROUP BY ProductId) l ON l.ProductId = p.Id
    LEFT JOIN (SELECT ProductId, SUM(RemainingMl) AS OpenMl, COUNT_BIG(*) AS Bottles
               FROM dbo.OpenBottles WHERE EmptiedUtc IS NULL GROUP BY ProductId) b ON b.ProductId = p.Id
    WHERE p.IsActive = 1
    ORDER BY p.Name, p.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryAlerts @session uniqueidentifier, @days int = 30
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioInventorySessionUser(@session) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @days IS NULL OR @days < 0 OR @days > 3650
        THROW 55000, N'Los días deben estar entre 0 y 3650.', 1;
    DECLARE @today date = CAST(SYSDATETIME() AS date);
    DECLARE @until date = DATEADD(day, @days, @today);
    SELECT p.Id, p.Name, CAST(ISNULL(l.Sealed, 0) AS decimal(18,3)), CAST(ISNULL(l.Expired, 0) AS decimal(18,3)), CAST(ISNULL(l.Near, 0) AS decimal(18,3))
    FROM dbo.Products p
    LEFT JOIN (SELECT ProductId, SUM(RemainingUnits) AS Sealed,
                      SUM(CASE WHEN ExpiryDate < @today THEN RemainingUnits ELSE 0 END) AS Expired,
                      SUM(CASE WHEN ExpiryDate >= @today AND ExpiryDate <= @until THEN RemainingUnits ELSE 0 END) AS Near
               FROM dbo.InventoryLots WHERE WithdrawnUtc IS NULL GROUP BY ProductId) l ON l.ProductId = p.Id
    WHERE p.IsActive = 1
    ORDER BY p.Name, p.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryOperationResult @session uniqueidentifier, @key uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioInventorySessionUser(@session) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT ProductId, Reason, Actor, Fingerprint
    FROM dbo.StockOperations WHERE OperationKey = @key AND Status = 'APLICADA';
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioInventoryReceiptResult @session uniqueidentifier, @key uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    IF dbo.QuarilioInventorySessionUser(@session) IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT ProductId, Quantity, Reason, Actor
    FROM dbo.StockOperations WHERE OperationKey = @key AND Status = 'APLICADA';
END
GO
