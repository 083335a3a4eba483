/*
 * Enumerations that name message topics, the fields used under several topics, configuration
 * setting names and protocol command codes. Every enum except ICSConfig has an Unknown or UNKNOWN
 * member at zero, so a default value reads as unknown.
 */
namespace Telderix.Applications.Common
{
    public enum Topic
    {
		/// <summary>
		/// The members after Unknown are numbered implicitly 1, 2, 3 and so on in the listed order;
		/// for example, ClientConnection is 2. Inserting or reordering members changes the numeric
		/// value of every later member.
		/// </summary>
		Unknown = 0,
        AkamaiCommand,
        ClientConnection,
        CommandChain,
        CopyCommand,
        DbUpdateCommand,
        DeleteCommand,
        DoNothingCommand,
        FileProcessed,
        ImmoStreetCommand,
        PauseService,
        PortalCommand,
        ReplicationCommand,
        ResizeCommand,
        ResumeService,
        ServerStats,
        ServerStatus,
        StartService,
        StopService,
        VirusScanCommand
    }

    public enum ClientConnection
    {
		Unknown = 0,
		Who,
        NetAddress,
        Connecting
    }

    public enum CommandChain
    {
		Unknown = 0,
        AssemblyNameAndClassName,
        ConfigurationFileName
    }

    public enum AkamaiCommand
    {
		Unknown = 0,
        Password,
        RefreshInterval,
        RequestBatchSize,
        SendEmailNotificationOfErrors,
        SendEmailNotificationTo,
        SkipPurgeRequest,
        UrlPrefix,
        UserName
    }

    public enum ICSConfig
    {
        /// <summary>
        /// This enum has no Unknown member, so its default value is FileNameFilter.
        /// </summary>
        FileNameFilter,
        LogLevel,
        LogToEventLog,
        LogToFile,
        MaximumWorkerThreads,
        MonitorSubdirectories,
        PortNumber,
        ReportLongIdlePeriods,
        RetryLockedFilesInterval,
        RunInitialDiskScan,
        SendEmailNotificationOfErrors,
        StartFileSystemWatchers,
        StopAfterNFiles,
        WaitForWorkersDelay
    }

	public enum Commands
	{
        /// <summary>
        /// The values are explicit, so reordering these members does not change their numbers.
        /// </summary>
        UNKNOWN = 0,
		COMMAND = 1,
		PUBLISH = 2,
		SUBSCRIBE = 3,
		UNUBSCRIBE = 4,
		SNAPSHOT = 5
	}

	public enum ServerStats
	{
		Unknown = 0,
		/// <summary>
		/// The values run from 1 to 6 in the listed order, following Unknown.
		/// </summary>
		ImagesBeingProcessedNow,
		NumberOfImagesProcessed,
		NumberOfImagesThatFailedProcessing,
		TotalDirectoriesScanned,
		TotalFilesMatched,
		TotalFilesScanned
    }

    public enum FileProcessed
    {
		Unknown = 0,
        WorkerThreadName,
        Success,
        FileName,
        ErrorDescription
    }

	public enum ServerStatus
	{
		Unknown = 0,
		State
	}
}
