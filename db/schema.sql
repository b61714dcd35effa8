-- The rollup database as the site reads it: the tables and views that its queries name, with the
-- columns that they and the pages' grids use. Plain SQL that SQL Server takes as well as the
-- stand-in in stubs/SqlServer. Times are stored as UTC.
create table Server (
    ServerID uniqueidentifier not null primary key,
    ServerName nvarchar(256) not null,
    ServerUrl nvarchar(256) not null,
    IsRootServer bit not null,
    ServerLastSynchronizationResult nvarchar(64) not null
);

create table Computer (
    ComputerID uniqueidentifier not null primary key,
    ServerID uniqueidentifier not null references Server (ServerID),
    FullDomainName nvarchar(256) not null,
    DetectionResult int not null,
    LastSyncTime datetime not null,
    LastReportedStatusTime datetime not null
);

create table ComputerSummary (
    ComputerID uniqueidentifier not null primary key references Computer (ComputerID),
    FailedCount int not null,
    NotInstalledCount int not null,
    DownloadedCount int not null,
    InstalledPendingRebootCount int not null
);

create table UpdateTitle (
    UpdateID uniqueidentifier not null primary key,
    Title nvarchar(512) not null
);

-- One row per update and server.
create table UpdateSummary (
    UpdateID uniqueidentifier not null references UpdateTitle (UpdateID),
    ServerID uniqueidentifier not null references Server (ServerID),
    FailedCount int not null,
    UnknownCount int not null,
    NotInstalledCount int not null,
    DownloadedCount int not null,
    InstalledPendingRebootCount int not null,
    primary key (UpdateID, ServerID)
);

-- One row per update: its counts summed over the servers.
create view vwUpdateSummary as
    select t.UpdateID, t.Title,
        cast(sum(u.FailedCount) as int) as Failed,
        cast(sum(u.UnknownCount) as int) as Unknown,
        cast(sum(u.NotInstalledCount) as int) as NotInstalled,
        cast(sum(u.InstalledPendingRebootCount) as int) as InstalledPendingReboot,
        cast(sum(u.DownloadedCount) as int) as Downloaded
    from UpdateTitle t
        inner join UpdateSummary u on u.UpdateID = t.UpdateID
    group by t.UpdateID, t.Title;

-- One row per update and server.
create view vwUpdateSummaryPerServer as
    select u.UpdateID, s.ServerName,
        u.FailedCount as Failed,
        u.UnknownCount as Unknown,
        u.NotInstalledCount as NotInstalled,
        u.InstalledPendingRebootCount as InstalledPendingReboot,
        u.DownloadedCount as Downloaded
    from UpdateSummary u
        inner join Server s on s.ServerID = u.ServerID;
