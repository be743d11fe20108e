using Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Web.Script.Serialization;



namespace lorbeLor
{
    /// <summary>
    /// All fields are set at construction and never changed afterwards. Each database call makes
    /// and closes its own SqlConnection, so extra instances can be created freely, as the catch
    /// blocks do when they need somewhere to log a failure.
    /// </summary>
    class Functions
    {

        /// <summary>
        /// Decrypts the two connection strings in the constructor and the stored mobile numbers in
        /// the two ambassador readers. Each call passes AesDecryptString a key literal written at
        /// that call site.
        /// </summary>
        clsEncryption EncDec = new clsEncryption();
        /// <summary>
        /// Decrypted main database connection string, set by the constructor. Every query uses it
        /// except the two log writers.
        /// </summary>
        string connection = "";
        /// <summary>
        /// Decrypted connection string for the log database. Only InsertLogs and InsertErrorLogs
        /// use it, so log rows go through a different connection string than the data they
        /// describe.
        /// </summary>
        string Logsconnection = "";
        /// <summary>
        /// Used only by deserializeJSON. Serialization goes through Newtonsoft in serializeToJSON
        /// instead.
        /// </summary>
        JavaScriptSerializer JSONserializer = new JavaScriptSerializer();
        private string LogTrace = ConfigurationManager.AppSettings["LogTrace"];
        private string LogError = ConfigurationManager.AppSettings["LogError"];
        /// <summary>
        /// Name of this instance. It is written as ApplicationName in every log row and matched
        /// against srv_name in StatsGenerator_SrvDetails to find and update this instance's own
        /// row.
        /// </summary>
        private string srvName = ConfigurationManager.AppSettings["srvName"];
        /// <summary>
        /// Convert.ToBoolean gives false for a missing setting, which arrives as null, but any text
        /// other than true or false (in any case) throws a FormatException during construction.
        /// When true, the database readers write extra open and close entries to the log.
        /// </summary>
        private bool isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
        /// <summary>
        /// Password half of the SMTP credentials in SendNewMail. The user name is Mail_From, read
        /// from the Mail_Parameters table.
        /// </summary>
        public string EmailCredential = ConfigurationManager.AppSettings["EmailCredential"];
        /// <summary>
        /// Kept as text and parsed on each SendNewMail call. Convert.ToBoolean turns null into
        /// false, and any other non-boolean text makes that send fail and return false.
        /// </summary>
        public string enablessl = ConfigurationManager.AppSettings["enablessl"];
        /// <summary>
        /// Recipient when SendNewMail is called with Ambassador true, as ExportAmbassadortoExcel
        /// does.
        /// </summary>
        public string AmbassadorEmail = ConfigurationManager.AppSettings["AmbassadorEmail"];
        /// <summary>
        /// Recipient when SendNewMail is called with Ambassador false, as ExportResultPushedNot
        /// does.
        /// </summary>
        public string NotificationtEmail = ConfigurationManager.AppSettings["NotificationtEmail"];



        /// <summary>
        /// Reads and decrypts both connection strings on every construction, so each new
        /// Functions() inside a catch block repeats this work. A connection string entry missing
        /// from config makes ConnectionStrings return null, and the property read then throws
        /// NullReferenceException here.
        /// </summary>
        public Functions()
        {
            connection = EncDec.AesDecryptString(ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString,
          "<connection-key>");

            Logsconnection = EncDec.AesDecryptString(ConfigurationManager.ConnectionStrings["LogsConnection"].ConnectionString,
        "<connection-key>");
        }

        /// <summary>
        /// Writes one row to StatsGenerator_Logs with this instance's name, the caller's label, the
        /// text and a local timestamp, and returns true on success. Every caller in this class
        /// ignores the returned bool, so a log write that fails does not change the flow of the
        /// work being logged.
        /// </summary>
        public bool InsertLogs(string Function, string Text)
        {
            try
            {
                // Two-digit year down to seconds, 12 characters with no milliseconds. Entries
                // written in the same second get equal Date values, and FormatDates reads this
                // length through its 12-character branch.
                string Datelog = DateTime.Now.ToString("yyMMddHHmmss");//dateTime
                SqlConnection Conn = new SqlConnection(Logsconnection);
                string QueryInsert = "Insert into StatsGenerator_Logs(ApplicationName,FunctionName,Description,Date) Values(@ApplicationName,@FunctionName,@Description,@DateLog)";
                SqlCommand cmd4Insert = new SqlCommand(QueryInsert, Conn);
                if (Conn.State == ConnectionState.Open)
                {
                    Conn.Close();
                }
                Conn.Open();
                cmd4Insert.CommandText = QueryInsert;
                cmd4Insert.Parameters.Clear();
                // Values are bound as parameters, so function labels and message text that contain
                // quotes are stored as they are.
                cmd4Insert.Parameters.AddWithValue("@ApplicationName", srvName);
                cmd4Insert.Parameters.AddWithValue("@FunctionName", Function);
                cmd4Insert.Parameters.AddWithValue("@Description", Text);
                cmd4Insert.Parameters.AddWithValue("@DateLog", Datelog);
                cmd4Insert.ExecuteNonQuery();
                Conn.Close();
                return true;

            }
            catch (Exception e)
            {
                // The failure is passed to a fresh instance's InsertErrorLogs, which writes to the
                // same table over the same log connection string. If that write also fails, it
                // returns false without further logging, and this method returns false.
                Functions userObj = new Functions();
                userObj.InsertErrorLogs("Error Log", e);
                return false;
            }
        }


        /// <summary>
        /// Same insert as InsertLogs, but the description is only exception.Message, with no stack
        /// trace or inner exception. Callers that want the inner message must pass that exception
        /// themselves, as the two stored-procedure readers do with ex.InnerException ?? ex.
        /// </summary>
        public bool InsertErrorLogs(string FunctionName, Exception exception)
        {
            try
            {
                string Datelog = DateTime.Now.ToString("yyMMddHHmmss");//dateTime
                SqlConnection Conn = new SqlConnection(Logsconnection);
                string QueryInsert = "Insert into StatsGenerator_Logs(ApplicationName,FunctionName,Description,Date) Values(@ApplicationName,@FunctionName,@Description,@DateLog)";
                SqlCommand cmd4Insert = new SqlCommand(QueryInsert, Conn);
                if (Conn.State == ConnectionState.Open)
                {
                    Conn.Close();
                }
                Conn.Open();
                cmd4Insert.CommandText = QueryInsert;
                cmd4Insert.Parameters.Clear();
                cmd4Insert.Parameters.AddWithValue("@ApplicationName", srvName);
                cmd4Insert.Parameters.AddWithValue("@FunctionName", FunctionName);
                cmd4Insert.Parameters.AddWithValue("@Description", exception.Message);
                cmd4Insert.Parameters.AddWithValue("@DateLog", Datelog);
                cmd4Insert.ExecuteNonQuery();
                Conn.Close();
                return true;
            }
            catch (Exception)
            {
                // Its own failure is dropped without any further logging, which ends the fallback
                // chain that InsertLogs starts.
                return false;
            }
        }

        /// <summary>
        /// Tests a statement by running it between BEGIN TRANSACTION and ROLLBACK TRANSACTION, so
        /// the trailing rollback undoes its changes when the batch reaches it. Example: "delete
        /// from T" is sent as "BEGIN TRANSACTION delete from T ROLLBACK TRANSACTION".
        /// </summary>
        public bool ValidQuery(string Query)
        {
            try
            {
                Query = "BEGIN TRANSACTION " + Query + " ROLLBACK TRANSACTION";
                // ExecuteQuery returns false for any error in the wrapped batch, so true means the
                // text ran through without raising an error.
                return ExecuteQuery(Query);
            }
            catch (Exception e)
            {

                Functions obj = new Functions();
                obj.InsertErrorLogs("Error Log", e);
                return false;
            }

        }

        /// <summary>
        /// Runs raw SQL text with no parameters against the main database and returns true when it
        /// completes; the affected row count is discarded. On any exception it closes the
        /// connection, logs the failure under "Error Log" through a fresh instance, and returns
        /// false.
        /// </summary>
        public bool ExecuteQuery(string Query)
        {
            SqlConnection Conexion = null;
            try
            {
                Conexion = new SqlConnection(connection);
                SqlCommand cmd = new SqlCommand(Query, Conexion);
                if (Conexion.State == ConnectionState.Open)
                {
                    Conexion.Close();
                }
                Conexion.Open();
                cmd.ExecuteNonQuery();
                Conexion.Close();
                return true;
            }
            catch (Exception e)
            {
                if (Conexion != null)
                {
                    Conexion.Close();
                }
                Functions obj = new Functions();
                obj.InsertErrorLogs("Error Log", e);
                return false;
            }
        }


        /// <summary>
        /// Newtonsoft with default settings, used to put lists and config objects into log text. A
        /// null argument becomes the text null rather than throwing.
        /// </summary>
        public string serializeToJSON(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Converts the compact date strings used across these tables to dd-MM-yyyy, choosing the
        /// input layout only by trimmed length. Time parts are parsed but left out of the output,
        /// and lengths not listed come back trimmed but otherwise unchanged.
        /// </summary>
        public string FormatDates(string strDate)
        {
            try
            {
                // A null argument throws here and is caught below, so null comes back as null.
                strDate = strDate.Trim();
                // 15 characters match the yyMMddHHmmssfff stamps written by SetDateTreated.
                if (strDate.Length == 15)
                {
                    DateTime MyDateTime = DateTime.ParseExact(strDate, "yyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
                    return MyDateTime.ToString("dd-MM-yyyy");
                }
                else if (strDate.Length == 14)
                {
                    // 14 characters are read as a four-digit year. Removing the first two
                    // characters leaves yyMMddHHmmss, so a yyyyMMddHHmmss string keeps only its
                    // two-digit year. The try and its catch parse the same layout, so a bad value
                    // ends in the outer catch.
                    strDate = strDate.Remove(0, 2);
                    try
                    {
                        return DateTime.ParseExact(strDate, "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture)
                            .ToString("dd-MM-yyyy");
                    }
                    catch
                    {
                        return DateTime.ParseExact(strDate, "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture)
                            .ToString("dd-MM-yyyy");
                    }

                }
                else if (strDate.Length == 12)
                {
                    // 12 characters are tried first as yyMMddHHmmss, the layout of the log and
                    // marketing stamps, and only if that fails as yyyyMMddHHmm. A string that is
                    // valid in both layouts is always read the first way.
                    try
                    {
                        return DateTime.ParseExact(strDate, "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture)
                            .ToString("dd-MM-yyyy");
                    }
                    catch
                    {
                        return DateTime.ParseExact(strDate, "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture)
                            .ToString("dd-MM-yyyy");
                    }

                }
                else if (strDate.Length == 10)
                {
                    // 10 characters are read as yyMMddHHmm, year first like the other year-first
                    // branches.
                    DateTime MyDateTime = DateTime.ParseExact(strDate, "yyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture);
                    return MyDateTime.ToString("dd-MM-yyyy");
                }
                else if (strDate.Length == 6)
                {
                    // Six characters are read as a bare yyMMdd date.
                    DateTime MyDateTime = DateTime.ParseExact(strDate, "yyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    return MyDateTime.ToString("dd-MM-yyyy");
                }
                else if (strDate.Length == 8)
                {
                    // Eight characters are read day first, as ddMMyyyy, unlike every other branch,
                    // which starts with the year.
                    DateTime MyDateTime = DateTime.ParseExact(strDate, "ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture);
                    return MyDateTime.ToString("dd-MM-yyyy");
                }
                else if (strDate.Length == 17)
                {
                    // 17 characters match the yyyyMMddHHmmssfff stamps used in
                    // StatsGenerator_SrvDetails and Modules_Notifications.
                    DateTime MyDateTime = DateTime.ParseExact(strDate, "yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
                    return MyDateTime.ToString("dd-MM-yyyy");
                }
                else
                {
                    return strDate;
                }
            }
            catch (Exception e)
            {
                // On any parse error the failure is logged and strDate is returned as it is at
                // that point. It is already trimmed, and a 14-character input has already been cut
                // to its last 12 characters.
                Functions obj = new Functions();
                obj.InsertErrorLogs("Error Log", e);
                return strDate;
            }
        }

        /// <summary>
        /// Returns whether this instance's own row is ON or it took over from a stalled peer. It
        /// also records a heartbeat and, per configuration, either switches over for stalled peers
        /// or only raises notices.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            // Result for the caller, starting false. It becomes true when this instance's row is
            // ON or when this call takes over for a stalled peer, and nothing in the loop sets it
            // back to false.
            bool msgSrv = false;
            try
            {
                //Get All Stats Configuration
                StatsGenerator_Config configuration = GetStatsGeneratorConfig();
                // If GetStatsGeneratorConfig returned null, the first read of configuration inside
                // the loop throws. The catch then logs and returns msgSrv as set so far, which is
                // true only if this instance's ON row was first in the list.
                InsertLogs("checkSrvMaintenanceAndProcess", "START service name = " + srvName);
                // Stamps this instance's own srv_dateProcessed with the local time before the list
                // is read. In the snapshot below, its own row therefore looks fresh whenever
                // srv_minutesToNotifyMaintenance is positive.
                string UpdateDateProcessed = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // updateService returns the text of a bool, "True" or "False", or returns "error".
                // Lower-casing lets this check catch a missing row as well as an exception. A
                // failed heartbeat is only logged, and the check continues.
                if (UpdateDateProcessed.Trim().ToLower().Equals("error") || UpdateDateProcessed.Trim().ToLower().Equals("false"))
                {
                    InsertLogs("ERROR", "Couldnt update dateProcessed for " + srvName);
                }

                // Get Information about services
                List<WindowsServiceDescription> lstSrvDetails = getStatsServicesDetails();

                //check on current service is we will not process this service if other service with level < then this level is also down
                if (lstSrvDetails != null && lstSrvDetails.Count != 0)
                {
                    // Every row is visited in table order, this instance's own row included. The
                    // list is the snapshot read above and is not refreshed after a switch, so
                    // later rows in the same pass are judged on the statuses from before any
                    // switch made here.
                    foreach (WindowsServiceDescription service in lstSrvDetails)
                    {
                        //Current Service
                        if (service.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))
                        {
                            // A take-over from a peer listed earlier has already set msgSrv.
                            msgSrv = msgSrv || doContinueProcess(service.srv_status);
                        }


                        // With autoSwitch on, a peer counts as stalled when its last heartbeat
                        // plus srv_minutesToNotifyMaintenance is not after now and it still
                        // reports ON. Example: with a 10-minute threshold, an ON row last stamped
                        // 15 minutes ago qualifies, one stamped 5 minutes ago does not, and an OFF
                        // row never does.
                        if (configuration.srv_autoSwitch)
                        {
                            /*** Services not updating since time specified (msgSrv) */
                            if (service.srv_dateProcessed.AddMinutes(configuration.srv_minutesToNotifyMaintenance) <= DateTime.Now && service.srv_status.Trim().ToUpper().Equals("ON"))
                            {
                                // The current row is looked up by exact srv_name, with no trimming
                                // or case folding. When it is not found, nothing is switched, no
                                // notice is sent, and an error is logged.
                                WindowsServiceDescription currentService = lstSrvDetails.Find(s => s.srv_name == srvName);
                                string UpdateStatus = "";
                                if (currentService != null)
                                {
                                    // Priority 1 takes over without checking any other row. The
                                    // batch in updateService sets this row ON and the stalled row
                                    // OFF, and msgSrv becomes true whether or not that update
                                    // succeeded.
                                    if (currentService.priority == 1)
                                    {
                                        InsertLogs("checkSrvMaintenanceAndProcess", "Contact Ambassador SERVICES STATUS BEFORE SWITCH " + serializeToJSON(lstSrvDetails));
                                        UpdateStatus = updateService("srv_status", "ON", service.srv_name);
                                        if (UpdateStatus.Trim().ToLower().Equals("error") || UpdateStatus.Trim().ToLower().Equals("false"))
                                        {
                                            InsertLogs("ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + service.srv_name);
                                        }
                                        msgSrv = true;
                                    }
                                    else if (currentService.priority == 0)
                                    {
                                        // Priority 0 is rejected for the current row. It is
                                        // logged, and because UpdateStatus stays empty, no notice
                                        // follows.
                                        InsertLogs("Error", "ERROR Invalid Priority 0 for current service srvname = " + srvName);
                                    }
                                    else
                                    {
                                        // The loop looks at each priority number from 1 up to one
                                        // below this row's own. A fresh row at any of them clears
                                        // the flag and stops the loop, a stalled row sets it, and
                                        // a missing number leaves it unchanged. The result is true
                                        // only if at least one row was found and none of them was
                                        // fresh.
                                        bool higherPrioritiesDown = false;
                                        for (int priority = 1; priority < currentService.priority; priority++)
                                        {
                                            // Find returns the first row with that priority, so
                                            // when priorities are duplicated only the first one in
                                            // table order counts. Only its heartbeat is compared
                                            // here, not its status.
                                            WindowsServiceDescription higherService = lstSrvDetails.Find(s => s.priority == priority);
                                            if (higherService != null)
                                            {
                                                if (higherService.srv_dateProcessed.AddMinutes(configuration.srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                                {
                                                    higherPrioritiesDown = true;
                                                }
                                                else
                                                {
                                                    higherPrioritiesDown = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // A gap in the numbering is logged and passed over
                                                // without changing the flag.
                                                InsertLogs("checkSrvMaintenanceAndProcess", "WARNING Invalid Priority Sequence - No services with priority between 1 and " + (currentService.priority - 1) + " were found and current service priority is not 1 - Current service will be turned ON " + service);
                                            }
                                        }
                                        // Example for a row at priority 3: priority 1 stalled and
                                        // priority 2 missing gives true and a switch. Priority 1
                                        // stalled and priority 2 fresh gives false. No rows at 1
                                        // or 2 leaves the flag false, so nothing is switched.
                                        if (higherPrioritiesDown)
                                        {
                                            // Same two-row update as the priority 1 case: this row
                                            // ON, the stalled row OFF, and msgSrv set to true
                                            // whatever the update returns.
                                            UpdateStatus = updateService("srv_status", "ON", service.srv_name);
                                            if (UpdateStatus.Trim().ToLower().Equals("error") || UpdateStatus.Trim().ToLower().Equals("false"))
                                            {
                                                InsertLogs("ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + service.srv_name);
                                            }
                                            msgSrv = true;
                                        }
                                    }

                                    // A notice is raised only when the switch update reported at
                                    // least one changed row. A failed update, an update that
                                    // changed nothing, or no switch at all sends nothing.
                                    if (UpdateStatus.Trim().ToLower().Equals("true"))
                                    {
                                        // The list is read again only to log the statuses after
                                        // the switch; the loop keeps using the earlier snapshot.
                                        List<WindowsServiceDescription> lstSrvAfterSwitch = getStatsServicesDetails();
                                        InsertLogs("Ambassador  SERVICES STATUS AFTER SWITCH", lstSrvAfterSwitch == null ? "Get Ambassador ServicesDetailsReturned NULL" : serializeToJSON(lstSrvAfterSwitch));
                                        // The notice goes into Modules_Notifications through
                                        // pushBOModuleNotification with module name Ambassador and
                                        // priority 1. Its date uses the same 17-digit layout as
                                        // the heartbeat.
                                        Modules_Notifications notif = new Modules_Notifications();
                                        notif.subject = "Service " + srvName + " Maintenance";
                                        // The elapsed time is split into the TimeSpan's Days,
                                        // Hours and Minutes parts. Example: a peer last stamped 1
                                        // day, 2 hours and 5 minutes ago reads "1 Days 2 Hours 5
                                        // minutes".
                                        notif.body = "AutoSwitch Mode " + (configuration.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (DateTime.Now - service.srv_dateProcessed).Days + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + srvName + " is turned ON instead at priority : " + currentService.priority;
                                        notif.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                        notif.module_name = "Ambassador";
                                        notif.priority = 1;
                                        // pushBOModuleNotification returns "True", "False" or
                                        // "error". Both outcomes are logged under the label ERROR,
                                        // with NOT NOTIFIED or NOTIFIED in front of the same
                                        // message.
                                        string pushNotifResult = pushBOModuleNotification(notif);
                                        if (pushNotifResult.ToLower().Trim().Equals("false") || pushNotifResult.ToLower().Equals("error"))
                                        {
                                            InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (configuration.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (DateTime.Now - service.srv_dateProcessed).Days + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + srvName + " is turned ON instead at priority : " + currentService.priority);
                                        }
                                        else
                                        {
                                            InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (configuration.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (DateTime.Now - service.srv_dateProcessed).Days + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + srvName + " is turned ON instead at priority : " + currentService.priority);
                                        }
                                    }
                                }
                                else
                                {
                                    InsertLogs("ERROR", "Couldnt find current service with srvname = " + srvName);
                                }
                            }
                        }//configuration.srv_autoSwitch
                        else
                        {
                            // With autoSwitch off, nothing is switched. Every row whose heartbeat
                            // is older than the threshold raises a notice, whatever its status,
                            // and raises it again on each call for as long as the row stays stale.
                            if (service.srv_dateProcessed.AddMinutes(configuration.srv_minutesToNotifyMaintenance) <= DateTime.Now)
                            {
                                //Services down for long time - not updated
                                Modules_Notifications notif = new Modules_Notifications();
                                notif.subject = "Service Maintenance";
                                notif.body = "AutoSwitch Mode " + (configuration.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (DateTime.Now - service.srv_dateProcessed).Days + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + service.srv_name + " status is currently " + service.srv_status;
                                notif.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                notif.module_name = "Ambassador";
                                notif.priority = 1;
                                // Same push and result check as in the switch path, but the body
                                // reports the stale row's current status instead of a take-over.
                                string pushNotifResult = pushBOModuleNotification(notif);
                                if (pushNotifResult.ToLower().Trim().Equals("false") || pushNotifResult.ToLower().Equals("error"))
                                {
                                    InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (configuration.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (DateTime.Now - service.srv_dateProcessed).Days + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + service.srv_name + " status is currently " + service.srv_status);
                                }
                                else
                                {
                                    InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (configuration.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (DateTime.Now - service.srv_dateProcessed).Days + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + service.srv_name + " status is currently " + service.srv_status);
                                }
                            }
                        }//else

                    }//foreach (WindowsServiceDescription service in lstSrvDetails)
                }
                else
                {
                    // A null list from a failed read and an empty table are handled the same way:
                    // nothing is checked and false is returned.
                    InsertLogs("ERROR", "Process will not run : services list nullOrEmpty");
                }

                InsertLogs("END", "Is Service On = " + msgSrv);
                return msgSrv;
            }
            catch (Exception ex)
            {
                // Any exception, such as from a null config or a missing srvName setting, ends the
                // pass early. The remaining rows are not checked, and the value returned is
                // whatever msgSrv had reached.
                InsertLogs("ERROR", "Is Service On = " + msgSrv + " - Exception message : " + ex.Message);
                return msgSrv;
            }
        }

        /// <summary>
        /// Inserts one row into Modules_Notifications as an unread pop-up. It returns "True" when
        /// the database hands back an id of 1 or more, "False" for a lower id, and "error" on any
        /// exception. module_name, subject, body, priority and date come from the argument;
        /// isNotificationPopUp and isRead are fixed.
        /// </summary>
        public string pushBOModuleNotification(Modules_Notifications notification)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                // The whole notification is serialized into the START log entry before any
                // database work. A null argument logs as null, then throws when its fields are
                // read, and the method returns "error".
                InsertLogs("pushBOModuleNotification", "START notification : " + serializeToJSON(notification));
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string Insertquery = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead)  output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead) ";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                // With tracing on, the Opened entry is written before Open runs, so it marks the
                // attempt rather than a successful open. The same applies in each reader below
                // that uses this pattern.
                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = Insertquery;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@module_name", notification.module_name);
                cmd.Parameters.AddWithValue("@subject", notification.subject);
                cmd.Parameters.AddWithValue("@body", notification.body);
                cmd.Parameters.AddWithValue("@priority", notification.priority);
                cmd.Parameters.AddWithValue("@date", notification.date);
                cmd.Parameters.AddWithValue("@isNotificationPopUp", true);
                cmd.Parameters.AddWithValue("@isRead", false);

                // OUTPUT inserted.id makes ExecuteScalar return the new row's id. The (int) cast
                // unboxes it, so the id must come back as an int; any other type makes the cast
                // throw and the method return "error".
                int NotificationIDInserted = (int)cmd.ExecuteScalar();
                conn.Close();
                // bool.ToString gives "True" or "False" with a capital letter, which is why
                // callers lower-case the result before comparing.
                string status = (NotificationIDInserted >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Closed");
                }
                InsertLogs("pushBOModuleNotification", "END Notification Added :  " + status + ", GeneratedID : " + NotificationIDInserted);
                return status;
            }
            catch (Exception ex)
            {
                InsertLogs("pushBOModuleNotification", "ERROR Exception message : " + ex.Message);
                return "error";
            }
            finally
            {
                // Closes the connection only when an exception left it open; on the success path
                // it is already closed.
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        #region Private Functions
        /// <summary>
        /// Writes value into the named column of this instance's own StatsGenerator_SrvDetails row,
        /// matched by srvName. With downSrvName given, the same command also sets that row's
        /// srv_status to OFF, so the take-over and the stand-down go in one round trip. field
        /// becomes the column name in the SQL text, while value, both names and OFF are bound;
        /// callers here pass only srv_dateProcessed and srv_status.
        /// </summary>
        private string updateService(string field, string value, string downSrvName = "")
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                // The START entry names this instance's srvName; downSrvName does not appear in
                // the log.
                InsertLogs("updateService", "START Parameters : field = " + field + ", value = " + value + ", srvName = " + srvName);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                string query;
                // The empty default selects the single-row form. A null downSrvName throws on
                // Equals and comes back as "error".
                if (downSrvName.Equals(""))
                {
                    query = "update StatsGenerator_SrvDetails set " + field + " =@value where srv_name=@srvName";
                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                }
                else
                {
                    // The two statements run in one batch in this order: this row's column first,
                    // then the other row's status to OFF.
                    query = "update StatsGenerator_SrvDetails set " + field + " =@value where srv_name=@srvName " +
                            " update StatsGenerator_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@OFF", "OFF");
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                    cmd.Parameters.AddWithValue("@downSrvName", downSrvName);
                }
                // ExecuteNonQuery reports the rows affected by the whole batch, so in the
                // two-statement form the count covers both updates together.
                int UpdateRecords = cmd.ExecuteNonQuery();
                conn.Close();
                // "True" when at least one row changed, and "False" when no row matched, such as
                // an srvName with no row. Callers check for "true" after lower-casing.
                string status = (UpdateRecords >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Closed");
                }
                InsertLogs("updateService", "END Update Status : " + status);
                return status;
            }
            catch (Exception ex)
            {
                // Any exception, from opening the connection or from the statement, comes back as
                // the text "error" rather than "False", so callers can tell a failure from a
                // missing row.
                InsertLogs("updateService", "ERROR Exception message : " + ex.Message);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Reads every row of StatsGenerator_SrvDetails into WindowsServiceDescription objects in
        /// the order the server returns them. An empty table gives an empty list and any failure
        /// gives null, and checkSrvMaintenanceAndProcess treats the two cases the same way.
        /// </summary>
        private List<WindowsServiceDescription> getStatsServicesDetails()
        {
            List<WindowsServiceDescription> lstSrvDetails = null;
            WindowsServiceDescription srvDetail = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {

                InsertLogs("getStatsServicesDetails", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                lstSrvDetails = new List<WindowsServiceDescription>();
                string query = "select * from StatsGenerator_SrvDetails";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("getStatsServicesDetails", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                reader = cmd.ExecuteReader();
                //Table Read
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        srvDetail = new WindowsServiceDescription();
                        // A SQL NULL arrives from the reader as DBNull.Value, whose text is empty.
                        // A NULL id or priority therefore reaches int.Parse as an empty string,
                        // throws, and makes the whole read return null.
                        srvDetail.id = reader["id"] == null ? 0 : int.Parse(reader["id"].ToString());
                        // Both dates are parsed as yyyyMMddHHmmssfff, the layout the heartbeat
                        // writes, with the current culture because the provider is null. An empty
                        // or NULL value becomes DateTime.MinValue, which counts as stalled for any
                        // positive threshold.
                        srvDetail.srv_dateCreated = reader["srv_dateCreated"] == null ? DateTime.MinValue : reader["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(reader["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        srvDetail.srv_dateProcessed = reader["srv_dateProcessed"] == null ? DateTime.MinValue : reader["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(reader["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null);
                        srvDetail.srv_name = reader["srv_name"] == null ? "" : reader["srv_name"].ToString();
                        srvDetail.srv_status = reader["srv_status"] == null ? "" : reader["srv_status"].ToString();
                        // srv_TreatedBy is the only column compared with DBNull.Value, so a NULL
                        // there becomes 0 instead of throwing.
                        srvDetail.srv_TreatedBy = reader["srv_TreatedBy"] == DBNull.Value ? 0 : int.Parse(reader["srv_TreatedBy"].ToString());
                        srvDetail.priority = reader["priority"] == null ? 0 : int.Parse(reader["priority"].ToString());
                        lstSrvDetails.Add(srvDetail);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("getStatsServicesDetails", "DBConnection Closed");
                }
                // The full list is serialized into the END log entry on every call.
                InsertLogs("getStatsServicesDetails", "END Returned services : " + serializeToJSON(lstSrvDetails));
                return lstSrvDetails;
            }
            catch (Exception ex)
            {
                InsertLogs("getStatsServicesDetails", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Returns true only for the text ON after trimming, in any case. OFF, empty or any other
        /// text returns false, and a null status throws.
        /// </summary>
        private bool doContinueProcess(string status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }

        /// <summary>
        /// Reads StatsGenerator_Config. With several rows each one replaces the previous, so the
        /// last row returned wins, and with none the result is null. Any failure also returns null,
        /// including a NULL in a numeric or boolean column.
        /// </summary>
        public StatsGenerator_Config GetStatsGeneratorConfig()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            StatsGenerator_Config Configuration = null;
            try
            {

                InsertLogs("GetStatsGeneratorConfig", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select * from StatsGenerator_Config";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetStatsGeneratorConfig", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                reader = cmd.ExecuteReader();
                //Table Read
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Configuration = new StatsGenerator_Config();
                        // A NULL threshold arrives as empty text and makes int.Parse throw, which
                        // nulls the whole config.
                        Configuration.srv_minutesToNotifyMaintenance = (reader["srv_minutesToNotifyMaintenance"] == null ? 0 : int.Parse(reader["srv_minutesToNotifyMaintenance"].ToString()));
                        Configuration.srv_MsTimeDelay = (reader["srv_MsTimeDelay"] == null ? 0 : int.Parse(reader["srv_MsTimeDelay"].ToString()));
                        // A bit column comes back as a bool whose text is True or False, which
                        // Convert.ToBoolean accepts. A NULL gives empty text, which throws.
                        Configuration.srv_autoSwitch = reader["srv_autoSwitch"] != null && Convert.ToBoolean(reader["srv_autoSwitch"].ToString());
                        // The Datetreated column lands in LastDatetreated; SetDateTreated is what
                        // writes it.
                        Configuration.LastDatetreated = reader["Datetreated"] == null ? "" : reader["Datetreated"].ToString();
                        Configuration.Datecreated = reader["Datecreated"] == null ? "" : reader["Datecreated"].ToString();
                        Configuration.AmbassadorReport = reader["AmbassadorReport"] != null && Convert.ToBoolean(reader["AmbassadorReport"].ToString());
                        Configuration.NotificationReport = reader["NotificationReport"] != null && Convert.ToBoolean(reader["NotificationReport"].ToString());
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetStatsGeneratorConfig", "DBConnection Closed");
                }
                InsertLogs("GetStatsGeneratorConfig", "StatsGenerator Config : " + serializeToJSON(Configuration));
                return Configuration;
            }
            catch (Exception ex)
            {
                InsertLogs("GetStatsGeneratorConfig", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Builds a KeyGenerator with no letters, the ten digits as its number set and KeyChars set
        /// to intDigits, then returns the result of its GeneratenNumeric.
        /// </summary>
        public string GenerateRandomNumbers(int intDigits)
        {
            var KeyGen = new KeyGenerator { KeyLetters = "", KeyNumbers = "0123456789", KeyChars = intDigits };
            return KeyGen.GeneratenNumeric();
        }

        /// <summary>
        /// Returns how many calendar-day boundaries lie between an active row's DateTreated and the
        /// database server's current date. PROFESSIONALS looks up the ambassador row by
        /// AmbassadorUserID, and REGULAR looks up the client row by ClientUserID. No match, a NULL
        /// result and any failure all give 0.
        /// </summary>
        public Int64 GetDiffrenceFrom(decimal UserID, string type)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                InsertLogs("GetDiffrenceFrom", " UserID: " + UserID + ",type: " + type);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = null;



                // type is compared after ToUpper, so case does not matter. Any other value leaves
                // query null, so executing the command fails and 0 is returned; a null type throws
                // right here with the same result.
                if (type.ToUpper() == "PROFESSIONALS")
                {
                    // For a DateTreated in the 17-character yyyyMMddHHmmssfff layout, the four
                    // stuff calls insert a space at position 9 and colons at 12, 15 and 18, giving
                    // yyyyMMdd HH:mm:ss:fff, which convert(datetime) accepts. format then drops
                    // the time, so DATEDIFF counts midnights. Example: a row treated late the
                    // previous day gives 1, even if only minutes have passed.
                    query = @"SELECT DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE()) 
                            As Difference from users_Ambassadors where AmbassadorUserID=@UserID and Status='Active'";

                }
                else if (type.ToUpper() == "REGULAR")
                {
                    query = @"SELECT DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE()) 
                            As Difference from users_Ambassadors_Clients where ClientUserID=@UserID and Status='Active'";
                }
                InsertLogs("GetDiffrenceFrom", " query: " + query);
                cmd.Parameters.Clear();
                // UserID is bound as a decimal parameter, matching the decimal IDs the user
                // readers produce.
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetDiffrenceFrom", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                reader = cmd.ExecuteReader();
                Int64 Difference = 0;
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // With several active rows for the same user, each read overwrites
                        // Difference, so the last row returned wins.
                        Difference = reader["Difference"] == DBNull.Value ? 0 : Int64.Parse(reader["Difference"].ToString());
                    }
                }
                InsertLogs("GetDiffrenceFrom", " UserID: " + UserID + ",Difference: " + Difference);
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetDiffrenceFrom", "DBConnection Closed");
                }

                return Difference;
            }
            catch (Exception ex)
            {
                InsertLogs("GetDiffrenceFrom", "ERROR Exception message : " + ex.Message);
                return 0;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns one entry per client of each active Type 0 ambassador whose client row is in
        /// cycle 0, 1 or 2, with both parties' names and decrypted mobile numbers. Returns an empty
        /// list when nothing matches and null on failure.
        /// </summary>
        public List<Users_Ambassadors_Clients> GetRegularChildAmbassadorUsers()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            List<Users_Ambassadors_Clients> lstAmbassadorsUsers = new List<Users_Ambassadors_Clients>();
            try
            {
                InsertLogs("GetRegularChildAmbassadorUsers", "Getting Ambassador Users Child");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                // user_master is left-joined on both sides, so a client or ambassador with no user
                // record still appears, and CONCAT treats NULL as empty, so a missing name becomes
                // a single space. The join to the client table is an inner join, so an ambassador
                // with no clients is not listed.
                string query = @"select Clients.ClientUserID,UA.AmbassadorUserID,CONCAT(UM.Fname, ' ', UM.Lname) As AmbassadorName,CONCAT(UMaster.Fname, ' ', UMaster.Lname) As ChildName,UM.MobileNo as AmbassadorMobileNO,UMaster.MobileNo as ChildMobileNO,
                            UA.Type,UA.Status,UA.DateAdded,UA.DateTreated,Clients.cycle
                            from Users_Ambassadors UA
                            left join user_master UM on UM.UserID =UA.AmbassadorUserID
                            join Users_Ambassadors_Clients Clients on Clients.AmbassadorUserID =UA.AmbassadorUserID
                            left join user_master UMaster on UMaster.UserID =Clients.ClientUserID
                            where UA.Type=0 and UA.Status='Active' and Clients.cycle in (0,1,2)";
                cmd.CommandText = query;
                InsertLogs("GetRegularChildAmbassadorUsers", "GetAmbassador Child Users query: " + query);
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetRegularChildAmbassadorUsers", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Users_Ambassadors_Clients Users = new Users_Ambassadors_Clients();
                        Users.ClientUserID = reader["ClientUserID"] == null ? 0 : Convert.ToDecimal(reader["ClientUserID"].ToString());
                        Users.AmbassadorUserID = reader["AmbassadorUserID"] == null ? 0 : Convert.ToDecimal(reader["AmbassadorUserID"].ToString());
                        Users.AmbassadorName = reader["AmbassadorName"] == null ? "" : reader["AmbassadorName"].ToString();
                        Users.ChildName = reader["ChildName"] == null ? "" : reader["ChildName"].ToString();
                        // Mobile numbers are decrypted row by row with the same key literal. Any
                        // exception the decryption throws on a row makes the whole method return
                        // null.
                        Users.AmbassadorMobileNO = reader["AmbassadorMobileNO"] == null ? "" : EncDec.AesDecryptString(reader["AmbassadorMobileNO"].ToString(), "<mobile-no-key>");
                        Users.ChildMobileNO = reader["ChildMobileNO"] == null ? "" : EncDec.AesDecryptString(reader["ChildMobileNO"].ToString(), "<mobile-no-key>");
                        Users.Status = reader["Status"] == null ? "" : reader["Status"].ToString();
                        Users.DateAdded = reader["DateAdded"] == null ? "" : reader["DateAdded"].ToString();
                        Users.DateTreated = reader["DateTreated"] == null ? "" : reader["DateTreated"].ToString();
                        // The query already limits cycle to 0, 1 or 2, and RegularAmbassadorUsers
                        // turns these into cycle names.
                        Users.cycle = reader["cycle"] == null ? 0 : Convert.ToInt32(reader["cycle"].ToString());
                        lstAmbassadorsUsers.Add(Users);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetRegularChildAmbassadorUsers", "DBConnection Closed");
                }
                InsertLogs("GetRegularChildAmbassadorUsers", "ClientsList  : " + serializeToJSON(lstAmbassadorsUsers));
                return lstAmbassadorsUsers;
            }
            catch (Exception ex)
            {
                InsertLogs("GetRegularChildAmbassadorUsers", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Returns every active Type 1 ambassador with name, decrypted mobile number, cycle and the
        /// two professional thresholds, one entry per ambassador. Returns an empty list when there
        /// are none and null on failure.
        /// </summary>
        public List<Users_Ambassadors> GetProfessionalsAmbassador()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            List<Users_Ambassadors> lstAmbassadorsUsers = new List<Users_Ambassadors>();
            try
            {
                InsertLogs("GetProfessionalsAmbassador", "Getting Professionals Ambassador Users ");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = @"select UA.AmbassadorUserID,CONCAT(UM.Fname, ' ', UM.Lname) As AmbassadorName,UM.MobileNo as AmbassadorMobileNO,Ua.Professional_MinimumAmount,Ua.Professional_MinimumUsers,
                        UA.Type,UA.Status,UA.DateAdded,UA.DateTreated,ua.cycle
                        from Users_Ambassadors UA
                        left join user_master UM on UM.UserID =UA.AmbassadorUserID                       
                        where UA.Type=1 and UA.Status='Active' ";
                cmd.CommandText = query;
                InsertLogs("GetProfessionalsAmbassador", "GetAmbassador Child Users query: " + query);
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetProfessionalsAmbassador", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Users_Ambassadors Users = new Users_Ambassadors();
                        Users.AmbassadorUserID = reader["AmbassadorUserID"] == null ? 0 : Convert.ToDecimal(reader["AmbassadorUserID"].ToString());
                        Users.AmbassadorName = reader["AmbassadorName"] == null ? "" : reader["AmbassadorName"].ToString();
                        // Decrypted the same way as in the regular reader; an exception on any row
                        // makes the whole method return null.
                        Users.AmbassadorMobileNO = reader["AmbassadorMobileNO"] == null ? "" : EncDec.AesDecryptString(reader["AmbassadorMobileNO"].ToString(), "<mobile-no-key>");
                        Users.Status = reader["Status"] == null ? "" : reader["Status"].ToString();
                        Users.DateAdded = reader["DateAdded"] == null ? "" : reader["DateAdded"].ToString();
                        Users.DateTreated = reader["DateTreated"] == null ? "" : reader["DateTreated"].ToString();
                        Users.cycle = reader["cycle"] == null ? 0 : Convert.ToInt32(reader["cycle"].ToString());
                        // Professional_MinimumAmount is passed later to
                        // GetProfessionalAmbassadorActions as its amount argument.
                        // Professional_MinimumUsers appears in the report as Minimum Actions.
                        Users.Professional_MinimumAmount = reader["Professional_MinimumAmount"] == null ? 0 : Convert.ToDecimal(reader["Professional_MinimumAmount"].ToString());
                        Users.Professional_MinimumUsers = reader["Professional_MinimumUsers"] == null ? 0 : Convert.ToInt32(reader["Professional_MinimumUsers"].ToString());
                        lstAmbassadorsUsers.Add(Users);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetProfessionalsAmbassador", "DBConnection Closed");
                }
                InsertLogs("GetProfessionalsAmbassador", "ClientsList  : " + serializeToJSON(lstAmbassadorsUsers));
                return lstAmbassadorsUsers;
            }
            catch (Exception ex)
            {
                InsertLogs("GetRegularChildAmbassadorUsers", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Builds the regular-program table for the ambassador report: one row per client, with
        /// days since that client was treated and the client's distinct action descriptions. A null
        /// client list, or a null config or action list reached inside the loop, throws and makes
        /// the whole method return null. One failing client therefore drops the entire table.
        /// </summary>
        public DataTable RegularAmbassadorUsers(AmbassadorProgram_Config config)
        {
            try
            {
                InsertLogs("RegularAmbassadorUsers", "Get Regular AmbassadorUsers");
                DataTable Regulardt = new DataTable();
                // Nine text columns and an int Day column. ExportAmbassadortoExcel reads them by
                // position, so any added or reordered column must be matched there.
                Regulardt.Columns.Add("AmbassadorUserID", typeof(string));
                Regulardt.Columns.Add("AmbassadorName", typeof(string));
                Regulardt.Columns.Add("AmbassadorMobileNO", typeof(string));
                Regulardt.Columns.Add("ClientUserID", typeof(string));
                Regulardt.Columns.Add("ChildName", typeof(string));
                Regulardt.Columns.Add("ChildMobileNO", typeof(string));
                Regulardt.Columns.Add("Type", typeof(string));
                Regulardt.Columns.Add("cycle", typeof(string));
                Regulardt.Columns.Add("Actions", typeof(string));

                Regulardt.Columns.Add("Day", typeof(int));
                List<Users_Ambassadors_Clients> AmbassadorChilds = GetRegularChildAmbassadorUsers();
                // Count() on a null list throws, and the catch turns that into a null table.
                if (AmbassadorChilds.Count() != 0)
                {
                    // Distinct keeps first-seen order, so rows come out grouped by ambassador, in
                    // the order each ambassador's first client appeared.
                    List<decimal> DistinctAmbassadorUserID = AmbassadorChilds.Select(o => o.AmbassadorUserID).Distinct().ToList();
                    foreach (var AmbassadorUserID in DistinctAmbassadorUserID)
                    {
                        List<Users_Ambassadors_Clients> CurrentAmbassadorChilds = AmbassadorChilds.Where(o => o.AmbassadorUserID == AmbassadorUserID).ToList();
                        foreach (Users_Ambassadors_Clients CurrentClient in CurrentAmbassadorChilds)
                        {
                            // Days are counted from the client's own DateTreated in
                            // users_Ambassadors_Clients, not from the ambassador's.
                            Int64 NumberofDays = GetDiffrenceFrom(CurrentClient.ClientUserID, "REGULAR");
                            Int64 RemainingDemoDays = config.Regular_DemoDuration - NumberofDays;

                            // Only actions whose Weekof falls within 1 to NumberofDays come back
                            // from GetAmbassadorChildActions.
                            List<AmbassadorActionsByDay> lstCurrentAmbassadorChildActions = GetAmbassadorChildActions(CurrentClient.ClientUserID, NumberofDays);
                            // Descriptions are made distinct and then joined with slashes.
                            // Example: Pay, Pay and Top up give "Pay/Top up", and no actions give
                            // an empty string.
                            List<string> Actions = lstCurrentAmbassadorChildActions.Select(m => m.Description).Distinct().ToList();
                            string AmbassadorActions = "";
                            foreach (var action in Actions)
                            {
                                AmbassadorActions += action + "/";
                            }
                            if (AmbassadorActions != null && AmbassadorActions != "")
                            {
                                // Removes the slash the loop leaves after the last description.
                                if (AmbassadorActions[AmbassadorActions.Length - 1] == '/')
                                {
                                    AmbassadorActions = AmbassadorActions.Remove(AmbassadorActions.Length - 1);
                                }
                            }
                            // Cycles 0, 1 and 2 become Demo cycle, First cycle and Second cycle;
                            // any other value would show as empty.
                            string cycle = CurrentClient.cycle == 0 ? "Demo cycle" : CurrentClient.cycle == 1 ? "First cycle" : CurrentClient.cycle == 2 ? "Second cycle" : "";
                            // Values are placed by position to match the column order above. The
                            // DataTable converts the decimal IDs into the string columns and
                            // NumberofDays into the int Day column.
                            Regulardt.Rows.Add(new object[] { CurrentClient.AmbassadorUserID, CurrentClient.AmbassadorName, CurrentClient.AmbassadorMobileNO, CurrentClient.ClientUserID, CurrentClient.ChildName, CurrentClient.ChildMobileNO, "Regular", cycle, AmbassadorActions, NumberofDays });

                        }
                    }
                }

                return Regulardt;
            }
            catch (Exception ex)
            {
                InsertLogs("RegularAmbassadorUsers", "ERROR Exception message : " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the professional table: one row per active professional ambassador, with days
        /// since its DateTreated, the number of distinct AdditionalInfo values among its actions,
        /// and its two thresholds. A null ambassador list, or a null action list for any
        /// ambassador, makes the method return null.
        /// </summary>
        public DataTable ProfessionalAmbassadorUsers(AmbassadorProgram_Config config)
        {
            try
            {
                InsertLogs("ProfessionalAmbassadorUsers", "Get  Professional AmbassadorUsers");
                DataTable Professionaldt = new DataTable();
                // Eight text columns and an int Day column, read by position in
                // ExportAmbassadortoExcel.
                Professionaldt.Columns.Add("AmbassadorUserID", typeof(string));
                Professionaldt.Columns.Add("AmbassadorName", typeof(string));
                Professionaldt.Columns.Add("AmbassadorMobileNO", typeof(string));
                Professionaldt.Columns.Add("Type", typeof(string));
                Professionaldt.Columns.Add("cycle", typeof(string));
                Professionaldt.Columns.Add("Unique Actions", typeof(string));
                Professionaldt.Columns.Add("Minimum Amount", typeof(string));
                Professionaldt.Columns.Add("Minimum Actions", typeof(string));
                Professionaldt.Columns.Add("Day", typeof(int));

                List<Users_Ambassadors> Professionalslist = GetProfessionalsAmbassador();
                foreach (Users_Ambassadors Professional in Professionalslist)
                {
                    Int64 NumberofDays = GetDiffrenceFrom(Professional.AmbassadorUserID, "PROFESSIONALS");
                    List<AmbassadorActionsByDay> lstCurrentAmbassadorActions = GetProfessionalAmbassadorActions(Professional.AmbassadorUserID, Professional.Professional_MinimumAmount);
                    // Unique Actions counts distinct AdditionalInfo values, not descriptions.
                    // Example: three actions with AdditionalInfo A, A and B count as 2; an empty
                    // AdditionalInfo, which stands in for NULL, counts as one value of its own.
                    int countunique = lstCurrentAmbassadorActions.Select(o => o.AdditionalInfo).Distinct().Count();

                    // Minimum Actions is filled from Professional_MinimumUsers.
                    Professionaldt.Rows.Add(new object[] { Professional.AmbassadorUserID, Professional.AmbassadorName, Professional.AmbassadorMobileNO, "Professional", Professional.cycle, countunique, Professional.Professional_MinimumAmount, Professional.Professional_MinimumUsers, NumberofDays });

                }

                return Professionaldt;
            }
            catch (Exception ex)
            {
                InsertLogs("ProfessionalAmbassadorUsers", "ERROR Exception message : " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs the GetChildAmbassadorActionList stored procedure for one client with Details 0 and
        /// keeps only rows whose Weekof lies between 1 and NumberofDays inclusive. Returns the kept
        /// rows, possibly none, or null on failure.
        /// </summary>
        public List<AmbassadorActionsByDay> GetAmbassadorChildActions(decimal UserID, Int64 NumberofDays)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                InsertLogs("GetAmbassadorChildActions", "UserID: " + UserID + ",NumberofDays:" + NumberofDays);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                cmd.CommandText = "GetChildAmbassadorActionList";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Numberofdays", NumberofDays);
                cmd.Parameters.AddWithValue("@Details", 0);
                cmd.Connection = conn;
                // CommandTimeout is in seconds, so the procedure may run for up to 1000 seconds
                // before the call fails.
                cmd.CommandTimeout = 1000;
                conn.Open();
                List<AmbassadorActionsByDay> lstactions = new List<AmbassadorActionsByDay>();
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    AmbassadorActionsByDay actions = new AmbassadorActionsByDay();
                    actions.AdditionalInfo = reader["AdditionalInfo"] == DBNull.Value ? "" : reader["AdditionalInfo"].ToString();
                    actions.UserID = reader["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["UserID"].ToString());
                    actions.Description = reader["Description"] == DBNull.Value ? "" : reader["Description"].ToString();
                    actions.Weekof = reader["Weekof"] == DBNull.Value ? 0 : int.Parse(reader["Weekof"].ToString());
                    // Example with NumberofDays 5: Weekof 1 to 5 are kept and 0 and 6 are dropped.
                    // A NULL Weekof becomes 0 and is dropped too, and with NumberofDays 0 nothing
                    // is kept.
                    if (actions.Weekof > 0 && actions.Weekof <= NumberofDays)
                    {
                        lstactions.Add(actions);
                    }
                }
                InsertLogs("GetAmbassadorChildActions", "CurrentAmbassadorChildslst: " + serializeToJSON(lstactions));
                return lstactions;
            }
            catch (Exception ex)
            {
                // The inner exception is logged when there is one, since InsertErrorLogs records
                // only Message.
                InsertErrorLogs("GetAmbassadorChildActions", ex.InnerException ?? ex);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Runs GetProfessionalsAmbassadorActionList for one ambassador with its minimum amount and
        /// Details 0. It returns every row the procedure yields, with no Weekof filtering, or null
        /// on failure.
        /// </summary>
        public List<AmbassadorActionsByDay> GetProfessionalAmbassadorActions(decimal UserID, decimal MinimumAmount)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                InsertLogs("GetProfessionalAmbassadorActions", "UserID: " + UserID + ",MinimumAmount:" + MinimumAmount);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                cmd.CommandText = "GetProfessionalsAmbassadorActionList";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Amount ", MinimumAmount);
                cmd.Parameters.AddWithValue("@Details", 0);
                cmd.Connection = conn;
                cmd.CommandTimeout = 1000;
                conn.Open();
                List<AmbassadorActionsByDay> lstactions = new List<AmbassadorActionsByDay>();
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    AmbassadorActionsByDay actions = new AmbassadorActionsByDay();
                    actions.AdditionalInfo = reader["AdditionalInfo"] == DBNull.Value ? "" : reader["AdditionalInfo"].ToString();
                    actions.UserID = reader["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["UserID"].ToString());
                    actions.Description = reader["Description"] == DBNull.Value ? "" : reader["Description"].ToString();
                    actions.Weekof = reader["Weekof"] == DBNull.Value ? 0 : int.Parse(reader["Weekof"].ToString());

                    // Unlike the child reader, every row is kept; Weekof is read but not used to
                    // filter.
                    lstactions.Add(actions);

                }
                InsertLogs("GetProfessionalAmbassadorActions", "CurrentProActionslst: " + serializeToJSON(lstactions));
                return lstactions;
            }
            catch (Exception ex)
            {
                InsertErrorLogs("GetProfessionalAmbassadorActions", ex.InnerException ?? ex);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Reads AmbassadorProgram_Config the same way as the stats config: the last row wins, no
        /// rows gives null, and a NULL in any numeric or boolean column throws and also gives null.
        /// Regular_DemoDuration is the only field read elsewhere in this class.
        /// </summary>
        public AmbassadorProgram_Config GetAmbassadorProgramConfig()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            AmbassadorProgram_Config Configuration = null;
            try
            {

                InsertLogs("GetAmbassadorProgramConfig", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select * from AmbassadorProgram_Config ";

                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorConfig", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                reader = cmd.ExecuteReader();
                //Table Read
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Configuration = new AmbassadorProgram_Config();

                        Configuration.srv_minutesToNotifyMaintenance = reader["srv_minutesToNotifyMaintenance"] == null ? 0 : int.Parse(reader["srv_minutesToNotifyMaintenance"].ToString());
                        Configuration.srv_MsTimeDelay = reader["srv_MsTimeDelay"] == null ? 0 : int.Parse(reader["srv_MsTimeDelay"].ToString());
                        Configuration.srv_autoSwitch = reader["srv_autoSwitch"] != null && Convert.ToBoolean(reader["srv_autoSwitch"].ToString());
                        Configuration.Regular_Amountdemocycle = reader["Regular_Amountdemocycle"] == null ? 0 : Convert.ToDecimal(reader["Regular_Amountdemocycle"].ToString());
                        Configuration.Regular_Amountfisrtcycle = reader["Regular_Amountfisrtcycle"] == null ? 0 : Convert.ToDecimal(reader["Regular_Amountfisrtcycle"].ToString());
                        Configuration.Regular_Amountsecondcycle = reader["Regular_Amountsecondcycle"] == null ? 0 : Convert.ToDecimal(reader["Regular_Amountsecondcycle"].ToString());
                        Configuration.Regular_Actionsdemocycle = reader["Regular_Actionsdemocycle"] == null ? 0 : int.Parse(reader["Regular_Actionsdemocycle"].ToString());
                        Configuration.Regular_Actionsfisrtcycle = reader["Regular_Actionsfisrtcycle"] == null ? 0 : int.Parse(reader["Regular_Actionsfisrtcycle"].ToString());
                        Configuration.Regular_Actionssecondcycle = reader["Regular_Actionssecondcycle"] == null ? 0 : int.Parse(reader["Regular_Actionssecondcycle"].ToString());
                        Configuration.Regular_DemoDuration = reader["Regular_DemoDuration"] == null ? 0 : int.Parse(reader["Regular_DemoDuration"].ToString());
                        Configuration.Regular_CycleDuration = reader["Regular_CycleDuration"] == null ? 0 : int.Parse(reader["Regular_CycleDuration"].ToString());
                        Configuration.Datecreated = reader["Datecreated"] == null ? "" : reader["Datecreated"].ToString();
                        Configuration.Professional_AmountPerUser = reader["Professional_AmountPerUser"] == null ? 0 : Convert.ToDecimal(reader["Professional_AmountPerUser"].ToString());
                        Configuration.Professional_PaymentDay = reader["Professional_PaymentDay"] == null ? 0 : int.Parse(reader["Professional_PaymentDay"].ToString());
                        Configuration.Regular_FirstdemoNotification = reader["Regular_FirstdemoNotification"] != null && Convert.ToBoolean(reader["Regular_FirstdemoNotification"].ToString());
                        Configuration.Regular_SeconddemoNotification = reader["Regular_SeconddemoNotification"] != null && Convert.ToBoolean(reader["Regular_SeconddemoNotification"].ToString());
                        Configuration.Regular_FirstdemoInbox = reader["Regular_FirstdemoInbox"] != null && Convert.ToBoolean(reader["Regular_FirstdemoInbox"].ToString());
                        Configuration.Regular_SeconddemoInbox = reader["Regular_SeconddemoInbox"] != null && Convert.ToBoolean(reader["Regular_SeconddemoInbox"].ToString());
                        Configuration.Regular_DayofFirstNotification = reader["Regular_DayofFirstNotification"] == null ? 0 : int.Parse(reader["Regular_DayofFirstNotification"].ToString());
                        Configuration.Regular_DayofSecondNotification = reader["Regular_DayofSecondNotification"] == null ? 0 : int.Parse(reader["Regular_DayofSecondNotification"].ToString());

                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorConfig", "DBConnection Closed");
                }
                InsertLogs("GetAmbassadorConfig", "AmbassadorProgramConfig : " + serializeToJSON(Configuration));
                return Configuration;
            }
            catch (Exception ex)
            {
                InsertLogs("GetAmbassadorConfig", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Writes both ambassador tables into one dated CSV under App_Data/AmbassadorReport and
        /// mails it to AmbassadorEmail. A table with no rows adds no header or lines, and a null
        /// table stops the method before the file is written. Failures are logged, not thrown, and
        /// the mail result is ignored.
        /// </summary>
        public void ExportAmbassadortoExcel(DataTable Regulardt, DataTable Professionaldt)
        {

            try
            {
                // SecurityProtocol is a static setting, so TLS 1.2 remains the choice for later
                // connections in the app domain after this method returns.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                bool exists = System.IO.Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"App_Data/AmbassadorReport/"));
                if (!exists)
                {
                    // CreateDirectory also creates App_Data if it does not exist yet.
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"App_Data/AmbassadorReport/"));
                }
                // Both tables are serialized whole into the log before the CSV is built. A null
                // table logs as null and then throws at its Rows check below.
                InsertLogs("ExportAmbassadortoExcel", " Regulardt" + serializeToJSON(Regulardt));
                InsertLogs("ExportAmbassadortoExcel", " Professionaldt" + serializeToJSON(Professionaldt));
                string Date = DateTime.Now.ToString("yyyyMMdd");

                StringBuilder sb = new StringBuilder();

                if (Regulardt.Rows.Count > 0)
                {

                    // The header and every regular row end with a comma, so each line in this
                    // section has an empty eleventh cell.
                    string s = String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},",
                                                "AmbassadorUserID",
                                                "AmbassadorName",
                                                "AmbassadorMobileNO",
                                                "ClientUserID",
                                                "ChildName",
                                                "ChildMobileNO",
                                                "Type",
                                                "cycle",
                                                "Actions",
                                                "Day");
                    sb.AppendLine(s);
                    foreach (DataRow dr in Regulardt.Rows)
                    {

                        // Field<string> on columns 0 to 8 and Field<int> on column 9 follow the
                        // column types set in RegularAmbassadorUsers. A type mismatch there throws
                        // and stops the export.
                        string line = String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},",
                                                    dr.Field<string>(0),
                                                    dr.Field<string>(1),
                                                    dr.Field<string>(2),
                                                    dr.Field<string>(3),
                                                    dr.Field<string>(4),
                                                    dr.Field<string>(5),
                                                    dr.Field<string>(6),
                                                    dr.Field<string>(7),
                                                    dr.Field<string>(8),
                                                    dr.Field<int>(9)
                                                  );
                        sb.AppendLine(line);
                    }
                    // Four blank lines separate the regular section from whatever follows.
                    sb.AppendLine();
                    sb.AppendLine();
                    sb.AppendLine();
                    sb.AppendLine();
                }
                if (Professionaldt.Rows.Count > 0)
                {
                    // The tenth placeholder is filled with an empty string in the header and with
                    // null in the rows, giving the same trailing empty cell in each line of this
                    // section.
                    string s = String.Format(@"{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                                                "AmbassadorUserID",
                                                "AmbassadorName",
                                                "AmbassadorMobileNO",
                                                "Type",
                                                "cycle",
                                                "Unique Actions",
                                                "Minimum Amount",
                                                "Minimum Actions",
                                                "Day",
                                                "");
                    sb.AppendLine(s);
                    foreach (DataRow dr in Professionaldt.Rows)
                    {

                        // Field<int>(8) reads Day, which is the ninth column here because this
                        // table has no client columns.
                        string line = String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                                                    dr.Field<string>(0),
                                                    dr.Field<string>(1),
                                                    dr.Field<string>(2),
                                                    dr.Field<string>(3),
                                                    dr.Field<string>(4),
                                                    dr.Field<string>(5),
                                                    dr.Field<string>(6),
                                                    dr.Field<string>(7),
                                                    dr.Field<int>(8),
                                                    null);
                        sb.AppendLine(line);
                    }
                    sb.AppendLine();
                    sb.AppendLine();
                    sb.AppendLine();
                    sb.AppendLine();
                }
                // One file per day: the yyyyMMdd stamp names it, and a second run on the same day
                // overwrites it through WriteAllText. Encoding.UTF8 writes a byte order mark at
                // the start of the file.
                string Path = AppDomain.CurrentDomain.BaseDirectory + "/App_Data/AmbassadorReport/AmbassadorReport(" + Date + ").csv";
                System.IO.File.WriteAllText(Path, sb.ToString(), Encoding.UTF8);
                InsertLogs("ExporttoExcel", "Path: " + Path);
                // The attachment name carries the same date; SendNewMail's true or false is not
                // checked.
                SendNewMail("Ambassador Notifications List", "AmbassadorReport(" + Date + ").csv", Path, true);
            }
            catch (Exception e)
            {
                InsertErrorLogs("ExporttoExcel", e);
            }
        }

        /// <summary>
        /// Sends one message with an empty body and the file at FilePath attached under the display
        /// name Name, to AmbassadorEmail when Ambassador is true and to NotificationtEmail
        /// otherwise. Server, port and sender come from GetMailParameters, and the sender also
        /// serves as the SMTP user name, with EmailCredential as the password. Returns true once
        /// Send completes and false on any exception.
        /// </summary>
        public bool SendNewMail(string strSubject, string Name, string FilePath, bool Ambassador)
        {
            try
            {
                string strTo = null;
                if (Ambassador)
                {
                    strTo = AmbassadorEmail;
                }
                else
                {
                    strTo = NotificationtEmail;
                }
                InsertLogs("SendNewMail", "Sending Email StrTo: " + strTo + " Subject: " + strSubject + ", Name: " + Name + " .");
                // A null result from GetMailParameters makes the next line throw, so mail settings
                // missing from the table end in false.
                Mail_Parameters Parameters = GetMailParameters();

                MailMessage msg = new MailMessage(Parameters.Mail_From, strTo, strSubject, "");
                // SMTP_Port is stored as a decimal and cast to int here.
                SmtpClient SMTPServer = new SmtpClient(Parameters.SMTP_IP, (int)Parameters.SMTP_Port);
                SMTPServer.EnableSsl = Convert.ToBoolean(enablessl);
                SMTPServer.Credentials = new NetworkCredential(Parameters.Mail_From, EmailCredential);
                System.IO.FileStream file = System.IO.File.OpenRead(FilePath);
                Attachment data = new Attachment(file, Name);
                msg.Attachments.Add(data);
                // Send is synchronous: it returns after the server accepts the message, or it
                // throws, and the catch then returns false.
                SMTPServer.Send(msg);
                // Mono's MailMessage.Dispose leaves the attachment's stream open.
                file.Dispose();
                msg.Dispose();
                SMTPServer.Dispose();

                InsertLogs("SendNewMail", "Email Sent to: " + strTo + ",Subject: " + strSubject + ", Name: " + Name + " .");
                return true;
            }
            catch (Exception e)
            {
                Functions obj = new Functions();
                obj.InsertErrorLogs("Error Log", e);
                return false;
            }
        }

        /// <summary>
        /// Reads Mail_Parameters. Each row replaces the last, so the final row returned is used,
        /// and an empty table or any failure gives null.
        /// </summary>
        public Mail_Parameters GetMailParameters()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            Mail_Parameters Parameters = null;
            try
            {
                InsertLogs("GetMailParameters", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select * from Mail_Parameters";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetMailParameters", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                reader = cmd.ExecuteReader();
                //Table Read
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Parameters = new Mail_Parameters();
                        Parameters.ID = reader["ID"] == null ? 0 : Convert.ToDecimal(reader["ID"].ToString());
                        Parameters.SMTP_IP = reader["SMTP_IP"] == null ? "" : reader["SMTP_IP"].ToString();
                        // A NULL port or ID reaches Convert.ToDecimal as empty text and throws, so
                        // the method returns null.
                        Parameters.SMTP_Port = reader["SMTP_Port"] == null ? 0 : Convert.ToDecimal(reader["SMTP_Port"].ToString());
                        Parameters.Mail_From = reader["Mail_From"] == null ? "" : reader["Mail_From"].ToString();

                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetMailParameters", "DBConnection Closed");
                }
                InsertLogs("GetMailParameters", "END Returned services : " + serializeToJSON(Parameters));
                return Parameters;
            }
            catch (Exception ex)
            {
                InsertLogs("GetMailParameters", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Stamps Datetreated on every row of StatsGenerator_Config, since the update has no WHERE
        /// clause, with the local time as yyMMddHHmmssfff. GetStatsGeneratorConfig reads it back as
        /// LastDatetreated, and FormatDates handles it through its 15-character branch.
        /// </summary>
        public void SetDateTreated()
        {
            string strnow = DateTime.Now.ToString("yyMMddHHmmssfff");//dateTime
            InsertLogs("SetDateTreated", "strnow: " + strnow);
            SqlConnection Conexion = new SqlConnection(connection);
            try
            {
                if (Conexion.State == ConnectionState.Open)
                {
                    Conexion.Close();
                }
                Conexion.Open();
                if (Conexion.State == ConnectionState.Open)
                {
                    string Query = "UPDATE StatsGenerator_Config SET Datetreated =@Datetreated";
                    InsertLogs("SetDateTreated", "query: " + Query);
                    SqlCommand cmd = new SqlCommand(Query, Conexion);
                    cmd.CommandText = Query;
                    // The stamp is bound as a parameter and stored as the 15-character text built
                    // above.
                    cmd.Parameters.AddWithValue("@Datetreated", strnow);
                    cmd.ExecuteNonQuery();
                    Conexion.Close();
                }
            }
            catch (Exception e)
            {
                // The connection is closed before logging through a fresh instance. The caller is
                // not told about the failure, since the method returns nothing.
                Conexion.Close();
                Functions obj = new Functions();
                obj.InsertErrorLogs("Error Log", e);
            }
        }

        /// <summary>
        /// Builds one CSV line for each marketing push created on the previous day with more than
        /// 200 recipients. Each line counts delivery results per platform from the matching
        /// Pushed_Notifications data and adds how many user triggers carried the push's flag within
        /// Triggerinterval hours of it. Lines are appended to one cumulative file, which is then
        /// mailed whole. Returns true once the mail step has run, and false if anything throws
        /// before it.
        /// </summary>
        public bool ExportResultPushedNot()
        {
            try
            {
                // A missing SysConfig or a Triggerinterval of 0 leaves the trigger window at 0
                // hours.
                SysConfig SysConfig = GetSysConfig();
                int Triggerinterval = 0;
                // currentFormat only dates the attachment name; the file itself has no date in its
                // name.
                string currentFormat = DateTime.Now.ToString("yyyyMMdd");
                StringBuilder sb = new StringBuilder();
                InsertLogs("ExportResultPushedNot", "Getting ExportResultPushedNot");
                if (SysConfig != null)
                {
                    if (SysConfig.Triggerinterval != 0)
                    {
                        Triggerinterval = SysConfig.Triggerinterval;
                    }
                }
                // A null list from a failed read throws on Select, and the method returns false
                // without writing or mailing anything.
                List<PushMarketingNotification> PushMarketingNotificationlst = GetPushedMArketingNotification();
                List<string> Ids = PushMarketingNotificationlst.Select(o => o.ThreadID).ToList();
                string Idlst = "";
                // IDs are wrapped in single quotes and joined with commas. Example: threads A and
                // B give 'A','B', which GetPushedNotifications splits back into A and B, binding
                // each as its own parameter.
                foreach (string Id in Ids)
                {
                    Idlst += "'" + Id + "',";
                }
                if (Idlst != null && Idlst != "")
                {
                    if (Idlst[Idlst.Length - 1] == ',')
                    {
                        Idlst = Idlst.Remove(Idlst.Length - 1);
                    }
                }
                // A null result from this read is only used inside the loop, which has no
                // iterations when there were no pushes.
                List<PushedNotifications> PushedNotificationslst = GetPushedNotifications(Idlst);
                List<ExcelNotificationResult> Reslst = new List<ExcelNotificationResult>();
                for (var i = 0; i < PushMarketingNotificationlst.Count; i++)
                {
                    string IphoneNotification = "";
                    string AndroidNotification = "";
                    NotficationResult res = new NotficationResult();
                    // FirstOrDefault takes the first pushed record for the thread. With none, the
                    // platform counts stay at zero and no payload is found.
                    PushedNotifications PushedNotification = PushedNotificationslst.Where(o => o.ThreadID == PushMarketingNotificationlst[i].ThreadID).FirstOrDefault();
                    // Total is the push's own Count, not the number of device entries, so devices
                    // missing from the data lower Accuracy.
                    res.Total = PushMarketingNotificationlst[i].Count;
                    List<MarketingData> MarketingDatalst = new List<MarketingData>();
                    if (PushedNotification != null)
                    {
                        // Data holds a JSON array of per-device results. A JSON null gives a null
                        // list and leaves the counts at zero, while malformed JSON throws and ends
                        // the whole method with false.
                        MarketingDatalst = JsonConvert.DeserializeObject<List<MarketingData>>(PushedNotification.Data);
                        if (MarketingDatalst != null)
                        {
                            foreach (MarketingData device in MarketingDatalst)
                            {
                                // Entries with no device type count only toward Unknown. Types
                                // other than Android, iPhone and iPad, compared
                                // case-insensitively, are not counted at all.
                                if (device.DeviceType == "" || device.DeviceType == null)
                                {
                                    res.Unknown = res.Unknown + 1;
                                }
                                else if (device.DeviceType.ToUpper() == "ANDROID")
                                {
                                    // Sent and NotSent are totals across platforms; the platform
                                    // fields split them by device type.
                                    if (device.isSent == true)
                                    {
                                        res.Sent = res.Sent + 1;
                                        res.SuccessAndroid = res.SuccessAndroid + 1;
                                    }
                                    else if (device.isSent == false)
                                    {
                                        res.NotSent = res.NotSent + 1;
                                        res.FailedAndroid = res.FailedAndroid + 1;
                                    }
                                    // Each platform keeps the last non-empty payload seen, which
                                    // is used only for the alert text and the flag ID.
                                    if (device.PayLoad != null && device.PayLoad != "")
                                    {
                                        AndroidNotification = device.PayLoad;
                                    }
                                }
                                else if (device.DeviceType.ToUpper() == "IPHONE" || device.DeviceType.ToUpper() == "IPAD")
                                {
                                    if (device.isSent == true)
                                    {
                                        res.Sent = res.Sent + 1;
                                        res.SuccessIphones = res.SuccessIphones + 1;
                                    }
                                    else if (device.isSent == false)
                                    {
                                        res.NotSent = res.NotSent + 1;
                                        res.FailedIphones = res.FailedIphones + 1;
                                    }
                                    if (device.PayLoad != null && device.PayLoad != "")
                                    {
                                        IphoneNotification = device.PayLoad;
                                    }
                                }

                            }
                        }
                    }
                    PayLoadData AndroidpayLoadData = new PayLoadData();
                    IphonePayLoadData IphonepayLoadData = new IphonePayLoadData();
                    // Only one payload is parsed, and Android wins when both exist.
                    if (AndroidNotification != "")
                    {
                        AndroidpayLoadData = JsonConvert.DeserializeObject<PayLoadData>(AndroidNotification);
                    }
                    else if (IphoneNotification != "")
                    {
                        IphonepayLoadData = JsonConvert.DeserializeObject<IphonePayLoadData>(IphoneNotification);
                    }
                    // With no Android payload, the iPhone payload's Aps.alert and ID are copied
                    // into the Android object, so the code below reads only AndroidpayLoadData.
                    // Any part that is missing becomes an empty string.
                    if (AndroidNotification == "")
                    {
                        if (IphonepayLoadData.Aps != null)
                        {
                            AndroidpayLoadData.alert = IphonepayLoadData.Aps.alert;
                        }
                        else
                        {
                            AndroidpayLoadData.alert = "";
                        }
                        if (IphonepayLoadData.ID != null)
                        {
                            AndroidpayLoadData.ID = IphonepayLoadData.ID;
                        }
                        else
                        {
                            AndroidpayLoadData.ID = "";
                        }
                    }
                    // The creation stamp is shown as dd-MM-yyyy through FormatDates.
                    string Date = FormatDates(PushMarketingNotificationlst[i].DateCreated);

                    // Accuracy is the share of Total with a device result, in whole percent. For
                    // example, 150 counted of 200 total gives 75.
                    double Accuracy = Math.Round(Convert.ToDouble(res.SuccessIphones + res.FailedIphones + res.SuccessAndroid + res.FailedAndroid) / Convert.ToDouble(res.Total) * 100);
                    // Delivery ratio is the share of Total that succeeded on either platform,
                    // rounded to two decimals. Example: 150 successes out of 200 gives 75, and 1
                    // out of 3 would give 33.33. The query returns only pushes with Count above
                    // 200, so Total is never zero here.
                    double Dratio = Math.Round(Convert.ToDouble(res.SuccessIphones + res.SuccessAndroid) / Convert.ToDouble(res.Total) * 100, 2);
                    // DateCreated must be exactly yyMMddHHmmss here, although FormatDates above
                    // accepts other lengths. Any other text throws, and the whole report is
                    // skipped with false.
                    DateTime datef = DateTime.ParseExact(PushMarketingNotificationlst[i].DateCreated, "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    DateTime Datet = datef.AddHours(Triggerinterval);
                    // Both bounds are cut to the hour and padded with 0000, giving yyyyMMddHH0000.
                    // Example: a push at 14:37 with Triggerinterval 3 gives To ending in 140000
                    // and From ending in 170000 on the same day.
                    string From = Datet.ToString("yyyyMMddHH") + "0000";
                    string To = datef.ToString("yyyyMMddHH") + "0000";
                    // A null or empty ID, as for a thread with no pushed results or no ID in its
                    // payload, reads as 0. Other non-numeric text throws.
                    int CurrentFlag = AndroidpayLoadData.ID == "" ? 0 : Convert.ToInt32(AndroidpayLoadData.ID);
                    // The arguments go in as (To, From), so GetTriggerCount's From is the push
                    // hour and its To is the hour Triggerinterval later. With an interval of 0,
                    // both bounds are equal.
                    decimal TriggerCount = GetTriggerCount(To, From, CurrentFlag);
                    ExcelNotificationResult Exc = new ExcelNotificationResult();

                    Exc.Date = Date;
                    Exc.text = AndroidpayLoadData.alert;
                    // Flagtxt turns the payload ID into a label. The label is kept on the result
                    // object for the log but is not written to the CSV.
                    Exc.Flag = Flagtxt(AndroidpayLoadData.ID);
                    Exc.Subject = PushMarketingNotificationlst[i].Subject;
                    Exc.Total = res.Total;
                    Exc.Accuracy = Accuracy;
                    Exc.Dratio = Dratio;
                    Exc.SuccessIphones = res.SuccessIphones;
                    Exc.FailedIphones = res.FailedIphones;
                    Exc.SuccessAndroid = res.SuccessAndroid;
                    Exc.FailedAndroid = res.FailedAndroid;
                    Exc.TotalSuccess = res.SuccessIphones + res.SuccessAndroid;
                    Exc.TotalFailed = res.FailedIphones + res.FailedAndroid;
                    Exc.TriggerCount = TriggerCount;
                    // Reslst collects the full results only so they can be logged after the loop.
                    Reslst.Add(Exc);
                    // Ten fields, in the order of the header written below. The alert is wrapped
                    // in double quotes so that commas inside it stay in one cell.
                    string ExcelLine = String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                                                Date,
                                                "\"" + AndroidpayLoadData.alert + "\"",
                                                Exc.Total,
                                                Exc.Accuracy,
                                                Exc.Dratio,
                                                Exc.SuccessIphones,
                                                Exc.FailedIphones,
                                                Exc.SuccessAndroid,
                                                Exc.FailedAndroid, Exc.TriggerCount);
                    InsertLogs("ExportResultPushedNot", "csv add line  :" + serializeToJSON(ExcelLine));
                    sb.AppendLine(ExcelLine);
                }
                InsertLogs("ExportResultPushedNot", "Reslst :" + serializeToJSON(Reslst));
                // Only App_Data is checked here, because the report file sits directly inside it.
                bool exists = System.IO.Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"App_Data"));
                if (!exists)
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"App_Data"));
                }
                // One cumulative file: it is created with a header row the first time and appended
                // to without a header afterwards. Each run's lines follow the previous runs', and
                // a run with no pushes adds nothing.
                string outputLoc = AppDomain.CurrentDomain.BaseDirectory + "/App_Data/ixriRioMarketingNotifications.csv";
                if (!System.IO.File.Exists(outputLoc))
                {
                    InsertLogs("ExportResultPushedNot", "Creating new Excel");
                    StringBuilder s = new StringBuilder();
                    string message = String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                                             "Date", "Text", "All", "Accuracy", "Delivery ratio", "iOS✔", "iOS✗", "Android✔", "Android✗", "Trigger Count");
                    s.AppendLine(message);
                    s.Append(sb.ToString());
                    // WriteAllText with Encoding.UTF8 puts a byte order mark before the header,
                    // which contains the check and cross symbols.
                    System.IO.File.WriteAllText(outputLoc, s.ToString(), Encoding.UTF8);
                }
                else
                {
                    InsertLogs("ExportResultPushedNot", "Existing  Excel");
                    System.IO.File.AppendAllText(outputLoc, sb.ToString(), Encoding.UTF8);
                }
                // The attachment is the whole cumulative file, under a name dated today. The send
                // result is not checked, so true is returned either way.
                SendNewMail("Notification Report", "NotificationReport(" + currentFormat + ").csv", outputLoc, false);
                return true;
            }
            catch (Exception ex)
            {
                InsertLogs("ExportResultPushedNot", "ERROR Exception message : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads only Triggerinterval from SysConfig. The last row wins and no rows gives null. A
        /// NULL value throws in Convert.ToInt32 and also gives null, which the caller treats as an
        /// interval of 0.
        /// </summary>
        public SysConfig GetSysConfig()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SysConfig SysConfig = null;
            try
            {
                InsertLogs("GetSysConfig", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select Triggerinterval from SysConfig";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetSysConfig", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                reader = cmd.ExecuteReader();
                //Table Read
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        SysConfig = new SysConfig();
                        SysConfig.Triggerinterval = reader["Triggerinterval"] == null ? 0 : Convert.ToInt32(reader["Triggerinterval"].ToString());

                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetSysConfig", "DBConnection Closed");
                }
                InsertLogs("GetSysConfig", "END Returned services : " + serializeToJSON(SysConfig));
                return SysConfig;
            }
            catch (Exception ex)
            {
                InsertLogs("GetSysConfig", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Returns the pushes whose DateCreated starts with the previous day's yyMMdd by the local
        /// clock and whose Count is above 200. Example: whenever it runs, a row created at 23:59
        /// the day before is included and one created after the following midnight is not.
        /// </summary>
        public List<PushMarketingNotification> GetPushedMArketingNotification()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            PushMarketingNotification PushMarketing = null;
            List<PushMarketingNotification> PushMarketingList = new List<PushMarketingNotification>();
            string DatePrefix = DateTime.Now.AddDays(-1).ToString("yyMMdd");
            try
            {
                InsertLogs("GetPushedMArketingNotification", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select * from Push_Marketing_Notification where DateCreated like @DatePrefix and Count>200";
                cmd.Connection = conn;
                // LIKE with the prefix and % matches any time on that day, provided DateCreated
                // starts with a two-digit year.
                cmd.Parameters.AddWithValue("@DatePrefix", DatePrefix + "%");
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetPushedMArketingNotification", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                reader = cmd.ExecuteReader();
                //Table Read
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        PushMarketing = new PushMarketingNotification();
                        PushMarketing.ID = reader["ID"] == null ? 0 : Convert.ToDecimal(reader["ID"].ToString());
                        PushMarketing.Subject = reader["Subject"] == null ? "" : reader["Subject"].ToString();
                        PushMarketing.ThreadID = reader["ThreadID"] == null ? "" : reader["ThreadID"].ToString();
                        PushMarketing.DateCreated = reader["DateCreated"] == null ? "" : reader["DateCreated"].ToString();
                        // Count becomes the report's Total for this push, and the query has
                        // already limited it to values above 200.
                        PushMarketing.Count = reader["Count"] == null ? 0 : Convert.ToInt64(reader["Count"].ToString());
                        PushMarketing.Type = reader["Type"] == null ? 0 : Convert.ToInt64(reader["Type"].ToString());
                        PushMarketingList.Add(PushMarketing);

                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetPushedMArketingNotification", "DBConnection Closed");
                }
                InsertLogs("GetPushedMArketingNotification", "END Returned services : " + serializeToJSON(PushMarketingList));
                return PushMarketingList;
            }
            catch (Exception ex)
            {
                InsertLogs("GetPushedMArketingNotification", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        public List<PushedNotifications> GetPushedNotifications(string Idlst)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            PushedNotifications PushedNotifications = null;
            List<PushedNotifications> Pushedlst = new List<PushedNotifications>();
            try
            {
                InsertLogs("GetPushedNotifications", "Idlst: " + Idlst);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                // The list is parsed only when it starts and ends with a quote. The outer quotes
                // are stripped and the rest is split on ','. Example: 'A','B' becomes A and B;
                // anything else, including empty or null, gives no IDs.
                List<string> ThreadIDs = Idlst != null && Idlst.Length >= 2 && Idlst.StartsWith("'") && Idlst.EndsWith("'")
                    ? Idlst.Substring(1, Idlst.Length - 2).Split(new[] { "','" }, StringSplitOptions.None).ToList()
                    : new List<string>();
                List<string> ThreadIDParams = new List<string>();
                for (int index = 0; index < ThreadIDs.Count; index++)
                {
                    ThreadIDParams.Add("@ThreadID" + index);
                    cmd.Parameters.AddWithValue("@ThreadID" + index, ThreadIDs[index]);
                }
                // The parameter names are joined into the IN list. With no IDs the list is empty,
                // the server rejects the statement, and the method returns null.
                string query = "select * from Pushed_Notifications where ThreadID in (" + string.Join(",", ThreadIDParams) + ");";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetPushedNotifications", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                reader = cmd.ExecuteReader();
                //Table Read
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        PushedNotifications = new PushedNotifications();
                        PushedNotifications.ID = reader["ID"] == null ? 0 : Convert.ToDecimal(reader["ID"].ToString());
                        // Data keeps the raw JSON text; ExportResultPushedNot parses it into
                        // per-device entries.
                        PushedNotifications.Data = reader["Data"] == null ? "" : reader["Data"].ToString();
                        PushedNotifications.ThreadID = reader["ThreadID"] == null ? "" : reader["ThreadID"].ToString();
                        PushedNotifications.DateCreated = reader["DateCreated"] == null ? "" : reader["DateCreated"].ToString();
                        Pushedlst.Add(PushedNotifications);

                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetPushedNotifications", "DBConnection Closed");
                }
                InsertLogs("GetPushedNotifications", "END Returned services : " + serializeToJSON(Pushedlst));
                return Pushedlst;
            }
            catch (Exception ex)
            {
                InsertLogs("GetSysConfig", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Counts User_Notification_Trigger rows with the given flag whose DateCreated lies between
        /// From and To, both bounds included. It returns 0 both when nothing matches and on
        /// failure, so the two cases look the same.
        /// </summary>
        public Decimal GetTriggerCount(string From, string To, int CurrentFlag)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                InsertLogs("GetTriggerCount", "From: " + From + ",To: " + To + ",CurrentFlag: " + CurrentFlag);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                // BETWEEN matches nothing when From is after To, so the earlier bound must be
                // passed first. ExportResultPushedNot passes the push hour in that position.
                string Query = "Select Count(*) as CountTrigger from User_Notification_Trigger Where Flag=@CurrentFlag and DateCreated between @From and @To;";
                Decimal CountTrigger = 0;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Open();
                cmd.CommandText = Query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@CurrentFlag", CurrentFlag);
                cmd.Parameters.AddWithValue("@From", From);
                cmd.Parameters.AddWithValue("@To", To);
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // COUNT(*) always returns exactly one row, so this loop runs once with the
                        // total.
                        CountTrigger = reader["CountTrigger"] == null ? 0 : Convert.ToDecimal(reader["CountTrigger"].ToString());
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetTriggerCount", "DBConnection Closed");
                }
                InsertLogs("GetTriggerCount", "END Returned services : " + serializeToJSON(CountTrigger));
                return CountTrigger;
            }
            catch (Exception ex)
            {
                InsertLogs("GetTriggerCount", "ERROR Exception message : " + ex.Message);
                return 0;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Maps a flag code, given as text, to a label for the log. Codes 1 and 6 share a label,
        /// and 2, 3 and 19 differ only in case and a trailing space. Any unlisted code, null
        /// included, falls to the default and gives an empty string.
        /// </summary>
        public string Flagtxt(string Flag)
        {
            try
            {
                switch (Flag)
                {
                    case "1":
                        return "Page Pay";
                    case "6":
                        return "Page Pay";
                    case "7":
                        return "Merchant Details";
                    case "9":
                        return "Chat page";
                    case "5":
                        return "Generate new QR";
                    case "3":
                        return "popup with button ok";
                    case "19":
                        return "popup with button ok ";
                    case "2":
                        return "Popup with button ok";
                    case "4":
                        return "change the IDs";
                    case "8":
                        return "gChange Personal Info";
                    case "10":
                        return "IDs and Personal Info";
                    case "11":
                        return "Page Change Profile Picture";
                    case "12":
                        return "Inbox ";
                    case "13":
                        return "Minor Update";
                    case "14":
                        return "Major Update";
                    case "15":
                        return "Start Video Call";
                    case "16":
                        return "FAQ ";
                    case "17":
                        return "Refill my wallet Page";
                    case "18":
                        return "become an ambassador";
                    case "20":
                        return "Terms and Conditions";
                    case "21":
                        return "Referral T&C";
                    case "22":
                        return "Privacy Notice";
                    case "23":
                        return "Security Notice";
                    case "24":
                        return "Definitions";
                    case "25":
                        return "Framework Agreement";
                    case "26":
                        return "upgrade account";
                    case "30":
                        return "Invite Contacts";
                    case "31":
                        return "Invited Contacts";
                    case "32":
                        return "Loyalty";
                    case "33":
                        return "Requesting Data";
                    case "41":
                        return "Merchant and Targeted to the Region,Category";
                    case "43":
                        return "Top up Page";
                    case "44":
                        return "Pay Tab";
                    case "45":
                        return "Send Payment Page";
                    case "46":
                        return "Ad Image";
                    case "47":
                        return "Show QR";
                    case "48":
                        return "Scan QR";
                    case "49":
                        return "Pending Transactions";
                    case "50":
                        return "Request Payment";
                    case "51":
                        return "Service Tab";
                    case "52":
                        return "History";
                    case "53":
                        return "Bank Transfer";
                    case "54":
                        return "Bank Transfer Add";
                    case "55":
                        return "ATM withdrawal";
                    case "56":
                        return "Manage Accounts Add";
                    case "57":
                        return "Service and Utilities";
                    case "58":
                        return "options Tab";
                    case "59":
                        return "Change Pin";
                    case "60":
                        return "change Language";
                    case "61":
                        return "Reject Received Payment";
                    case "62":
                        return "Loyalty History";
                    case "63":
                        return "Help Tab";
                    case "64":
                        return "Chat";
                    case "65":
                        return "Get started";
                    default:
                        return "";
                }
            }
            catch (Exception e)
            {
                InsertLogs("Flagtxt", "Flagtxt Exception message : " + e.Message);
                return "";
            }
        }
        #endregion

        #region Deserializer for JSON

        /// <summary>
        /// This function converts the passed JSON string to type T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="str"></param>
        /// <returns></returns>
        public T deserializeJSON<T>(string str)
        {
            // Uses JavaScriptSerializer, while serializeToJSON uses Newtonsoft. The two libraries
            // have separate settings and attributes, so text written by one is not guaranteed to
            // read back the same through the other.
            return JSONserializer.Deserialize<T>(str);
        }
        #endregion
    }
}
