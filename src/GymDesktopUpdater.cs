using System;

// Filled by the issue "Licence activation, desktop updates and backups"
internal sealed class GymDesktopUpdater : IDisposable
{
    public GymDesktopUpdater(string dataFolder, string publicKeyXml, Version current, Func<bool> automaticEnabled) { }
    public void Start() { }
    public void Check(bool automatic) { throw new NotSupportedException(); }
    public object Status() { throw new NotSupportedException(); }
    public void Download() { throw new NotSupportedException(); }
    public object Install(bool confirmed, bool launch) { throw new NotSupportedException(); }
    public void Dispose() { }
}
