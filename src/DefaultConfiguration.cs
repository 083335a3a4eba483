/*
 * Reads application settings from the configuration file's AppSettings and pushes them into the
 * TraceIt logger and the EmailSender, falling back to built-in defaults when a key is absent or
 * empty. InitialiseTraceIt copies the log folder, the event-log and file switches, and the level
 * into TraceIt. InitialiseEmailSender configures and starts the sender only when both the SMTP
 * host and the support address are non-empty, and logs an error otherwise. Each property rereads
 * the configuration on every get, so no value is cached.
 */
namespace Telderix.Applications.Common
{
  public class DefaultConfiguration
  {
    public void InitialiseTraceIt()
    {
      TraceIt.DestinationDirectory    = LogFolder;
      TraceIt.TraceToEventLog         = LogToEventLog;
      TraceIt.TraceToFile             = LogToFile;
      TraceIt.Singleton.Level         = LogLevel;
    }
    public bool InitialiseEmailSender()
    {
      // Set to true only after Start has been called; it stays false when either setting is empty.
      var enabled             = false;
      if (!string.IsNullOrEmpty(SMTP))
      {
        if (!string.IsNullOrEmpty(SupportEmail))
        {
          EmailSender.MailServer   = SMTP;
          EmailSender.From         = "developersupport@company.example";
          EmailSender.To           = SupportEmail;
          EmailSender.Singleton.Start();
          enabled                 = true;
        }
        else
          TraceIt.Singleton.LogError("The SupportEmail in the configuration file is missing or invalid: {0}", SupportEmail ?? "null");
      }
      else
        TraceIt.Singleton.LogError("The SMTP in the configuration file is missing or invalid: {0}", SMTP ?? "null");
      return enabled;
    }

    public string SMTP
    {
      get
      {
        var smtp             = System.Configuration.ConfigurationManager.AppSettings["SMTP"];
        if (string.IsNullOrEmpty(smtp))
          smtp = "127.0.0.1";                             // localhost;
        return smtp;
      }
    }
    public static string SupportEmail
    {
      get
      {
        var supportEmail            = System.Configuration.ConfigurationManager.AppSettings["SupportEmail"];
        if (string.IsNullOrEmpty(supportEmail))
          supportEmail              = "itsupport@company.example";
        return supportEmail;
      }
    }
    public bool LogToFile
    {
      get
      {
        // Only the exact string "0" disables file logging; a missing key or any other value, such
        // as "false", leaves it on.
        var logToFile = true;
        if (System.Configuration.ConfigurationManager.AppSettings["LogToFile"] == "0")
          logToFile = false;
        return logToFile;
      }
    }
    public bool LogToEventLog
    {
      get
      {
        // Event-log tracing is opt-in: only the exact value "1" turns it on.
        var logToEventLog = false;
        if (System.Configuration.ConfigurationManager.AppSettings["LogToEventLog"] == "1")
          logToEventLog = true;
        return logToEventLog;
      }
    }
    public string LogFolder
    {
      get
      {
        // An empty string is returned when LogFolder is absent or empty.
        var logFolder          = @"";
        var folder             = System.Configuration.ConfigurationManager.AppSettings["LogFolder"];
        if (!string.IsNullOrEmpty(folder))
          logFolder            = folder;
        return logFolder;
      }
    }
    public System.Diagnostics.SourceLevels LogLevel
    {
      get
      {
        System.Diagnostics.SourceLevels sourceLevel;
        var configurationLogLevel = System.Configuration.ConfigurationManager.AppSettings["LogLevel"];
        // Matching is case-sensitive, so "warning" or an absent key falls through to the default,
        // Information.
        switch (configurationLogLevel)
        {
          case "All":
            sourceLevel = System.Diagnostics.SourceLevels.All;
            break;
          case "Critical":
            sourceLevel = System.Diagnostics.SourceLevels.Critical;
            break;
          case "Warning":
            sourceLevel = System.Diagnostics.SourceLevels.Warning;
            break;
          case "Error":
            sourceLevel = System.Diagnostics.SourceLevels.Error;
            break;
          case "Verbose":
            sourceLevel = System.Diagnostics.SourceLevels.Verbose;
            break;
          case "Off":
            sourceLevel = System.Diagnostics.SourceLevels.Off;
            break;
          default:
            sourceLevel = System.Diagnostics.SourceLevels.Information;
            break;
        }
        return sourceLevel;
      }
    }
    public static string AddTrailingSlash(string folder)                                                   // append back slash if missing in folder name
    {
      // Only a backslash is checked, so "C:\Logs" becomes "C:\Logs\", while a name ending in "/"
      // still gets a backslash appended; a null folder throws on EndsWith.
      if (folder.EndsWith("\\"))
        return folder;
      return $@"{folder}\";
    }
  }
}
