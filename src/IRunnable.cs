/// <summary>
/// Contract for objects whose work is started by one parameterless Run call.
/// </summary>
internal interface IRunnable
{
	void Run();
}
