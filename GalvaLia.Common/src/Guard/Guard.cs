/*
 * Reads, starts and stops Windows services by calling the Service Control Manager through
 * advapi32. Each public method opens the manager with connect rights, then opens the named service
 * with only the rights its operation needs. Both handles are closed in nested finally blocks,
 * service first and manager last. Read turns the status query into a ServiceRunState through
 * StateOf and adds the start type and binary path from Config. Start and Stop report failures
 * through a bool and a why text instead of throwing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalvaLia.Common.Guard;

[SupportedOSPlatform("windows")]
public static class ServiceManager
{
	/// <summary>
	/// Access masks and the stop control code passed to the Win32 calls; each open below combines
	/// only the masks its method uses.
	/// </summary>
	const uint ScManagerConnect = 0x1;
	const uint ServiceQueryConfig = 0x1;
	const uint ServiceQueryStatus = 0x4;
	const uint ServiceStart = 0x10;
	const uint ServiceStop = 0x20;
	const uint ServiceControlStop = 0x1;
	/// <summary>
	/// Level zero makes QueryServiceStatusEx fill the SERVICE_STATUS_PROCESS layout, which
	/// ServiceStatusProcess mirrors.
	/// </summary>
	const int ScStatusProcessInfo = 0;
	const int ErrorServiceDoesNotExist = 1060;
	const int ErrorServiceAlreadyRunning = 1056;

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern nint OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern nint OpenServiceW(nint scManager, string serviceName, uint desiredAccess);

	[DllImport("advapi32.dll", SetLastError = true)]
	static extern bool CloseServiceHandle(nint handle);

	[DllImport("advapi32.dll", SetLastError = true)]
	static extern bool QueryServiceStatusEx(nint service, int infoLevel, ref ServiceStatusProcess buffer, int bufferSize, out int bytesNeeded);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern bool QueryServiceConfigW(nint service, nint buffer, int bufferSize, out int bytesNeeded);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern bool StartServiceW(nint service, int argumentCount, nint arguments);

	[DllImport("advapi32.dll", SetLastError = true)]
	static extern bool ControlService(nint service, uint control, ref ServiceStatus status);

	/// <summary>Reads one service's state, start type and binary. Windows answers for itself; there is no WMI in this path.</summary>
	public static ServiceReading Read(string name)
	{
		var manager = OpenSCManagerW(null, null, ScManagerConnect);
		if (manager == nint.Zero)
			return new ServiceReading(ServiceRunState.Unknown, ServiceStartKind.Unknown, 0, "",
				$"the Service Control Manager could not be opened ({new Win32Exception().Message})");
		try
		{
			// The two rights cover exactly the status query and the config query made below.
			var service = OpenServiceW(manager, name, ServiceQueryConfig | ServiceQueryStatus);
			if (service == nint.Zero)
			{
				// Unreadable and absent are not the same thing.
				var error = Marshal.GetLastWin32Error();
				// Only error 1060 means the service is absent; any other error, such as access
				// denied, yields Unknown with a message, so a caller can tell missing from
				// unreadable.
				return error == ErrorServiceDoesNotExist
					? new ServiceReading(ServiceRunState.NotInstalled, ServiceStartKind.Unknown, 0, "", "")
					: new ServiceReading(ServiceRunState.Unknown, ServiceStartKind.Unknown, 0, "",
						$"{name} could not be opened ({new Win32Exception(error).Message})");
			}
			try
			{
				var status = new ServiceStatusProcess();
				// The parameterless Win32Exception reads the last Win32 error, so it must be built
				// before any other call that could overwrite that error.
				if (!QueryServiceStatusEx(service, ScStatusProcessInfo, ref status, Marshal.SizeOf<ServiceStatusProcess>(), out _))
					return new ServiceReading(ServiceRunState.Unknown, ServiceStartKind.Unknown, 0, "",
						$"{name}'s status could not be read ({new Win32Exception().Message})");
				// A failed config query does not fail the reading; it only leaves the start kind
				// Unknown and the image path empty.
				var (start, binary) = Config(service);
				return new ServiceReading(StateOf(status.CurrentState), start, (int)status.ProcessId, binary, "");
			}
			finally
			{
				CloseServiceHandle(service);
			}
		}
		finally
		{
			CloseServiceHandle(manager);
		}
	}

	/// <summary>Starts a service. Returns whether it started (or was already running) and leaves the reading to be taken again.</summary>
	public static bool Start(string name, out string why)
	{
		why = "";
		var manager = OpenSCManagerW(null, null, ScManagerConnect);
		if (manager == nint.Zero)
		{
			why = $"the Service Control Manager could not be opened ({new Win32Exception().Message})";
			return false;
		}
		try
		{
			var service = OpenServiceW(manager, name, ServiceStart);
			if (service == nint.Zero)
			{
				why = $"{name} could not be opened to start it ({new Win32Exception().Message})";
				return false;
			}
			try
			{
				// Zero arguments and a null argument pointer start the service with no start
				// parameters.
				if (StartServiceW(service, 0, nint.Zero))
					return true;
				var error = Marshal.GetLastWin32Error();
				// Error 1056 counts as success, so callers can ask for a start without checking
				// the state first.
				if (error == ErrorServiceAlreadyRunning)
					return true;
				why = $"{name} did not start ({new Win32Exception(error).Message})";
				return false;
			}
			finally
			{
				CloseServiceHandle(service);
			}
		}
		finally
		{
			CloseServiceHandle(manager);
		}
	}

	/// <summary>Asks a service to stop and waits up to <paramref name="wait"/> for it to reach Stopped. <paramref name="why"/> says how it went either way.</summary>
	public static bool Stop(string name, TimeSpan wait, out string why)
	{
		var manager = OpenSCManagerW(null, null, ScManagerConnect);
		if (manager == nint.Zero)
		{
			why = $"the Service Control Manager could not be opened ({new Win32Exception().Message})";
			return false;
		}
		try
		{
			var service = OpenServiceW(manager, name, ServiceStop | ServiceQueryStatus);
			if (service == nint.Zero)
			{
				why = $"{name} could not be opened to stop it ({new Win32Exception().Message})";
				return false;
			}
			try
			{
				var status = new ServiceStatus();
				if (!ControlService(service, ServiceControlStop, ref status))
				{
					var error = Marshal.GetLastWin32Error();
					// 1062: the service was not running, which is what a stop wants.
					why = error == 1062 ? $"{name} was not running" : $"{name} refused to stop ({new Win32Exception(error).Message})";
					return error == 1062;
				}
				// Polls every 250 ms until the state reads Stopped or the wait runs out. The state
				// is checked before the deadline, so a zero wait still makes one query. A failed
				// query does not end the loop; it only waits for the deadline. For example, a 5 s
				// wait allows about 21 queries.
				var started = DateTime.UtcNow;
				while (true)
				{
					var process = new ServiceStatusProcess();
					if (QueryServiceStatusEx(service, ScStatusProcessInfo, ref process, Marshal.SizeOf<ServiceStatusProcess>(), out _)
						&& process.CurrentState == 0x01)
					{
						why = $"{name} stopped in {(DateTime.UtcNow - started).TotalSeconds:F1} s";
						return true;
					}
					if (DateTime.UtcNow - started >= wait)
					{
						why = $"{name} did not stop within {wait.TotalSeconds:F0} s";
						return false;
					}
					Thread.Sleep(250);
				}
			}
			finally
			{
				CloseServiceHandle(service);
			}
		}
		finally
		{
			CloseServiceHandle(manager);
		}
	}

	static (ServiceStartKind start, string binary) Config(nint service)
	{
		// The first call passes no buffer only to learn the needed size; its expected failure is
		// ignored, and a size of zero or less gives up.
		QueryServiceConfigW(service, nint.Zero, 0, out var bytesNeeded);
		if (bytesNeeded <= 0)
			return (ServiceStartKind.Unknown, "");
		var buffer = Marshal.AllocHGlobal(bytesNeeded);
		try
		{
			if (!QueryServiceConfigW(service, buffer, bytesNeeded, out _))
				return (ServiceStartKind.Unknown, "");
			// The string pointers in the structure point into this same buffer, so the binary path
			// is copied out before the buffer is freed below.
			var config = Marshal.PtrToStructure<QueryServiceConfig>(buffer);
			var kind = config.StartType switch
			{
				0 => ServiceStartKind.Boot,
				1 => ServiceStartKind.System,
				2 => ServiceStartKind.Automatic,
				3 => ServiceStartKind.Manual,
				4 => ServiceStartKind.Disabled,
				_ => ServiceStartKind.Unknown,
			};
			// A null path pointer becomes an empty string, so ImagePath is never null.
			return (kind, Marshal.PtrToStringUni(config.BinaryPathName) ?? "");
		}
		finally
		{
			Marshal.FreeHGlobal(buffer);
		}
	}

	/// <summary>
	/// Any state outside 1 to 7 maps to Unknown instead of throwing.
	/// </summary>
	static ServiceRunState StateOf(uint state) => state switch
	{
		0x01 => ServiceRunState.Stopped,
		0x02 => ServiceRunState.StartPending,
		0x03 => ServiceRunState.StopPending,
		0x04 => ServiceRunState.Running,
		0x05 => ServiceRunState.ContinuePending,
		0x06 => ServiceRunState.PausePending,
		0x07 => ServiceRunState.Paused,
		_ => ServiceRunState.Unknown,
	};

	/// <summary>
	/// Field order and types must match the native status layout, because the struct is marshalled
	/// by sequential position.
	/// </summary>
	struct ServiceStatus
	{
		public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
	}

	struct ServiceStatusProcess
	{
		public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint, ProcessId, ServiceFlags;
	}

	/// <summary>
	/// Pointer fields are nint, so the structure's size and offsets follow the bitness of the
	/// process.
	/// </summary>
	struct QueryServiceConfig
	{
		public uint ServiceType, StartType, ErrorControl;
		public nint BinaryPathName, LoadOrderGroup;
		public uint TagId;
		public nint Dependencies, ServiceStartName, DisplayName;
	}
}

/// <summary>One service's state, start type and binary as the Service Control Manager reports them.</summary>
/// <param name="ProcessId">The running instance's id, or zero when it is not running.</param>
/// <param name="Why">Why nothing could be read, when that happened; empty otherwise.</param>
public sealed record ServiceReading(ServiceRunState State, ServiceStartKind Start, int ProcessId, string ImagePath, string Why = "");
