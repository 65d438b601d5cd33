/*
 * Holds process-wide settings: the service address from app settings, with a built-in default, and
 * the target names that AutoUpdate.Start fills in at run time.
 */
using System.Configuration;

namespace ObriVex.UpdateClient
{
    public class Config
    {
        public static string SoftID = "HangUpQ";
        public static string TagName = "HangUpQQ";
        public static string UpdateService = ConfigurationManager.AppSettings["UpdateService"] ?? "http://203.0.113.10:8129/UpdateService.svc";

        public static string GuardName;
        public static string GuardProcess;
        public static string KillProcessName;
        public static string RunProcess;
    }
}
