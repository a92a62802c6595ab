using System;
using System.Diagnostics;
using System.Text;

// Runs a server's post command (after its program ended) through the shell and keeps its output;
// its process is the server's updatepid while it runs.
public sealed class ProcessRunner
{
    public bool finished;
    private readonly StringBuilder output = new StringBuilder();

    /// <summary>
    /// Returns true once the process has started and its pid is stored. On failure, error holds the
    /// message and finished is already true.
    /// </summary>
    public bool Start(string command, string serverId, ref DatabaseConnector db, ref string error)
    {
        finished = false;
        Process process = new Process();
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            process.StartInfo.FileName = "/bin/sh";
            // Inner double quotes are escaped so the whole command reaches sh as the single -c
            // argument.
            process.StartInfo.Arguments = "-c \"" + command.Replace("\"", "\\\"") + "\"";
        }
        else
        {
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.Arguments = "/c " + command;
        }
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.OutputDataReceived += Collect;
        process.ErrorDataReceived += Collect;
        process.EnableRaisingEvents = true;
        // Exited can fire before the redirected output is drained. The parameterless WaitForExit
        // waits for both async readers to reach end of stream, so finished is set only after all
        // output is collected.
        process.Exited += (sender, e) => { process.WaitForExit(); process.Dispose(); finished = true; };
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795903894), process.Id.ToString(), StringTable.Get(1795911140), serverId);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            process.Dispose();
            finished = true;
            return false;
        }
    }

    private void Collect(object sender, DataReceivedEventArgs e)
    {
        // Null Data marks the end of that stream.
        if (e.Data == null)
            return;
        // Output and error callbacks arrive on different threads.
        lock (output)
            output.Append(e.Data).Append('\n');
    }

    public int GetOutputLength()
    {
        lock (output)
            return output.Length;
    }

    public string ReadOutput()
    {
        lock (output)
            return output.ToString();
    }
}
