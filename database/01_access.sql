-- Areas A (sessions), B (first run), C (security) + password recovery codes and the account portrait.
-- Passwords: PBKDF2-SHA256:<iterations>:<salt b64>:<key b64>; the client derives the key and sends it as @Proof.
-- Permissions: primary administrator = everything; otherwise an inactive role denies all, a user override wins,
-- then the role grant; users without role keep the legacy Can* flags. Role users' Can* flags are kept in sync.
CREATE TABLE dbo.InventoryUsers(
    Id int IDENTITY(1,1) PRIMARY KEY,
    UserName nvarchar(100) NOT NULL UNIQUE,
    DisplayName nvarchar(100) NULL,
    PasswordHash nvarchar(200) NOT NULL,
    CredentialRevision binary(32) NOT NULL,
    IsActive bit NOT NULL,
    LockedUntilUtc datetime2 NULL,
    FailedAttempts int NOT NULL DEFAULT 0,
    CanAuthorizeRefund bit NOT NULL DEFAULT 0,
    CanOperateRegister bit NOT NULL DEFAULT 0,
    CanManageProducts bit NOT NULL DEFAULT 0,
    CanReceive bit NOT NULL DEFAULT 0,
    CanAdjust bit NOT NULL DEFAULT 0,
    CanOpenBottles bit NOT NULL DEFAULT 0,
    SecurityRoleId int NULL,
    IsPrimaryAdministrator bit NOT NULL DEFAULT 0,
    Portrait varbinary(max) NULL,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO
-- Scoped tokens (Scope 'REFUND'/'DISCOUNT', 5 min, single use): valid while EndedUtc IS NULL AND ConsumedUtc IS NULL AND ExpiresUtc > now;
-- REFUND: RefundKey/Sale/Cashier/Cash/Card/Zelle/Barcode/Line = the @Refund* facts; DISCOUNT: DiscountKey/Tab/Version/Shift/Value/Method/Paid/CashierSession
-- = the @Discount* facts (CashierSession is a live APP session of the same user). The consumer compares them and sets ConsumedUtc in its transaction.
CREATE TABLE dbo.ApplicationSessions(
    Token uniqueidentifier NOT NULL PRIMARY KEY,
    UserId int NOT NULL,
    Scope varchar(10) NOT NULL,
    CreatedUtc datetime2 NOT NULL,
    ExpiresUtc datetime2 NOT NULL,
    EndedUtc datetime2 NULL,
    ConsumedUtc datetime2 NULL,
    RefundKey uniqueidentifier NULL,
    RefundSale bigint NULL,
    RefundCashier int NULL,
    RefundCash decimal(18,2) NULL,
    RefundCard decimal(18,2) NULL,
    RefundZelle decimal(18,2) NULL,
    RefundBarcode nvarchar(80) NULL,
    RefundLine bigint NULL,
    DiscountKey uniqueidentifier NULL,
    DiscountTab bigint NULL,
    DiscountVersion int NULL,
    DiscountShift bigint NULL,
    DiscountValue decimal(18,2) NULL,
    DiscountMethod nvarchar(20) NULL,
    DiscountPaid decimal(18,2) NULL,
    DiscountCashierSession uniqueidentifier NULL
);
GO
CREATE INDEX IX_ApplicationSessions_User ON dbo.ApplicationSessions(UserId);
GO
CREATE TABLE dbo.ServiceStaffSessions(
    Token uniqueidentifier NOT NULL PRIMARY KEY,
    StaffId int NOT NULL,
    TerminalId nvarchar(100) NULL,
    CreatedUtc datetime2 NOT NULL,
    ExpiresUtc datetime2 NOT NULL,
    EndedUtc datetime2 NULL
);
GO
CREATE TABLE dbo.ServiceTouchPinAttempts(
    TerminalId nvarchar(100) NOT NULL PRIMARY KEY,
    FailedAttempts int NOT NULL,
    LockedUntilUtc datetime2 NULL
);
GO
CREATE TABLE dbo.SecurityPermissions(
    Code nvarchar(60) NOT NULL PRIMARY KEY,
    Label nvarchar(100) NOT NULL
);
GO
CREATE TABLE dbo.SecurityRoles(
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(60) NOT NULL UNIQUE,
    IsActive bit NOT NULL,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO
CREATE TABLE dbo.SecurityRolePermissions(
    RoleId int NOT NULL,
    PermissionCode nvarchar(60) NOT NULL,
    PRIMARY KEY (RoleId, PermissionCode)
);
GO
CREATE TABLE dbo.SecurityUserPermissions(
    UserId int NOT NULL,
    PermissionCode nvarchar(60) NOT NULL,
    Allowed bit NOT NULL,
    PRIMARY KEY (UserId, PermissionCode)
);
GO
CREATE TABLE dbo.SecurityAudit(
    Id int IDENTITY(1,1) PRIMARY KEY,
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    ActorUserId int NOT NULL,
    Action nvarchar(40) NOT NULL,
    TargetId int NOT NULL,
    Details nvarchar(max) NOT NULL
);
GO
CREATE TABLE dbo.PasswordRecoveryCodes(
    Id bigint IDENTITY(1,1) PRIMARY KEY,
    UserId int NOT NULL,
    CodeHash varbinary(32) NOT NULL,
    CreatedUtc datetime2 NOT NULL,
    UsedUtc datetime2 NULL,
    VoidedUtc datetime2 NULL
);
GO
CREATE INDEX IX_PasswordRecoveryCodes_Hash ON dbo.PasswordRecoveryCodes(CodeHash);
GO
CREATE INDEX IX_PasswordRecoveryCodes_User ON dbo.PasswordRecoveryCodes(UserId);
GO
-- Installation secret for the decoy login parameters of unknown user names.
CREATE TABLE dbo.QuarilioAccessSecrets(
    Id int NOT NULL PRIMARY KEY,
    DecoySecret binary(32) NOT NULL
);
GO
CREATE TABLE dbo.QuarilioBusinessSettings(
    Id int NOT NULL PRIMARY KEY,
    BusinessName nvarchar(100) NOT NULL,
    Address nvarchar(200) NULL,
    Phone nvarchar(40) NULL,
    ReceiptFooter nvarchar(200) NULL,
    TaxJurisdiction nvarchar(80) NULL,
    Revision int NOT NULL DEFAULT 1,
    UpdatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO
CREATE TABLE dbo.BusinessLogo(
    Id int NOT NULL PRIMARY KEY,
    ImageData varbinary(max) NULL,
    Revision int NOT NULL DEFAULT 0
);
GO
INSERT INTO dbo.QuarilioAccessSecrets(Id, DecoySecret) SELECT 1, CRYPT_GEN_RANDOM(32) WHERE NOT EXISTS (SELECT 1 FROM dbo.QuarilioAccessSecrets WHERE Id = 1);
INSERT INTO dbo.QuarilioBusinessSettings(Id, BusinessName) SELECT 1, N'QUARILIO' WHERE NOT EXISTS (SELECT 1 FROM dbo.QuarilioBusinessSettings WHERE Id = 1);
INSERT INTO dbo.BusinessLogo(Id, ImageData, Revision) SELECT 1, NULL, 0 WHERE NOT EXISTS (SELECT 1 FROM dbo.BusinessLogo WHERE Id = 1);
INSERT INTO dbo.SecurityPermissions(Code, Label) SELECT v.Code, v.Label FROM (VALUES
    (N'module.caja', N'Caja'),
    (N'module.servicio', N'Servicio'),
    (N'module.inventario', N'Inventario'),
    (N'module.personal', N'Personal'),
    (N'module.reportes', N'Reportes'),
    (N'module.configuracion', N'Configuración'),
    (N'module.seguridad', N'Seguridad'),
    (N'cash.operate', N'Operar la caja'),
    (N'cash.authorizeRefund', N'Autorizar devoluciones'),
    (N'service.launch', N'Abrir el servicio de mesas'),
    (N'inventory.products', N'Gestionar productos'),
    (N'inventory.receive', N'Recibir mercancía'),
    (N'inventory.adjust', N'Ajustar existencias'),
    (N'inventory.bottles', N'Abrir botellas')
) AS v(Code, Label) WHERE NOT EXISTS (SELECT 1 FROM dbo.SecurityPermissions p WHERE p.Code = v.Code);
GO
-- Everything of a stored hash but the key: 'PBKDF2-SHA256:<iterations>:<salt>'.
CREATE OR ALTER FUNCTION dbo.QuarilioHashParameters(@Hash nvarchar(200))
RETURNS nvarchar(150)
AS
BEGIN
    DECLARE @p int = CHARINDEX(N':', REVERSE(@Hash));
    IF @Hash IS NULL OR @p < 2 OR LEN(@Hash) - @p > 150 RETURN NULL;
    RETURN LEFT(@Hash, LEN(@Hash) - @p);
END
GO
-- 1 when @Parameters is exactly the stored parameters and BASE64(@Proof) is exactly the stored key (binary comparison of the strings).
CREATE OR ALTER FUNCTION dbo.QuarilioProofMatches(@Hash nvarchar(200), @Parameters nvarchar(150), @Proof varbinary(32))
RETURNS bit
AS
BEGIN
    DECLARE @p int = CHARINDEX(N':', REVERSE(@Hash));
    IF @Hash IS NULL OR @Parameters IS NULL OR @Proof IS NULL OR DATALENGTH(@Proof) <> 32 OR @p < 2 RETURN 0;
    IF CAST(LEFT(@Hash, LEN(@Hash) - @p) AS varbinary(400)) <> CAST(@Parameters AS varbinary(400)) RETURN 0;
    IF CAST(RIGHT(@Hash, @p - 1) AS varbinary(400)) <> CAST(CAST(BASE64_ENCODE(@Proof) AS nvarchar(100)) AS varbinary(400)) RETURN 0;
    RETURN 1;
END
GO
-- The user of a live application (APP) session, or NULL.
CREATE OR ALTER FUNCTION dbo.QuarilioApplicationSessionUser(@Token uniqueidentifier)
RETURNS int
AS
BEGIN
    DECLARE @id int, @now datetime2 = SYSUTCDATETIME();
    SELECT @id = s.UserId
    FROM dbo.ApplicationSessions s JOIN dbo.InventoryUsers u ON u.Id = s.UserId
    WHERE s.Token = @Token AND s.Scope = 'APP' AND s.EndedUtc IS NULL AND s.ExpiresUtc > @now
      AND u.IsActive = 1 AND (u.LockedUntilUtc IS NULL OR u.LockedUntilUtc <= @now);
    RETURN @id;
END
GO
-- Grant ignoring the active/locked state (used for HasPermission and to sync the legacy Can* flags).
CREATE OR ALTER FUNCTION dbo.QuarilioGrantedPermission(@UserId int, @Code nvarchar(60))
RETURNS bit
AS
BEGIN
    DECLARE @primary bit, @role int, @allowed bit, @register bit, @refund bit, @products bit, @receive bit, @adjust bit, @bottles bit;
    SELECT @primary = IsPrimaryAdministrator, @role = SecurityRoleId, @register = CanOperateRegister, @refund = CanAuthorizeRefund,
           @products = CanManageProducts, @receive = CanReceive, @adjust = CanAdjust, @bottles = CanOpenBottles
    FROM dbo.InventoryUsers WHERE Id = @UserId;
    IF @primary IS NULL OR NOT EXISTS (SELECT 1 FROM dbo.SecurityPermissions WHERE Code = @Code) RETURN 0;
    IF @primary = 1 RETURN 1;
    IF @role IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.SecurityRoles WHERE Id = @role AND IsActive = 1) RETURN 0;
    SELECT @allowed = Allowed FROM dbo.SecurityUserPermissions WHERE UserId = @UserId AND PermissionCode = @Code;
    IF @allowed IS NOT NULL RETURN @allowed;
    IF @role IS NOT NULL
        RETURN CASE WHEN EXISTS (SELECT 1 FROM dbo.SecurityRolePermissions WHERE RoleId = @role AND PermissionCode = @Code) THEN 1 ELSE 0 END;
    RETURN CASE
        WHEN @Code IN (N'module.caja', N'cash.operate', N'module.servicio', N'service.launch') THEN @register
        WHEN @Code = N'cash.authorizeRefund' THEN @refund
        WHEN @Code IN (N'inventory.products', N'module.personal', N'module.reportes', N'module.configuracion') THEN @products
        WHEN @Code = N'inventory.receive' THEN @receive
        WHEN @Code = N'inventory.adjust' THEN @adjust
        WHEN @Code = N'inventory.bottles' THEN @bottles
        WHEN @Code = N'module.inventario' THEN CASE WHEN @products = 1 OR @receive = 1 OR @adjust = 1 OR @bottles = 1 THEN 1 ELSE 0 END
        ELSE 0 END;
END
GO
CREATE OR ALTER FUNCTION dbo.QuarilioHasPermission(@UserId int, @Code nvarchar(60))
RETURNS bit
AS
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.InventoryUsers WHERE Id = @UserId AND IsActive = 1
                   AND (LockedUntilUtc IS NULL OR LockedUntilUtc <= SYSUTCDATETIME())) RETURN 0;
    RETURN ISNULL(dbo.QuarilioGrantedPermission(@UserId, @Code), 0);
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioLoginParameters
    @UserName nvarchar(100)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @parameters nvarchar(150);
    SELECT @parameters = dbo.QuarilioHashParameters(PasswordHash) FROM dbo.InventoryUsers WHERE UserName = LTRIM(RTRIM(@UserName));
    IF @parameters IS NULL
        -- Unknown user: stable decoy parameters (salt from the installation secret), so the client fails later in QuarilioAuthenticate.
        SELECT @parameters = N'PBKDF2-SHA256:600000:' + CAST(BASE64_ENCODE(CAST(SUBSTRING(
            HASHBYTES('SHA2_256', DecoySecret + CAST(UPPER(ISNULL(@UserName, N'')) AS varbinary(200))), 1, 16) AS varbinary(16))) AS nvarchar(30))
        FROM dbo.QuarilioAccessSecrets WHERE Id = 1;
    SELECT @parameters;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioAuthenticate
    @UserName nvarchar(100),
    @Parameters nvarchar(150),
    @Proof varbinary(32),
    @UpdatedHash nvarchar(200) = NULL,
    @SessionToken uniqueidentifier = NULL,
    @RefundKey uniqueidentifier = NULL,
    @RefundSale bigint = NULL,
    @RefundCashier int = NULL,
    @RefundCash decimal(18,2) = NULL,
    @RefundCard decimal(18,2) = NULL,
    @RefundZelle decimal(18,2) = NULL,
    @RefundBarcode nvarchar(80) = NULL,
    @RefundLine bigint = NULL,
    @DiscountKey uniqueidentifier = NULL,
    @DiscountTab bigint = NULL,
    @DiscountVersion int = NULL,
    @DiscountShift bigint = NULL,
    @DiscountValue decimal(18,2) = NULL,
    @DiscountMethod nvarchar(20) = NULL,
    @DiscountPaid decimal(18,2) = NULL,
    @DiscountCashierSession uniqueidentifier = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @id int, @name nvarchar(100), @hash nvarchar(200), @active bit, @locked datetime2,
            @products bit, @receive bit, @adjust bit, @bottles bit, @revision binary(32), @scope varchar(10) = 'APP', @ok bit = 0;
    SET @UserName = LTRIM(RTRIM(@UserName));
    IF @UserName IS NULL OR @Parameters IS NULL OR @Proof IS NULL OR DATALENGTH(@Proof) <> 32 RETURN;
    IF @RefundKey IS NOT NULL AND @DiscountKey IS NOT NULL RETURN;
    IF @RefundKey IS NOT NULL
    BEGIN
        IF @RefundSale IS NULL OR @RefundCashier IS NULL OR @RefundCash IS NULL OR @RefundCard IS NULL OR @RefundZelle IS NULL
           OR @RefundCash < 0 OR @RefundCard < 0 OR @RefundZelle < 0 RETURN;
        SET @scope = 'REFUND';
    END
    IF @DiscountKey IS NOT NULL
    BEGIN
        IF @DiscountTab IS NULL OR @DiscountVersion IS NULL OR @DiscountShift IS NULL OR @DiscountValue IS NULL
           OR @DiscountMethod IS NULL OR @DiscountPaid IS NULL OR @DiscountCashierSession IS NULL RETURN;
        SET @scope = 'DISCOUNT';
    END
    BEGIN TRY
        BEGIN TRAN;
        SELECT @id = Id, @name = UserName, @hash = PasswordHash, @active = IsActive, @locked = LockedUntilUtc,
               @products = CanManageProducts, @receive = CanReceive, @adjust = CanAdjust, @bottles = CanOpenBottles, @revision = CredentialRevision
        FROM dbo.InventoryUsers WITH (UPDLOCK, HOLDLOCK) WHERE UserName = @UserName;
        IF @id IS NOT NULL AND (@locked IS NULL OR @locked <= @now)
           AND CAST(dbo.QuarilioHashParameters(@hash) AS varbinary(400)) = CAST(@Parameters AS varbinary(400))
        BEGIN
            IF dbo.QuarilioProofMatches(@hash, @Parameters, @Proof) = 0
                UPDATE dbo.InventoryUsers
                SET FailedAttempts = CASE WHEN FailedAttempts >= 4 THEN 0 ELSE FailedAttempts + 1 END,
                    LockedUntilUtc = CASE WHEN FailedAttempts >= 4 THEN DATEADD(MINUTE, 15, @now) ELSE LockedUntilUtc END
                WHERE Id = @id;
            ELSE IF @active = 1
                AND (@SessionToken IS NULL OR NOT EXISTS (SELECT 1 FROM dbo.ApplicationSessions WHERE Token = @SessionToken))
                AND (@scope <> 'DISCOUNT' OR dbo.QuarilioApplicationSessionUser(@DiscountCashierSession) = @id)
            BEGIN
                UPDATE dbo.InventoryUsers
                SET FailedAttempts = 0, LockedUntilUtc = NULL,
                    PasswordHash = CASE WHEN @UpdatedHash LIKE N'PBKDF2-SHA256:600000:%:%' AND PasswordHash NOT LIKE N'PBKDF2-SHA256:600000:%'
                                        THEN @UpdatedHash ELSE PasswordHash END
                WHERE Id = @id;
                IF @SessionToken IS NOT NULL
                    INSERT INTO dbo.ApplicationSessions(Token, UserId, Scope, CreatedUtc, ExpiresUtc,
                        RefundKey, RefundSale, RefundCashier, RefundCash, RefundCard, RefundZelle, RefundBarcode, RefundLine,
                        DiscountKey, DiscountTab, DiscountVersion, DiscountShift, DiscountValue, DiscountMethod, DiscountPaid, DiscountCashierSession)
                    VALUES (@SessionToken, @id, @scope, @now, CASE WHEN @scope = 'APP' THEN DATEADD(HOUR, 4, @now) ELSE DATEADD(MINUTE, 5, @now) END,
                        @RefundKey, @RefundSale, @RefundCashier, @RefundCash, @RefundCard, @RefundZelle, @RefundBarcode, @RefundLine,
                        @DiscountKey, @DiscountTab, @DiscountVersion, @DiscountShift, @DiscountValue, @DiscountMethod, @DiscountPaid, @DiscountCashierSession);
                SET @ok = 1;
            END
        END
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    IF @ok = 1
        SELECT @id AS UserId, @name AS UserName, @products AS CanManageProducts, @receive AS CanReceive, @adjust AS CanAdjust,
               @bottles AS CanOpenBottles, @revision AS CredentialRevision;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioCheckCredentialRevision
    @UserId int,
    @UserName nvarchar(100),
    @Revision binary(32)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    SELECT CAST(1 AS bit) FROM dbo.InventoryUsers
    WHERE Id = @UserId AND UserName = @UserName AND IsActive = 1 AND CredentialRevision = @Revision;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioRequireApplicationSession
    @Token uniqueidentifier,
    @UserId int,
    @Administrator bit = 0,
    @Permission nvarchar(60) = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME();
    IF @UserId IS NULL OR ISNULL(dbo.QuarilioApplicationSessionUser(@Token), -1) <> @UserId
        THROW 54607, N'La sesión expiró o fue cerrada. Inicia sesión de nuevo.', 1;
    IF (@Administrator = 1 AND NOT EXISTS (SELECT 1 FROM dbo.InventoryUsers WHERE Id = @UserId AND (IsPrimaryAdministrator = 1 OR CanManageProducts = 1)))
       OR (@Permission IS NOT NULL AND dbo.QuarilioHasPermission(@UserId, @Permission) = 0)
        THROW 54607, N'Tu cuenta no tiene permiso para esta acción o su rol está desactivado.', 1;
    -- Sliding four-hour lease.
    UPDATE dbo.ApplicationSessions SET ExpiresUtc = DATEADD(HOUR, 4, @now)
    WHERE Token = @Token AND ExpiresUtc < DATEADD(HOUR, 3, @now);
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioEndApplicationSession
    @Token uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    UPDATE dbo.ApplicationSessions SET EndedUtc = SYSUTCDATETIME() WHERE Token = @Token AND EndedUtc IS NULL;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffStartSession
    @StaffId int,
    @Pin nvarchar(20),
    @Token uniqueidentifier = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @new uniqueidentifier = NEWID(), @hash varbinary(32), @active bit, @locked datetime2;
    SET @Token = NULL;
    IF @Pin IS NULL OR LEN(@Pin) < 4 OR LEN(@Pin) > 12 RETURN;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @hash = PinHash, @active = IsActive, @locked = PinLockedUntilUtc
        FROM dbo.ServiceStaff WITH (UPDLOCK, HOLDLOCK) WHERE Id = @StaffId;
        IF @active = 1 AND @hash IS NOT NULL AND (@locked IS NULL OR @locked <= @now)
        BEGIN
            IF @hash = HASHBYTES('SHA2_256', N'QUARILIO-PIN:' + @Pin)
            BEGIN
                UPDATE dbo.ServiceStaff SET FailedPinAttempts = 0, PinLockedUntilUtc = NULL WHERE Id = @StaffId;
                INSERT INTO dbo.ServiceStaffSessions(Token, StaffId, TerminalId, CreatedUtc, ExpiresUtc)
                VALUES (@new, @StaffId, NULL, @now, DATEADD(MINUTE, 60, @now));
                SET @Token = @new;
            END
            ELSE
                UPDATE dbo.ServiceStaff
                SET FailedPinAttempts = CASE WHEN FailedPinAttempts >= 4 THEN 0 ELSE FailedPinAttempts + 1 END,
                    PinLockedUntilUtc = CASE WHEN FailedPinAttempts >= 4 THEN DATEADD(MINUTE, 15, @now) ELSE PinLockedUntilUtc END
                WHERE Id = @StaffId;
        END
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceStaffEndSession
    @Token uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    UPDATE dbo.ServiceStaffSessions SET EndedUtc = SYSUTCDATETIME() WHERE Token = @Token AND EndedUtc IS NULL;
END
GO
CREATE OR ALTER PROCEDURE dbo.ServiceTouchStartSession
    @TerminalId nvarchar(100),
    @Pin nvarchar(20)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @new uniqueidentifier = NEWID(), @token uniqueidentifier, @staff int, @name nvarchar(100),
            @matches int, @termFails int, @termLocked datetime2, @staffLocked datetime2;
    IF @TerminalId IS NULL OR LEN(@TerminalId) = 0 OR @Pin IS NULL OR LEN(@Pin) < 4 OR LEN(@Pin) > 12 RETURN;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @termFails = FailedAttempts, @termLocked = LockedUntilUtc
        FROM dbo.ServiceTouchPinAttempts WITH (UPDLOCK, HOLDLOCK) WHERE TerminalId = @TerminalId;
        IF @termLocked IS NULL OR @termLocked <= @now
        BEGIN
            SELECT @matches = COUNT(*), @staff = MIN(Id) FROM dbo.ServiceStaff
            WHERE IsActive = 1 AND PinHash = HASHBYTES('SHA2_256', N'QUARILIO-PIN:' + @Pin);
            IF @matches = 1
                SELECT @name = DisplayName, @staffLocked = PinLockedUntilUtc FROM dbo.ServiceStaff WITH (UPDLOCK, HOLDLOCK) WHERE Id = @staff;
            IF @matches = 1 AND (@staffLocked IS NULL OR @staffLocked <= @now)
            BEGIN
                DELETE FROM dbo.ServiceTouchPinAttempts WHERE TerminalId = @TerminalId;
                UPDATE dbo.ServiceStaff SET FailedPinAttempts = 0, PinLockedUntilUtc = NULL WHERE Id = @staff;
                INSERT INTO dbo.ServiceStaffSessions(Token, StaffId, TerminalId, CreatedUtc, ExpiresUtc)
                VALUES (@new, @staff, @TerminalId, @now, DATEADD(MINUTE, 45, @now));
                SET @token = @new;
            END
            ELSE IF @termFails IS NULL
                INSERT INTO dbo.ServiceTouchPinAttempts(TerminalId, FailedAttempts, LockedUntilUtc) VALUES (@TerminalId, 1, NULL);
            ELSE
                UPDATE dbo.ServiceTouchPinAttempts
                SET FailedAttempts = CASE WHEN FailedAttempts >= 4 THEN 0 ELSE FailedAttempts + 1 END,
                    LockedUntilUtc = CASE WHEN FailedAttempts >= 4 THEN DATEADD(MINUTE, 5, @now) ELSE NULL END
                WHERE TerminalId = @TerminalId;
        END
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    IF @token IS NOT NULL
        SELECT @staff AS StaffId, @name AS Name, @token AS Token;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioNeedsFirstAdministrator
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.InventoryUsers) THEN 0 ELSE 1 END AS bit);
END
GO
-- Only on an empty database (no account at all): creates the primary administrator with an all-permission role.
CREATE OR ALTER PROCEDURE dbo.QuarilioCreateFirstAdministrator
    @BusinessName nvarchar(100),
    @DisplayName nvarchar(100),
    @UserName nvarchar(100),
    @PasswordHash nvarchar(200)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @settings int, @role int, @created bit = 0;
    SELECT @BusinessName = LTRIM(RTRIM(@BusinessName)), @DisplayName = LTRIM(RTRIM(@DisplayName)), @UserName = LTRIM(RTRIM(@UserName));
    IF LEN(ISNULL(@BusinessName, N'')) = 0 OR LEN(ISNULL(@DisplayName, N'')) = 0 OR LEN(ISNULL(@UserName, N'')) = 0
       OR dbo.QuarilioHashParameters(@PasswordHash) NOT LIKE N'PBKDF2-SHA256:%:%' OR dbo.QuarilioHashParameters(@PasswordHash) IS NULL
        THROW 51711, N'Completa los datos del negocio y del administrador.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @settings = Id FROM dbo.QuarilioBusinessSettings WITH (UPDLOCK, HOLDLOCK) WHERE Id = 1;
        IF NOT EXISTS (SELECT 1 FROM dbo.InventoryUsers WITH (UPDLOCK, HOLDLOCK))
        BEGIN
            SELECT @role = Id FROM dbo.SecurityRoles WHERE Name = N'Administración';
            IF @role IS NULL
            BEGIN
                INSERT INTO dbo.SecurityRoles(Name, IsActive) VALUES (N'Administración', 1);
                SET @role = SCOPE_IDENTITY();
            END
            UPDATE dbo.SecurityRoles SET IsActive = 1 WHERE Id = @role;
            INSERT INTO dbo.SecurityRolePermissions(RoleId, PermissionCode)
            SELECT @role, p.Code FROM dbo.SecurityPermissions p
            WHERE NOT EXISTS (SELECT 1 FROM dbo.SecurityRolePermissions rp WHERE rp.RoleId = @role AND rp.PermissionCode = p.Code);
            INSERT INTO dbo.InventoryUsers(UserName, DisplayName, PasswordHash, CredentialRevision, IsActive, CanAuthorizeRefund, CanOperateRegister,
                CanManageProducts, CanReceive, CanAdjust, CanOpenBottles, SecurityRoleId, IsPrimaryAdministrator, CreatedUtc)
            VALUES (@UserName, @DisplayName, @PasswordHash, CRYPT_GEN_RANDOM(32), 1, 1, 1, 1, 1, 1, 1, @role, 1, @now);
            IF @settings IS NULL
                INSERT INTO dbo.QuarilioBusinessSettings(Id, BusinessName, Revision, UpdatedUtc) VALUES (1, @BusinessName, 1, @now);
            ELSE
                UPDATE dbo.QuarilioBusinessSettings SET BusinessName = @BusinessName, Revision = Revision + 1, UpdatedUtc = @now WHERE Id = 1;
            IF NOT EXISTS (SELECT 1 FROM dbo.BusinessLogo WHERE Id = 1)
                INSERT INTO dbo.BusinessLogo(Id, ImageData, Revision) VALUES (1, NULL, 0);
            SET @created = 1;
        END
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    SELECT @created;
END
GO
-- Recomputes the legacy Can* flags from the permissions of one user or of a role's users (never the primary administrator).
CREATE OR ALTER PROCEDURE dbo.QuarilioSyncLegacyFlags
    @UserId int = NULL,
    @RoleId int = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    UPDATE dbo.InventoryUsers
    SET CanOperateRegister = dbo.QuarilioGrantedPermission(Id, N'cash.operate'),
        CanAuthorizeRefund = dbo.QuarilioGrantedPermission(Id, N'cash.authorizeRefund'),
        CanManageProducts = dbo.QuarilioGrantedPermission(Id, N'inventory.products'),
        CanReceive = dbo.QuarilioGrantedPermission(Id, N'inventory.receive'),
        CanAdjust = dbo.QuarilioGrantedPermission(Id, N'inventory.adjust'),
        CanOpenBottles = dbo.QuarilioGrantedPermission(Id, N'inventory.bottles')
    WHERE (Id = @UserId OR SecurityRoleId = @RoleId) AND IsPrimaryAdministrator = 0;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioSaveSecurityRole
    @currentToken uniqueidentifier,
    @id int = NULL,
    @name nvarchar(200),
    @active bit,
    @json nvarchar(max) = NULL,
    @details nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @actor int = dbo.QuarilioApplicationSessionUser(@currentToken), @oldActive bit, @changed bit = 0;
    DECLARE @codes TABLE (Code nvarchar(60) NOT NULL PRIMARY KEY);
    IF @actor IS NULL OR dbo.QuarilioHasPermission(@actor, N'module.seguridad') = 0
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SET @name = LTRIM(RTRIM(@name));
    IF @name IS NULL OR LEN(@name) < 2 OR LEN(@name) > 60 OR @active IS NULL
        THROW 51711, N'El nombre del rol debe tener de 2 a 60 caracteres.', 1;
    INSERT INTO @codes(Code)
    SELECT DISTINCT p.Code FROM OPENJSON(ISNULL(@json, N'[]')) WITH (Code nvarchar(60) '$') j JOIN dbo.SecurityPermissions p ON p.Code = j.Code;
    BEGIN TRY
        BEGIN TRAN;
        IF EXISTS (SELECT 1 FROM dbo.SecurityRoles WITH (UPDLOCK, HOLDLOCK) WHERE Name = @name AND (@id IS NULL OR Id <> @id))
            THROW 51712, N'Ya existe un rol con ese nombre.', 1;
        IF @id IS NULL
        BEGIN
            INSERT INTO dbo.SecurityRoles(Name, IsActive) VALUES (@name, @active);
            SET @id = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            SELECT @oldActive = IsActive FROM dbo.SecurityRoles WITH (UPDLOCK, HOLDLOCK) WHERE Id = @id;
            IF @oldActive IS NULL THROW 51711, N'El rol no existe.', 1;
            IF @oldActive <> @active
               OR EXISTS (SELECT 1 FROM dbo.SecurityRolePermissions rp WHERE rp.RoleId = @id AND NOT EXISTS (SELECT 1 FROM @codes c WHERE c.Code = rp.PermissionCode))
               OR EXISTS (SELECT 1 FROM @codes c WHERE NOT EXISTS (SELECT 1 FROM dbo.SecurityRolePermissions rp WHERE rp.RoleId = @id AND rp.PermissionCode = c.Code))
                SET @changed = 1;
            UPDATE dbo.SecurityRoles SET Name = @name, IsActive = @active WHERE Id = @id;
        END
        DELETE FROM dbo.SecurityRolePermissions WHERE RoleId = @id;
        INSERT INTO dbo.SecurityRolePermissions(RoleId, PermissionCode) SELECT @id, Code FROM @codes;
        IF @changed = 1
        BEGIN
            UPDATE dbo.InventoryUsers SET CredentialRevision = CRYPT_GEN_RANDOM(32) WHERE SecurityRoleId = @id AND IsPrimaryAdministrator = 0;
            EXEC dbo.QuarilioSyncLegacyFlags @RoleId = @id;
        END
        INSERT INTO dbo.SecurityAudit(CreatedUtc, ActorUserId, Action, TargetId, Details)
        VALUES (SYSUTCDATETIME(), @actor, N'Guardar rol', @id, ISNULL(@details, N'{}'));
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    SELECT @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioSaveSecurityUser
    @currentToken uniqueidentifier,
    @id int = NULL,
    @user nvarchar(200),
    @name nvarchar(200),
    @active bit,
    @role int,
    @hash nvarchar(200) = NULL,
    @json nvarchar(max) = NULL,
    @details nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @actor int = dbo.QuarilioApplicationSessionUser(@currentToken), @oldUser nvarchar(100), @oldActive bit, @oldRole int,
            @primary bit, @changed bit = 0;
    DECLARE @overrides TABLE (Code nvarchar(60) NOT NULL PRIMARY KEY, Allowed bit NOT NULL);
    IF @actor IS NULL OR dbo.QuarilioHasPermission(@actor, N'module.seguridad') = 0
        THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
    SELECT @user = LTRIM(RTRIM(@user)), @name = LTRIM(RTRIM(@name));
    IF @user IS NULL OR LEN(@user) < 2 OR LEN(@user) > 100 OR @name IS NULL OR LEN(@name) < 2 OR LEN(@name) > 100
       OR @active IS NULL OR @role IS NULL OR @role <= 0
        THROW 51711, N'Completa nombre, usuario y rol.', 1;
    IF (@hash IS NOT NULL AND (dbo.QuarilioHashParameters(@hash) IS NULL OR @hash NOT LIKE N'PBKDF2-SHA256:%:%:%')) OR (@id IS NULL AND @hash IS NULL)
        THROW 51711, N'La nueva cuenta necesita contraseña.', 1;
    IF NOT EXISTS (SELECT 1 FROM dbo.SecurityRoles WHERE Id = @role)
        THROW 51711, N'El rol no existe.', 1;
    INSERT INTO @overrides(Code, Allowed)
    SELECT p.Code, MAX(CAST(j.Allowed AS int))
    FROM OPENJSON(ISNULL(@json, N'[]')) WITH (Permission nvarchar(60) '$.permission', Allowed bit '$.allowed') j
    JOIN dbo.SecurityPermissions p ON p.Code = j.Permission
    WHERE j.Allowed IS NOT NULL
    GROUP BY p.Code;
    BEGIN TRY
        BEGIN TRAN;
        IF EXISTS (SELECT 1 FROM dbo.InventoryUsers WITH (UPDLOCK, HOLDLOCK) WHERE UserName = @user AND (@id IS NULL OR Id <> @id))
            THROW 51712, N'Ya existe una cuenta con ese usuario.', 1;
        IF @id IS NULL
        BEGIN
            INSERT INTO dbo.InventoryUsers(UserName, DisplayName, PasswordHash, CredentialRevision, IsActive, SecurityRoleId)
            VALUES (@user, @name, @hash, CRYPT_GEN_RANDOM(32), @active, @role);
            SET @id = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            SELECT @oldUser = UserName, @oldActive = IsActive, @oldRole = SecurityRoleId, @primary = IsPrimaryAdministrator
            FROM dbo.InventoryUsers WITH (UPDLOCK, HOLDLOCK) WHERE Id = @id;
            IF @oldUser IS NULL THROW 51711, N'La cuenta no existe.', 1;
            IF @active = 0 AND (@primary = 1 OR @id = @actor)
                THROW 51713, N'No se puede desactivar la cuenta del administrador principal ni la propia.', 1;
            IF @primary = 1 AND @actor <> @id AND (@hash IS NOT NULL OR CAST(@oldUser AS varbinary(200)) <> CAST(@user AS varbinary(200)))
                THROW 51713, N'Solo el administrador principal puede cambiar su usuario o contraseña.', 1;
            IF @hash IS NOT NULL OR @oldActive <> @active OR ISNULL(@oldRole, 0) <> @role
               OR CAST(@oldUser AS varbinary(200)) <> CAST(@user AS varbinary(200))
               OR EXISTS (SELECT 1 FROM dbo.SecurityUserPermissions up WHERE up.UserId = @id
                          AND NOT EXISTS (SELECT 1 FROM @overrides o WHERE o.Code = up.PermissionCode AND o.Allowed = up.Allowed))
               OR EXISTS (SELECT 1 FROM @overrides o
                          WHERE NOT EXISTS (SELECT 1 FROM dbo.SecurityUserPermissions up WHERE up.UserId = @id AND up.PermissionCode = o.Code AND up.Allowed = o.Allowed))
                SET @changed = 1;
            UPDATE dbo.InventoryUsers
            SET UserName = @user, DisplayName = @name, IsActive = @active, SecurityRoleId = @role,
                PasswordHash = ISNULL(@hash, PasswordHash),
                FailedAttempts = CASE WHEN @hash IS NULL THEN FailedAttempts ELSE 0 END,
                LockedUntilUtc = CASE WHEN @hash IS NULL THEN LockedUntilUtc ELSE NULL END,
                CredentialRevision = CASE WHEN @changed = 1 THEN CRYPT_GEN_RANDOM(32) ELSE CredentialRevision END
            WHERE Id = @id;
        END
        DELETE FROM dbo.SecurityUserPermissions WHERE UserId = @id;
        INSERT INTO dbo.SecurityUserPermissions(UserId, PermissionCode, Allowed) SELECT @id, Code, Allowed FROM @overrides;
        EXEC dbo.QuarilioSyncLegacyFlags @UserId = @id;
        INSERT INTO dbo.SecurityAudit(CreatedUtc, ActorUserId, Action, TargetId, Details)
        VALUES (SYSUTCDATETIME(), @actor, N'Guardar cuenta', @id, ISNULL(@details, N'{}'));
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    SELECT @id;
END
GO
-- PasswordRecoveryService.GenerateAsync: @SessionToken = the APP session its password login just created (proof, <= 2 min old,
-- ended here); @CurrentSession (optional) must be a live APP session of the same user; @Codes = JSON array of 8 SHA-256 hex hashes.
CREATE OR ALTER PROCEDURE dbo.QuarilioGenerateRecoveryCodes
    @SessionToken uniqueidentifier,
    @CurrentSession uniqueidentifier = NULL,
    @Codes nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @id int, @ok bit = 0;
    DECLARE @new TABLE (CodeHash varbinary(32) NOT NULL PRIMARY KEY);
    INSERT INTO @new(CodeHash)
    SELECT DISTINCT CONVERT(varbinary(32), j.Hex, 2)
    FROM OPENJSON(ISNULL(@Codes, N'[]')) WITH (Hex varchar(100) '$') j
    WHERE LEN(j.Hex) = 64 AND j.Hex NOT LIKE '%[^0-9A-Fa-f]%';
    IF (SELECT COUNT(*) FROM @new) <> 8
        THROW 51714, N'Los códigos de recuperación no son válidos.', 1;
    BEGIN TRY
        BEGIN TRAN;
        SELECT @id = s.UserId FROM dbo.ApplicationSessions s WITH (UPDLOCK, HOLDLOCK)
        WHERE s.Token = @SessionToken AND s.CreatedUtc >= DATEADD(MINUTE, -2, @now);
        SET @id = CASE WHEN dbo.QuarilioApplicationSessionUser(@SessionToken) = @id THEN @id END;
        IF @id IS NOT NULL
        BEGIN
            IF @CurrentSession IS NOT NULL AND ISNULL(dbo.QuarilioApplicationSessionUser(@CurrentSession), -1) <> @id
                THROW 54607, N'La sesión no es válida o no tiene permiso para esta acción.', 1;
            UPDATE dbo.ApplicationSessions SET EndedUtc = @now WHERE Token = @SessionToken;
            UPDATE dbo.PasswordRecoveryCodes SET VoidedUtc = @now WHERE UserId = @id AND UsedUtc IS NULL AND VoidedUtc IS NULL;
            INSERT INTO dbo.PasswordRecoveryCodes(UserId, CodeHash, CreatedUtc) SELECT @id, CodeHash, @now FROM @new;
            SET @ok = 1;
        END
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    SELECT @ok;
END
GO
-- PasswordRecoveryService.RecoverAsync: NULL @NewHash only verifies; otherwise consumes the code and resets the password.
CREATE OR ALTER PROCEDURE dbo.QuarilioRecoverPassword
    @CodeHash varbinary(32),
    @NewHash nvarchar(200) = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @now datetime2 = SYSUTCDATETIME(), @code bigint, @user int, @ok bit = 0;
    IF @CodeHash IS NULL OR DATALENGTH(@CodeHash) <> 32 BEGIN SELECT @ok; RETURN; END
    IF @NewHash IS NOT NULL AND (dbo.QuarilioHashParameters(@NewHash) IS NULL OR @NewHash NOT LIKE N'PBKDF2-SHA256:%:%:%')
        THROW 51715, N'La contraseña nueva no es válida.', 1;
    IF @NewHash IS NULL
    BEGIN
        SELECT @ok = CAST(CASE WHEN EXISTS (
            SELECT 1 FROM dbo.PasswordRecoveryCodes c JOIN dbo.InventoryUsers u ON u.Id = c.UserId
            WHERE c.CodeHash = @CodeHash AND c.UsedUtc IS NULL AND c.VoidedUtc IS NULL AND u.IsActive = 1) THEN 1 ELSE 0 END AS bit);
        SELECT @ok;
        RETURN;
    END
    BEGIN TRY
        BEGIN TRAN;
        SELECT TOP (1) @code = c.Id, @user = c.UserId
        FROM dbo.PasswordRecoveryCodes c WITH (UPDLOCK, HOLDLOCK) JOIN dbo.InventoryUsers u ON u.Id = c.UserId
        WHERE c.CodeHash = @CodeHash AND c.UsedUtc IS NULL AND c.VoidedUtc IS NULL AND u.IsActive = 1
        ORDER BY c.Id;
        IF @code IS NOT NULL
        BEGIN
            UPDATE dbo.PasswordRecoveryCodes SET UsedUtc = @now WHERE Id = @code AND UsedUtc IS NULL;
            UPDATE dbo.InventoryUsers
            SET PasswordHash = @NewHash, FailedAttempts = 0, LockedUntilUtc = NULL, CredentialRevision = CRYPT_GEN_RANDOM(32)
            WHERE Id = @user;
            UPDATE dbo.ApplicationSessions SET EndedUtc = @now WHERE UserId = @user AND EndedUtc IS NULL;
            SET @ok = 1;
        END
        COMMIT;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK;
        THROW;
    END CATCH
    SELECT @ok;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioReadAccountPortrait
    @Token uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @user int = dbo.QuarilioApplicationSessionUser(@Token);
    IF @user IS NULL THROW 54607, N'La sesión expiró o fue cerrada. Inicia sesión de nuevo.', 1;
    SELECT Portrait FROM dbo.InventoryUsers WHERE Id = @user;
END
GO
CREATE OR ALTER PROCEDURE dbo.QuarilioSaveAccountPortrait
    @Token uniqueidentifier,
    @Portrait varbinary(max) = NULL
AS
BEGIN
    SET NOCOUNT ON; SET XACT_ABORT ON;
    DECLARE @user int = dbo.QuarilioApplicationSessionUser(@Token);
    IF @user IS NULL THROW 54607, N'La sesión expiró o fue cerrada. Inicia sesión de nuevo.', 1;
    IF DATALENGTH(@Portrait) > 1048576 THROW 51710, N'La foto es demasiado grande.', 1;
    UPDATE dbo.InventoryUsers SET Portrait = CASE WHEN DATALENGTH(@Portrait) = 0 THEN NULL ELSE @Portrait END WHERE Id = @user;
END
GO
