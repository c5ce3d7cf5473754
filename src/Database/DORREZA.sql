-- DORREZA: the SQL Server database behind the admin screens, rescue alerts, live tracking, OTA and production.
-- Tables the code reads or writes, the two stored procedures it calls, and the rows it starts from.
-- Every step checks first, so the script can be run again on an existing database.

IF OBJECT_ID(N'dbo.Tenants', N'U') IS NULL
CREATE TABLE dbo.Tenants
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Tenants PRIMARY KEY,
    Code NVARCHAR(50) NOT NULL CONSTRAINT UQ_Tenants_Code UNIQUE,
    Nom NVARCHAR(100) NOT NULL,
    Actif BIT NOT NULL CONSTRAINT DF_Tenants_Actif DEFAULT 1
);

IF OBJECT_ID(N'dbo.AlertProfiles', N'U') IS NULL
CREATE TABLE dbo.AlertProfiles
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertProfiles PRIMARY KEY,
    TenantId INT NOT NULL,
    Code NVARCHAR(50) NOT NULL,
    Nom NVARCHAR(100) NOT NULL,
    Description NVARCHAR(500) NULL,
    Actif BIT NOT NULL CONSTRAINT DF_AlertProfiles_Actif DEFAULT 1,
    DateCreationUtc DATETIME2 NOT NULL CONSTRAINT DF_AlertProfiles_DateCreationUtc DEFAULT SYSUTCDATETIME(),
    CONSTRAINT UQ_AlertProfiles_Tenant_Code UNIQUE (TenantId, Code)
);

IF OBJECT_ID(N'dbo.ProjectsAlertConfig', N'U') IS NULL
CREATE TABLE dbo.ProjectsAlertConfig
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ProjectsAlertConfig PRIMARY KEY,
    TenantId INT NOT NULL,
    ProjectId NVARCHAR(50) NOT NULL,
    ProjectName NVARCHAR(100) NOT NULL,
    AlertProfileId INT NULL,
    Actif BIT NOT NULL CONSTRAINT DF_ProjectsAlertConfig_Actif DEFAULT 1,
    DateCreationUtc DATETIME2 NOT NULL CONSTRAINT DF_ProjectsAlertConfig_DateCreationUtc DEFAULT SYSUTCDATETIME(),
    DateModificationUtc DATETIME2 NOT NULL CONSTRAINT DF_ProjectsAlertConfig_DateModificationUtc DEFAULT SYSUTCDATETIME(),
    CONSTRAINT UQ_ProjectsAlertConfig_Tenant_Project UNIQUE (TenantId, ProjectId)
);

IF OBJECT_ID(N'dbo.AlertDestinataires', N'U') IS NULL
CREATE TABLE dbo.AlertDestinataires
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertDestinataires PRIMARY KEY,
    TenantId INT NOT NULL,
    AlertProfileId INT NOT NULL,
    TypeNotification NVARCHAR(20) NOT NULL,
    Destination NVARCHAR(200) NOT NULL,
    OrdreEscalade INT NOT NULL CONSTRAINT DF_AlertDestinataires_OrdreEscalade DEFAULT 1,
    DelaiApresSec INT NOT NULL CONSTRAINT DF_AlertDestinataires_DelaiApresSec DEFAULT 0,
    Libelle NVARCHAR(100) NULL,
    Actif BIT NOT NULL CONSTRAINT DF_AlertDestinataires_Actif DEFAULT 1
);

IF OBJECT_ID(N'dbo.EndRouteNotificationRecipients', N'U') IS NULL
CREATE TABLE dbo.EndRouteNotificationRecipients
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EndRouteNotificationRecipients PRIMARY KEY,
    ProjectId NVARCHAR(100) NOT NULL,
    TypeNotification NVARCHAR(20) NOT NULL,
    Destination NVARCHAR(30) NOT NULL,
    Libelle NVARCHAR(100) NOT NULL,
    Ordre INT NOT NULL,
    Actif BIT NOT NULL CONSTRAINT DF_EndRouteNotificationRecipients_Actif DEFAULT 1,
    DateCreationUtc DATETIME2 NOT NULL CONSTRAINT DF_EndRouteNotificationRecipients_DateCreationUtc DEFAULT SYSUTCDATETIME()
);

IF OBJECT_ID(N'dbo.ProjectRuntimeConfig', N'U') IS NULL
CREATE TABLE dbo.ProjectRuntimeConfig
(
    ProjectId NVARCHAR(100) NOT NULL CONSTRAINT PK_ProjectRuntimeConfig PRIMARY KEY,
    ProjectJson NVARCHAR(MAX) NOT NULL,
    TrackJson NVARCHAR(MAX) NULL,
    DateCreationUtc DATETIME2 NOT NULL CONSTRAINT DF_ProjectRuntimeConfig_DateCreationUtc DEFAULT SYSUTCDATETIME(),
    DateModificationUtc DATETIME2 NOT NULL CONSTRAINT DF_ProjectRuntimeConfig_DateModificationUtc DEFAULT SYSUTCDATETIME()
);

-- Modules: one row per audioguide, keyed by IMEI. Check-ins fill the Dernier*/Firmware* columns, the production
-- bench fills the *Firmware/EtatProduction/Commentaire columns, the admin form the production details.
IF OBJECT_ID(N'dbo.Modules', N'U') IS NULL
CREATE TABLE dbo.Modules
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Modules PRIMARY KEY,
    IMEI NVARCHAR(50) NOT NULL CONSTRAINT UQ_Modules_IMEI UNIQUE,
    Nom NVARCHAR(100) NULL,
    Description NVARCHAR(500) NULL,
    NumeroSerie NVARCHAR(50) NULL,
    ModeleModule NVARCHAR(50) NULL,
    TypeFirmware NVARCHAR(20) NULL,
    VersionFirmware NVARCHAR(50) NULL,
    FirmwareVersion NVARCHAR(50) NULL,
    FirmwareVariant NVARCHAR(20) NULL,
    BatterieMv INT NULL,
    EtatProduction NVARCHAR(30) NULL,
    ProjectId NVARCHAR(100) NULL,
    Commentaire NVARCHAR(MAX) NULL,
    DernierProjetId NVARCHAR(100) NULL,
    DernierProjetNom NVARCHAR(200) NULL,
    DernierContactUtc DATETIME2 NULL,
    Batterie INT NULL,
    Signal INT NULL,
    Latitude FLOAT NULL,
    Longitude FLOAT NULL,
    PrecisionGps FLOAT NULL,
    Actif BIT NOT NULL CONSTRAINT DF_Modules_Actif DEFAULT 1,
    DateFabricationUtc DATETIME2 NULL,
    DateMiseEnServiceUtc DATETIME2 NULL,
    ClientNom NVARCHAR(150) NULL,
    ClientReference NVARCHAR(100) NULL,
    CommentaireProduction NVARCHAR(MAX) NULL,
    DateDetection DATETIME2 NULL,
    DateDerniereConnexionUtc DATETIME2 NULL,
    DateCreationUtc DATETIME2 NOT NULL CONSTRAINT DF_Modules_DateCreationUtc DEFAULT SYSUTCDATETIME(),
    DateModificationUtc DATETIME2 NULL
);

IF OBJECT_ID(N'dbo.Modules_History', N'U') IS NULL
CREATE TABLE dbo.Modules_History
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Modules_History PRIMARY KEY,
    ModuleId INT NOT NULL,
    Action NVARCHAR(50) NOT NULL,
    Resultat NVARCHAR(20) NULL,
    VersionFirmware NVARCHAR(50) NULL,
    Detail NVARCHAR(MAX) NULL,
    DateAction DATETIME2 NOT NULL CONSTRAINT DF_Modules_History_DateAction DEFAULT SYSDATETIME()
);

IF OBJECT_ID(N'dbo.ModuleProductionHistory', N'U') IS NULL
CREATE TABLE dbo.ModuleProductionHistory
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ModuleProductionHistory PRIMARY KEY,
    ModuleImei NVARCHAR(30) NOT NULL,
    AncienEtat NVARCHAR(30) NULL,
    NouvelEtat NVARCHAR(30) NOT NULL,
    Commentaire NVARCHAR(MAX) NULL,
    UserName NVARCHAR(100) NULL,
    DateUtc DATETIME2 NOT NULL CONSTRAINT DF_ModuleProductionHistory_DateUtc DEFAULT SYSUTCDATETIME()
);

-- Written by the module gateway (MQTT), read by the live tracking screen.
IF OBJECT_ID(N'dbo.DeviceLastStatus', N'U') IS NULL
CREATE TABLE dbo.DeviceLastStatus
(
    DeviceId NVARCHAR(50) NOT NULL CONSTRAINT PK_DeviceLastStatus PRIMARY KEY,
    ProjectId NVARCHAR(100) NULL,
    ProjectName NVARCHAR(200) NULL,
    Latitude FLOAT NULL,
    Longitude FLOAT NULL,
    PrecisionM FLOAT NULL,
    SignalCsq INT NULL,
    BatteryPercent INT NULL,
    PreciseValid BIT NULL,
    TrackValid BIT NULL,
    DateReceptionUtc DATETIME2 NOT NULL CONSTRAINT DF_DeviceLastStatus_DateReceptionUtc DEFAULT SYSUTCDATETIME()
);

IF OBJECT_ID(N'dbo.DeviceStatusHistory', N'U') IS NULL
CREATE TABLE dbo.DeviceStatusHistory
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DeviceStatusHistory PRIMARY KEY,
    DeviceId NVARCHAR(50) NOT NULL,
    ProjectId NVARCHAR(100) NULL,
    ProjectName NVARCHAR(200) NULL,
    MessageId NVARCHAR(100) NULL,
    GpsSource INT NULL,
    Latitude FLOAT NULL,
    Longitude FLOAT NULL,
    PrecisionM FLOAT NULL,
    Satellites INT NULL,
    SignalCsq INT NULL,
    BatteryPercent INT NULL,
    PreciseValid BIT NULL,
    TrackValid BIT NULL,
    DateReceptionUtc DATETIME2 NOT NULL CONSTRAINT DF_DeviceStatusHistory_DateReceptionUtc DEFAULT SYSUTCDATETIME(),
    RawJson NVARCHAR(MAX) NULL
);

IF OBJECT_ID(N'dbo.DeviceEvents', N'U') IS NULL
CREATE TABLE dbo.DeviceEvents
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DeviceEvents PRIMARY KEY,
    MessageId NVARCHAR(100) NULL,
    DeviceId NVARCHAR(50) NOT NULL,
    ProjectId NVARCHAR(100) NULL,
    ProjectName NVARCHAR(200) NULL,
    EventCode NVARCHAR(50) NULL,
    EventLabel NVARCHAR(200) NULL,
    Severity NVARCHAR(20) NULL,
    Latitude FLOAT NULL,
    Longitude FLOAT NULL,
    BatteryPercent INT NULL,
    SignalCsq INT NULL,
    DateReceptionUtc DATETIME2 NOT NULL CONSTRAINT DF_DeviceEvents_DateReceptionUtc DEFAULT SYSUTCDATETIME(),
    RawJson NVARCHAR(MAX) NULL
);

IF OBJECT_ID(N'dbo.FirmwareVersions', N'U') IS NULL
CREATE TABLE dbo.FirmwareVersions
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_FirmwareVersions PRIMARY KEY,
    FirmwareCode NVARCHAR(50) NOT NULL,
    Version NVARCHAR(50) NOT NULL,
    ModuleType NVARCHAR(50) NULL,
    FirmwareVariant NVARCHAR(20) NULL,
    BinUrl NVARCHAR(500) NOT NULL,
    Sha256 NVARCHAR(100) NULL,
    IsActive BIT NOT NULL CONSTRAINT DF_FirmwareVersions_IsActive DEFAULT 1,
    IsMandatory BIT NOT NULL CONSTRAINT DF_FirmwareVersions_IsMandatory DEFAULT 0,
    ReleaseNotes NVARCHAR(MAX) NULL,
    CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_FirmwareVersions_CreatedAtUtc DEFAULT SYSUTCDATETIME()
);

IF OBJECT_ID(N'dbo.ModuleFirmwareAssignments', N'U') IS NULL
CREATE TABLE dbo.ModuleFirmwareAssignments
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ModuleFirmwareAssignments PRIMARY KEY,
    Imei NVARCHAR(30) NOT NULL,
    FirmwareVersionId INT NOT NULL,
    Status NVARCHAR(30) NOT NULL CONSTRAINT DF_ModuleFirmwareAssignments_Status DEFAULT N'PENDING',
    Progress INT NULL,
    RequestedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_ModuleFirmwareAssignments_RequestedAtUtc DEFAULT SYSUTCDATETIME(),
    StartedAtUtc DATETIME2 NULL,
    CompletedAtUtc DATETIME2 NULL,
    ErrorMessage NVARCHAR(MAX) NULL
);

IF OBJECT_ID(N'dbo.SystemEvents', N'U') IS NULL
CREATE TABLE dbo.SystemEvents
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SystemEvents PRIMARY KEY,
    EventUtc DATETIME2 NOT NULL,
    EventType NVARCHAR(50) NOT NULL,
    Severity NVARCHAR(20) NOT NULL,
    ModuleImei NVARCHAR(30) NULL,
    ProjectId NVARCHAR(100) NULL,
    UserName NVARCHAR(100) NULL,
    Title NVARCHAR(200) NOT NULL,
    Details NVARCHAR(MAX) NULL
);

IF OBJECT_ID(N'dbo.ModuleSavTickets', N'U') IS NULL
CREATE TABLE dbo.ModuleSavTickets
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ModuleSavTickets PRIMARY KEY,
    ModuleImei NVARCHAR(30) NOT NULL,
    NumeroSerie NVARCHAR(50) NULL,
    DateCreationUtc DATETIME2 NOT NULL,
    DateClotureUtc DATETIME2 NULL,
    Statut NVARCHAR(30) NOT NULL,
    Motif NVARCHAR(200) NULL,
    Description NVARCHAR(MAX) NULL,
    Diagnostic NVARCHAR(MAX) NULL,
    ActionRealisee NVARCHAR(MAX) NULL,
    Technicien NVARCHAR(100) NULL
);

-- Rows the program starts from: projects fall back to the DEFAULT tenant and the DEFAULT alert profile.
IF NOT EXISTS (SELECT 1 FROM dbo.Tenants WHERE Code = N'DEFAULT')
    INSERT INTO dbo.Tenants (Code, Nom, Actif) VALUES (N'DEFAULT', N'Tenant par défaut', 1);

IF NOT EXISTS (SELECT 1 FROM dbo.AlertProfiles ap INNER JOIN dbo.Tenants t ON t.Id = ap.TenantId WHERE t.Code = N'DEFAULT' AND ap.Code = N'DEFAULT')
    INSERT INTO dbo.AlertProfiles (TenantId, Code, Nom, Description, Actif)
    SELECT Id, N'DEFAULT', N'Profil par défaut', N'Profil secours utilisé quand le projet n''en désigne pas.', 1
    FROM dbo.Tenants
    WHERE Code = N'DEFAULT';
GO

-- Called on every project save (ProjectRuntimeConfigSqlService): one row per project with its payload and track.
CREATE OR ALTER PROCEDURE dbo.UpsertProjectRuntimeConfig
    @ProjectId NVARCHAR(100),
    @ProjectJson NVARCHAR(MAX),
    @TrackJson NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;

    MERGE dbo.ProjectRuntimeConfig AS target
    USING (SELECT @ProjectId AS ProjectId) AS source
    ON target.ProjectId = source.ProjectId
    WHEN MATCHED THEN
        UPDATE SET
            ProjectJson = @ProjectJson,
            TrackJson = @TrackJson,
            DateModificationUtc = SYSUTCDATETIME()
    WHEN NOT MATCHED THEN
        INSERT (ProjectId, ProjectJson, TrackJson, DateCreationUtc, DateModificationUtc)
        VALUES (@ProjectId, @ProjectJson, @TrackJson, SYSUTCDATETIME(), SYSUTCDATETIME());
END
GO

-- Called when the production bench detects a module on USB (ModuleProductionRepository): creates the module
-- or refreshes it. A NULL argument keeps the stored value.
CREATE OR ALTER PROCEDURE dbo.UpsertModuleByImei
    @Imei NVARCHAR(50),
    @NumeroSerie NVARCHAR(50) = NULL,
    @TypeFirmware NVARCHAR(20) = NULL,
    @VersionFirmware NVARCHAR(50) = NULL,
    @EtatProduction NVARCHAR(30) = NULL,
    @ModeleModule NVARCHAR(50) = NULL,
    @BatterieMv INT = NULL,
    @Commentaire NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    MERGE dbo.Modules AS target
    USING (SELECT @Imei AS IMEI) AS source
    ON target.IMEI = source.IMEI
    WHEN MATCHED THEN
        UPDATE SET
            NumeroSerie = COALESCE(@NumeroSerie, target.NumeroSerie),
            TypeFirmware = COALESCE(@TypeFirmware, target.TypeFirmware),
            VersionFirmware = COALESCE(@VersionFirmware, target.VersionFirmware),
            EtatProduction = COALESCE(@EtatProduction, target.EtatProduction),
            ModeleModule = COALESCE(@ModeleModule, target.ModeleModule),
            BatterieMv = COALESCE(@BatterieMv, target.BatterieMv),
            Commentaire = COALESCE(@Commentaire, target.Commentaire),
            DateDerniereConnexionUtc = SYSUTCDATETIME(),
            DateModificationUtc = SYSUTCDATETIME()
    WHEN NOT MATCHED THEN
        INSERT (IMEI, NumeroSerie, TypeFirmware, VersionFirmware, EtatProduction, ModeleModule, BatterieMv, Commentaire, DateDetection, DateDerniereConnexionUtc)
        VALUES (@Imei, @NumeroSerie, @TypeFirmware, @VersionFirmware, @EtatProduction, @ModeleModule, @BatterieMv, @Commentaire, SYSUTCDATETIME(), SYSUTCDATETIME());
END
GO
