-- The change-management component's database (SQLite). Dates are text, yyyy-MM-dd HH:mm:ss.

create table TIUSER (
    USERID integer primary key,
    FullName text not null,
    Email text,
    GroupId integer
);

create table WORKSTAT (
    WS_NUM integer primary key,
    Name text not null
);

create table WorkOrderStatus (
    WorkOrderStatusId integer primary key,
    Name text not null
);

-- Work orders; an assignment's ParentWOID is its incident. USERID is the assigned technician and
-- GroupId the assignment group.
create table TASKS (
    WOID integer primary key,
    ParentWOID integer,
    Summary text,
    WS_NUM integer,
    USERID integer,
    GroupId integer,
    WorkOrderStatusId integer,
    RequestorId integer,
    Department text,
    Location text,
    Type text,
    SubType text,
    Category text,
    Priority text
);

create table TaskNote (
    TaskNoteId integer primary key,
    WOID integer not null,
    Note text
);

create table AssignmentTemplate (
    Id integer primary key,
    IncidentTemplateId integer not null,
    RequestorId integer,
    Department text,
    Location text,
    Type text,
    SubType text,
    Category text,
    Priority text
);

create table ChangeManagementPolicy (
    Id integer primary key,
    Name text not null,
    Enabled integer not null default 1,
    Instructions text,
    TimeToApprovalDays integer not null default 0,
    TimeToApprovalHours integer not null default 0,
    ObeyOperatingHours integer not null default 0,
    RequiredNumberOfApprovals integer not null default 1,
    UserId integer,
    Department text,
    Location text,
    Type text,
    SubType text,
    Category text,
    Priority text
);

create table ChangeReviewer (
    PolicyId integer not null,
    UserId integer not null,
    ReviewerOrder integer not null,
    primary key (PolicyId, UserId)
);

create table RequestForChange (
    Id integer primary key,
    WOID integer not null unique,
    PolicyId integer not null,
    Status text not null,
    CreatedDate text not null,
    DueDate text,
    LastMonitoredDate text,
    ClosedDate text,
    RequiredNumberOfApprovals integer not null
);

create table Decision (
    Id integer primary key,
    RequestForChangeId integer not null,
    ReviewerId integer not null,
    ReviewerOrder integer not null,
    Status text not null,
    DecidedBy integer,
    DecisionDate text
);

create table DecisionNote (
    Id integer primary key,
    DecisionId integer not null,
    CreatedBy text,
    CreatedDate text not null,
    NoteText text
);

-- DayOfWeek 0 is Sunday; times are HH:mm.
create table OperatingHours (
    DayOfWeek integer primary key,
    OpenTime text not null,
    CloseTime text not null
);

create table NotificationTemplate (
    Name text primary key,
    Subject text not null,
    Body text not null
);

create table SearchIndex (
    SearchName text not null,
    TableName text not null,
    KeyColumn text not null,
    ColumnName text not null
);

create view vTASKS_ChangeRequest as
    select t.WOID, t.Summary, t.WS_NUM, t.USERID, t.WorkOrderStatusId, r.Id as RequestForChangeId, r.Status as RequestForChangeStatus
    from TASKS t join RequestForChange r on r.WOID = t.WOID;

create view requestForChangePreview as
    select r.Id, r.WOID, r.Status, r.CreatedDate, r.DueDate, r.LastMonitoredDate, r.ClosedDate, r.RequiredNumberOfApprovals,
           t.Summary, p.Name as PolicyName
    from RequestForChange r
    left join TASKS t on t.WOID = r.WOID
    left join ChangeManagementPolicy p on p.Id = r.PolicyId;

-- Placeholders: see ChangeManagementNotifier.
insert into NotificationTemplate (Name, Subject, Body) values
    ('ReviewersManualNotification', 'Request for change {0} awaits your decision',
     'Work order {1} needs approval under the policy {2}. Request for change {0} is {3}; it is due {4}.'),
    ('ReviewerManualNotification', 'Request for change {0} awaits your decision, {5}',
     '{5}, work order {1} needs your approval under the policy {2}. Request for change {0} is {3}; it is due {4}.'),
    ('RequestForChangeMonitorNotification', 'Request for change {0} is overdue',
     'Request for change {0} on work order {1}, under the policy {2}, is {3}; it was due {4}.');

insert into SearchIndex (SearchName, TableName, KeyColumn, ColumnName) values
    ('ChangeManagement', 'TaskNote', 'TaskNoteId', 'Note'),
    ('ChangeManagement', 'WORKSTAT', 'WS_NUM', 'Name'),
    ('ChangeManagement', 'TIUSER', 'USERID', 'FullName'),
    ('ChangeManagement', 'WorkOrderStatus', 'WorkOrderStatusId', 'Name'),
    ('ChangeManagement', 'TASKS', 'WOID', 'Summary');
