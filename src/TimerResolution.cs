using System.Runtime.InteropServices;

public sealed class TimerResolution {
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    internal static extern uint TimeBeginPeriod(uint period);
    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    internal static extern uint TimeEndPeriod(uint period);

    public TimerResolution() {
    }

    /// <summary>
    /// Each call must be matched by EndTimerResolution with the same 1 ms period.
    /// </summary>
    public void BeginTimerResolution() {
        TimeBeginPeriod(1);
    }

    public void EndTimerResolution() {
        TimeEndPeriod(1);
    }
}
