-- Areas D (staff & compensation) and H (venue). Errors: 54607 session/permission; 51410 invalid data; 51411 staff not found;
-- 51412 PIN in use; 51413 name in use; 51414 stale compensation policy; 51415 key reused with other facts;
-- 51420 venue table unavailable; 51421 reservation overlap; 51422 capacity; 51423 reservation changed; 51424 table label in use.
IF OBJECT_ID(N'dbo.ServiceStaff', N'U') IS NULL
CREATE TABLE dbo.ServiceStaff (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DisplayName nvarchar(100) NOT NULL UNIQUE,
    Phone nvarchar(40) NULL,
    Address nvarchar(240) NULL,
    IsActive bit NOT NULL,
    PhotoBytes varbinary(max) NULL,
    PhotoMime nvarchar(20) NULL,
    PhotoPath nvarchar(300) NULL,
    PinHash varbinary(32) NULL,
    FailedPinAttempts int NOT NULL DEFAULT 0,
    PinLockedUntilUtc datetime2 NULL,
    CompensationMode nvarchar(12) NOT NULL DEFAULT N'NORMAL',
    CommissionPercent decimal(5,2) NOT NULL DEFAULT 0,
    TipsEnabled bit NOT NULL DEFAULT 0,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO
-- Idempotency keys and audit of staff registrations/edits (QuarilioSaveStaff, ServiceStaffRegister).
IF OBJECT_ID(N'dbo.ServiceStaffOperations', N'U') IS NULL
CREATE TABLE dbo.ServiceStaffOperations (
    OperationKey uniqueidentifier NOT NULL PRIMARY KEY,
    Kind nvarchar(20) NOT NULL,
    StaffId int NOT NULL,
    AdminUserId int NOT NULL,
    Details nvarchar(max) NULL,
    SqlLogin nvarchar(128) NULL,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO
-- Policy changes; also the history from which the rate in force at a sale's time is derived.
IF OBJECT_ID(N'dbo.ServiceCompensationPolicyAudit', N'U') IS NULL
CREATE TABLE dbo.ServiceCompensationPolicyAudit (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    StaffId int NOT NULL,
    ChangedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    PreviousMode nvarchar(12) NOT NULL,
    NewMode nvarchar(12) NOT NULL,
    PreviousPercent decimal(5,2) NOT NULL,
    NewPercent decimal(5,2) NOT NULL,
    PreviousTipsEnabled bit NULL,
    NewTipsEnabled bit NULL,
    Reason nvarchar(400) NOT NULL,
    AdminUserId int NOT NULL,
    AdminUserName nvarchar(100) NULL,
    AuthorizedSqlLogin nvarchar(128) NULL,
    OperationKey uniqueidentifier NOT NULL UNIQUE
);
GO
-- Part of a sale's commission given to another staff member (the sale's own StaffId keeps 100 - the shares).
IF OBJECT_ID(N'dbo.ServiceCommissionShares', N'U') IS NULL
CREATE TABLE dbo.ServiceCommissionShares (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SaleId bigint NOT NULL,
    StaffId int NOT NULL,
    SharePercent decimal(5,2) NOT NULL,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CONSTRAINT UQ_ServiceCommissionShares UNIQUE (SaleId, StaffId)
);
GO
-- External tips allocated to a staff member (Pending = Assigned - Settled).
IF OBJECT_ID(N'dbo.ServiceTipAllocations', N'U') IS NULL
CREATE TABLE dbo.ServiceTipAllocations (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    StaffId int NOT NULL,
    SaleId bigint NOT NULL,
    Reference nvarchar(80) NOT NULL,
    Channel nvarchar(20) NOT NULL,
    Assigned decimal(18,2) NOT NULL,
    Settled decimal(18,2) NOT NULL DEFAULT 0,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO
IF OBJECT_ID(N'dbo.ServiceVenueZones', N'U') IS NULL
CREATE TABLE dbo.ServiceVenueZones (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(80) NOT NULL UNIQUE
);
GO
IF OBJECT_ID(N'dbo.ServiceVenueTables', N'U') IS NULL
CREATE TABLE dbo.ServiceVenueTables (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TableLabel nvarchar(80) NOT NULL UNIQUE,
    ZoneId int NOT NULL,
    Capacity int NOT NULL,
    IsBlocked bit NOT NULL DEFAULT 0,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO
IF OBJECT_ID(N'dbo.ServiceVenueReservations', N'U') IS NULL
CREATE TABLE dbo.ServiceVenueReservations (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TableId int NOT NULL,
    CustomerName nvarchar(150) NOT NULL,
    CustomerPhone nvarchar(40) NULL,
    StartsUtc datetime2 NOT NULL,
    EndsUtc datetime2 NOT NULL,
    GuestCount int NOT NULL,
    Notes nvarchar(500) NULL,
    DepositRequired decimal(18,2) NOT NULL,
    MinimumSpend decimal(18,2) NOT NULL,
    Status nvarchar(20) NOT NULL DEFAULT N'RESERVADA',
    CreatedByStaffId int NOT NULL,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    StatusChangedByStaffId int NULL,
    StatusChangedUtc datetime2 NULL
);
GO
-- Commission percent in force for a staff member at a moment (0 unless the mode then was COMISION).
CREATE OR ALTER FUNCTION dbo.ServiceStaffCommissionRateAt(@StaffId int, @AtUtc datetime2)
RETURNS decimal(5,2)
AS
BEGIN
    DECLARE @mode nvarchar(12), @percent decimal(5,2);
    SELECT TOP (1) @mode = NewMode, @percent = NewPercent
    FROM dbo.ServiceCompensationPolicyAudit WHERE StaffId = @StaffId AND ChangedUtc <= @AtUtc
    ORDER BY ChangedUtc DESC, Id DESC;
    IF @mode IS NULL
        SELECT TOP (1) @mode = PreviousMode, @percent = PreviousPercent
        FROM dbo.ServiceCompensationPolicyAudit WHERE StaffId = @StaffId AND ChangedUtc > @AtUtc
        ORDER BY ChangedUtc, Id;
    IF @mode IS NULL
        SELECT @mode = CompensationMode, @percent = CommissionPercent FROM dbo.ServiceStaff WHERE Id = @StaffId;
    RETURN CASE WHEN @mode = N'COMISION' THEN ISNULL(@percent, 0) ELSE CAST(0 AS decimal(5,2)) END;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffRequirePinSession @StaffId int, @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    IF @StaffId IS NULL OR @SessionToken IS NULL OR NOT EXISTS (
        SELECT 1 FROM dbo.ServiceStaffSessions s JOIN dbo.ServiceStaff f ON f.Id = s.StaffId
        WHERE s.Token = @SessionToken AND s.StaffId = @StaffId AND s.EndedUtc IS NULL
          AND s.ExpiresUtc > SYSUTCDATETIME() AND f.IsActive = 1)
        THROW 54607, N'La sesión del personal no es válida o ha caducado. Vuelve a introducir tu PIN.', 1;
END
GO
-- Admin report connections (§0.4): the application token travels in SESSION_CONTEXT.
CREATE OR ALTER PROCEDURE dbo.ServiceStaffRequireAdminContext @AdminUserId int
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @token uniqueidentifier = CAST(SESSION_CONTEXT(N'Quarilio.ApplicationToken') AS uniqueidentifier);
    IF @token IS NULL OR @AdminUserId IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    EXEC dbo.QuarilioRequireApplicationSession @Token = @token, @UserId = @AdminUserId, @Administrator = 1, @Permission = N'module.personal';
END
GO
-- Desktop application token: resolves its user and checks the permission.
CREATE OR ALTER PROCEDURE dbo.ServiceStaffRequireAppSession @Token uniqueidentifier, @Permission nvarchar(60), @UserId int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @UserId = (SELECT UserId FROM dbo.ApplicationSessions WHERE Token = @Token AND Scope = 'APP');
    IF @Token IS NULL OR @UserId IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    EXEC dbo.QuarilioRequireApplicationSession @Token = @Token, @UserId = @UserId, @Administrator = 0, @Permission = @Permission;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffOperationalList
AS
BEGIN
    SET NOCOUNT ON;
    -- Anonymous directory: only active staff, with neutral values for the private columns.
    SELECT Id, DisplayName, CAST(NULL AS nvarchar(300)), CAST(NULL AS nvarchar(40)), N'NORMAL',
           CAST(0 AS decimal(5,2)), CAST(1 AS bit), CAST(0 AS bit)
    FROM dbo.ServiceStaff WHERE IsActive = 1 ORDER BY DisplayName;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceCompensationAdminEmployees @AdminUserId int
AS
BEGIN
    SET NOCOUNT ON;
    EXEC dbo.ServiceStaffRequireAdminContext @AdminUserId = @AdminUserId;
    SELECT Id, DisplayName, PhotoPath, Phone, CompensationMode, CommissionPercent, IsActive, TipsEnabled
    FROM dbo.ServiceStaff ORDER BY IsActive DESC, DisplayName;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffCompensationReport
    @StaffId int, @SessionToken uniqueidentifier = NULL, @AdminUserId int = NULL, @FromUtc datetime2, @ToUtc datetime2
AS
BEGIN
    SET NOCOUNT ON;
    IF (@SessionToken IS NULL AND @AdminUserId IS NULL) OR (@SessionToken IS NOT NULL AND @AdminUserId IS NOT NULL)
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    IF @AdminUserId IS NOT NULL EXEC dbo.ServiceStaffRequireAdminContext @AdminUserId = @AdminUserId;
    ELSE EXEC dbo.ServiceStaffRequirePinSession @StaffId = @StaffId, @SessionToken = @SessionToken;
    IF @FromUtc IS NULL OR @ToUtc IS NULL OR @FromUtc >= @ToUtc OR DATEDIFF(day, @FromUtc, @ToUtc) > 366
        THROW 51410, N'El período debe ser válido y de hasta 366 días.', 1;
    IF NOT EXISTS (SELECT 1 FROM dbo.ServiceStaff WHERE Id = @StaffId)
        THROW 51411, N'El empleado no existe.', 1;

    -- Own sales use the sale's commission snapshot; legacy sales without one and shares use the policy in force then (as 06 reports).
    DECLARE @sales TABLE (SaleId bigint PRIMARY KEY, Own bit, CreatedUtc datetime2, Gross decimal(18,2), Refunded decimal(18,2),
                          Net decimal(18,2), Rate decimal(5,2), Share decimal(9,2));
    INSERT INTO @sales (SaleId, Own, CreatedUtc, Gross, Refunded, Net, Rate, Share)
    SELECT s.Id, CASE WHEN s.StaffId = @StaffId THEN 1 ELSE 0 END, s.CreatedUtc, s.Total, x.Refunded,
           CASE WHEN s.Total > x.Refunded THEN s.Total - x.Refunded ELSE 0 END,
           CASE WHEN s.StaffId = @StaffId AND s.CommissionMode IS NOT NULL
                THEN CASE WHEN s.CommissionMode = N'COMISION' THEN ISNULL(s.CommissionPercent, 0) ELSE 0 END
                ELSE dbo.ServiceStaffCommissionRateAt(@StaffId, s.CreatedUtc) END,
           CASE WHEN s.StaffId = @StaffId THEN CASE WHEN 100 - h.Given > 0 THEN 100 - h.Given ELSE 0 END ELSE h.Mine END
    FROM dbo.RegisterSales s
    CROSS APPLY (SELECT ISNULL(SUM(r.Amount), 0) AS Refunded FROM dbo.RegisterRefunds r WHERE r.SaleId = s.Id) x
    CROSS APPLY (SELECT ISNULL(SUM(CASE WHEN c.StaffId <> @StaffId THEN c.SharePercent ELSE 0 END), 0) AS Given,
                        ISNULL(SUM(CASE WHEN c.StaffId = @StaffId THEN c.SharePercent ELSE 0 END), 0) AS Mine,
                        SUM(CASE WHEN c.StaffId = @StaffId THEN 1 ELSE 0 END) AS MineRows
                 FROM dbo.ServiceCommissionShares c WHERE c.SaleId = s.Id) h
    WHERE s.CreatedUtc >= @FromUtc AND s.CreatedUtc < @ToUtc AND (s.StaffId = @StaffId OR h.MineRows > 0);

    SELECT Id, DisplayName, PhotoPath, Phone, CompensationMode, CommissionPercent, IsActive, TipsEnabled
    FROM dbo.ServiceStaff WHERE Id = @StaffId;

    SELECT SaleId, CreatedUtc, Gross, Refunded, Net, CAST(ROUND(Net * Share / 100 * Rate / 100, 2) AS decimal(18,2))
    FROM @sales WHERE Own = 1 ORDER BY CreatedUtc, SaleId;

    SELECT SaleId, Share, Rate, CAST(ROUND(Net * Share / 100, 2) AS decimal(18,2)),
           CAST(ROUND(Net * Share / 100 * Rate / 100, 2) AS decimal(18,2))
    FROM @sales WHERE Own = 0 ORDER BY CreatedUtc, SaleId;

    SELECT CAST(ISNULL(SUM(Assigned), 0) AS decimal(18,2)), COUNT(*)
    FROM dbo.ServiceTipAllocations WHERE StaffId = @StaffId AND CreatedUtc >= @FromUtc AND CreatedUtc < @ToUtc;

    SELECT CAST(ISNULL(SUM(Assigned), 0) AS decimal(18,2)), COUNT(*)
    FROM dbo.ServiceTipAllocations WHERE StaffId = @StaffId;

    SELECT ChangedUtc, PreviousMode, NewMode, PreviousPercent, NewPercent, PreviousTipsEnabled, NewTipsEnabled, Reason,
           AdminUserId, AuthorizedSqlLogin, OperationKey
    FROM dbo.ServiceCompensationPolicyAudit WHERE StaffId = @StaffId ORDER BY ChangedUtc DESC, Id DESC;

    -- Legacy sales of this member recorded without a commission snapshot (05_cashier: StaffId set, CommissionMode NULL).
    SELECT COUNT_BIG(*) FROM dbo.RegisterSales WHERE StaffId = @StaffId AND CommissionMode IS NULL;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffEarningsStatement
    @StaffId int, @SessionToken uniqueidentifier, @FromUtc datetime2, @ToUtc datetime2
AS
BEGIN
    SET NOCOUNT ON;
    EXEC dbo.ServiceStaffRequirePinSession @StaffId = @StaffId, @SessionToken = @SessionToken;
    IF @FromUtc IS NULL OR @ToUtc IS NULL OR @FromUtc >= @ToUtc OR DATEDIFF(day, @FromUtc, @ToUtc) > 366
        THROW 51410, N'El período debe ser válido y de hasta 366 días.', 1;

    SELECT s.Id, s.CreatedUtc, s.Total, x.Refunded, n.Net,
           CAST(ROUND(n.Net * CASE WHEN 100 - g.Given > 0 THEN 100 - g.Given ELSE 0 END / 100
                      * CASE WHEN s.CommissionMode IS NULL THEN dbo.ServiceStaffCommissionRateAt(@StaffId, s.CreatedUtc)
                             WHEN s.CommissionMode = N'COMISION' THEN ISNULL(s.CommissionPercent, 0) ELSE 0 END / 100, 2) AS decimal(18,2))
    FROM dbo.RegisterSales s
    CROSS APPLY (SELECT CAST(ISNULL(SUM(r.Amount), 0) AS decimal(18,2)) AS Refunded FROM dbo.RegisterRefunds r WHERE r.SaleId = s.Id) x
    CROSS APPLY (SELECT CAST(CASE WHEN s.Total > x.Refunded THEN s.Total - x.Refunded ELSE 0 END AS decimal(18,2)) AS Net) n
    CROSS APPLY (SELECT ISNULL(SUM(c.SharePercent), 0) AS Given FROM dbo.ServiceCommissionShares c
                 WHERE c.SaleId = s.Id AND c.StaffId <> @StaffId) g
    WHERE s.StaffId = @StaffId AND s.CreatedUtc >= @FromUtc AND s.CreatedUtc < @ToUtc
    ORDER BY s.CreatedUtc, s.Id;

    SELECT SaleId, Reference, Channel, CreatedUtc, Assigned,
           CAST(CASE WHEN Assigned > Settled THEN Assigned - Settled ELSE 0 END AS decimal(18,2))
    FROM dbo.ServiceTipAllocations
    WHERE StaffId = @StaffId AND CreatedUtc >= @FromUtc AND CreatedUtc < @ToUtc
    ORDER BY CreatedUtc, Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServicePersonalSettlementPreview
    @StaffId int, @SessionToken uniqueidentifier, @FromUtc datetime2, @ToUtc datetime2
AS
BEGIN
    SET NOCOUNT ON;
    EXEC dbo.ServiceStaffRequirePinSession @StaffId = @StaffId, @SessionToken = @SessionToken;
    IF @FromUtc IS NULL OR @ToUtc IS NULL OR @FromUtc >= @ToUtc OR DATEDIFF(day, @FromUtc, @ToUtc) > 366
        THROW 51410, N'El período debe ser válido y de hasta 366 días.', 1;

    DECLARE @sales TABLE (SaleId bigint PRIMARY KEY, Own bit, Net decimal(18,2), Rate decimal(5,2), Share decimal(9,2));
    INSERT INTO @sales (SaleId, Own, Net, Rate, Share)
    SELECT s.Id, CASE WHEN s.StaffId = @StaffId THEN 1 ELSE 0 END,
           CASE WHEN s.Total > x.Refunded THEN s.Total - x.Refunded ELSE 0 END,
           CASE WHEN s.StaffId = @StaffId AND s.CommissionMode IS NOT NULL
                THEN CASE WHEN s.CommissionMode = N'COMISION' THEN ISNULL(s.CommissionPercent, 0) ELSE 0 END
                ELSE dbo.ServiceStaffCommissionRateAt(@StaffId, s.CreatedUtc) END,
           CASE WHEN s.StaffId = @StaffId THEN CASE WHEN 100 - h.Given > 0 THEN 100 - h.Given ELSE 0 END ELSE h.Mine END
    FROM dbo.RegisterSales s
    CROSS APPLY (SELECT ISNULL(SUM(r.Amount), 0) AS Refunded FROM dbo.RegisterRefunds r WHERE r.SaleId = s.Id) x
    CROSS APPLY (SELECT ISNULL(SUM(CASE WHEN c.StaffId <> @StaffId THEN c.SharePercent ELSE 0 END), 0) AS Given,
                        ISNULL(SUM(CASE WHEN c.StaffId = @StaffId THEN c.SharePercent ELSE 0 END), 0) AS Mine,
                        SUM(CASE WHEN c.StaffId = @StaffId THEN 1 ELSE 0 END) AS MineRows
                 FROM dbo.ServiceCommissionShares c WHERE c.SaleId = s.Id) h
    WHERE s.CreatedUtc >= @FromUtc AND s.CreatedUtc < @ToUtc AND (s.StaffId = @StaffId OR h.MineRows > 0);

    DECLARE @net decimal(18,2), @commission decimal(18,2), @tips decimal(18,2);
    SELECT @net = CAST(ISNULL(SUM(CASE WHEN Own = 1 THEN Net ELSE 0 END), 0) AS decimal(18,2)),
           @commission = CAST(ISNULL(SUM(ROUND(Net * Share / 100 * Rate / 100, 2)), 0) AS decimal(18,2))
    FROM @sales;
    SELECT @tips = CAST(ISNULL(SUM(Assigned), 0) AS decimal(18,2))
    FROM dbo.ServiceTipAllocations WHERE StaffId = @StaffId AND CreatedUtc >= @FromUtc AND CreatedUtc < @ToUtc;

    SELECT @StaffId, @FromUtc, @ToUtc, @net, @commission, @tips, CAST(@commission + @tips AS decimal(18,2));
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffUpdateCompensationPolicy
    @OperationKey uniqueidentifier, @StaffId int, @Mode nvarchar(12), @Percent decimal(5,2), @TipsEnabled bit,
    @ExpectedMode nvarchar(12), @ExpectedPercent decimal(5,2), @ExpectedTipsEnabled bit,
    @AdminId int, @AdminUserName nvarchar(100), @Reason nvarchar(400)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceStaffRequireAdminContext @AdminUserId = @AdminId;
    IF NOT EXISTS (SELECT 1 FROM dbo.InventoryUsers WHERE Id = @AdminId AND UserName = @AdminUserName)
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SET @Reason = LTRIM(RTRIM(@Reason));
    IF @OperationKey IS NULL OR @OperationKey = '00000000-0000-0000-0000-000000000000' OR @StaffId IS NULL
       OR @Mode IS NULL OR @Mode NOT IN (N'NORMAL', N'COMISION') OR @Percent IS NULL OR @Percent < 0 OR @Percent > 100
       OR (@Mode = N'NORMAL' AND @Percent <> 0) OR @TipsEnabled IS NULL
       OR @ExpectedMode IS NULL OR @ExpectedMode NOT IN (N'NORMAL', N'COMISION', N'PROPINA')
       OR @ExpectedPercent IS NULL OR @ExpectedTipsEnabled IS NULL
       OR @Reason IS NULL OR LEN(@Reason) < 10 OR LEN(@Reason) > 400
        THROW 51410, N'Política de remuneración inválida: modalidad NORMAL o COMISION, porcentaje de 0 a 100 (0 en pago normal) y motivo de 10 a 400 caracteres.', 1;
    BEGIN TRY
        BEGIN TRAN;
        IF EXISTS (SELECT 1 FROM dbo.ServiceCompensationPolicyAudit WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey)
        BEGIN
            IF NOT EXISTS (SELECT 1 FROM dbo.ServiceCompensationPolicyAudit
                           WHERE OperationKey = @OperationKey AND StaffId = @StaffId AND NewMode = @Mode
                             AND NewPercent = @Percent AND NewTipsEnabled = @TipsEnabled)
                THROW 51415, N'La clave de operación ya se usó para otro cambio de política.', 1;
            COMMIT;
            RETURN;
        END
        DECLARE @curMode nvarchar(12), @curPercent decimal(5,2), @curTips bit, @active bit;
        SELECT @curMode = CompensationMode, @curPercent = CommissionPercent, @curTips = TipsEnabled, @active = IsActive
        FROM dbo.ServiceStaff WITH (UPDLOCK, HOLDLOCK) WHERE Id = @StaffId;
        IF @curMode IS NULL THROW 51411, N'El empleado no existe.', 1;
        IF @active = 0 THROW 51410, N'El empleado está inactivo; reactívalo antes de cambiar su política.', 1;
        IF @curMode <> @ExpectedMode OR @curPercent <> @ExpectedPercent OR @curTips <> @ExpectedTipsEnabled
            THROW 51414, N'La política del empleado cambió mientras la editabas. Actualiza y vuelve a intentarlo.', 1;
        IF @curMode = @Mode AND @curPercent = @Percent AND @curTips = @TipsEnabled
            THROW 51410, N'No hay cambios para guardar.', 1;
        UPDATE dbo.ServiceStaff SET CompensationMode = @Mode, CommissionPercent = @Percent, TipsEnabled = @TipsEnabled
        WHERE Id = @StaffId;
        INSERT INTO dbo.ServiceCompensationPolicyAudit (StaffId, ChangedUtc, PreviousMode, NewMode, PreviousPercent, NewPercent,
            PreviousTipsEnabled, NewTipsEnabled, Reason, AdminUserId, AdminUserName, AuthorizedSqlLogin, OperationKey)
        VALUES (@StaffId, SYSUTCDATETIME(), @curMode, @Mode, @curPercent, @Percent, @curTips, @TipsEnabled, @Reason,
            @AdminId, @AdminUserName, ORIGINAL_LOGIN(), @OperationKey);
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffRegister
    @OperationKey uniqueidentifier, @DisplayName nvarchar(100), @Pin nvarchar(20), @Phone nvarchar(40) = NULL,
    @PhotoPath nvarchar(300) = NULL, @CompensationMode nvarchar(12) = N'NORMAL', @CommissionPercent decimal(5,2) = 0,
    @AdminId int, @AdminUserName nvarchar(100), @StaffId int OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    SET @StaffId = NULL;
    EXEC dbo.ServiceStaffRequireAdminContext @AdminUserId = @AdminId;
    IF NOT EXISTS (SELECT 1 FROM dbo.InventoryUsers WHERE Id = @AdminId AND UserName = @AdminUserName)
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SET @DisplayName = LTRIM(RTRIM(@DisplayName));
    SET @Phone = NULLIF(LTRIM(RTRIM(@Phone)), N'');
    SET @CompensationMode = ISNULL(@CompensationMode, N'NORMAL');
    SET @CommissionPercent = ISNULL(@CommissionPercent, 0);
    IF @OperationKey IS NULL OR @OperationKey = '00000000-0000-0000-0000-000000000000'
       OR @DisplayName IS NULL OR LEN(@DisplayName) < 1 OR LEN(@DisplayName) > 100
       OR @Pin IS NULL OR LEN(@Pin) < 4 OR LEN(@Pin) > 12 OR DATALENGTH(@Pin) <> 2 * LEN(@Pin) OR @Pin LIKE N'%[^0-9]%'
       OR @CompensationMode NOT IN (N'NORMAL', N'COMISION') OR @CommissionPercent < 0 OR @CommissionPercent > 100
       OR (@CompensationMode = N'NORMAL' AND @CommissionPercent <> 0)
        THROW 51410, N'Nombre, PIN (4 a 12 números) o política inválidos.', 1;
    DECLARE @hash varbinary(32) = HASHBYTES('SHA2_256', N'QUARILIO-PIN:' + @Pin);
    BEGIN TRY
        BEGIN TRAN;
        DECLARE @done int, @doneKind nvarchar(20);
        SELECT @done = StaffId, @doneKind = Kind FROM dbo.ServiceStaffOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @OperationKey;
        IF @done IS NOT NULL
        BEGIN
            IF @doneKind <> N'ALTA' OR NOT EXISTS (SELECT 1 FROM dbo.ServiceStaff WHERE Id = @done AND DisplayName = @DisplayName)
                THROW 51415, N'La clave de operación ya se usó para otro registro.', 1;
            SET @StaffId = @done;
            COMMIT;
            RETURN;
        END
        IF EXISTS (SELECT 1 FROM dbo.ServiceStaff WITH (UPDLOCK, HOLDLOCK) WHERE DisplayName = @DisplayName)
            THROW 51413, N'Ya existe un empleado con ese nombre.', 1;
        IF EXISTS (SELECT 1 FROM dbo.ServiceStaff WITH (UPDLOCK, HOLDLOCK) WHERE IsActive = 1 AND PinHash = @hash)
            THROW 51412, N'Ese PIN ya lo usa otra persona activa. Elige otro PIN.', 1;
        INSERT INTO dbo.ServiceStaff (DisplayName, Phone, IsActive, PhotoPath, PinHash, CompensationMode, CommissionPercent, TipsEnabled)
        VALUES (@DisplayName, @Phone, 1, @PhotoPath, @hash, @CompensationMode, @CommissionPercent, 0);
        SET @StaffId = CAST(SCOPE_IDENTITY() AS int);
        INSERT INTO dbo.ServiceStaffOperations (OperationKey, Kind, StaffId, AdminUserId, Details, SqlLogin)
        VALUES (@OperationKey, N'ALTA', @StaffId, @AdminId, @DisplayName, ORIGINAL_LOGIN());
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioSaveStaff
    @session uniqueidentifier, @key uniqueidentifier, @id int = NULL, @name nvarchar(100), @phone nvarchar(40) = NULL,
    @address nvarchar(240) = NULL, @pin nvarchar(20) = NULL, @active bit, @admin int, @details nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    IF @session IS NULL OR @admin IS NULL
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    EXEC dbo.QuarilioRequireApplicationSession @Token = @session, @UserId = @admin, @Administrator = 0, @Permission = N'module.personal';
    SET @name = LTRIM(RTRIM(@name));
    SET @phone = NULLIF(LTRIM(RTRIM(@phone)), N'');
    SET @address = NULLIF(LTRIM(RTRIM(@address)), N'');
    IF @key IS NULL OR @key = '00000000-0000-0000-0000-000000000000' OR @active IS NULL
       OR @name IS NULL OR LEN(@name) < 2 OR LEN(@name) > 100
       OR (@id IS NULL AND @pin IS NULL)
       OR (@pin IS NOT NULL AND (LEN(@pin) < 4 OR LEN(@pin) > 12 OR DATALENGTH(@pin) <> 2 * LEN(@pin) OR @pin LIKE N'%[^0-9]%'))
        THROW 51410, N'Nombre de 2 a 100 caracteres y PIN de 4 a 12 números. Revisa teléfono y dirección.', 1;
    DECLARE @hash varbinary(32) = CASE WHEN @pin IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', N'QUARILIO-PIN:' + @pin) END;
    BEGIN TRY
        BEGIN TRAN;
        DECLARE @done int, @doneKind nvarchar(20);
        SELECT @done = StaffId, @doneKind = Kind FROM dbo.ServiceStaffOperations WITH (UPDLOCK, HOLDLOCK) WHERE OperationKey = @key;
        IF @done IS NOT NULL
        BEGIN
            IF @doneKind <> N'GUARDAR' OR (@id IS NOT NULL AND @id <> @done)
                THROW 51415, N'La clave de operación ya se usó para otro empleado.', 1;
            COMMIT;
            SELECT @done;
            RETURN;
        END
        IF EXISTS (SELECT 1 FROM dbo.ServiceStaff WITH (UPDLOCK, HOLDLOCK) WHERE DisplayName = @name AND (@id IS NULL OR Id <> @id))
            THROW 51413, N'Ya existe un empleado con ese nombre.', 1;
        DECLARE @oldHash varbinary(32), @wasActive bit, @staffId int;
        IF @id IS NOT NULL
        BEGIN
            SELECT @staffId = Id, @oldHash = PinHash, @wasActive = IsActive FROM dbo.ServiceStaff WITH (UPDLOCK, HOLDLOCK) WHERE Id = @id;
            IF @staffId IS NULL THROW 51411, N'El empleado no existe.', 1;
        END
        DECLARE @effective varbinary(32) = ISNULL(@hash, @oldHash);
        IF @active = 1 AND @effective IS NULL
            THROW 51410, N'Asigna un PIN de 4 a 12 números para activar a esta persona.', 1;
        IF @active = 1 AND EXISTS (SELECT 1 FROM dbo.ServiceStaff WITH (UPDLOCK, HOLDLOCK)
                                   WHERE IsActive = 1 AND PinHash = @effective AND (@id IS NULL OR Id <> @id))
            THROW 51412, N'Ese PIN ya lo usa otra persona activa. Elige otro PIN.', 1;
        IF @id IS NULL
        BEGIN
            INSERT INTO dbo.ServiceStaff (DisplayName, Phone, Address, IsActive, PinHash)
            VALUES (@name, @phone, @address, @active, @hash);
            SET @staffId = CAST(SCOPE_IDENTITY() AS int);
        END
        ELSE
        BEGIN
            UPDATE dbo.ServiceStaff
            SET DisplayName = @name, Phone = @phone, Address = @address, IsActive = @active, PinHash = @effective,
                FailedPinAttempts = CASE WHEN @hash IS NULL THEN FailedPinAttempts ELSE 0 END,
                PinLockedUntilUtc = CASE WHEN @hash IS NULL THEN PinLockedUntilUtc ELSE NULL END
            WHERE Id = @id;
            -- Deactivation or a new PIN closes the open PIN sessions.
            IF @active = 0 OR @hash IS NOT NULL
                UPDATE dbo.ServiceStaffSessions SET EndedUtc = SYSUTCDATETIME() WHERE StaffId = @id AND EndedUtc IS NULL;
        END
        INSERT INTO dbo.ServiceStaffOperations (OperationKey, Kind, StaffId, AdminUserId, Details, SqlLogin)
        VALUES (@key, N'GUARDAR', @staffId, @admin, @details, ORIGINAL_LOGIN());
        COMMIT;
        SELECT @staffId;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffSetPhoto
    @SessionToken uniqueidentifier, @StaffId int, @Photo varbinary(max), @Mime nvarchar(20)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @userId int;
    EXEC dbo.ServiceStaffRequireAppSession @Token = @SessionToken, @Permission = N'module.personal', @UserId = @userId OUTPUT;
    IF @Photo IS NULL OR DATALENGTH(@Photo) < 12 OR DATALENGTH(@Photo) > 1048576
       OR NOT ((@Mime = N'image/png' AND SUBSTRING(@Photo, 1, 8) = 0x89504E470D0A1A0A)
            OR (@Mime = N'image/jpeg' AND SUBSTRING(@Photo, 1, 3) = 0xFFD8FF))
        THROW 51410, N'La fotografía debe ser PNG o JPEG de como máximo 1 MB.', 1;
    UPDATE dbo.ServiceStaff SET PhotoBytes = @Photo, PhotoMime = @Mime WHERE Id = @StaffId;
    IF @@ROWCOUNT = 0 THROW 51411, N'El empleado no existe.', 1;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffGetPhoto @StaffId int
AS
BEGIN
    SET NOCOUNT ON;
    SELECT PhotoBytes FROM dbo.ServiceStaff WHERE Id = @StaffId;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceVenueBoard @StaffId int, @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    EXEC dbo.ServiceStaffRequirePinSession @StaffId = @StaffId, @SessionToken = @SessionToken;
    DECLARE @now datetime2 = SYSUTCDATETIME();
    SELECT t.Id, t.TableLabel, z.Name, t.Capacity, t.IsBlocked,
           CASE WHEN t.IsBlocked = 1 THEN N'BLOQUEADA' WHEN o.Tabs > 0 THEN N'OCUPADA' WHEN r.Soon > 0 THEN N'RESERVADA' ELSE N'LIBRE' END
    FROM dbo.ServiceVenueTables t JOIN dbo.ServiceVenueZones z ON z.Id = t.ZoneId
    CROSS APPLY (SELECT COUNT_BIG(*) AS Tabs FROM dbo.ServiceTabs b WHERE b.Status = N'ABIERTA' AND b.ClosedUtc IS NULL
                 AND (b.VenueTableId = t.Id OR (b.VenueTableId IS NULL AND b.TableLabel = t.TableLabel))) o
    CROSS APPLY (SELECT COUNT_BIG(*) AS Soon FROM dbo.ServiceVenueReservations v WHERE v.TableId = t.Id AND v.Status = N'RESERVADA'
                 AND v.StartsUtc <= DATEADD(minute, 60, @now) AND v.EndsUtc > @now) r
    ORDER BY z.Name, t.TableLabel;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceVenueReservationsList @StaffId int, @SessionToken uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON;
    EXEC dbo.ServiceStaffRequirePinSession @StaffId = @StaffId, @SessionToken = @SessionToken;
    -- Pending reservations plus everything that ended within the last day.
    SELECT TOP (500) r.Id, t.TableLabel, r.CustomerName, r.StartsUtc, r.EndsUtc, r.GuestCount, r.Status, r.DepositRequired, r.MinimumSpend
    FROM dbo.ServiceVenueReservations r JOIN dbo.ServiceVenueTables t ON t.Id = r.TableId
    WHERE r.Status = N'RESERVADA' OR r.EndsUtc >= DATEADD(day, -1, SYSUTCDATETIME())
    ORDER BY r.StartsUtc, r.Id;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceVenueReserve
    @StaffId int, @SessionToken uniqueidentifier, @TableId int, @CustomerName nvarchar(150), @CustomerPhone nvarchar(40) = NULL,
    @StartsUtc datetime2, @EndsUtc datetime2, @GuestCount int, @Notes nvarchar(500) = NULL,
    @DepositRequired decimal(18,2) = 0, @MinimumSpend decimal(18,2) = 0
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceStaffRequirePinSession @StaffId = @StaffId, @SessionToken = @SessionToken;
    SET @CustomerName = LTRIM(RTRIM(@CustomerName));
    SET @CustomerPhone = NULLIF(LTRIM(RTRIM(@CustomerPhone)), N'');
    SET @Notes = NULLIF(LTRIM(RTRIM(@Notes)), N'');
    SET @DepositRequired = ISNULL(@DepositRequired, 0);
    SET @MinimumSpend = ISNULL(@MinimumSpend, 0);
    IF @CustomerName IS NULL OR LEN(@CustomerName) < 1 OR @StartsUtc IS NULL OR @EndsUtc IS NULL OR @EndsUtc <= @StartsUtc
       OR DATEDIFF(minute, @StartsUtc, @EndsUtc) > 1440 OR @StartsUtc < DATEADD(minute, -5, SYSUTCDATETIME())
       OR @GuestCount IS NULL OR @GuestCount < 1 OR @GuestCount > 100
       OR @DepositRequired < 0 OR @DepositRequired > 1000000 OR @MinimumSpend < 0 OR @MinimumSpend > 1000000
        THROW 51410, N'Reserva inválida: revisa cliente, horario (hasta 24 h, no en el pasado), personas e importes.', 1;
    BEGIN TRY
        BEGIN TRAN;
        DECLARE @capacity int, @blocked bit;
        SELECT @capacity = Capacity, @blocked = IsBlocked FROM dbo.ServiceVenueTables WITH (UPDLOCK, HOLDLOCK) WHERE Id = @TableId;
        IF @capacity IS NULL OR @blocked = 1
            THROW 51420, N'La mesa no existe o está bloqueada.', 1;
        IF @GuestCount > @capacity
            THROW 51422, N'La mesa no tiene capacidad para esa cantidad de personas.', 1;
        IF EXISTS (SELECT 1 FROM dbo.ServiceVenueReservations WITH (UPDLOCK, HOLDLOCK)
                   WHERE TableId = @TableId AND Status = N'RESERVADA' AND StartsUtc < @EndsUtc AND EndsUtc > @StartsUtc)
            THROW 51421, N'La mesa ya tiene una reserva en ese horario.', 1;
        INSERT INTO dbo.ServiceVenueReservations (TableId, CustomerName, CustomerPhone, StartsUtc, EndsUtc, GuestCount, Notes,
            DepositRequired, MinimumSpend, Status, CreatedByStaffId)
        VALUES (@TableId, @CustomerName, @CustomerPhone, @StartsUtc, @EndsUtc, @GuestCount, @Notes,
            @DepositRequired, @MinimumSpend, N'RESERVADA', @StaffId);
        DECLARE @id bigint = CAST(SCOPE_IDENTITY() AS bigint);
        COMMIT;
        SELECT @id;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceVenueReservationStatus
    @StaffId int, @SessionToken uniqueidentifier, @ReservationId bigint, @ExpectedStatus nvarchar(20), @NewStatus nvarchar(20)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    EXEC dbo.ServiceStaffRequirePinSession @StaffId = @StaffId, @SessionToken = @SessionToken;
    IF @ExpectedStatus IS NULL OR @ExpectedStatus <> N'RESERVADA' OR @NewStatus IS NULL
       OR @NewStatus NOT IN (N'CANCELADA', N'ATENDIDA', N'NO_SHOW')
        THROW 51410, N'Transición de reserva inválida.', 1;
    UPDATE dbo.ServiceVenueReservations
    SET Status = @NewStatus, StatusChangedByStaffId = @StaffId, StatusChangedUtc = SYSUTCDATETIME()
    WHERE Id = @ReservationId AND Status = @ExpectedStatus;
    IF @@ROWCOUNT = 0
        THROW 51423, N'La reserva no existe o ya cambió de estado. Actualiza la lista.', 1;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCreateVenueTable
    @SessionToken uniqueidentifier, @Configuration bit = 0, @Table nvarchar(80), @Zone nvarchar(80), @Capacity int
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @userId int, @permission nvarchar(60) = CASE WHEN @Configuration = 1 THEN N'module.configuracion' ELSE N'module.personal' END;
    EXEC dbo.ServiceStaffRequireAppSession @Token = @SessionToken, @Permission = @permission, @UserId = @userId OUTPUT;
    SET @Table = LTRIM(RTRIM(@Table));
    SET @Zone = LTRIM(RTRIM(@Zone));
    IF @Table IS NULL OR LEN(@Table) < 1 OR @Zone IS NULL OR LEN(@Zone) < 1 OR @Capacity IS NULL OR @Capacity < 1 OR @Capacity > 100
        THROW 51410, N'Indica mesa, zona y capacidad entre 1 y 100.', 1;
    BEGIN TRY
        BEGIN TRAN;
        IF EXISTS (SELECT 1 FROM dbo.ServiceVenueTables WITH (UPDLOCK, HOLDLOCK) WHERE TableLabel = @Table)
            THROW 51424, N'Ya existe una mesa con ese nombre.', 1;
        DECLARE @zoneId int = (SELECT Id FROM dbo.ServiceVenueZones WITH (UPDLOCK, HOLDLOCK) WHERE Name = @Zone);
        IF @zoneId IS NULL
        BEGIN
            INSERT INTO dbo.ServiceVenueZones (Name) VALUES (@Zone);
            SET @zoneId = CAST(SCOPE_IDENTITY() AS int);
        END
        INSERT INTO dbo.ServiceVenueTables (TableLabel, ZoneId, Capacity, IsBlocked) VALUES (@Table, @zoneId, @Capacity, 0);
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
