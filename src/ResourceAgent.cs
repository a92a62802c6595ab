using System.Collections.Generic;

// Carries out one pending action of a server: warns its players until the action's time, then acts.
public sealed class ResourceAgent
{
    public string baseKey;
    public string basePath;
    public string processId;
    public string userName;
    public long startTicks;
    public string password;
    public short retryCount;
    public List<string> messages;
    public string defaultSection;
    public string fallbackMessage;
    public int maxWaitSeconds;

    public void RunSafely()
    {
        throw new System.NotImplementedException();
    }
}
