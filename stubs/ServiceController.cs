// Stand-in for the Windows service manager in the tests (Linux has none): each named service's
// status is held in memory, Stopped until Start. Only the members that src/ calls.
namespace System.ServiceProcess;

public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

public enum ServiceStartMode { Automatic = 2, Disabled = 4 }

public sealed class ServiceController(string name) : IDisposable
{
    private static readonly Dictionary<string, ServiceControllerStatus> Statuses =
        new(StringComparer.OrdinalIgnoreCase);

    public ServiceControllerStatus Status => Statuses.GetValueOrDefault(name, ServiceControllerStatus.Stopped);

    public void Start() => Statuses[name] = Status == ServiceControllerStatus.Stopped
        ? ServiceControllerStatus.Running
        : throw new InvalidOperationException("The service is already running.");

    public void Stop() => Statuses[name] = Status == ServiceControllerStatus.Running
        ? ServiceControllerStatus.Stopped
        : throw new InvalidOperationException("The service is not running.");

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        if (Status != desiredStatus) throw new TimeoutException();
    }

    public void Dispose() { }
}
