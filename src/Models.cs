/*
 * Plain data classes with only settable properties and no logic. They carry settings, service
 * rows, ambassador rows, push-notification data and report rows between the database, JSON
 * payloads and the CSV reports.
 */
using System;

namespace Models
{
    /// <summary>
    /// StatsGenerator reads these settings. srv_MsTimeDelay is the timer interval, read once at
    /// start. LastDatetreated is compared with today's dd-MM-yyyy after FormatDates.
    /// AmbassadorReport and NotificationReport each switch one report on.
    /// </summary>
    public class StatsGenerator_Config
    {
        public int srv_minutesToNotifyMaintenance { get; set; }
        public int srv_MsTimeDelay { get; set; }
        public bool srv_autoSwitch { get; set; }
        public string LastDatetreated { get; set; }
        public string Datecreated { get; set; }
        public bool AmbassadorReport { get; set; }
        public bool NotificationReport { get; set; }
    }

    /// <summary>
    /// The property names follow the StatsGenerator_SrvDetails columns. In the tests srv_status is
    /// ON or OFF, srv_dateProcessed is the heartbeat, and a row at priority 1 takes over from a
    /// stalled peer at priority 2.
    /// </summary>
    public class WindowsServiceDescription
    {
        public int id { get; set; }
        public DateTime srv_dateCreated { get; set; }
        public DateTime srv_dateProcessed { get; set; }
        public string srv_name { get; set; }
        public string srv_status { get; set; }
        public int srv_TreatedBy { get; set; }
        public int priority { get; set; }
    }

    /// <summary>
    /// Follows the Modules_Notifications columns, where maintenance notices are posted; the tests
    /// see takeover notices with priority 1.
    /// </summary>
    public class Modules_Notifications
    {
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }
        public string date { get; set; }
    }

    /// <summary>
    /// The Professional_ minimums are printed in the professional section of the ambassador report,
    /// with the amount given two decimals, so 50 becomes 50.00.
    /// </summary>
    public class Users_Ambassadors
    {
        public decimal AmbassadorUserID { get; set; }
        public string AmbassadorName { get; set; }
        public string AmbassadorMobileNO { get; set; }
        public string Status { get; set; }
        public string DateAdded { get; set; }
        public string DateTreated { get; set; }
        public int cycle { get; set; }
        public decimal Professional_MinimumAmount { get; set; }
        public int Professional_MinimumUsers { get; set; }
    }

    /// <summary>
    /// A client joined to an ambassador, with both names and mobile numbers. A client with no
    /// user_master row still appears in the ambassador report, with a blank name and an empty
    /// number.
    /// </summary>
    public class Users_Ambassadors_Clients
    {
        public decimal ClientUserID { get; set; }
        public decimal AmbassadorUserID { get; set; }
        public string AmbassadorName { get; set; }
        public string ChildName { get; set; }
        public string AmbassadorMobileNO { get; set; }
        public string ChildMobileNO { get; set; }
        public string Status { get; set; }
        public string DateAdded { get; set; }
        public string DateTreated { get; set; }
        public int cycle { get; set; }
    }

    public class AmbassadorActionsByDay
    {
        public string AdditionalInfo { get; set; }
        public decimal UserID { get; set; }
        public string Description { get; set; }
        public int Weekof { get; set; }
    }

    /// <summary>
    /// Program settings for the ambassador report: amounts and action counts for regular
    /// ambassadors per demo, first and second cycle, durations, and the per-user amount and payment
    /// day for professionals.
    /// </summary>
    public class AmbassadorProgram_Config
    {
        public int srv_minutesToNotifyMaintenance { get; set; }
        public int srv_MsTimeDelay { get; set; }
        public bool srv_autoSwitch { get; set; }
        public decimal Regular_Amountdemocycle { get; set; }
        public decimal Regular_Amountfisrtcycle { get; set; }
        public decimal Regular_Amountsecondcycle { get; set; }
        public int Regular_Actionsdemocycle { get; set; }
        public int Regular_Actionsfisrtcycle { get; set; }
        public int Regular_Actionssecondcycle { get; set; }
        public int Regular_DemoDuration { get; set; }
        public int Regular_CycleDuration { get; set; }
        public string Datecreated { get; set; }
        public decimal Professional_AmountPerUser { get; set; }
        public int Professional_PaymentDay { get; set; }
        public bool Regular_FirstdemoNotification { get; set; }
        public bool Regular_SeconddemoNotification { get; set; }
        public bool Regular_FirstdemoInbox { get; set; }
        public bool Regular_SeconddemoInbox { get; set; }
        public int Regular_DayofFirstNotification { get; set; }
        public int Regular_DayofSecondNotification { get; set; }
    }

    /// <summary>
    /// SMTP settings for the report mails; the tests point SMTP_Port at their local receiver on
    /// port 2526.
    /// </summary>
    public class Mail_Parameters
    {
        public decimal ID { get; set; }
        public string SMTP_IP { get; set; }
        public decimal SMTP_Port { get; set; }
        public string Mail_From { get; set; }
    }

    public class SysConfig
    {
        public int Triggerinterval { get; set; }
    }

    /// <summary>
    /// One push campaign from Push_Marketing_Notification. In the report tests DateCreated is
    /// yyMMddHHmmss and Count is the All column. Count is also the base of the two percentages, as
    /// 30 of 300 giving 10 shows.
    /// </summary>
    public class PushMarketingNotification
    {
        public decimal ID { get; set; }
        public string Subject { get; set; }
        public string ThreadID { get; set; }
        public string DateCreated { get; set; }
        public long Count { get; set; }
        public long Type { get; set; }
    }

    /// <summary>
    /// Data holds a JSON array of MarketingData objects for the campaign with the same ThreadID.
    /// </summary>
    public class PushedNotifications
    {
        public decimal ID { get; set; }
        public string Data { get; set; }
        public string ThreadID { get; set; }
        public string DateCreated { get; set; }
    }

    /// <summary>
    /// One device entry in that array. PayLoad is itself JSON text: a PayLoadData for Android, or
    /// an IphonePayLoadData for iPhone and iPad in the tests. isSent is nullable.
    /// </summary>
    public class MarketingData
    {
        public string DeviceType { get; set; }
        public string PayLoad { get; set; }
        public bool? isSent { get; set; }
    }

    public class NotficationResult
    {
        public long Total { get; set; }
        public long Sent { get; set; }
        public long NotSent { get; set; }
        public long Unknown { get; set; }
        public long SuccessAndroid { get; set; }
        public long FailedAndroid { get; set; }
        public long SuccessIphones { get; set; }
        public long FailedIphones { get; set; }
    }

    /// <summary>
    /// One row of the notification report. In the tests, Text shows the payload alert and Total the
    /// campaign Count, and Accuracy and Dratio are percentages of Total.
    /// </summary>
    public class ExcelNotificationResult
    {
        public string Date { get; set; }
        public string text { get; set; }
        public string Flag { get; set; }
        public string Subject { get; set; }
        public long Total { get; set; }
        public double Accuracy { get; set; }
        public double Dratio { get; set; }
        public long SuccessIphones { get; set; }
        public long FailedIphones { get; set; }
        public long SuccessAndroid { get; set; }
        public long FailedAndroid { get; set; }
        public long TotalSuccess { get; set; }
        public long TotalFailed { get; set; }
        public decimal TriggerCount { get; set; }
    }

    public class PayLoadData
    {
        public string alert { get; set; }
        public string ID { get; set; }
    }

    /// <summary>
    /// Payload shape for iOS devices, where the alert sits inside an aps object instead of at the
    /// top level as in PayLoadData.
    /// </summary>
    public class IphonePayLoadData
    {
        public Aps Aps { get; set; }
        public string ID { get; set; }
    }

    public class Aps
    {
        public string alert { get; set; }
    }
}
