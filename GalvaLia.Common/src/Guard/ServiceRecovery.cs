namespace GalvaLia.Common.Guard;

/// <summary>
/// What the guard asks the Service Control Manager to do when a service stops without being asked to,
/// written as arguments for <c>sc failure</c>.
/// </summary>
public static class ServiceRecovery
{
	/// <summary>The failure actions the guard sets. Restarted after a second, three times.</summary>
	public const string FailureActions = "restart/1000/restart/1000/restart/1000";

	/// <summary>Seconds after which a service's failure count resets. One hour, so that a fault a day apart is not counted against it.</summary>
	public const int ResetSeconds = 3600;

	/// <summary>The arguments for <c>sc.exe</c> that make the Service Control Manager restart <paramref name="serviceName"/> when it stops.</summary>
	public static string ScFailureArguments(string serviceName)
		=> $"failure \"{serviceName?.Replace("\"", "\\\"")}\" reset= {ResetSeconds} actions= {FailureActions}";
}
