-- The StatsGenerator database: the tables that the service reads and writes, the two stored
-- procedures it calls and the settings rows that a start needs. Dates are digit strings:
-- yyyyMMddHHmmssfff unless a column says otherwise.

CREATE TABLE StatsGenerator_Logs (
    id int IDENTITY(1,1) NOT NULL,
    ApplicationName nvarchar(100) NULL,
    FunctionName nvarchar(200) NULL,
    Description nvarchar(max) NULL,
    Date nvarchar(12) NULL -- yyMMddHHmmss
)
GO

CREATE TABLE StatsGenerator_SrvDetails (
    id int IDENTITY(1,1) NOT NULL,
    srv_name nvarchar(100) NOT NULL,
    srv_status nvarchar(10) NOT NULL, -- ON or OFF
    srv_dateCreated nvarchar(17) NOT NULL,
    srv_dateProcessed nvarchar(17) NOT NULL,
    srv_TreatedBy int NULL,
    priority int NOT NULL -- 1 takes over first
)
GO

CREATE TABLE StatsGenerator_Config (
    id int IDENTITY(1,1) NOT NULL,
    srv_minutesToNotifyMaintenance int NOT NULL,
    srv_MsTimeDelay int NOT NULL,
    srv_autoSwitch bit NOT NULL,
    Datetreated nvarchar(15) NULL, -- yyMMddHHmmssfff, the day the reports were last made
    Datecreated nvarchar(15) NULL,
    AmbassadorReport bit NOT NULL,
    NotificationReport bit NOT NULL
)
GO

CREATE TABLE Modules_Notifications (
    id int IDENTITY(1,1) NOT NULL,
    module_name nvarchar(100) NULL,
    subject nvarchar(200) NULL,
    body nvarchar(max) NULL,
    priority int NULL,
    date nvarchar(17) NULL,
    isNotificationPopUp bit NULL,
    isRead bit NULL
)
GO

CREATE TABLE user_master (
    UserID decimal(18,0) NOT NULL,
    Fname nvarchar(100) NULL,
    Lname nvarchar(100) NULL,
    MobileNo nvarchar(200) NULL -- AES-encrypted with the key text <mobile-no-key>
)
GO

CREATE TABLE Users_Ambassadors (
    id int IDENTITY(1,1) NOT NULL,
    AmbassadorUserID decimal(18,0) NOT NULL,
    Type int NOT NULL, -- 0 regular, 1 professional
    Status nvarchar(20) NOT NULL,
    DateAdded nvarchar(17) NULL,
    DateTreated nvarchar(17) NULL,
    cycle int NOT NULL,
    Professional_MinimumAmount decimal(18,2) NOT NULL,
    Professional_MinimumUsers int NOT NULL
)
GO

CREATE TABLE Users_Ambassadors_Clients (
    id int IDENTITY(1,1) NOT NULL,
    AmbassadorUserID decimal(18,0) NOT NULL,
    ClientUserID decimal(18,0) NOT NULL,
    Status nvarchar(20) NOT NULL,
    DateAdded nvarchar(17) NULL,
    DateTreated nvarchar(17) NULL, -- the day the client joined
    cycle int NOT NULL -- 0 demo, 1 first, 2 second
)
GO

CREATE TABLE Users_Actions (
    id int IDENTITY(1,1) NOT NULL,
    UserID decimal(18,0) NOT NULL,
    Description nvarchar(200) NULL,
    Amount decimal(18,2) NULL,
    AdditionalInfo nvarchar(200) NULL,
    DateCreated nvarchar(17) NOT NULL
)
GO

CREATE TABLE AmbassadorProgram_Config (
    id int IDENTITY(1,1) NOT NULL,
    srv_minutesToNotifyMaintenance int NOT NULL,
    srv_MsTimeDelay int NOT NULL,
    srv_autoSwitch bit NOT NULL,
    Regular_Amountdemocycle decimal(18,2) NOT NULL,
    Regular_Amountfisrtcycle decimal(18,2) NOT NULL,
    Regular_Amountsecondcycle decimal(18,2) NOT NULL,
    Regular_Actionsdemocycle int NOT NULL,
    Regular_Actionsfisrtcycle int NOT NULL,
    Regular_Actionssecondcycle int NOT NULL,
    Regular_DemoDuration int NOT NULL,
    Regular_CycleDuration int NOT NULL,
    Datecreated nvarchar(17) NULL,
    Professional_AmountPerUser decimal(18,2) NOT NULL,
    Professional_PaymentDay int NOT NULL,
    Regular_FirstdemoNotification bit NOT NULL,
    Regular_SeconddemoNotification bit NOT NULL,
    Regular_FirstdemoInbox bit NOT NULL,
    Regular_SeconddemoInbox bit NOT NULL,
    Regular_DayofFirstNotification int NOT NULL,
    Regular_DayofSecondNotification int NOT NULL
)
GO

CREATE TABLE Mail_Parameters (
    ID int IDENTITY(1,1) NOT NULL,
    SMTP_IP nvarchar(100) NOT NULL,
    SMTP_Port int NOT NULL,
    Mail_From nvarchar(200) NOT NULL
)
GO

CREATE TABLE SysConfig (
    ID int IDENTITY(1,1) NOT NULL,
    Triggerinterval int NOT NULL -- hours after a send in which a trigger counts
)
GO

CREATE TABLE Push_Marketing_Notification (
    ID int IDENTITY(1,1) NOT NULL,
    Subject nvarchar(200) NULL,
    ThreadID nvarchar(100) NOT NULL,
    DateCreated nvarchar(12) NOT NULL, -- yyMMddHHmmss
    Count bigint NOT NULL,
    Type int NOT NULL
)
GO

CREATE TABLE Pushed_Notifications (
    ID int IDENTITY(1,1) NOT NULL,
    ThreadID nvarchar(100) NOT NULL,
    Data nvarchar(max) NULL, -- JSON array of {DeviceType, PayLoad, isSent}
    DateCreated nvarchar(14) NULL
)
GO

CREATE TABLE User_Notification_Trigger (
    ID int IDENTITY(1,1) NOT NULL,
    UserID decimal(18,0) NULL,
    Flag int NOT NULL,
    DateCreated nvarchar(14) NOT NULL -- yyyyMMddHHmmss
)
GO

-- The actions of client @UserID; Weekof is the day of the action, the day the client joined being 1.
CREATE PROCEDURE GetChildAmbassadorActionList @UserID decimal(18,0), @Numberofdays bigint, @Details int
AS
SELECT Actions.AdditionalInfo, Actions.UserID, Actions.Description,
       DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(Clients.DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),
                format((convert(datetime,stuff(stuff(stuff(stuff(Actions.DateCreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy')) + 1 As Weekof
from Users_Actions Actions
join Users_Ambassadors_Clients Clients on Clients.ClientUserID = Actions.UserID
where Actions.UserID = @UserID
GO

-- The actions of at least @Amount by the clients of ambassador @UserID; AdditionalInfo is the client.
CREATE PROCEDURE GetProfessionalsAmbassadorActionList @UserID decimal(18,0), @Amount decimal(18,2), @Details int
AS
SELECT Actions.UserID As AdditionalInfo, Actions.UserID, Actions.Description,
       DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(Clients.DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),
                format((convert(datetime,stuff(stuff(stuff(stuff(Actions.DateCreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy')) + 1 As Weekof
from Users_Actions Actions
join Users_Ambassadors_Clients Clients on Clients.ClientUserID = Actions.UserID
where Clients.AmbassadorUserID = @UserID and Actions.Amount >= @Amount
GO

-- Settings for a start: srv_name is the srvName of src/App.config, the SMTP port the README's.
INSERT INTO StatsGenerator_Config (srv_minutesToNotifyMaintenance, srv_MsTimeDelay, srv_autoSwitch, Datetreated, Datecreated, AmbassadorReport, NotificationReport)
VALUES (10, 10000, 1, '', '', 1, 1)
GO
INSERT INTO StatsGenerator_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority)
VALUES ('StatsGenerator1', 'ON', '', '', NULL, 1)
GO
INSERT INTO Mail_Parameters (SMTP_IP, SMTP_Port, Mail_From) VALUES ('127.0.0.1', 2525, 'statsgenerator@localhost')
GO
INSERT INTO SysConfig (Triggerinterval) VALUES (2)
GO
INSERT INTO AmbassadorProgram_Config (srv_minutesToNotifyMaintenance, srv_MsTimeDelay, srv_autoSwitch,
    Regular_Amountdemocycle, Regular_Amountfisrtcycle, Regular_Amountsecondcycle,
    Regular_Actionsdemocycle, Regular_Actionsfisrtcycle, Regular_Actionssecondcycle,
    Regular_DemoDuration, Regular_CycleDuration, Datecreated, Professional_AmountPerUser, Professional_PaymentDay,
    Regular_FirstdemoNotification, Regular_SeconddemoNotification, Regular_FirstdemoInbox, Regular_SeconddemoInbox,
    Regular_DayofFirstNotification, Regular_DayofSecondNotification)
VALUES (10, 10000, 1, 100, 200, 300, 1, 2, 3, 7, 30, '', 10, 1, 0, 0, 0, 0, 3, 5)
GO
